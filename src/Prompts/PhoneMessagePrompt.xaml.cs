/*
 * Dialog that captures a typed note and its kind. After the window closes, the caller reads
 * toSaveOrNotToSave, phoneDescription and SelectedNoteType to learn whether Save was pressed and
 * what was entered.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Interaction logic for PhoneMessagePrompt.xaml
    /// </summary>
    public partial class PhoneMessagePrompt : Window
    {
        /// <summary>
        /// Stays false unless Save is pressed, so closing the window any other way reads as not
        /// saving.
        /// </summary>
        public bool toSaveOrNotToSave;
        public string phoneDescription;
        public PhoneMessagePrompt()
        {
            InitializeComponent();
        }

        private void Cancel_BTN_Click(object sender, RoutedEventArgs e)
        {
            // Cleared on Cancel so a caller never sees text from an abandoned note.
            phoneDescription = null;
            toSaveOrNotToSave = false;
            Close();

        }

        private void Save_BTN_Click(object sender, RoutedEventArgs e)
        {
            toSaveOrNotToSave = true;
            phoneDescription = TextBoxPhone.Text;

            // The radio buttons are tested in order. If neither PhoneCall nor Instruction is
            // checked, the kind falls back to GeneralNote.
            if (RB_PhoneCall.IsChecked == true)
                SelectedNoteType = NoteKind.PhoneCall;
            else if (RB_Instruction.IsChecked == true)
                SelectedNoteType = NoteKind.Instruction;
            else
                SelectedNoteType = NoteKind.GeneralNote;

            Close();
        }

        /// <summary>
        /// SelectedNoteType starts as PhoneCall and changes only on Save, so after Cancel it still
        /// reads PhoneCall.
        /// </summary>
        public enum NoteKind
        {
            PhoneCall,
            Instruction,
            GeneralNote
        }

        // Expose read-only property to read chosen type from caller
        public NoteKind SelectedNoteType { get; private set; } = NoteKind.PhoneCall;
    }
}

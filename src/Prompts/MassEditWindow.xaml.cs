/*
 * Modal text editor that opens with the given text fully selected; Save closes with a true
 * DialogResult, after which callers read EditedText.
 */
using System.Windows;

namespace LittleHelper.Prompts
{
    public partial class MassEditWindow : Window
    {
        public string EditedText => Editor.Text;

        public MassEditWindow(string initialText)
        {
            InitializeComponent();

            Editor.Text = initialText ?? "";
            Editor.SelectAll();
            Editor.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}

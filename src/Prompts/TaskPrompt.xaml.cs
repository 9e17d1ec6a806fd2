/*
 * Edits one piece of text. The constructor copies initialText into Text and the box. Save copies
 * the box back into Text and sets a true dialog result, and Cancel closes with false.
 */
using System.Windows;

namespace LittleHelper.Prompts
{
    public partial class TaskPrompt
    {
        public string Text { get; set; }
        
        
        public TaskPrompt(string initialText)
        {
            InitializeComponent();
            this.Text = initialText;
            taskDescription_TB.Focus();
            taskDescription_TB.Text = Text;
            this.DataContext = this;
        }
        
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Text = taskDescription_TB.Text;
            this.DialogResult = true;
        }
        
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}

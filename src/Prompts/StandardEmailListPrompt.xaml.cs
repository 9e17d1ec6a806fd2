/*
 * Keeps reusable text files in a shared folder whose path is built from App.serverString. Files
 * named by a lowercased ID plus .txt sit in the Emails folder, and named builder files sit in its
 * MISCELLANEOUS subfolder. The ID side can create, load and update a file through PromptTextBox.
 * The builder side does the same through MiscPromptTextBox and can also delete. The builder combo
 * box lists the subfolder's file names without extension; it is filled once in the constructor,
 * and afterwards only deletion changes it.
 */
using System;
using System.Windows;
using System.IO;

namespace LittleHelper.Prompts
{
    public partial class StandardEmailListPrompt : Window
    {
        public string sourceFolderLocation = $@"\\{App.serverString}\DATA\Admin\LittleHelper Refferences\Emails";
        
        public StandardEmailListPrompt()
        {
            InitializeComponent();
            // GetFiles is not guarded here, so if the subfolder cannot be listed the exception
            // leaves the constructor and the window is not created.
            var misc_array = Directory.GetFiles(sourceFolderLocation + @"\MISCELLANEOUS");
            foreach(var file in misc_array)
            {
                MiscExistingFilesComboBox.Items.Add(Path.GetFileNameWithoutExtension(file));
            }
        }
        
        
        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            if (IDInputTB.Text == "")
            {
                System.Windows.MessageBox.Show("Please enter an ID");
                return;
            }

            // The ID is lowercased, so "ABC" and "abc" both map to abc.txt.
            string filePath = sourceFolderLocation + @"\" + (IDInputTB.Text.ToLower() + ".txt");
            if (File.Exists(filePath))
            {
                System.Windows.MessageBox.Show("Unique ID File already created. Loading file now.");
                // An existing ID file is never overwritten here; the same event arguments are
                // handed on, so the existing file is loaded into the box instead.
                LoadButton_Click(sender, e);
                return;
            }
            // CreateText makes a new file and WriteLine adds a line break after the text; the
            // message appears before the writer is disposed.
            using (StreamWriter sw = File.CreateText(filePath))
            {
                
                    sw.WriteLine(this.PromptTextBox.Text);
                    System.Windows.MessageBox.Show("File Created.");
            }
        }
        
        private void LoadButton_Click(object sender, RoutedEventArgs e)
        {
            string filePath = sourceFolderLocation + @"\" + (IDInputTB.Text.ToLower() + ".txt");

            if (File.Exists(filePath) == false)
            {
                System.Windows.MessageBox.Show("No existing file. Please create one.");
                return;
            }

            using (StreamReader sr = File.OpenText(filePath))
            {
                var s = "";
                while ((s = sr.ReadLine()) != null)
                {
                    this.PromptTextBox.Text = s;
                }
            }
        }
        
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            string filePath = sourceFolderLocation + @"\" + (IDInputTB.Text.ToLower() + ".txt");
            if (IDInputTB.Text == "")
            {
                System.Windows.MessageBox.Show("Please enter an ID");
                return;
            }
            // Checks run in the order ID, text, existence, so an empty box never blanks a file.
            if (PromptTextBox.Text == "")
            {
                System.Windows.MessageBox.Show("Please enter emails");
                return;
            }
            if (File.Exists(filePath) == false)
            {
                System.Windows.MessageBox.Show("No existing file. Please create one.");
                return;
            }
            string fileContent = File.ReadAllText(filePath);
            // WriteAllText replaces the whole file with the box text, without the trailing line
            // break that Create adds.
            File.WriteAllText(filePath, this.PromptTextBox.Text);
            System.Windows.MessageBox.Show("File updated.");
        }
        
        private void MiscLoadButton_Click(object sender, RoutedEventArgs e)
        {
            if (MiscExistingFilesComboBox.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Please select a builder file.");
                return;
            }
            
            // Builder paths use the combo entry as shown, not lowercased. Entries are file names
            // minus their extension, so a file with an extension other than .txt resolves to a
            // missing path and reports that no file exists.
            string filePath = sourceFolderLocation + @"\MISCELLANEOUS\" + (MiscExistingFilesComboBox.SelectedItem.ToString() + ".txt");

            if (File.Exists(filePath) == false)
            {
                System.Windows.MessageBox.Show("No existing file. Please create one.");
                return;
            }

            using (StreamReader sr = File.OpenText(filePath))
            {
                var s = "";
                while ((s = sr.ReadLine()) != null)
                {
                    this.MiscPromptTextBox.Text = s;
                }
            }
        }

        private void MiscCreateButton_Click(object sender, RoutedEventArgs e)
        {
            
            if (MiscInputTB.Text == "")
            {
                System.Windows.MessageBox.Show("Please enter an builder name.");
                return;
            }

            // New builder names are lowercased, unlike the names read back from the combo box.
            string filePath = sourceFolderLocation + @"\MISCELLANEOUS\" + (MiscInputTB.Text.ToLower() + ".txt");
            if (File.Exists(filePath))
            {
                System.Windows.MessageBox.Show("Builder File already created.");
                return;
            }
            using (StreamWriter sw = File.CreateText(filePath))
            {
                
                    sw.WriteLine(this.MiscPromptTextBox.Text);
                    System.Windows.MessageBox.Show("File Created.");
            }
            
        }

        private void MiscUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (MiscExistingFilesComboBox.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Please select a builder file.");
                return;
            }
            string filePath = sourceFolderLocation + @"\MISCELLANEOUS\" + (MiscExistingFilesComboBox.SelectedItem.ToString() + ".txt");
            if (File.Exists(filePath) == false)
            {
                System.Windows.MessageBox.Show("No existing file. Please create one.");
                return;
            }
            if (MiscPromptTextBox.Text == "")
            {
                System.Windows.MessageBox.Show("Please enter emails");
                return;
            }
            string fileContent = File.ReadAllText(filePath);
            File.WriteAllText(filePath, this.MiscPromptTextBox.Text);
            System.Windows.MessageBox.Show("File updated.");
        }
        
        private void MiscDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (MiscExistingFilesComboBox.SelectedItem == null)
            {
                System.Windows.MessageBox.Show("Please select a builder file.");
                return;
            }
            string filePath = sourceFolderLocation + @"\MISCELLANEOUS\" + (MiscExistingFilesComboBox.SelectedItem.ToString() + ".txt");
            // When the selected file is already gone nothing happens and no message shows.
            // Otherwise the file, the box text and the combo entry are removed together.
            if (File.Exists(filePath))
            {
                
                File.Delete(filePath);
                MiscPromptTextBox.Text = String.Empty;
                MiscExistingFilesComboBox.Items.RemoveAt(MiscExistingFilesComboBox.SelectedIndex);
                System.Windows.MessageBox.Show("Builder File Deleted.");
                return;
            }
        }
    }
}

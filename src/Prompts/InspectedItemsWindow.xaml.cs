/*
 * Builds a readable list in InputTextBox from the captions of buttons wired to SendTextValue,
 * joining them as "A", "A and B", "A, B and C". sentText counts captions added since the last
 * clear and picks the joiner. Button_Click clears both the text and the count, and Button_Click_1
 * copies the text into inspectionScope before closing so the caller can read it afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LittleHelper.Prompts
{               
    public partial class InspectedItemsWindow : Window
    {
        public InspectedItemsWindow()
        {
            InitializeComponent();
        }
        #region Vars
        int sentText = 0;
        public string inspectionScope;
        #endregion

        public void SendTextValue(object sender, EventArgs e)
        {
            Button textButton = sender as Button;                           
            if (sentText == 0)
            {
                InputTextBox.AppendText((string)textButton.Content);
            }
            else if (sentText == 1)
            {
                InputTextBox.AppendText(" and " + (string)textButton.Content);
            }
            else if (sentText > 1)
            {
                // From the third item on, every earlier " and " becomes a comma before the new one
                // is added, so "A and B" plus C becomes "A, B" and then "A, B and C".
                InputTextBox.Text = InputTextBox.Text.Replace(" and ", ", ") + " and " + (string)textButton.Content;
            }
            sentText++;                                            
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {           
            sentText = 0;
            InputTextBox.Text = "";
        }
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            inspectionScope = InputTextBox.Text;
            Close();                     
        }
    }
}

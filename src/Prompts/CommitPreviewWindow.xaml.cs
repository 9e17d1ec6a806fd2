/*
 * Shows the pending commit actions and any warnings in a modal window, and reports the user's
 * Commit or Cancel choice through DialogResult.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LittleHelper.Prompts
{
    public partial class CommitPreviewWindow : Window
    {
        public CommitPreviewWindow(List<CommitAction> actions, List<string> warnings)
        {
            InitializeComponent();
            Actions_IC.ItemsSource = actions;
            // Each warning gets a ⚠ prefix and all are joined by spaces into one line; a null or
            // empty list leaves the text blank.
            Warnings_TB.Text = warnings != null && warnings.Count > 0
                ? string.Join(" ", warnings.Select(w => "⚠ " + w))
                : "";
        }
        private void Commit_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}

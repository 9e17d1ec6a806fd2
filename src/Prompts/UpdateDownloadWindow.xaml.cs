/*
 * Code-behind for a download progress window. Callers push updates through SetProgress, which,
 * like any WPF control change, must run on the window's UI thread.
 */
using System.Windows;

namespace LittleHelper.Prompts
{
    public partial class UpdateDownloadWindow : Window
    {
        public UpdateDownloadWindow()
        {
            InitializeComponent();
        }

        public void SetProgress(double percent, string status = null)
        {
            // Blank status leaves the previous text in place, so progress can update without
            // rewriting the message.
            if (!string.IsNullOrWhiteSpace(status))
                StatusText.Text = status;

            Progress.Value = percent;
            PercentText.Text = $"{percent:0}%";
        }
    }
}

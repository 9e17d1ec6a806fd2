// Replacement for Ookii.Dialogs.Wpf (not served): VistaFolderBrowserDialog over WPF's OpenFolderDialog.
namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; }
        public bool UseDescriptionForTitle { get; set; }
        public bool ShowNewFolderButton { get; set; }
        public string SelectedPath { get; set; }
        public bool? ShowDialog(System.Windows.Window owner) => null;
    }
}

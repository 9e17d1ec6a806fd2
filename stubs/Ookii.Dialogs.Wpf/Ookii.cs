// Replacement for Ookii.Dialogs.Wpf (not served): VistaFolderBrowserDialog over WPF's OpenFolderDialog.
// Works over Microsoft.Win32.OpenFolderDialog (PresentationFramework), the same Vista-style folder picker.
using System.IO;
using Microsoft.Win32;
namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; }
        public bool UseDescriptionForTitle { get; set; }
        public bool ShowNewFolderButton { get; set; }   // nothing to map: the dialog always allows a new folder
        public string SelectedPath { get; set; }

        public bool? ShowDialog(System.Windows.Window owner)
        {
            var dialog = new OpenFolderDialog();
            if (UseDescriptionForTitle && !string.IsNullOrEmpty(Description)) dialog.Title = Description;
            // Callers end SelectedPath with a separator to open inside that folder; the root ("C:\") keeps its one.
            if (!string.IsNullOrWhiteSpace(SelectedPath)) dialog.InitialDirectory = Path.TrimEndingDirectorySeparator(SelectedPath);
            bool? result = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            if (result == true) SelectedPath = dialog.FolderName;
            return result;
        }
    }
}

/*
 * Handles job-folder actions for the time sheet window: merging a chosen folder template into the
 * loaded job's main folder, unlinking the company database from this machine, opening the issued
 * folder, launching the incoming-document triage window, and reading and writing a per-job
 * incoming catalog. The template flow lists the sub-folders of the template root from user
 * preferences and asks the user to pick one in a modal dialog built in code. It then copies that
 * sub-folder onto the job folder. The static catalog helpers share one path builder, so load and
 * save always address the same JSON file under the job's Little Helper folder.
 */
using LittleHelper.Data;
using LittleHelper.Scripts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Annotations;
using PdfiumViewer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ClosedXML.Excel;
using Newtonsoft.Json;
using System.Windows.Threading;
using Microsoft.Win32;
using PdfSharp.Charting;
using Tesseract;
using Xceed.Words.NET;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDataObject = System.Windows.DataObject;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfListBoxItem = System.Windows.Controls.ListBoxItem;
using WpfTabControl = System.Windows.Controls.TabControl;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextDataFormat = System.Windows.TextDataFormat;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Interaction logic for TimeSheetPrompt.xaml
    /// </summary>
    public partial class TimeSheetPrompt : Window
    {
        #region Apply folder template

        /// <summary>
        /// Offers the sub-folders of the preferences' project folder template path as templates and
        /// merges the chosen one into the loaded job's main folder.
        /// </summary>
        private void LoadFolderTemplate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Stops here when NeedJob reports false, before any preference or folder is read.
            if (!NeedJob("Load Folder Template")) return;
            string templateRoot = App._UserPreferences.ProjectFolderTemplatePath;
            // An unset path and a path missing on disk both end the action with a warning, so the
            // directory listing below never runs against a missing root.
            if (string.IsNullOrWhiteSpace(templateRoot) || !Directory.Exists(templateRoot))
            {
                System.Windows.MessageBox.Show("Set the project folder templates path in Settings first.", "Load Folder Template",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Only the names of the immediate sub-folders are collected, and files in the root are
            // ignored; a root holding Residential and Commercial folders yields the list
            // Residential, Commercial, in the order Directory.GetDirectories returns them.
            var templates = new List<string>();
            foreach (var dir in Directory.GetDirectories(templateRoot))
            {
                templates.Add(System.IO.Path.GetFileName(dir));
            }

            // A null result means the picker was cancelled or closed without a choice, and nothing
            // is copied.
            string? chosen = ShowTemplatePicker(templates, _currentJobInfo.mainFolderPath);
            if (chosen == null) return;

            try
            {
                // The source path is rebuilt from the root and the chosen name, so picking
                // Residential copies templateRoot\Residential onto the job's main folder.
                RalreNia.CopyDirectory(System.IO.Path.Combine(templateRoot, chosen), _currentJobInfo.mainFolderPath, true);
                System.Windows.MessageBox.Show($"Template \"{chosen}\" merged into the job folder.", "Load Folder Template",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception from the copy is shown rather than rethrown, and no rollback is
                // attempted here, so anything already copied stays in the job folder.
                System.Windows.MessageBox.Show("Failed to load the folder template:\n" + ex.Message,
                    "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Modal picker that lists the given templates so the user can choose
        /// which one to merge into the target folder.
        /// Returns the chosen template, or null if cancelled.
        /// </summary>
        private string? ShowTemplatePicker(List<string> templates, string targetFolder)
        {
            // The dialog is owned by this window and centred on it, and its height follows its
            // content up to 500.
            var win = new Window
            {
                Title = "Load Folder Template",
                Width = 420,
                SizeToContent = SizeToContent.Height,
                MaxHeight = 500,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(18, 22, 32)),
                WindowStyle = WindowStyle.ToolWindow
            };

            var panel = new StackPanel { Margin = new Thickness(20) };

            panel.Children.Add(new TextBlock
            {
                Text = "Select a template to merge into:",
                Foreground = new SolidColorBrush(Color.FromRgb(136, 153, 170)),
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // Only the last segment of the target path is shown, so the user sees the job folder's
            // name rather than its full path.
            panel.Children.Add(new TextBlock
            {
                Text = System.IO.Path.GetFileName(targetFolder),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });

            var lb = new ListBox
            {
                Background = new SolidColorBrush(Color.FromRgb(13, 17, 23)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(33, 40, 58)),
                BorderThickness = new Thickness(1),
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 16),
                MaxHeight = 260
            };
            foreach (var t in templates)
                lb.Items.Add(t);
            // Preselecting the first template lets Load Template work with one click; with an
            // empty list there is nothing to select, and the confirm handler below will not close
            // the dialog.
            lb.SelectedIndex = 0;

            // The handlers below capture this variable, and it is read after ShowDialog returns.
            // It stays null unless confirm or double-click sets it, so closing the dialog through
            // its title bar also returns null.
            string? result = null;

            // Double-click picks immediately
            lb.MouseDoubleClick += (s, e) =>
            {
                if (lb.SelectedItem != null)
                {
                    // The items added above are the template name strings, so the cast yields the
                    // chosen folder name.
                    result = lb.SelectedItem as string;
                    win.DialogResult = true;
                    win.Close();
                }
            };

            panel.Children.Add(lb);

            panel.Children.Add(new TextBlock
            {
                Text = "Sub-folders and files are merged additively — no existing files will be removed.",
                Foreground = new SolidColorBrush(Color.FromRgb(85, 102, 119)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // The two star columns with a fixed 8-pixel column between them give Cancel and Load
            // Template equal widths.
            var btnPanel = new Grid();
            btnPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            btnPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var cancelBtn = new Button
            {
                Content = "Cancel",
                Height = 32,
                Style = TryFindResource("ModernButton") as Style
            };
            cancelBtn.Click += (s, e) =>
            {
                win.DialogResult = false;
                win.Close();
            };
            Grid.SetColumn(cancelBtn, 0);

            var confirmBtn = new Button
            {
                Content = "Load Template",
                Height = 32,
                Background = new SolidColorBrush(Color.FromRgb(61, 169, 252)),
                Foreground = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Style = TryFindResource("ModernButton") as Style
            };
            confirmBtn.Click += (s, e) =>
            {
                // A click with no selection is ignored and the dialog stays open.
                if (lb.SelectedItem == null) return;
                result = lb.SelectedItem as string;
                win.DialogResult = true;
                win.Close();
            };
            Grid.SetColumn(confirmBtn, 2);

            btnPanel.Children.Add(cancelBtn);
            btnPanel.Children.Add(confirmBtn);
            panel.Children.Add(btnPanel);

            win.Content = panel;
            // ShowDialog blocks until a handler or the title bar closes the window, so result is
            // final when it is returned on the next line.
            win.ShowDialog();
            return result;
        }

        #endregion
        /// <summary>
        /// Asks for confirmation, then clears the company link stored in preferences and drops the
        /// in-memory repository, resources and tags, so no view keeps working against the old
        /// database.
        /// </summary>
        private void DbSettings_LeaveCompany_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var result = System.Windows.MessageBox.Show(
                "Unlink this company database?\n\n" +
                "This clears the database folder and your linked identity from this machine only. " +
                "No data is deleted. You'll be taken back to first-time setup.",
                "Leave Company",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            // Any answer other than Yes, including closing the box, leaves everything unchanged.
            if (result != System.Windows.MessageBoxResult.Yes) return;

            // Clear the local link. The company DB files are NOT touched.
            if (App._UserPreferences != null)
            {
                App._UserPreferences.CompanyDbFolderPath = "";
                App._UserPreferences.MyResourceId = "";
                App._SaveAndLoadHandler?.SaveUserPreferences();
            }

            // The lists are replaced with empty ones rather than set to null, so code that
            // enumerates them afterwards finds no records instead of a null.
            _repo = null;
            _allResources = new List<ResourceRecord>();
            _allTags = new List<CompanyTag>();

            Company_DbEditor_Grid.Visibility = System.Windows.Visibility.Collapsed;
            // With no database behind it the project list is replaced by the company gate, as the tab shows it
            // when no database is linked.
            ShowCompanyGate();
            App._SaveAndLoadHandler.SaveUserPreferences();
            System.Windows.MessageBox.Show(
                "Company unlinked. Reopen the Company tab to set up again.",
                "Leave Company",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }

        #region Issued Folder / Organise Incoming

        /// <summary>
        /// Opens the issued folder path shown in the panel in Windows Explorer.
        /// </summary>
        private void OpenIssuedFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The path comes straight from the panel's text box, so it is whatever that box
            // currently shows.
            OpenFolderInExplorer(PI_IssuedFolder_TB.Text, "Issued Folder");
        }

        /// <summary>
        /// Opens the incoming-document triage window.
        /// </summary>
        private void OrganiseIncoming_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The action needs a loaded job that is marked validated; a loaded but unvalidated job
            // is refused the same way as no job.
            if (_currentJobInfo == null || !_currentJobInfo.validated)
            {
                System.Windows.MessageBox.Show("No valid job loaded.", "Organise Incoming",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The triage window receives the current job info and runs modally, owned by this
            // window.
            var win = new OrganiseIncomingWindow(_currentJobInfo) { Owner = this };
            win.ShowDialog();
        }

        /// <summary>
        /// Builds mainFolder\Little Helper\{jobNumber}_IncomingCatalog.json, so job 1234 uses
        /// 1234_IncomingCatalog.json in that sub-folder. The load and save helpers both call this,
        /// so changing the name here moves the file for both.
        /// </summary>
        private static string? GetIncomingCatalogPath(jobInfo ji)
        {
            return System.IO.Path.Combine(
                System.IO.Path.Combine(ji.mainFolderPath, "Little Helper"),
                $"{ji.jobNumber}_IncomingCatalog.json");
        }

        internal static async System.Threading.Tasks.Task<LittleHelper.Data.IncomingCatalog> LoadOrCreateIncomingCatalogAsync(
            jobInfo ji, System.Threading.CancellationToken ct = default)
        {
            // With no job, a blank main folder, or a main folder missing on disk, an empty catalog
            // is returned and no file is read; a null job gives a catalog whose JobNumber is null.
            if (ji == null || string.IsNullOrWhiteSpace(ji.mainFolderPath) ||
                !System.IO.Directory.Exists(ji.mainFolderPath))
            {
                return new LittleHelper.Data.IncomingCatalog { JobNumber = ji?.jobNumber };
            }
            var path = GetIncomingCatalogPath(ji);
            if (System.IO.File.Exists(path))
            {
                // The cancellation token is used only for this load; a file that loads as null
                // falls through to a fresh catalog below.
                var existing = await LittleHelper.Scripts.DataManager.Default
                    .LoadAsync<LittleHelper.Data.IncomingCatalog>(path, ct);
                // The stored JobNumber is overwritten with the current job's number, so the
                // returned catalog always carries the number of the job it was loaded for.
                if (existing != null) { existing.JobNumber = ji.jobNumber; return existing; }
            }
            return new LittleHelper.Data.IncomingCatalog { JobNumber = ji.jobNumber };
        }

        internal static async System.Threading.Tasks.Task SaveIncomingCatalogAsync(LittleHelper.Data.IncomingCatalog catalog, jobInfo ji)
        {
            // Null inputs or a blank main folder return silently with nothing written; unlike the
            // load, this method does not check that the main folder exists.
            if (catalog == null || ji == null || string.IsNullOrWhiteSpace(ji.mainFolderPath)) return;
            var path = GetIncomingCatalogPath(ji);
            try
            {
                // Directory.CreateDirectory creates every missing directory on the path, including
                // the Little Helper sub-folder, and does nothing when it already exists; the built
                // path always has a parent, which the null-forgiving operator relies on.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                await LittleHelper.Scripts.DataManager.Default.SaveAsync(path, catalog);
            }
            catch (Exception ex)
            {
                // Failures are shown to the user and swallowed, so a caller awaiting this task
                // never receives the exception.
                System.Windows.MessageBox.Show("Failed to save incoming catalog:\n" + ex.Message,
                    "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        #endregion
    }
}

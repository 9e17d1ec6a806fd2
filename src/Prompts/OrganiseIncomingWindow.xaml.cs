/*
 * Runs a WPF dialog that keeps, for each category, a root folder, a tag list, hidden type folders,
 * processed-folder records and an ordered list of files picked for the Current bucket. The catalog
 * is loaded from the job record when the window loads, and many handlers save it back through
 * TimeSheetPrompt after an edit. Selecting a category starts a background scan that turns the
 * root's two folder levels into TypeFolderNode and DatedFolderNode objects held in _typeFolders.
 * RefreshTree derives the visible tree from those nodes and leaves out files already in
 * CurrentFiles, while RefreshCurrentRows derives the Current rows from CurrentFiles through the
 * tag and search filters. Drag and drop carries a List<FolderFileCandidate> from the tree into
 * Current, or a List<CurrentRowItem> within Current or back to the tree, and the drop and remove
 * handlers refresh both panes. Disk changes happen only in the commit path, which builds a plan,
 * shows it for confirmation and runs it on a worker thread.
 */
using LittleHelper.Data;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Catalogues and tidies the contents of a category's root folder (e.g. the whole "Incoming"
    /// folder). Per category: pick a root folder, scan/review its "[Type] [dated]" subfolder tree,
    /// and pull individual files out of those dated subfolders into the "Current" collection bucket.
    ///
    /// Nothing is copied or deleted on disk until "Commit to Current" — the plan is shown in a
    /// preview first. Catalog state is saved into the existing jobInfo record.
    /// </summary>
    public partial class OrganiseIncomingWindow : Window
    {
        /// <summary>
        /// Job record the catalog is loaded from and saved into; its mainFolderPath also seeds the
        /// folder picker when the category has no usable folder yet.
        /// </summary>
        private readonly jobInfo _ji;
        /// <summary>
        /// Null until OrganiseIncomingWindow_Loaded has finished loading it; the category list is
        /// bound only after that.
        /// </summary>
        private IncomingCatalog _catalog;
        /// <summary>
        /// The category that every pane and handler works on; most handlers return early while it
        /// is null.
        /// </summary>
        private IncomingCategory _selectedCategory;

        /// <summary>
        /// Set while code writes CategoryName_TB, so the TextChanged handler does not copy the
        /// trimmed text back into the category.
        /// </summary>
        private bool _suppressTextEvents;
        /// <summary>
        /// Set around the tree rebuild after a scan, so DatedFolder_ProcessedChanged ignores
        /// checkbox events raised while rebinding and neither rewrites ProcessedFolders nor saves.
        /// </summary>
        private bool _suppressCheckboxEvents;

        // The folder tree from the last scan of the selected category's root folder.
        private List<TypeFolderNode> _typeFolders;

        // Row objects feeding the "Current" bucket's ListBox.
        private readonly ObservableCollection<CurrentRowItem> _currentRowItems = new ObservableCollection<CurrentRowItem>();

        // Rows currently showing a drop/insert highlight during a drag over the Current list.
        private readonly List<CurrentRowItem> _highlightedRows = new List<CurrentRowItem>();

        // Drag start point, shared by all drag sources (file rows, folder rows and current rows) —
        // seeded on mouse-down, compared on mouse-move.
        private Point _dragStartPoint;
        // Set when a click lands on an already-selected row of a multi-row selection: the click is
        // held back so the selection survives a drag, and applied on mouse-up if no drag started.
        private bool _suppressCandidateSelectionOnClick;
        /// <summary>
        /// The same deferred-click flag for the Current list, kept separate so a click held back in
        /// one list is never applied in the other.
        /// </summary>
        private bool _suppressCurrentSelectionOnClick;

        // Which tag-chip filter is active for the current category (null = "All"). Newly added
        // files are given this tag.
        private string _activeTag;

        // The folder node pressed for a whole-folder drag — captured on mouse-down, promoted to an
        // actual drag only once the mouse moves past the drag threshold.
        private DatedFolderNode _folderDragCandidate;

        /// <summary>
        /// The Current ListBox is bound once to the observable collection; later refreshes clear
        /// and refill that collection rather than rebinding it. Loading the catalog waits for the
        /// Loaded event.
        /// </summary>
        public OrganiseIncomingWindow(jobInfo ji)
        {
            _ji = ji;
            InitializeComponent();
            CurrentRows_LB.ItemsSource = _currentRowItems;
            Loaded += OrganiseIncomingWindow_Loaded;
        }

        /// <summary>
        /// Loads or creates the catalog for the job, then binds the category list; _catalog stays
        /// null until the await completes.
        /// </summary>
        private async void OrganiseIncomingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _catalog = await TimeSheetPrompt.LoadOrCreateIncomingCatalogAsync(_ji);
            RefreshCategoryList();
        }

        /// <summary>
        /// Setting ItemsSource to null first makes the ListView take the collection again, because
        /// assigning the same instance to a dependency property raises no change.
        /// </summary>
        private void RefreshCategoryList()
        {
            Categories_LV.ItemsSource = null;
            Categories_LV.ItemsSource = _catalog.Categories;
        }

        /// <summary>
        /// Clears everything derived from the previous category (tree, tag filter, bucket pane,
        /// status) before the null check, so deselecting leaves a cleared window. For a real
        /// category the fields are filled in and a silent scan runs; the bucket pane reappears only
        /// if that scan finds an existing folder.
        /// </summary>
        private async void Categories_LV_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedCategory = Categories_LV.SelectedItem as IncomingCategory;
            CategoryEdit_Panel.Visibility = _selectedCategory != null ? Visibility.Visible : Visibility.Collapsed;
            MainContent_Grid.IsEnabled = _selectedCategory != null;

            _typeFolders = null;
            _activeTag = null;
            BucketPane_Grid.Visibility = Visibility.Collapsed;
            Status_TB.Text = "";
            TypeFolders_IC.ItemsSource = null;

            if (_selectedCategory == null) return;

            _suppressTextEvents = true;
            CategoryName_TB.Text = _selectedCategory.CategoryName;
            _suppressTextEvents = false;

            SelectedFolder_TB.Text = string.IsNullOrWhiteSpace(_selectedCategory.SourceFolderPath)
                ? "No folder chosen"
                : _selectedCategory.SourceFolderPath;

            RefreshTagChips();

            // Silent, so an unset or missing folder leaves the tree empty without a message box.
            await ScanRootFolderAsync(silent: true);
        }

        private void AddCategory_Click(object sender, RoutedEventArgs e)
        {
            // The new category is selected straight away. It reaches storage only with a later
            // save.
            var category = new IncomingCategory { CategoryName = "New Category" };
            _catalog.Categories.Add(category);
            RefreshCategoryList();
            Categories_LV.SelectedItem = category;
        }

        private void RemoveCategory_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCategory == null) return;
            var confirm = MessageBox.Show(
                $"Remove category '{_selectedCategory.CategoryName}'? This does not touch any files on disk.",
                "Remove Category", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Only the in-memory catalog changes here; no save is made in this handler.
            _catalog.Categories.Remove(_selectedCategory);
            _selectedCategory = null;
            RefreshCategoryList();
        }

        /// <summary>
        /// Writes the trimmed name on every keystroke; Items.Refresh redraws the list so the edited
        /// name appears there.
        /// </summary>
        private void CategoryName_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressTextEvents || _selectedCategory == null) return;
            _selectedCategory.CategoryName = CategoryName_TB.Text?.Trim();
            Categories_LV.Items.Refresh();
        }

        /// <summary>
        /// The dialog starts in the category's folder if it still exists, otherwise in the job's
        /// main folder, otherwise wherever the dialog defaults to.
        /// </summary>
        private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCategory == null) return;

            var dlg = new VistaFolderBrowserDialog
            {
                Description = "Choose the root folder to catalog (e.g. the whole Incoming folder)",
                UseDescriptionForTitle = true
            };

            var jobRootPath = _ji?.mainFolderPath;

            // Trailing slashes are trimmed and exactly one separator is appended, so paths ending
            // in a backslash, a forward slash or neither all end up in the same form.
            if (!string.IsNullOrWhiteSpace(_selectedCategory.SourceFolderPath) && Directory.Exists(_selectedCategory.SourceFolderPath))
                dlg.SelectedPath = _selectedCategory.SourceFolderPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            else if (!string.IsNullOrWhiteSpace(jobRootPath) && Directory.Exists(jobRootPath))
                dlg.SelectedPath = jobRootPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

            // ShowDialog returns bool?; anything but true (cancel or close) leaves the category
            // unchanged.
            if (dlg.ShowDialog(this) != true) return;

            // The new path is kept in memory only; neither this handler nor the scan below saves
            // it.
            _selectedCategory.SourceFolderPath = dlg.SelectedPath;
            SelectedFolder_TB.Text = dlg.SelectedPath;

            // Force a fresh scan against the newly chosen folder.
            _typeFolders = null;
            BucketPane_Grid.Visibility = Visibility.Collapsed;
            TypeFolders_IC.ItemsSource = null;
            await ScanRootFolderAsync(silent: true);
        }

        /// <summary>
        /// Clears both CurrentFiles and ProcessedFolders. If a tree is loaded, every node's
        /// IsProcessed is switched off in place and both panes refresh, so files that were in
        /// Current reappear in the tree. The catalog is then saved.
        /// </summary>
        private async void ResetCategory_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCategory == null) return;
            var confirm = MessageBox.Show(
                $"Reset '{_selectedCategory.CategoryName}'? This clears the Current bucket and all categorised-folder tracking. This cannot be undone.",
                "Reset Category", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            _selectedCategory.CurrentFiles.Clear();
            _selectedCategory.ProcessedFolders.Clear();

            // Un-dim every folder in the tree right away, without requiring a full rescan from disk.
            if (_typeFolders != null)
            {
                foreach (var type in _typeFolders)
                    foreach (var node in type.DatedFolders)
                        node.IsProcessed = false;

                RefreshCurrentRows();
                RefreshTree();
            }

            Status_TB.Text = "Category reset.";
            await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
        }

        /// <summary>
        /// Rebuilds the chip list: a leading All chip with a null TagName, followed by one chip per
        /// tag in list order, with a tick prefix on whichever matches _activeTag. Example: tags
        /// Site and Office with Site active give the labels All, ✓ Site, Office.
        /// </summary>
        private void RefreshTagChips()
        {
            if (_selectedCategory == null)
            {
                TagChips_IC.ItemsSource = null;
                return;
            }

            var chips = new List<TagChipItem>
            {
                new TagChipItem { TagName = null, Label = (_activeTag == null ? "✓ " : "") + "All" }
            };
            foreach (var tag in _selectedCategory.Tags)
            {
                chips.Add(new TagChipItem { TagName = tag, Label = (tag == _activeTag ? "✓ " : "") + tag });
            }

            TagChips_IC.ItemsSource = chips;
        }

        /// <summary>
        /// The clicked element's Tag is read as the tag name, and a null or non-string Tag selects
        /// All. The Current rows are then refiltered.
        /// </summary>
        private void TagChip_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe)) return;
            _activeTag = fe.Tag as string; // null = All
            RefreshTagChips();
            RefreshCurrentRows();
        }

        /// <summary>
        /// Removes the tag from the list case-insensitively. CurrentFileEntry.Tag values are
        /// untouched, so rows keep their [tag] label but no chip can filter on that tag any more.
        /// </summary>
        private async void RemoveTag_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || _selectedCategory == null) return;
            var tagName = fe.Tag as string;
            // The All chip carries a null Tag, so it can never be removed.
            if (string.IsNullOrEmpty(tagName)) return;

            var confirm = MessageBox.Show(
                $"Remove tag '{tagName}'? Files already tagged with it are left as they are — this only removes it from the tag list, nothing on disk changes.",
                "Remove Tag", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            _selectedCategory.Tags.RemoveAll(t => string.Equals(t, tagName, StringComparison.OrdinalIgnoreCase));
            // If the removed tag was the active filter, the filter falls back to All, so the list
            // is not left filtering on a tag that has no chip.
            if (string.Equals(_activeTag, tagName, StringComparison.OrdinalIgnoreCase))
                _activeTag = null;
            RefreshTagChips();
            RefreshCurrentRows();
            await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
        }

        /// <summary>
        /// Right-clicking a Current row puts that row's file name into the folder search box, so
        /// the tree shows where matching files live.
        /// </summary>
        private void CurrentRows_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The row is found by walking up from the clicked element. A click outside any row
            // leaves the search text as it was but still focuses the box.
            var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext is CurrentRowItem rowItem)
            {
                FolderSearch_TB.Text = rowItem.Entry.FileName;
                FolderSearch_TB.CaretIndex = FolderSearch_TB.Text.Length;
            }
            FolderSearch_TB.Focus();
        }

        /// <summary>
        /// Only Ctrl on its own counts, because the modifiers must equal Control exactly; Handled
        /// stops the key from going further.
        /// </summary>
        private void CurrentRows_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
            {
                CurrentRows_LB.SelectAll();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Acts on the selected visible rows' entries only. Because RefreshTree leaves out files
        /// whose paths are in CurrentFiles, removed files show up in the tree again when the last
        /// scan found them.
        /// </summary>
        private async void RemoveSelectedCurrent_Click(object sender, RoutedEventArgs e)
        {
            var selected = CurrentRows_LB.SelectedItems.Cast<CurrentRowItem>().ToList();
            if (selected.Count == 0) return;
            var confirm = MessageBox.Show(
                $"Remove {selected.Count} file(s) from Current? (Files still available in the root folder will reappear in the tree if you want them back.)",
                "Remove Selected", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            foreach (var row in selected)
                _selectedCategory.CurrentFiles.Remove(row.Entry);

            RefreshCurrentRows();
            RefreshTree();
            Status_TB.Text = $"Removed {selected.Count} file(s) from Current.";
            await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
        }

        /// <summary>
        /// The duplicate check ignores case, so Site and site count as the same tag. A new tag
        /// becomes the active filter, so the Current list then shows only entries carrying it,
        /// which is none until files are added while it is active.
        /// </summary>
        private void AddTag_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCategory == null) return;
            var name = NewTagName_TB.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Enter a tag name.", "New Tag", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_selectedCategory.Tags.Any(t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("That tag already exists.", "New Tag", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _selectedCategory.Tags.Add(name);
            _activeTag = name;
            NewTagName_TB.Text = "";
            RefreshTagChips();
            RefreshCurrentRows();
        }

        // ---- Folder tree scan/filter ----

        private async void ScanRootFolder_Click(object sender, RoutedEventArgs e)
        {
            // A scan started by the user reports a missing or unset folder; the automatic scans
            // stay silent.
            await ScanRootFolderAsync(silent: false);
        }

        /// <summary>
        /// Scans _selectedCategory.SourceFolderPath: its immediate child folders (type folders),
        /// one level below each of those (dated folders), and every file inside each dated folder
        /// (recursively, excluding .msg/.eml). The disk work runs off the UI thread.
        /// </summary>
        private async System.Threading.Tasks.Task ScanRootFolderAsync(bool silent)
        {
            if (_selectedCategory == null) return;

            // silent only suppresses this message; the rest of the method behaves the same either
            // way.
            if (string.IsNullOrWhiteSpace(_selectedCategory.SourceFolderPath) || !Directory.Exists(_selectedCategory.SourceFolderPath))
            {
                if (!silent)
                    MessageBox.Show("Choose a root folder to catalog first.", "Scan Root Folder", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var rootPath = _selectedCategory.SourceFolderPath;
            // Built here on the UI thread so the worker never reads the category. Only records
            // with status Processed count, and paths match ignoring case.
            var processedFolderPaths = new HashSet<string>(
                _selectedCategory.ProcessedFolders.Where(p => p.Status == FolderProcessStatus.Processed).Select(p => p.FolderPath),
                StringComparer.OrdinalIgnoreCase);

            // The overlay and the disabled grid block input while the worker runs; finally
            // restores both even if the worker throws.
            LoadingOverlay_Border.Visibility = Visibility.Visible;
            MainContent_Grid.IsEnabled = false;

            ScanResult result;
            try
            {
                // Task.Run keeps the disk access off the UI thread; the await resumes on the UI
                // thread, so the controls below are updated there.
                result = await System.Threading.Tasks.Task.Run(() => ScanRootFolderWorker(rootPath, processedFolderPaths));
            }
            finally
            {
                LoadingOverlay_Border.Visibility = Visibility.Collapsed;
                MainContent_Grid.IsEnabled = true;
            }

            // The worker's nodes become the shared model that RefreshTree and the drag code read
            // from.
            _typeFolders = result.Types;
            _suppressCheckboxEvents = true;
            BucketPane_Grid.Visibility = Visibility.Visible;
            RefreshTagChips();
            RefreshCurrentRows();
            RefreshTree();
            _suppressCheckboxEvents = false;

            // Warnings include a failure to list the root itself, in which case no types were
            // found and the text reads "Scanned 0 type folder(s) — 1 couldn't be read."
            Status_TB.Text = result.Warnings.Count == 0
                ? $"Scanned {_typeFolders.Count} type folder(s)."
                : $"Scanned {_typeFolders.Count} type folder(s) — {result.Warnings.Count} couldn't be read.";

            if (result.Warnings.Count > 0)
            {
                MessageBox.Show(
                    $"{result.Warnings.Count} folder(s) couldn't be read and were skipped:\n\n{string.Join("\n", result.Warnings)}",
                    "Scan Root Folder — Some Folders Skipped", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Carries the worker's output back to the UI thread: the type nodes plus one text line for
        /// each folder that couldn't be read.
        /// </summary>
        private class ScanResult
        {
            public List<TypeFolderNode> Types { get; set; } = new List<TypeFolderNode>();
            public List<string> Warnings { get; set; } = new List<string>();
        }

        /// <summary>
        /// Runs on a worker thread and touches no UI. Each child of the root becomes a type node,
        /// and each child of a type folder a dated node, except a folder named Current in any case.
        /// A folder that can't be listed adds a warning and is kept with no children; only a
        /// failure to list the root ends the scan early. Dated folders are sorted newest first and
        /// types by name.
        /// </summary>
        private static ScanResult ScanRootFolderWorker(string rootPath, HashSet<string> processedFolderPaths)
        {
            var result = new ScanResult();
            IEnumerable<string> typeDirs;
            try
            {
                typeDirs = Directory.GetDirectories(rootPath);
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"(root folder): {ex.Message}");
                return result;
            }

            foreach (var typeDir in typeDirs)
            {
                var typeName = Path.GetFileName(typeDir);
                var datedFolders = new List<DatedFolderNode>();

                IEnumerable<string> subDirs;
                try
                {
                    subDirs = Directory.GetDirectories(typeDir);
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"{typeName}: {ex.Message}");
                    subDirs = Enumerable.Empty<string>();
                }

                foreach (var subDir in subDirs)
                {
                    var folderName = Path.GetFileName(subDir);
                    if (folderName.Equals("Current", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Trace: eight digits, an underscore and Survey give the scope Survey and a
                    // label of the date as yyyy-MM-dd, a dash and Survey. A seven-digit prefix
                    // matches as six digits, and if those six form a valid date the seventh digit
                    // starts the scope. When the digits are not a valid date, for example a month
                    // of 13, the whole name becomes the scope and the label. The date then comes
                    // from the folder's last write time, or DateTime.MinValue if that can't be
                    // read, which sorts the folder last.
                    var m = DatedFolderRegex.Match(folderName);
                    DateTime date;
                    string scope, label;
                    if (m.Success && TryParseDatePrefix(m.Groups[1].Value, out date))
                    {
                        scope = m.Groups[2].Value.Trim();
                        label = $"{date:yyyy-MM-dd} — {scope}";
                    }
                    else
                    {
                        scope = folderName;
                        label = folderName;
                        try { date = Directory.GetLastWriteTime(subDir); }
                        catch { date = DateTime.MinValue; }
                    }

                    // Processed state comes from the catalog's stored paths, compared ignoring
                    // case with the path as listed under the root.
                    var processed = processedFolderPaths.Contains(subDir);

                    List<string> files;
                    try
                    {
                        // Recursive, so files in nested folders all count as belonging to this
                        // dated folder.
                        files = Directory.GetFiles(subDir, "*", SearchOption.AllDirectories)
                                        .Where(f => !f.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)
                                                 && !f.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                                        .ToList();
                    }
                    catch (Exception ex)
                    {
                        result.Warnings.Add($"{typeName}/{folderName}: {ex.Message}");
                        files = new List<string>();
                    }

                    datedFolders.Add(new DatedFolderNode
                    {
                        Date = date,
                        Scope = scope,
                        FolderPath = subDir,
                        DisplayLabel = label,
                        IsProcessed = processed,
                        AllFiles = files
                    });
                }

                result.Types.Add(new TypeFolderNode
                {
                    Name = typeName,
                    FolderPath = typeDir,
                    DatedFolders = datedFolders.OrderByDescending(d => d.Date).ToList()
                });
            }

            // OrderBy on strings uses the default comparer, which compares by the current culture.
            result.Types = result.Types.OrderBy(t => t.Name).ToList();
            return result;
        }

        /// <summary>
        /// Group 1 tries eight digits first and falls back to six. The separator run of hyphens,
        /// underscores and whitespace is optional, and group 2 needs at least one more character.
        /// So a name of exactly six digits doesn't match, while a name of exactly eight digits
        /// matches through the six-digit branch, with its last two digits as the scope.
        /// </summary>
        private static readonly Regex DatedFolderRegex = new Regex(@"^(\d{8}|\d{6})[-_\s]*(.+)$");

        /// <summary>Yields yyMMdd (6-digit) or yyyyMMdd (8-digit) → a concrete date.</summary>
        private static bool TryParseDatePrefix(string digits, out DateTime date)
        {
            // Any length other than 8 is treated as six digits; the regex only supplies 6 or 8.
            // The two-digit year is expanded by the invariant culture's calendar, and
            // DateTimeStyles.None allows no surrounding whitespace.
            var format = digits.Length == 8 ? "yyyyMMdd" : "yyMMdd";
            return DateTime.TryParseExact(digits, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        // ---- Tree UI population/filtering ----

        /// <summary>
        /// Rebuilds the visible tree: hidden type folders are left out unless "show hidden" is on,
        /// files already in Current are left out, and the folder search filters the remaining
        /// files (folders with no matches are dropped while a search is active).
        /// </summary>
        private void RefreshTree()
        {
            if (_typeFolders == null) return;
            var search = FolderSearch_TB?.Text?.Trim() ?? "";
            var showHidden = ShowHidden_CB?.IsChecked == true;

            // Paths already in Current, compared ignoring case, are left out of every dated
            // folder's file list.
            var currentFilePaths = new HashSet<string>(
                _selectedCategory.CurrentFiles.Select(f => f.SourceFilePath),
                StringComparer.OrdinalIgnoreCase);

            var typesView = new List<TypeFolderNode>();
            foreach (var type in _typeFolders)
            {
                // Hidden state is looked up by the type folder's path, ignoring case, in the
                // category's HiddenTypeFolders.
                var typeIsHidden = _selectedCategory.HiddenTypeFolders.Contains(type.FolderPath, StringComparer.OrdinalIgnoreCase);
                if (typeIsHidden && !showHidden)
                    continue;

                var datedView = new List<DatedFolderNode>();
                foreach (var d in type.DatedFolders)
                {
                    // d is the shared scanned node, so writing its Files changes it in place: the
                    // node keeps its IsExpanded and IsProcessed state across refreshes, and a
                    // whole-folder drag reads this filtered list. Files are sorted by file name
                    // only, and the full path is kept as the candidate's identity.
                    var availableFiles = d.AllFiles.Where(f => !currentFilePaths.Contains(f)).ToList();

                    d.Files = availableFiles
                        .Where(f => MatchesLooseSearch(Path.GetFileName(f), search))
                        .OrderBy(f => Path.GetFileName(f))
                        .Select(f => new FolderFileCandidate
                        {
                            FilePath = f,
                            DisplayLabel = Path.GetFileName(f)
                        })
                        .ToList();

                    // Without a search, folders with no files left are still listed.
                    if (!string.IsNullOrEmpty(search) && d.Files.Count == 0)
                        continue; // nothing left to show for this folder under the current filter

                    datedView.Add(d);
                }

                if (!string.IsNullOrEmpty(search) && datedView.Count == 0)
                    continue;

                // Type nodes are rebuilt as fresh view objects each time and carry IsHidden so
                // HideButtonLabel reads Show or Hide; the scanned type nodes in _typeFolders never
                // have IsHidden set.
                typesView.Add(new TypeFolderNode
                {
                    Name = type.Name,
                    FolderPath = type.FolderPath,
                    DatedFolders = datedView,
                    IsHidden = typeIsHidden
                });
            }

            // A new list is assigned each time, so the ItemsControl regenerates its items, which
            // is also how the new Files lists get shown, because Files raises no change notice.
            TypeFolders_IC.ItemsSource = typesView;
        }

        /// <summary>
        /// Runs on every keystroke, and each run rebuilds the whole visible tree from the scanned
        /// nodes.
        /// </summary>
        private void FolderSearch_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshTree();
        }

        private void ShowHidden_Changed(object sender, RoutedEventArgs e)
        {
            RefreshTree();
        }

        /// <summary>
        /// Toggles the type folder's path in HiddenTypeFolders (removal ignores case and drops any
        /// duplicates), then rebuilds the tree and saves. With show-hidden off, the folder leaves
        /// the tree at once.
        /// </summary>
        private async void ToggleHideType_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || !(fe.DataContext is TypeFolderNode node)) return;
            if (_selectedCategory == null) return;

            if (_selectedCategory.HiddenTypeFolders.Contains(node.FolderPath, StringComparer.OrdinalIgnoreCase))
                _selectedCategory.HiddenTypeFolders.RemoveAll(p => string.Equals(p, node.FolderPath, StringComparison.OrdinalIgnoreCase));
            else
                _selectedCategory.HiddenTypeFolders.Add(node.FolderPath);

            RefreshTree();
            await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
        }

        private void ClearFolderSearch_Click(object sender, RoutedEventArgs e)
        {
            FolderSearch_TB.Text = "";
            FolderSearch_TB.Focus();
        }

        /// <summary>
        /// Reads node.IsProcessed as the new state. Any existing record for the path is removed
        /// first, so after a toggle the path has at most one record, and unchecking leaves none.
        /// Checking adds a Processed record stamped with the folder date and the current UTC time;
        /// only Processed records are read back by the next scan.
        /// </summary>
        private async void DatedFolder_ProcessedChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressCheckboxEvents) return;
            if (!(sender is CheckBox cb) || !(cb.DataContext is DatedFolderNode node)) return;
            if (_selectedCategory == null) return;

            _selectedCategory.ProcessedFolders.RemoveAll(p => string.Equals(p.FolderPath, node.FolderPath, StringComparison.OrdinalIgnoreCase));
            if (node.IsProcessed)
            {
                _selectedCategory.ProcessedFolders.Add(new ProcessedFolderRecord
                {
                    FolderPath = node.FolderPath,
                    FolderDate = node.Date,
                    Status = FolderProcessStatus.Processed,
                    ProcessedAtUtc = DateTime.UtcNow
                });
            }

            Status_TB.Text = node.IsProcessed ? $"Marked '{node.DisplayLabel}' as categorised." : $"Unmarked '{node.DisplayLabel}'.";
            await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
        }

        // ---- Pull files out of dated folders → Current ----

        private void TreeFile_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The position is taken relative to the window (null), the same frame every mouse-move
            // handler compares against.
            _dragStartPoint = e.GetPosition(null);
            _suppressCandidateSelectionOnClick = false;

            var lb = (ListBox)sender;
            var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            // Handled stops the ListBox from collapsing a multi-selection onto the pressed row, so
            // the whole selection can be dragged; mouse-up applies the single-row selection if no
            // drag began.
            if (item != null && item.IsSelected && lb.SelectedItems.Count > 1)
            {
                _suppressCandidateSelectionOnClick = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Completes a held-back click by making the pressed row the only selection.
        /// </summary>
        private void TreeFile_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_suppressCandidateSelectionOnClick) return;
            _suppressCandidateSelectionOnClick = false;

            var lb = (ListBox)sender;
            var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext != null)
                lb.SelectedItem = item.DataContext;
        }

        /// <summary>
        /// A drag starts only once the pointer has moved at least the system drag distance on
        /// either axis from the press point. DoDragDrop blocks until the drop ends, and the data is
        /// typed as List&lt;FolderFileCandidate&gt;, which the Current pane's handlers test for.
        /// </summary>
        private void TreeFile_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;

            var current = e.GetPosition(null);
            if (Math.Abs(current.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // This move qualifies as an actual drag, so any deferred plain-click handling
            // (see TreeFile_PreviewMouseLeftButtonUp) must not fire instead.
            _suppressCandidateSelectionOnClick = false;
            // This drags the selected file rows, so the enclosing folder row must not also start
            // its own whole-folder drag from the same mouse-down.
            _folderDragCandidate = null;

            var lb = (ListBox)sender;
            var selectedSet = new HashSet<FolderFileCandidate>(lb.SelectedItems.Cast<FolderFileCandidate>());
            if (selectedSet.Count == 0) return;

            // Produce toPull in on-screen order, not selection order.
            var toPull = lb.Items.Cast<FolderFileCandidate>().Where(selectedSet.Contains).ToList();
            DragDrop.DoDragDrop(lb, toPull, DragDropEffects.Move);
        }

        private void DatedFolder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the "categorised" checkbox or the expand toggle never start a folder drag.
            var originalSource = e.OriginalSource as DependencyObject;
            // Preview handlers run before the toggle's own MouseLeftButtonDown handler, so the
            // toggle has to be recognised here by its Tag; marking that later event handled can't
            // stop this one.
            if (FindAncestor<CheckBox>(originalSource) != null || IsExpandToggleElement(originalSource))
            {
                _folderDragCandidate = null;
                return;
            }

            _dragStartPoint = e.GetPosition(null);
            // The candidate is the folder row's data object; a press on a row whose data isn't a
            // DatedFolderNode leaves it null, and no folder drag starts.
            _folderDragCandidate = (sender as FrameworkElement)?.DataContext as DatedFolderNode;
        }

        /// <summary>
        /// A click on the expand marker (a TextBlock tagged "ExpandToggle") toggles that folder
        /// node open or closed.
        /// </summary>
        private void ExpandToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled stops the press from bubbling on to handlers further up once the node has
            // been toggled.
            if ((sender as FrameworkElement)?.DataContext is DatedFolderNode node)
                node.IsExpanded = !node.IsExpanded;
            e.Handled = true;
        }

        /// <summary>
        /// Walks from the clicked element up the visual tree, so a press on any child of the tagged
        /// marker also counts.
        /// </summary>
        private static bool IsExpandToggleElement(DependencyObject current)
        {
            while (current != null)
            {
                if (current is FrameworkElement fe && "ExpandToggle".Equals(fe.Tag as string))
                    return true;
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        private void DatedFolder_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _folderDragCandidate == null) return;

            var current = e.GetPosition(null);
            if (Math.Abs(current.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // Files is the filtered list from the last RefreshTree, so only files currently shown
            // under the folder are pulled, not all of AllFiles. The candidate is cleared before
            // DoDragDrop so later moves from the same press start no second drag, and a folder
            // with nothing listed starts none.
            var toPull = _folderDragCandidate.Files.ToList();
            _folderDragCandidate = null;
            if (toPull.Count == 0) return;

            DragDrop.DoDragDrop((DependencyObject)sender, toPull, DragDropEffects.Move);
        }

        /// <summary>
        /// Figures out which zone (onto a specific existing row, or the empty space between rows)
        /// the drop pointer is over, for an in-Current reorder/onto-row-to-drop-target operation.
        /// </summary>
        private (DropZone Zone, CurrentRowItem OntoItem, CurrentRowItem InsertNeighbor) HitTestCurrentRows(DragEventArgs e)
        {
            // Example: with rows 20 units tall the edge band is 5. A pointer 3 down inserts before
            // the row (its neighbour is the previous row, or null for the first row), 17 down
            // inserts after it, and 10 down lands onto it. Indexes are into _currentRowItems, the
            // filtered rows, not into CurrentFiles.
            var pos = e.GetPosition(CurrentRows_LB);
            var hit = CurrentRows_LB.InputHitTest(pos) as DependencyObject;
            var rowVisual = FindAncestor<ListBoxItem>(hit);

            if (rowVisual == null || !(rowVisual.DataContext is CurrentRowItem rowItem))
            {
                // Below the last row (or empty space) — insert at the very end.
                var last = _currentRowItems.Count > 0 ? _currentRowItems[_currentRowItems.Count - 1] : null;
                // Here a null neighbour means the list has no rows at all.
                return (DropZone.InsertGap, null, last);
            }

            var itemIndex = _currentRowItems.IndexOf(rowItem);
            var posInRow = e.GetPosition(rowVisual).Y;
            var rowHeight = rowVisual.ActualHeight;
            var edgeThreshold = rowHeight * 0.25; // top/bottom 25% = insert-between, middle 50% = onto
            if (posInRow < edgeThreshold)
            {
                var neighbor = itemIndex > 0 ? _currentRowItems[itemIndex - 1] : null; // insert before this row
                return (DropZone.InsertGap, null, neighbor);
            }
            if (posInRow > rowHeight - edgeThreshold)
            {
                return (DropZone.InsertGap, null, rowItem); // insert after this row
            }
            return (DropZone.OntoItem, rowItem, null);
        }

        /// <summary>
        /// OntoItem means the pointer is over the middle half of a row. InsertGap means it is
        /// between rows, described by the row to insert after, or by null for the very top.
        /// </summary>
        private enum DropZone { OntoItem, InsertGap }

        /// <summary>
        /// Returns the element itself when it already has type T, and null when the walk reaches
        /// the top without a match or starts from null.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                    return match;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Highlights are cleared and rebuilt on every DragOver, and data other than candidate
        /// files or Current rows is refused. For the onto case: with 5 rows, dropping 4 files onto
        /// the row at index 3 highlights only rows 3 and 4, because only 2 rows remain. Every other
        /// case, reorders included, marks the insert neighbour, or the first row when the neighbour
        /// is null.
        /// </summary>
        private void CurrentRows_DragOver(object sender, DragEventArgs e)
        {
            var isFilePull = e.Data.GetDataPresent(typeof(List<FolderFileCandidate>));
            var isReorder = e.Data.GetDataPresent(typeof(List<CurrentRowItem>));

            ClearRowHighlights();

            if (!isFilePull && !isReorder)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            e.Effects = DragDropEffects.Move;
            e.Handled = true;

            var (zone, ontoItem, insertNeighbor) = HitTestCurrentRows(e);

            if (isFilePull && zone == DropZone.OntoItem && ontoItem != null)
            {
                // Highlight the rows the dragged files would replace, starting at the row under the mouse.
                var toDrop = e.Data.GetData(typeof(List<FolderFileCandidate>)) as List<FolderFileCandidate>;
                var onto = _currentRowItems.IndexOf(ontoItem);
                // If the data can't be read as a list, one row is highlighted.
                var count = Math.Min(toDrop?.Count ?? 1, _currentRowItems.Count - onto);
                for (int i = 0; i < count; i++)
                {
                    _currentRowItems[onto + i].IsDropHighlighted = true;
                    _highlightedRows.Add(_currentRowItems[onto + i]);
                }
            }
            else
            {
                var neighbor = insertNeighbor ?? (_currentRowItems.Count > 0 ? _currentRowItems[0] : null);
                if (neighbor != null)
                {
                    neighbor.IsInsertNeighborHighlighted = true;
                    _highlightedRows.Add(neighbor);
                }
            }
        }

        private void CurrentRows_DragLeave(object sender, DragEventArgs e)
        {
            ClearRowHighlights();
        }

        /// <summary>
        /// Only rows recorded in _highlightedRows are reset, so every place that sets a highlight
        /// also records the row here.
        /// </summary>
        private void ClearRowHighlights()
        {
            foreach (var row in _highlightedRows)
            {
                row.IsDropHighlighted = false;
                row.IsInsertNeighborHighlighted = false;
            }
            _highlightedRows.Clear();
        }

        /// <summary>
        /// Candidate drops save inside HandleCandidateDropAsync; reorders save here, after
        /// HandleRowReorderDrop.
        /// </summary>
        private async void CurrentRows_Drop(object sender, DragEventArgs e)
        {
            ClearRowHighlights();

            if (e.Data.GetDataPresent(typeof(List<FolderFileCandidate>)))
            {
                await HandleCandidateDropAsync(e);
            }
            else if (e.Data.GetDataPresent(typeof(List<CurrentRowItem>)))
            {
                HandleRowReorderDrop(e);
                await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
            }
        }

        /// <summary>
        /// Dropped onto a row, the files overwrite the entries of that row and the following
        /// visible rows in order, keeping each entry's Tag and list position. Any extra files are
        /// then appended with the active tag. Example: with 5 visible rows, 4 files dropped on
        /// index 3 overwrite rows 3 and 4 and append 2. Dropped into a gap, all files are inserted
        /// together after the neighbour's entry, or at the top for a null neighbour, in their
        /// dragged order.
        /// </summary>
        private async System.Threading.Tasks.Task HandleCandidateDropAsync(DragEventArgs e)
        {
            var dragged = e.Data.GetData(typeof(List<FolderFileCandidate>)) as List<FolderFileCandidate>;
            if (dragged == null || dragged.Count == 0 || _selectedCategory == null) return;

            var (zone, ontoItem, insertNeighbor) = HitTestCurrentRows(e);

            // A single timestamp is shared by every entry overwritten in this drop.
            var now = DateTime.UtcNow;
            if (zone == DropZone.OntoItem && ontoItem != null)
            {
                // Replace in place — remaining dragged files carry over to the following rows,
                // extras beyond the end of the bucket append at the end.
                var ontoIndex = _currentRowItems.IndexOf(ontoItem);
                var replaceable = Math.Min(dragged.Count, _currentRowItems.Count - ontoIndex);
                for (int i = 0; i < replaceable; i++)
                {
                    var candidate = dragged[i];
                    var entry = _currentRowItems[ontoIndex + i].Entry;
                    entry.SourceFilePath = candidate.FilePath;
                    entry.FileName = Path.GetFileName(candidate.FilePath);
                    entry.SourceFolderDate = GetFileFolderDate(candidate.FilePath);
                    entry.SourceDatedFolderPath = GetFileDatedFolderPath(candidate.FilePath);
                    entry.AddedAtUtc = now;
                }
                for (int i = replaceable; i < dragged.Count; i++)
                    AppendNewEntry(dragged[i]);
            }
            else
            {
                // The neighbour's position is looked up in the full CurrentFiles rather than in
                // the filtered rows, so entries hidden by the filters keep their places.
                var insertAt = insertNeighbor == null
                    ? 0
                    : _selectedCategory.CurrentFiles.IndexOf(insertNeighbor.Entry) + 1;
                if (insertAt < 0) insertAt = _selectedCategory.CurrentFiles.Count;

                for (int i = 0; i < dragged.Count; i++)
                    InsertNewEntry(dragged[i], insertAt + i);
            }

            RefreshCurrentRows();
            RefreshTree();
            await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
        }

        /// <summary>
        /// Falls back to today's date when no scanned dated folder lists the file, including when
        /// no scan has run.
        /// </summary>
        private DateTime GetFileFolderDate(string filePath)
        {
            return FindOwningDatedFolder(filePath)?.Date ?? DateTime.Today;
        }

        /// <summary>
        /// Falls back to the file's own directory; for a file in a nested subfolder that is the
        /// subfolder itself.
        /// </summary>
        private string GetFileDatedFolderPath(string filePath)
        {
            return FindOwningDatedFolder(filePath)?.FolderPath ?? Path.GetDirectoryName(filePath);
        }

        /// <summary>
        /// A linear search through every scanned file list, matching the full path ignoring case;
        /// the first dated folder that lists the file wins.
        /// </summary>
        private DatedFolderNode FindOwningDatedFolder(string filePath)
        {
            if (_typeFolders == null) return null;
            foreach (var type in _typeFolders)
                foreach (var d in type.DatedFolders)
                    if (d.AllFiles.Contains(filePath, StringComparer.OrdinalIgnoreCase))
                        return d;
            return null;
        }

        /// <summary>
        /// New entries take the active filter's tag (null under All), so a freshly added file stays
        /// visible under the current filter.
        /// </summary>
        private void AppendNewEntry(FolderFileCandidate candidate)
        {
            _selectedCategory.CurrentFiles.Add(new CurrentFileEntry
            {
                SourceFilePath = candidate.FilePath,
                FileName = Path.GetFileName(candidate.FilePath),
                Tag = _activeTag,
                SourceFolderDate = GetFileFolderDate(candidate.FilePath),
                SourceDatedFolderPath = GetFileDatedFolderPath(candidate.FilePath),
                AddedAtUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// The index is clamped to 0..Count, so an out-of-range position inserts at the nearer end.
        /// </summary>
        private void InsertNewEntry(FolderFileCandidate candidate, int insertAtIndex)
        {
            var entry = new CurrentFileEntry
            {
                SourceFilePath = candidate.FilePath,
                FileName = Path.GetFileName(candidate.FilePath),
                Tag = _activeTag,
                SourceFolderDate = GetFileFolderDate(candidate.FilePath),
                SourceDatedFolderPath = GetFileDatedFolderPath(candidate.FilePath),
                AddedAtUtc = DateTime.UtcNow
            };
            var safeIndex = Math.Max(0, Math.Min(insertAtIndex, _selectedCategory.CurrentFiles.Count));
            _selectedCategory.CurrentFiles.Insert(safeIndex, entry);
        }

        /// <summary>
        /// Moved entries are collected in on-screen order, whatever order they were selected in,
        /// and removed before the anchor's index is looked up, so that index already reflects the
        /// removal. Trace: CurrentFiles A,B,C,D,E with B dropped onto D makes D the anchor with
        /// insertBefore; after removal the list is A,C,D,E, D sits at 2, and B is inserted at 2,
        /// giving A,C,B,D,E.
        /// </summary>
        private void HandleRowReorderDrop(DragEventArgs e)
        {
            var movedRows = e.Data.GetData(typeof(List<CurrentRowItem>)) as List<CurrentRowItem>;
            if (movedRows == null || movedRows.Count == 0 || _selectedCategory == null) return;

            var movedEntries = _currentRowItems.Where(r => movedRows.Contains(r)).Select(r => r.Entry).ToList();

            var (zone, ontoItem, insertNeighbor) = HitTestCurrentRows(e);
            CurrentFileEntry targetAnchor = null;
            bool insertBefore = false;
            // A moved row can't be its own anchor. When neither the row under the pointer nor the
            // insert neighbour qualifies, the anchor stays null and the block goes to index 0.
            if (zone == DropZone.OntoItem && ontoItem != null && !movedRows.Contains(ontoItem))
            {
                targetAnchor = ontoItem.Entry;
                insertBefore = true;
            }
            else if (insertNeighbor != null && !movedRows.Contains(insertNeighbor))
            {
                targetAnchor = insertNeighbor.Entry;
                insertBefore = false; // insert after this neighbor
            }

            foreach (var entry in movedEntries)
                _selectedCategory.CurrentFiles.Remove(entry);

            int targetIndex;
            if (targetAnchor == null)
            {
                targetIndex = 0; // insert at very top
            }
            else
            {
                var anchorIndex = _selectedCategory.CurrentFiles.IndexOf(targetAnchor);
                // If the anchor can't be found, the block goes to the end.
                targetIndex = anchorIndex < 0 ? _selectedCategory.CurrentFiles.Count : (insertBefore ? anchorIndex : anchorIndex + 1);
            }
            targetIndex = Math.Max(0, Math.Min(targetIndex, _selectedCategory.CurrentFiles.Count));

            for (int i = 0; i < movedEntries.Count; i++)
                _selectedCategory.CurrentFiles.Insert(targetIndex + i, movedEntries[i]);

            RefreshCurrentRows();
        }

        /// <summary>
        /// Rows dragged from Current back onto the tree are removed from Current, so their files
        /// show up in the tree again.
        /// </summary>
        private void TreeArea_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(List<CurrentRowItem>))
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Accepts only Current rows. Removing their entries and refreshing both panes brings the
        /// files back into the tree when the last scan found them.
        /// </summary>
        private async void TreeArea_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(List<CurrentRowItem>))) return;
            var pulledRows = e.Data.GetData(typeof(List<CurrentRowItem>)) as List<CurrentRowItem>;
            if (pulledRows == null || pulledRows.Count == 0 || _selectedCategory == null) return;

            foreach (var r in pulledRows)
                _selectedCategory.CurrentFiles.Remove(r.Entry);

            RefreshCurrentRows();
            RefreshTree();
            await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
        }

        // ---- Current bucket list ----

        private void RefreshCurrentRows()
        {
            // Clears and refills the bound collection rather than rebinding it. With a tag active,
            // entries with another tag or no tag are skipped (tags compare ignoring case), and the
            // search box then filters by file name, so indexes into _currentRowItems are not
            // indexes into CurrentFiles. Example: tag Site and file plan.pdf give the label
            // "[Site] plan.pdf", with the date taken from SourceFolderDate as yyyy-MM-dd.
            _currentRowItems.Clear();
            if (_selectedCategory == null) return;

            var search = Search_TB?.Text?.Trim() ?? "";

            foreach (var f in _selectedCategory.CurrentFiles)
            {
                if (_activeTag != null && !string.Equals(f.Tag, _activeTag, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!MatchesLooseSearch(f.FileName, search))
                    continue;

                _currentRowItems.Add(new CurrentRowItem
                {
                    Entry = f,
                    FileLabel = (string.IsNullOrWhiteSpace(f.Tag) ? "" : $"[{f.Tag}] ") + f.FileName,
                    DateLabel = f.SourceFolderDate.ToString("yyyy-MM-dd")
                });
            }
        }

        private void Search_TB_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshCurrentRows();
        }

        private void ClearCurrentSearch_Click(object sender, RoutedEventArgs e)
        {
            Search_TB.Text = "";
            Search_TB.Focus();
        }

        /// <summary>
        /// Accepts the same two kinds of data as the row list; the drop itself is handled in
        /// CurrentDropZone_Drop.
        /// </summary>
        private void CurrentDropZone_DragOver(object sender, DragEventArgs e)
        {
            bool isLooseFile = e.Data.GetDataPresent(typeof(List<FolderFileCandidate>));
            bool isReorder = e.Data.GetDataPresent(typeof(List<CurrentRowItem>));
            e.Effects = (isLooseFile || isReorder) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// A drop on the zone rather than on a row either appends candidates at the end with the
        /// active tag, or moves dragged rows as one block to the end in on-screen order. Reorders
        /// refresh only the Current rows, because the set of files, and therefore the tree, is
        /// unchanged.
        /// </summary>
        private async void CurrentDropZone_Drop(object sender, DragEventArgs e)
        {
            if (_selectedCategory == null) return;

            if (e.Data.GetDataPresent(typeof(List<FolderFileCandidate>)))
            {
                var toDrop = e.Data.GetData(typeof(List<FolderFileCandidate>)) as List<FolderFileCandidate>;
                if (toDrop == null || toDrop.Count == 0) return;
                foreach (var candidate in toDrop)
                    AppendNewEntry(candidate);

                RefreshCurrentRows();
                RefreshTree();
                await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
            }
            else if (e.Data.GetDataPresent(typeof(List<CurrentRowItem>)))
            {
                // Dropped on the zone → move to the end.
                var movedRows = e.Data.GetData(typeof(List<CurrentRowItem>)) as List<CurrentRowItem>;
                if (movedRows == null || movedRows.Count == 0) return;

                var movedEntries = _currentRowItems.Where(r => movedRows.Contains(r)).Select(r => r.Entry).ToList();
                foreach (var entry in movedEntries)
                    _selectedCategory.CurrentFiles.Remove(entry);
                foreach (var entry in movedEntries)
                    _selectedCategory.CurrentFiles.Add(entry);

                RefreshCurrentRows();
                await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
            }
        }

        /// <summary>
        /// Uses the same held-back click scheme as the tree's file lists, with its own flag.
        /// </summary>
        private void CurrentRows_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
            _suppressCurrentSelectionOnClick = false;

            var lb = (ListBox)sender;
            var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item != null && item.IsSelected && lb.SelectedItems.Count > 1)
            {
                _suppressCurrentSelectionOnClick = true;
                e.Handled = true;
            }
        }

        private void CurrentRows_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_suppressCurrentSelectionOnClick) return;
            _suppressCurrentSelectionOnClick = false;

            var lb = (ListBox)sender;
            var item = FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (item?.DataContext != null)
                lb.SelectedItem = item.DataContext;
        }

        /// <summary>
        /// Rows are dragged in selection order as List&lt;CurrentRowItem&gt;. HandleRowReorderDrop
        /// and CurrentDropZone_Drop put them back into on-screen order, while TreeArea_Drop only
        /// removes them.
        /// </summary>
        private void CurrentRows_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;

            var current = e.GetPosition(null);
            if (Math.Abs(current.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(current.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // See matching comment in TreeFile_PreviewMouseMove.
            _suppressCurrentSelectionOnClick = false;

            var lb = (ListBox)sender;
            var dragged = lb.SelectedItems.Cast<CurrentRowItem>().ToList();
            if (dragged.Count == 0) return;
            DragDrop.DoDragDrop(lb, dragged, DragDropEffects.Move);
        }

        // ---- Loose keyword matching ----

        /// <summary>
        /// The search text is split on spaces, tabs, hyphens, underscores, dots and commas.
        /// Keywords shorter than 2 characters are ignored; a name matches when it contains any
        /// remaining keyword (case-insensitive). No usable keywords means everything matches.
        /// </summary>
        private static readonly char[] SearchKeywordSeparators = { ' ', '\t', '-', '_', '.', ',' };
        /// <summary>
        /// Example: "site-plan.v2" gives the keywords site, plan and v2, so "Site notes.pdf"
        /// matches; "a b" leaves no keyword of two or more characters and matches everything.
        /// </summary>
        private static bool MatchesLooseSearch(string fileName, string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText)) return true;

            var keywords = searchText.Split(SearchKeywordSeparators, StringSplitOptions.RemoveEmptyEntries)
                                     .Where(k => k.Length >= 2)
                                     .ToList();
            if (keywords.Count == 0) return true;

            return keywords.Any(k => fileName.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // ---- Commit to Current — the one place files are copied/deleted on disk ----

        private async void CommitToCurrent_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedCategory == null)
            {
                MessageBox.Show("Select a category first.", "Commit to Current", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The plan and its warnings are built from the selected category alone; an empty plan
            // stops before any preview is shown.
            var actions = IncomingCommit.BuildCommitPlan(_selectedCategory, out var warnings);
            if (actions.Count == 0)
            {
                MessageBox.Show("Nothing to commit yet — add some files to Current first.", "Commit to Current", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var preview = new CommitPreviewWindow(actions, warnings) { Owner = this };
            // Only a true result from the preview dialog continues; cancelling or closing it
            // commits nothing.
            if (preview.ShowDialog() != true) return;

            MainContent_Grid.IsEnabled = false;
            // Progress<T> is created on the UI thread, so messages reported from the worker are
            // posted back to that thread before Status_TB is set.
            var progress = new Progress<string>(msg => Status_TB.Text = msg);
            try
            {
                // Runs the plan on a worker thread. The grid stays disabled until finally, whether
                // the commit succeeds, partly fails or throws. Failures are listed one per line,
                // and the copied count is the action count minus the failure count.
                var failures = await System.Threading.Tasks.Task.Run(() => IncomingCommit.ExecuteCommitPlan(actions, progress));
                if (failures.Count == 0)
                {
                    Status_TB.Text = "Commit complete.";
                    MessageBox.Show($"Copied {actions.Count} file(s) into Current.", "Commit to Current", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    Status_TB.Text = $"Commit finished with {failures.Count} failure(s).";
                    MessageBox.Show(
                        $"Copied {actions.Count - failures.Count} of {actions.Count} file(s).\n\n" +
                        $"{failures.Count} failed:\n" + string.Join("\n", failures),
                        "Commit to Current — Partial Success", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Status_TB.Text = "Commit failed.";
                MessageBox.Show("Commit failed:\n" + ex.Message, "Commit to Current", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                MainContent_Grid.IsEnabled = true;
            }
        }

        private static string ExtOf(string filePath)
        {
            return (Path.GetExtension(filePath ?? "")).TrimStart('.').ToUpperInvariant();
        }

        /// <summary>
        /// The save is awaited before the window closes, so the dialog returns true only after it
        /// completes.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            await TimeSheetPrompt.SaveIncomingCatalogAsync(_catalog, _ji);
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closes without saving; edits not already written by an earlier save call are not stored
        /// by this handler.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // ---- Tree display nodes ----

        private class TypeFolderNode
        {
            public string Name { get; set; }
            public string FolderPath { get; set; }
            public bool IsHidden { get; set; }
            /// <summary>
            /// Computed from IsHidden and raises no change notice; RefreshTree builds new nodes
            /// rather than updating an existing one.
            /// </summary>
            public string HideButtonLabel => IsHidden ? "Show" : "Hide";
            public List<DatedFolderNode> DatedFolders { get; set; } = new List<DatedFolderNode>();
        }

        /// <summary>
        /// Raises change notices only for IsProcessed and IsExpanded, so bindings to those two
        /// properties update when they change without a tree rebuild.
        /// </summary>
        private class DatedFolderNode : System.ComponentModel.INotifyPropertyChanged
        {
            public DateTime Date { get; set; }
            public string Scope { get; set; }
            public string FolderPath { get; set; }
            public string DisplayLabel { get; set; }
            private bool _isProcessed;
            public bool IsProcessed
            {
                get => _isProcessed;
                // The setters raise PropertyChanged even when the value is unchanged.
                set { _isProcessed = value; OnChanged(nameof(IsProcessed)); }
            }
            private bool _isExpanded;
            public bool IsExpanded
            {
                get => _isExpanded;
                set { _isExpanded = value; OnChanged(nameof(IsExpanded)); }
            }
            /// <summary>Every file under this folder (recursively, excluding .msg/.eml), found during the scan.</summary>
            public List<string> AllFiles { get; set; } = new List<string>();
            /// <summary>AllFiles minus those already in Current, search-filtered; recomputed on every RefreshTree.</summary>
            public List<FolderFileCandidate> Files { get; set; } = new List<FolderFileCandidate>();

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void OnChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Compared by reference, so HashSets in the drag code treat the same file from two
        /// RefreshTree runs as two different candidates.
        /// </summary>
        private class FolderFileCandidate
        {
            public string FilePath { get; set; }
            public string DisplayLabel { get; set; }
        }

        /// <summary>
        /// One row in the "Current" bucket's ListBox — wraps a CurrentFileEntry with the
        /// "[Tag] FileName"/date display text and the drop-highlight/insert-indicator state.
        /// </summary>
        private class CurrentRowItem : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// The catalog entry this row wraps. Edits through it change CurrentFiles directly, and
            /// the Remove and IndexOf calls on CurrentFiles find the entry by this reference.
            /// </summary>
            public CurrentFileEntry Entry { get; set; }

            private string _fileLabel;
            public string FileLabel
            {
                get => _fileLabel;
                set { _fileLabel = value; OnChanged(nameof(FileLabel)); }
            }

            private string _dateLabel;
            public string DateLabel
            {
                get => _dateLabel;
                set { _dateLabel = value; OnChanged(nameof(DateLabel)); }
            }

            /// <summary>
            /// Set while a file drag would overwrite this row.
            /// </summary>
            private bool _isDropHighlighted;
            public bool IsDropHighlighted
            {
                get => _isDropHighlighted;
                set { _isDropHighlighted = value; OnChanged(nameof(IsDropHighlighted)); }
            }

            /// <summary>
            /// Set on the row next to which a drop would insert.
            /// </summary>
            private bool _isInsertNeighborHighlighted;
            public bool IsInsertNeighborHighlighted
            {
                get => _isInsertNeighborHighlighted;
                set { _isInsertNeighborHighlighted = value; OnChanged(nameof(IsInsertNeighborHighlighted)); }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void OnChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        private class TagChipItem
        {
            public string Label { get; set; }
            /// <summary>Null for the synthetic "All" chip, which can't be removed.</summary>
            public string TagName { get; set; }
            public bool CanRemove => TagName != null;
        }
    }
}

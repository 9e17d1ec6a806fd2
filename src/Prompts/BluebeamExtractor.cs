/*
 * Reads markup annotations directly from a PDF's bytes, lets the user filter them by subject and
 * type, previews them in a grid, and exports them to Excel workbooks with ClosedXML. Loading a
 * file runs ScanMarkups. That calls ParseMarkupsFromPdf, which rebuilds the PDF object table,
 * resolves the page tree, detects a drawing scale and turns each annotation into a MarkupRow with
 * transformed, scaled vertices. The rows are kept in _allMarkups, and BuildFilteredList applies
 * the subject and type checkboxes to them for both RefreshPreview and Export_Click. The scale
 * override, origin offsets and default dimension offset are read only while parsing, so changing
 * them alters coordinates only after the PDF is loaded again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace LittleHelper.Prompts
{
    public partial class BluebeamExtractor : Window
    {
        /// <summary>
        /// Path of the loaded PDF: null until LoadPdf accepts a file, and null again after
        /// ClearFile_Click. Export_Click reads it for the default output folder and the base file
        /// name, and WriteSummarySheet reads it for the source name. In the code shown, only
        /// LoadPdf enables the export button, through SetControlsEnabled(true).
        /// </summary>
        private string _pdfPath = null;
        /// <summary>
        /// Folder chosen in BrowseOutput_Click. When it is null or empty, Export_Click writes next
        /// to the PDF. ClearFile_Click leaves it untouched, so a chosen folder carries over to the
        /// next file.
        /// </summary>
        private string _outputFolder = null;

        // Holds all markups found in PDF
        private List<MarkupRow> _allMarkups = new();
        // Preview list for the DataGrid
        private ObservableCollection<MarkupPreviewItem> _previewItems =
            new ObservableCollection<MarkupPreviewItem>();
        // Subjects list for filter checkboxes
        private ObservableCollection<SubjectItem> _subjectItems =
            new ObservableCollection<SubjectItem>();

        public BluebeamExtractor()
        {
            InitializeComponent();
            // Both ObservableCollections are bound once here. Later scans clear and refill these
            // same instances, so the list controls update without being rebound.
            MarkupPreviewList.ItemsSource = _previewItems;
            SubjectCheckList.ItemsSource = _subjectItems;
            // Fills the scale label from whatever ratio the override box starts with, before any
            // PDF is loaded.
            UpdateScalePtsLabel();
        }

        // ── Window chrome ─────────────────────────────────────────────

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        { if (e.ChangedButton == MouseButton.Left) DragMove(); }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        { Close(); }

        private void MinimizeBtn_Click(object sender, RoutedEventArgs e)
        { WindowState = WindowState.Minimized; }

        // ── PDF Loading ───────────────────────────────────────────────

        private void BrowsePdf_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select PDF",
                Filter = "PDF Files (*.pdf)|*.pdf"
            };
            // ShowDialog returns a nullable bool, so only an explicit true loads a file.
            // Cancelling keeps the current file and its markups.
            if (dlg.ShowDialog() == true)
                LoadPdf(dlg.FileName);
        }

        // ── Scale override ────────────────────────────────────────────

        private void ScaleOverride_Changed(object sender, RoutedEventArgs e)
        {
            if (ScaleOverrideBox == null) return; // fires during InitializeComponent before controls exist
            // The box is editable only while the checkbox is ticked. The typed ratio is read again
            // at parse time, so toggling here does not re-transform markups already scanned.
            bool enabled = ChkOverrideScale.IsChecked == true;
            ScaleOverrideBox.IsEnabled = enabled;
            UpdateScalePtsLabel();
        }

        private void ScaleOverrideBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateScalePtsLabel();
        }

        /// <summary>
        /// Converts the displayed ratio (e.g. 200 in "1:200") to the PDF coordinate
        /// scale factor (0.0003527778 * ratio) and updates the live scale label.
        /// </summary>
        private void UpdateScalePtsLabel()
        {
            // Same guard as in ScaleOverride_Changed: TextChanged and the constructor's call can
            // run before one of the two controls exists.
            if (ScalePtsLabel == null || ScaleOverrideBox == null) return;
            if (double.TryParse(ScaleOverrideBox.Text, out double ratio) && ratio > 0)
            {
                // Example: a ratio of 200 gives 0.0003527778 × 200 ≈ 0.0705556, shown as
                // "0.0705556)". The label text always ends with a closing parenthesis.
                double scaleC = RatioToScale(ratio);
                ScalePtsLabel.Text = $"{scaleC:G6})";
            }
            else
            {
                // Zero, negative numbers and text that does not parse in the current culture all
                // show "invalid)".
                ScalePtsLabel.Text = "invalid)";
            }
        }

        // ── Drag and drop ─────────────────────────────────────────────

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the copy effect; any other drag data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            // The border takes the accent brush while a drag hovers. DragLeave and Drop both
            // restore the normal BorderBrush.
            DropZone.BorderBrush = (Brush)FindResource("AccentBrush");
        }

        private void DropZone_DragLeave(object sender, DragEventArgs e)
        {
            DropZone.BorderBrush = (Brush)FindResource("BorderBrush");
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            DropZone.BorderBrush = (Brush)FindResource("BorderBrush");
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first name ending in .pdf, in any case, is used and other dropped files
                // are ignored. A drop with no PDF only changes the status text.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                var pdf = files?.FirstOrDefault(f =>
                    f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
                if (pdf != null) LoadPdf(pdf);
                else SetStatus("Please drop a valid .pdf file.");
            }
        }

        private void LoadPdf(string path)
        {
            // A path that does not exist returns silently, keeping the previous file and its
            // markups.
            if (!File.Exists(path)) return;
            _pdfPath = path;
            PdfPathBox.Text = path;
            PdfPathBox.Foreground = (Brush)FindResource("TextBrush");
            DropZoneHintText.Text = Path.GetFileName(path);
            SetStatus($"Scanning: {Path.GetFileName(path)}…");
            // ScanMarkups catches its own errors, so the buttons are enabled here even when the
            // scan failed and _allMarkups is empty.
            ScanMarkups();
            SetControlsEnabled(true);
        }

        private void ClearFile_Click(object sender, RoutedEventArgs e)
        {
            // Resets the per-file state, the stats and the preview to their placeholders. The
            // scale override, origin offsets and output folder are left as they are.
            _pdfPath = null;
            _allMarkups.Clear();
            _previewItems.Clear();
            _subjectItems.Clear();
            PdfPathBox.Text = "No file selected";
            PdfPathBox.Foreground = (Brush)FindResource("MutedBrush");
            DropZoneHintText.Text = "Drop a PDF here";
            ShapeCountText.Text = "—";
            LineCountText.Text = "—";
            OtherCountText.Text = "—";
            SubjectCountText.Text = "—";
            PreviewGrid.ItemsSource = null;
            PreviewEmptyState.Visibility = Visibility.Visible;
            RowCountText.Text = string.Empty;
            SetStatus("Ready — load a PDF to begin.");
            SetControlsEnabled(false);
        }

        // ── Scan PDF for markups ──────────────────────────────────────

        private void ScanMarkups()
        {
            // All three collections are cleared first, so a rescan never mixes markups from two
            // files. A parse that throws leaves them empty, because AddRange runs only after
            // ParseMarkupsFromPdf returns.
            _allMarkups.Clear();
            _previewItems.Clear();
            _subjectItems.Clear();

            try
            {
                // The override checkbox and the origin and dimension-offset boxes are read inside
                // this call, so the returned vertices already include any manual scale and
                // offsets.
                var rawRows = ParseMarkupsFromPdf(_pdfPath, out double detectedScale);
                _allMarkups.AddRange(rawRows);

                // Update auto-detected scale display
                string detectedRatio = detectedScale > 0 && detectedScale < 1
                    ? ScaleToRatio(detectedScale) : "not found";
                // Only factors strictly between 0 and 1 count as detected. ReadViewportScale
                // returns 1.0 when it finds nothing, which lands in "not found" here, and so does
                // any factor of 1 or more.
                AutoScaleLabel.Text = $"auto: {detectedRatio}";

                // Populate manual override — derive ratio from detected scale, or default 1000
                if (ChkOverrideScale.IsChecked != true)
                {
                    // Runs only when the override is not ticked, so a ratio the user typed under
                    // the override is kept. Writing the box raises TextChanged, which refreshes
                    // the label.
                    if (detectedScale > 0 && detectedScale < 1)
                    {
                        // This inverts RatioToScale: the same constant divided by the detected
                        // factor gives 1 / ratio. With a factor of 0.0003527778 * 200 the
                        // ratio is 200.
                        double mmPerUnit = 0.0003527778 / detectedScale;  // mm per PDF user unit
                        int ratio = RoundToCommonScale(1.0 / mmPerUnit);  // e.g. 200
                        ScaleOverrideBox.Text = ratio.ToString();
                    }
                    else
                        ScaleOverrideBox.Text = "1000";  // no auto-detection possible — engineering default
                }

                // Called explicitly as well, because the box may not have been written (override
                // ticked) or may already have held the same text.
                UpdateScalePtsLabel();

                // Stats
                string[] shapes = { "Polygon", "PolyLine", "Square", "Circle" };
                string[] otherTypes = { "Dimension", "Leader", "Textbox" };
                // Line gets its own counter, although export later puts lines on the same Markups
                // sheet as the four shape types.
                ShapeCountText.Text = _allMarkups.Count(m => shapes.Contains(m.Type)).ToString();
                LineCountText.Text = _allMarkups.Count(m => m.Type == "Line").ToString();
                OtherCountText.Text = _allMarkups.Count(m => otherTypes.Contains(m.Type)).ToString();

                // Build subject list
                var subjects = _allMarkups
                    .Select(m => string.IsNullOrEmpty(m.Subject) ? "(no subject)" : m.Subject)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(s => s)
                    .ToList();

                // Every subject starts selected, so the first preview shows all markups. Distinct
                // keeps whichever casing appears first. Markups with no subject share the "(no
                // subject)" entry with any markup whose subject is literally that text.
                foreach (var s in subjects)
                    _subjectItems.Add(new SubjectItem { DisplayName = s, IsSelected = true });

                SubjectCountText.Text = subjects.Count.ToString();

                // Full preview (all filters on)
                foreach (var m in _allMarkups.Take(100))
                {
                    // The card list holds only the first 100 markups in page order, while the
                    // counts and the grid cover all of them.
                    string icon = m.Type switch
                    {
                        "Polygon" => "⬡",
                        "PolyLine" => "〰",
                        "Square" => "▭",
                        "Circle" => "⬭",
                        "Line" => "╱",
                        "Dimension" => "📏",
                        "Leader" => "➘",
                        "Textbox" => "📝",
                        _ => "•"
                    };
                    // The background colour groups the types: lines; rectangles and ellipses;
                    // dimensions, leaders and textboxes; and everything else, which covers
                    // polygons and polylines.
                    string tagBg = m.Type == "Line" ? "#3A2A10"
                                 : m.Type == "Square" || m.Type == "Circle" ? "#1A3A2A"
                                 : m.Type == "Dimension" || m.Type == "Leader" || m.Type == "Textbox" ? "#3A1A4A"
                                 : "#1A3A5F";
                    _previewItems.Add(new MarkupPreviewItem
                    {
                        Icon = icon,
                        Label = string.IsNullOrEmpty(m.Subject) ? "(no subject)" : m.Subject,
                        SubLabel = $"p.{m.Page}  {m.PointCount} pts",
                        TypeTag = m.Type.ToUpper(),
                        TagBg = tagBg
                    });
                }

                PreviewEmptyState.Visibility = _allMarkups.Count > 0
                    ? Visibility.Collapsed : Visibility.Visible;
                RowCountText.Text = $"{_allMarkups.Count} markups found";
                SetStatus($"Loaded — {_allMarkups.Count} markups across {subjects.Count} subjects.");
                RefreshPreview();
            }
            catch (Exception ex)
            {
                // The message appears only in the status bar. No dialog is shown, and the rest of
                // the stats keep whatever was set before the error.
                SetStatus($"Error scanning: {ex.Message}");
            }
        }

        // ── Subject filter buttons ────────────────────────────────────

        private void SelectAllSubjects_Click(object sender, RoutedEventArgs e)
        {
            // The preview is refreshed once after every item has changed, instead of once per
            // item.
            foreach (var s in _subjectItems) s.IsSelected = true;
            RefreshPreview();
        }

        private void SelectNoneSubjects_Click(object sender, RoutedEventArgs e)
        {
            // With no subjects selected, BuildFilteredList returns nothing and RefreshPreview
            // shows the empty-state panel.
            foreach (var s in _subjectItems) s.IsSelected = false;
            RefreshPreview();
        }

        // ── Filter / Refresh ──────────────────────────────────────────

        private void FilterCheckBox_Changed(object sender, RoutedEventArgs e)
        { RefreshPreview(); }

        private void RefreshPreview_Click(object sender, RoutedEventArgs e)
        { RefreshPreview(); }

        private void RefreshPreview()
        {
            // Before a PDF is loaded, or when a file yielded no markups, the grid keeps its
            // current columns and contents.
            if (_allMarkups.Count == 0) return;

            var filtered = BuildFilteredList();

            // Build columns for DataGrid
            PreviewGrid.Columns.Clear();

            // Column order here is Type, Subject, Comment, Author, Page, Colour, Layer, Area/Len,
            // Date, then geometry. WriteTypedSheet puts Layer before Page, so changing one order
            // does not change the other.
            AddPreviewColumn("Type", "Type", "0.8*", 70);

            if (ChkSubject.IsChecked == true)
                AddPreviewColumn("Subject", "Subject", "1.2*", 90);
            if (ChkComment.IsChecked == true)
                AddPreviewColumn("Comment", "Comment", "1.2*", 90);
            if (ChkAuthor.IsChecked == true)
                AddPreviewColumn("Author", "Author", "0.8*", 70);
            if (ChkPage.IsChecked == true)
                AddPreviewColumn("Page", "Page", "0.3*", 35);
            if (ChkColor.IsChecked == true)
                AddPreviewColumn("Colour", "Colour", "0.6*", 55);
            if (ChkLayer.IsChecked == true)
                AddPreviewColumn("Layer", "Layer", "0.8*", 70);
            // Binding paths are MarkupRow property names resolved at runtime by WPF. A misspelt
            // path shows empty cells rather than raising an error.
            if (ChkArea.IsChecked == true)
                AddPreviewColumn("Area/Len", "AreaLen", "0.7*", 60);
            if (ChkDate.IsChecked == true)
                AddPreviewColumn("Date", "Date", "0.9*", 80);

            // The geometry column is always present. Here ChkCoords only changes its header text,
            // whereas in the export it decides whether point columns are written.
            AddPreviewColumn("Geometry (" +
                (ChkCoords.IsChecked == true ? "coords on" : "coords off") + ")",
                "VertexSummary", "2*", 120);

            PreviewEmptyState.Visibility = filtered.Count > 0
                ? Visibility.Collapsed : Visibility.Visible;

            // Setting null instead of an empty list leaves the grid blank behind the empty-state
            // panel.
            PreviewGrid.ItemsSource = filtered.Count > 0 ? filtered : null;
            RowCountText.Text = $"{filtered.Count} rows";
            SetStatus($"Preview updated — {filtered.Count} markups match filters.");
        }

        private void AddPreviewColumn(string header, string binding,
            string width, int minWidth)
        {
            // A width string is "number" for pixels or "number*" for star sizing, parsed with the
            // invariant culture so "0.8*" works under comma-decimal locales. Example: "1.2*"
            // becomes 1.2 Star, and "70" would be 70 pixels.
            var col = new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(binding),
                Width = new DataGridLength(
                    double.Parse(width.TrimEnd('*'), CultureInfo.InvariantCulture),
                    width.EndsWith("*") ? DataGridLengthUnitType.Star : DataGridLengthUnitType.Pixel),
                MinWidth = minWidth,
                ElementStyle = new Style(typeof(TextBlock))
                    { Setters = { new Setter(TextBlock.PaddingProperty, new Thickness(8, 4, 8, 4)) } }
            };
            PreviewGrid.Columns.Add(col);
        }

        private List<MarkupRow> BuildFilteredList()
        {
            // Names are matched ignoring case, the same way ScanMarkups grouped them, so each
            // markup is tested against the display name of its subject group.
            var selectedSubjects = _subjectItems
                .Where(s => s.IsSelected)
                .Select(s => s.DisplayName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The checkbox states are read once, before the query runs, rather than once per
            // markup.
            bool wantPoly = ChkPolylines.IsChecked == true;
            bool wantLine = ChkLines.IsChecked == true;
            bool wantRect = ChkRectangles.IsChecked == true;
            bool wantEllp = ChkEllipses.IsChecked == true;
            bool wantDim = ChkDimensions.IsChecked == true;
            bool wantLeader = ChkLeaders.IsChecked == true;
            bool wantText = ChkTextboxes.IsChecked == true;

            // A markup passes only if its subject is selected and its type's checkbox is ticked.
            // Polygon and PolyLine share one checkbox, and a type not listed below passes on its
            // subject alone.
            return _allMarkups.Where(m =>
            {
                string subject = string.IsNullOrEmpty(m.Subject) ? "(no subject)" : m.Subject;
                if (!selectedSubjects.Contains(subject)) return false;

                switch (m.Type)
                {
                    case "Polygon":
                    case "PolyLine": return wantPoly;
                    case "Line": return wantLine;
                    case "Square": return wantRect;
                    case "Circle": return wantEllp;
                    case "Dimension": return wantDim;
                    case "Leader": return wantLeader;
                    case "Textbox": return wantText;
                    default: return true;
                }
            }).ToList();
        }

        // ── Summary sheet checkbox ────────────────────────────────────

        private void ChkSummarySheet_Checked(object sender, RoutedEventArgs e)
        { SummaryTextPanel.Visibility = Visibility.Visible; }

        private void ChkSummarySheet_Unchecked(object sender, RoutedEventArgs e)
        { SummaryTextPanel.Visibility = Visibility.Collapsed; }

        private void SummaryTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Null-checked like the other handlers that can fire before every control exists. The
            // placeholder shows exactly when the box is empty.
            if (SummaryPlaceholder != null)
                SummaryPlaceholder.Visibility =
                    string.IsNullOrEmpty(SummaryTextBox.Text)
                        ? Visibility.Visible : Visibility.Collapsed;
        }

        // ── Browse output folder ──────────────────────────────────────

        private void BrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            // Uses the Windows Forms folder dialog. On cancel the previous folder and path text
            // stay as they were.
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Choose output folder"
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _outputFolder = dlg.SelectedPath;
                OutputPathBox.Text = _outputFolder;
                OutputPathBox.Foreground = (Brush)FindResource("TextBrush");
            }
        }

        // ── EXPORT ────────────────────────────────────────────────────

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            // Export uses the same filter as the grid preview, so the written rows match the grid,
            // not the 100-item card list.
            var filtered = BuildFilteredList();
            if (filtered.Count == 0)
            {
                MessageBox.Show("No markups match the current filters.", "Export",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Without a chosen folder, the files go into the PDF's own folder.
            string outFolder = string.IsNullOrEmpty(_outputFolder)
                ? Path.GetDirectoryName(_pdfPath) : _outputFolder;
            // The timestamp has minute resolution, so two exports of the same PDF within one
            // minute produce the same names. Example: "plan.pdf" exported at 14:05 gives
            // "plan_markups_<yyyyMMdd>_1405".
            string baseName = Path.GetFileNameWithoutExtension(_pdfPath)
                + "_markups_" + DateTime.Now.ToString("yyyyMMdd_HHmm");

            // Each later check overrides the earlier one, and with none ticked everything goes
            // into one workbook.
            string sheetMode = "all";
            if (RbPerPage.IsChecked == true) sheetMode = "page";
            if (RbPerSubject.IsChecked == true) sheetMode = "subject";
            if (RbPerType.IsChecked == true) sheetMode = "type";

            bool createSummary = ChkSummarySheet.IsChecked == true;
            // The notes are trimmed at both ends. Blank notes mean the Summary sheet lists only
            // its metadata rows.
            string summaryText = SummaryTextBox.Text?.Trim() ?? "";

            try
            {
                // For "all" mode — single workbook. For split modes — one workbook
                // per section, because a section can contain several markup types
                // (e.g. a Page section holding Textboxes, Polylines, Dimensions)
                // and each type needs its own sheet with its own column headers.
                var outFilePaths = new List<string>();

                if (sheetMode == "all")
                {
                    string path = Path.Combine(outFolder, baseName + ".xlsx");
                    WriteWorkbookFile(path, "All Markups", filtered,
                        createSummary, summaryText, filtered.Count);
                    outFilePaths.Add(path);
                }
                else
                {
                    var sections = BuildSections(filtered, sheetMode);
                    foreach (var (sectionName, sectionRows) in sections)
                    {
                        // Example: section "Page 3" adds "_Page_3" and "(no subject)" adds
                        // "_(no_subject)" to the file name.
                        string sectionSuffix = "_" + SafeFileNamePart(sectionName);
                        string path = Path.Combine(outFolder, baseName + sectionSuffix + ".xlsx");
                        // totalRows is the full filtered count, so each split file's summary shows
                        // both its own share and the overall total.
                        WriteWorkbookFile(path, sectionName, sectionRows,
                            createSummary, summaryText, filtered.Count);
                        outFilePaths.Add(path);
                    }
                }

                string fileList = string.Join("\n", outFilePaths.Select(f => "  • " + Path.GetFileName(f)));
                SetStatus($"Exported {filtered.Count} markups → {outFilePaths.Count} file(s)");
                MessageBox.Show(
                    $"Export complete — {outFilePaths.Count} file(s) written:\n\n{fileList}\n\nFolder:\n{outFolder}",
                    "Export Successful", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any file or workbook error stops the loop. Files already saved earlier in this
                // export stay on disk.
                MessageBox.Show($"Export failed:\n{ex.Message}", "Export Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes one .xlsx containing all four type sheets (Markups / Dimensions /
        /// Leaders / Textboxes) for the given set of rows. Empty type groups are
        /// skipped. Always writes at least an empty Markups sheet so Excel will
        /// open the file even if the selection is empty.
        /// </summary>
        private void WriteWorkbookFile(string outPath, string sectionName,
            List<MarkupRow> sectionRows, bool includeSummary, string summaryText, int totalRows)
        {
            // Line is grouped with the closed shapes, so lines share the Markups sheet and its
            // Area/Length column. The sheet order in a file is Summary, Markups, Dimensions,
            // Leaders, Textboxes, each added only when it has rows.
            var shapeTypes = new HashSet<string>
                { "Polygon", "PolyLine", "Line", "Square", "Circle" };

            var shapeRows    = sectionRows.Where(r => shapeTypes.Contains(r.Type)).ToList();
            var dimRows      = sectionRows.Where(r => r.Type == "Dimension").ToList();
            var leaderRows   = sectionRows.Where(r => r.Type == "Leader").ToList();
            var textboxRows  = sectionRows.Where(r => r.Type == "Textbox").ToList();

            using var wb = new XLWorkbook();

            // The Summary sheet is added first, so it becomes the first tab. It also counts toward
            // the worksheet check below, so a file with a summary and no rows gets no empty
            // Markups sheet.
            if (includeSummary)
                WriteSummarySheet(wb, summaryText, sectionRows.Count, sectionName, totalRows);

            if (shapeRows.Count > 0)
                WriteTypedSheet(wb, "Markups", shapeRows,
                    commentHeader: "Comment", includeAreaLen: true);

            // The Dimensions, Leaders and Textboxes sheets relabel the comment column and omit
            // Area/Length.
            if (dimRows.Count > 0)
                WriteTypedSheet(wb, "Dimensions", dimRows,
                    commentHeader: "Measurement", includeAreaLen: false);

            if (leaderRows.Count > 0)
                WriteTypedSheet(wb, "Leaders", leaderRows,
                    commentHeader: "Label", includeAreaLen: false);

            // Only the Textboxes sheet gets a Rotation column, because ParseMarkupsFromPdf sets
            // TextRotation only for textboxes.
            if (textboxRows.Count > 0)
                WriteTypedSheet(wb, "Textboxes", textboxRows,
                    commentHeader: "Text", includeAreaLen: false,
                    includeRotation: true);

            // Always write at least one sheet — a workbook with zero worksheets
            // cannot be saved.
            if (wb.Worksheets.Count == 0)
                WriteTypedSheet(wb, "Markups", new List<MarkupRow>(),
                    commentHeader: "Comment", includeAreaLen: true);

            // The using declaration disposes the workbook when the method returns, whether or not
            // saving succeeded.
            wb.SaveAs(outPath);
        }

        private void WriteSummarySheet(XLWorkbook wb, string summaryText,
            int rowsInFile, string sectionName, int totalRows)
        {
            // Layout: five label/value rows, then, if notes were given, a blank row, a bold
            // "Notes" heading and one row per line of the notes.
            var summarySheet = wb.Worksheets.Add("Summary");
            int r = 1;
            summarySheet.Cell(r, 1).Value = "Generated";
            // The generation time is local time, written day-first.
            summarySheet.Cell(r, 2).Value = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
            r++;
            summarySheet.Cell(r, 1).Value = "Source file";
            summarySheet.Cell(r, 2).Value = Path.GetFileName(_pdfPath);
            r++;
            summarySheet.Cell(r, 1).Value = "Section";
            summarySheet.Cell(r, 2).Value = sectionName;
            r++;
            summarySheet.Cell(r, 1).Value = "Markups in this file";
            summarySheet.Cell(r, 2).Value = rowsInFile;
            r++;
            summarySheet.Cell(r, 1).Value = "Total markups exported";
            summarySheet.Cell(r, 2).Value = totalRows;
            r++;

            if (!string.IsNullOrEmpty(summaryText))
            {
                r++;
                var notesCell = summarySheet.Cell(r, 1);
                notesCell.Value = "Notes";
                notesCell.Style.Font.Bold = true;
                r++;
                // Splitting on '\n' and trimming each trailing '\r' handles both CRLF and LF line
                // endings from the text box.
                foreach (var line in summaryText.Split('\n'))
                {
                    summarySheet.Cell(r, 1).Value = line.TrimEnd('\r');
                    r++;
                }
            }

            summarySheet.Column(1).Style.Font.Bold = false;
            summarySheet.Cell(1, 1).WorksheetColumn().Width = 22;
            summarySheet.Columns().AdjustToContents();
        }

        private void WriteTypedSheet(XLWorkbook wb, string sheetName,
            List<MarkupRow> rows, string commentHeader,
            bool includeAreaLen, bool includeRotation = false)
        {
            // The name goes through SafeSheetName so it meets Excel's sheet-name rules.
            var ws = wb.Worksheets.Add(SafeSheetName(sheetName));

            // maxVerts is taken over this sheet's rows only, so different sheets, and different
            // files, can have different numbers of point columns.
            int maxVerts = rows.Count > 0
                ? rows.Max(r => r.PointCount) : 0;

            // The header list and the per-row writes below must add columns under the same
            // conditions and in the same order, or values land under the wrong headings.
            var headers = new List<string> { "Type" };
            if (ChkSubject.IsChecked == true)
                headers.Add("Subject");
            if (ChkComment.IsChecked == true)
                headers.Add(commentHeader);
            if (ChkAuthor.IsChecked == true)
                headers.Add("Author");
            if (ChkLayer.IsChecked == true)
                headers.Add("Layer");
            if (ChkPage.IsChecked == true)
                headers.Add("Page");
            if (ChkColor.IsChecked == true)
                headers.Add("Colour");
            // Area/Length appears only when the caller asks for it, which only the Markups sheet
            // does, and only if ChkArea is ticked.
            if (includeAreaLen)
            {
                if (ChkArea.IsChecked == true)
                    headers.Add("Area/Length");
            }
            if (ChkDate.IsChecked == true)
                headers.Add("Date");
            if (includeRotation)
                headers.Add("Rotation");

            // Each vertex gets an X and a Y column. Example: rows with 4 and 2 points give
            // Point1_X through Point4_Y, eight columns in all.
            if (ChkCoords.IsChecked == true)
            {
                for (int v = 1; v <= maxVerts; v++)
                {
                    headers.Add($"Point{v}_X");
                    headers.Add($"Point{v}_Y");
                }
            }

            for (int i = 0; i < headers.Count; i++)
            {
                var cell = ws.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#1E2D4A");
                cell.Style.Font.FontColor = XLColor.White;
            }

            // Data starts at row 2 under the header. An empty row list leaves only the header row,
            // which is how the fallback sheet in WriteWorkbookFile is produced.
            int ri = 2;
            foreach (var r in rows)
            {
                int col = 1;
                ws.Cell(ri, col++).Value = r.Type;
                if (ChkSubject.IsChecked == true)
                    ws.Cell(ri, col++).Value = r.Subject;
                if (ChkComment.IsChecked == true)
                    ws.Cell(ri, col++).Value = r.Comment;
                if (ChkAuthor.IsChecked == true)
                    ws.Cell(ri, col++).Value = r.Author;
                if (ChkLayer.IsChecked == true)
                    ws.Cell(ri, col++).Value = r.Layer;
                if (ChkPage.IsChecked == true)
                    ws.Cell(ri, col++).Value = r.Page;
                if (ChkColor.IsChecked == true)
                    ws.Cell(ri, col++).Value = r.Colour;
                if (includeAreaLen)
                {
                    if (ChkArea.IsChecked == true)
                        ws.Cell(ri, col++).Value = r.AreaLen;
                }
                if (ChkDate.IsChecked == true)
                    ws.Cell(ri, col++).Value = r.Date;
                // Rounded to two decimals. The angle is in degrees, measured in the output frame
                // after the page transform.
                if (includeRotation)
                    ws.Cell(ri, col++).Value = Math.Round(r.TextRotation, 2);
                if (ChkCoords.IsChecked == true)
                {
                    for (int v = 0; v < maxVerts; v++)
                    {
                        // A row with fewer points than maxVerts advances col by two for each
                        // missing vertex, leaving those cells blank. Example: a 2-point row on a
                        // 4-point sheet leaves Point3 and Point4 empty.
                        if (v < r.PointCount)
                        {
                            ws.Cell(ri, col++).Value = r.Vertices[v].X;
                            ws.Cell(ri, col++).Value = r.Vertices[v].Y;
                        }
                        else
                        {
                            col += 2;
                        }
                    }
                }
                ri++;
            }

            // Freezing row 1 keeps the headers visible while scrolling.
            ws.SheetView.FreezeRows(1);
            ws.Columns().AdjustToContents();
        }

        // ── Split markups into sections ───────────────────────────────

        private List<(string sheetName, List<MarkupRow> rows)> BuildSections(
            List<MarkupRow> rows, string mode)
        {
            // Each section becomes one workbook in Export_Click. Its name is used both for the
            // file-name suffix and for the Section line on the Summary sheet.
            switch (mode)
            {
                case "page":
                    // Pages sort by number, not as text, so "Page 10" comes after "Page 9". A key
                    // whose number does not parse sorts as 0.
                    return rows.GroupBy(r => "Page " + r.Page)
                               .OrderBy(g => int.TryParse(
                                   g.Key.Replace("Page ", ""), out int n) ? n : 0)
                               .Select(g => (g.Key, g.ToList()))
                               .ToList();
                case "subject":
                    // Grouping ignores case, like the subject checkbox list, so subjects differing
                    // only in case share one file instead of overwriting each other's.
                    return rows.GroupBy(r =>
                                string.IsNullOrEmpty(r.Subject) ? "(no subject)" : r.Subject,
                                StringComparer.OrdinalIgnoreCase)
                               .OrderBy(g => g.Key)
                               .Select(g => (g.Key, g.ToList()))
                               .ToList();
                // Sections use the parsed type names, so each type gets its own file holding only
                // the one sheet that type maps to. The files sort alphabetically by type name.
                case "type":
                    return rows.GroupBy(r => r.Type)
                               .OrderBy(g => g.Key)
                               .Select(g => (g.Key, g.ToList()))
                               .ToList();
                // Any other mode returns one section holding every row.
                default:
                    return new List<(string, List<MarkupRow>)>
                    { ("All Markups", rows) };
            }
        }

        // ── Helpers ───────────────────────────────────────────────────

        /// <summary>Strips characters that aren't legal in a Windows filename.</summary>
        private static string SafeFileNamePart(string name)
        {
            // Every character Windows forbids in file names becomes an underscore, as does each
            // space, and leading or trailing underscores are trimmed. Example: "Page 3" gives
            // "Page_3".
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray())
                .Replace(' ', '_').Trim('_');
        }

        private static string SafeSheetName(string name)
        {
            // These are the seven characters Excel forbids in sheet names. The 31-character cut
            // matches Excel's sheet-name length limit, and a blank result becomes "Sheet".
            // Example: "A/B" gives "A_B".
            var invalid = new[] { '\\', '/', '*', '?', ':', '[', ']' };
            string clean = new string(name.Select(c =>
                invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            if (string.IsNullOrWhiteSpace(clean)) clean = "Sheet";
            if (clean.Length > 31) return clean.Substring(0, 31);
            return clean;
        }

        private List<MarkupRow> ParseMarkupsFromPdf(string path, out double detectedScale)
        {
            detectedScale = 1.0;
            // The whole file is read into memory and decoded as code page 1252, a single-byte
            // encoding. Each byte therefore becomes exactly one character, and positions in
            // rawText equal byte offsets in raw, which DecompressObjStream depends on.
            byte[] raw = File.ReadAllBytes(path);
            var latin1 = System.Text.Encoding.GetEncoding(1252);
            string rawText = latin1.GetString(raw);

            // ── 1. Build object map from ALL regular objects ──────────────
            var objMap = new Dictionary<string, string>();
            // Only objects with generation 0 are matched, and each body runs to the next "endobj".
            // A later object with the same number overwrites an earlier one, so the last
            // definition in the file wins.
            foreach (System.Text.RegularExpressions.Match m in
                System.Text.RegularExpressions.Regex.Matches(rawText,
                    @"(\d+) 0 obj(.*?)endobj",
                    System.Text.RegularExpressions.RegexOptions.Singleline))
                objMap[m.Groups[1].Value] = m.Groups[2].Value;

            // ── 1b. Decompress object streams (PDF 1.5 compressed xref) ──
            // Bluebeam and modern PDF writers store dictionaries inside
            // Type/ObjStm streams. These are invisible to the regex above.
            // We must decompress them to find Catalog, Pages and Annot objects.
            foreach (var kv in objMap.ToList())
            {
                string body = kv.Value;
                // Only bodies mentioning /ObjStm are unpacked. Objects taken out of them are added
                // only when no plain object with that number already exists.
                if (!body.Contains("/ObjStm")) continue;
                // Extract /N (object count) and /First (byte offset of objects)
                var nMatch = System.Text.RegularExpressions.Regex.Match(body, @"/N\s+(\d+)");
                var firstMatch = System.Text.RegularExpressions.Regex.Match(body, @"/First\s+(\d+)");
                if (!nMatch.Success || !firstMatch.Success) continue;
                int n = int.Parse(nMatch.Groups[1].Value);
                int first = int.Parse(firstMatch.Groups[1].Value);
                // Locate the raw stream bytes in pdfBytes
                byte[] streamBytes = DecompressObjStream(raw, body, rawText);
                if (streamBytes == null || streamBytes.Length == 0) continue;
                string streamText = latin1.GetString(streamBytes);
                // streamText contains: "objnum offset\n" pairs (N of them) then the objects
                string header = streamText.Length > first
                    ? streamText.Substring(0, first) : streamText;
                string objectsPart = streamText.Length > first
                    ? streamText.Substring(first) : "";
                // Parse the "objnum byteoffset" index pairs
                var pairs = System.Text.RegularExpressions.Regex.Matches(
                    header.Trim(), @"(\d+)\s+(\d+)");
                // Example: a header of "12 0 13 45" puts object 12 at offset 0 and object 13 at
                // offset 45 of objectsPart. Object 12's body is characters 0–44, and 13's runs to
                // the end.
                var offsets = new List<(string num, int off)>();
                foreach (System.Text.RegularExpressions.Match pm in pairs)
                    offsets.Add((pm.Groups[1].Value, int.Parse(pm.Groups[2].Value)));
                for (int i = 0; i < offsets.Count; i++)
                {
                    int start = offsets[i].off;
                    // Offsets past the end are skipped and the last end is clamped, so a truncated
                    // stream still yields the objects it holds.
                    int end = (i + 1 < offsets.Count) ? offsets[i + 1].off : objectsPart.Length;
                    if (start >= objectsPart.Length) continue;
                    end = Math.Min(end, objectsPart.Length);
                    string body2 = objectsPart.Substring(start, end - start);
                    string num2 = offsets[i].num;
                    if (!objMap.ContainsKey(num2)) objMap[num2] = body2;
                }
            }
            // ── 2. Build confirmed page number map (object# -> 1-based page number) ──
            var pageObjNums = ResolvePageTree(objMap);
            var pageNumMap = new Dictionary<string, int>();
            for (int i = 0; i < pageObjNums.Count; i++)
                pageNumMap[pageObjNums[i]] = i + 1;

            // ── 3. Build page geometry map (physical MediaBox + Rotate per page) ──
            var pageGeo = BuildPageGeometry(objMap, pageObjNums);

            // ── 4. Detect scale from viewport NumberFormat ───────────────
            double scaleC = ReadViewportScale(rawText, objMap);
            // detectedScale reports the file's own factor even when the override replaces scaleC
            // just below.
            detectedScale = scaleC;

            // Manual override takes precedence
            if (ChkOverrideScale.IsChecked == true &&
                double.TryParse(ScaleOverrideBox.Text, out double overrideVal) &&
                overrideVal > 0)
                scaleC = RatioToScale(overrideVal);

            // Origin offsets — single global Position Offsets (X, Y)
            double globalOriginX = 0, globalOriginY = 0;
            // Blank or unparsable offsets become 0, because TryParse sets its out value to 0 on
            // failure. The offsets are subtracted in PDF units, before the page transform and
            // scaling.
            double.TryParse(OriginOffsetXBox.Text, out globalOriginX);
            double.TryParse(OriginOffsetYBox.Text, out globalOriginY);

            // ── 5. Walk every annotation object ─────────────────────────
            var rows = new List<MarkupRow>();

            foreach (var kv in objMap)
            {
                string body = kv.Value;
                // Only these six annotation subtypes are read. The \b keeps a longer name that
                // merely starts with one of them from matching.
                var subtypeM = System.Text.RegularExpressions.Regex.Match(
                    body, @"/Subtype\s*/(?<t>Polygon|PolyLine|Line|Square|Circle|FreeText)\b");
                if (!subtypeM.Success) continue;

                string type = subtypeM.Groups["t"].Value;

                // Detect Leader: FreeText with /CL = leader line array
                // In PDF, Textbox and Leader are both FreeText.
                // The /CL key is only present on Leaders.
                bool hasCL = false;
                if (type == "FreeText")
                {
                    hasCL = System.Text.RegularExpressions.Regex.IsMatch(body, @"/CL\s*\[");
                    type = hasCL ? "Leader" : "Textbox";
                }

                // Detect Dimension: Line with /IT = DimMarkupList or similar
                // An /IT naming an arrow marks the line as a Leader.
                if (type == "Line")
                {
                    // An /IT naming a dimension turns the Line into a Dimension, and one naming an
                    // arrow turns it into a Leader. A Line turned into a Leader keeps hasCL false,
                    // so further down it takes the /L branch, not the /CL branch.
                    var itMatch = System.Text.RegularExpressions.Regex.Match(
                        body, @"/IT\s*/(\w+)");
                    string it = itMatch.Success ? itMatch.Groups[1].Value : "";
                    if (it.IndexOf("Dimension", StringComparison.OrdinalIgnoreCase) >= 0)
                        type = "Dimension";
                    else if (it.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0)
                        type = "Leader";
                }

                // Page number
                string pageStr = "1";
                // Annotations without /P, or whose page is not in the resolved tree, are filed
                // under page "1".
                var pageRef = System.Text.RegularExpressions.Regex.Match(body, @"/P\s+(\d+) 0 R");
                if (pageRef.Success)
                {
                    if (pageNumMap.TryGetValue(pageRef.Groups[1].Value, out int pn))
                        pageStr = pn.ToString();
                }

                // Get confirmed page geometry (MediaBox + Rotate resolved up the tree)
                double rawWf, rawHf; int pageRotate;
                // Geometry is looked up by the page-number string. When there is no entry,
                // including when the page tree could not be resolved at all, a fixed default size
                // with no rotation is used.
                if (!pageGeo.TryGetValue(pageStr, out var geoEntry))
                {
                    // Fallback: default page size, no rotation
                    rawWf = 1684.08; rawHf = 2383.92; pageRotate = 0;
                }
                else
                {
                    rawWf = geoEntry.rawW; rawHf = geoEntry.rawH; pageRotate = geoEntry.rotate;
                }

                // Metadata
                string subject = ReadPdfStringOrHex(body, "Subj");
                // Subject, author and comment come from /Subj, /T and /Contents, read as literal
                // or hex strings. A missing key gives an empty string.
                string author = ReadPdfStringOrHex(body, "T");
                string comment = ReadPdfStringOrHex(body, "Contents");
                string layerName = ReadLayerName(body, objMap);
                string colour = ReadColour(body);

                string date = "";
                // The date is taken from a literal /CreationDate string up to its first ')' and
                // reformatted by ParsePdfDate.
                var dm = System.Text.RegularExpressions.Regex.Match(body,
                    @"/CreationDate\s*\(([^)]+)\)");
                if (dm.Success) date = ParsePdfDate(dm.Groups[1].Value);

                // Extract geometry into MarkupPoint list
                var points = new List<MarkupPoint>();
                double textRotation = 0.0;

                // PtRot captures this annotation's page size, rotation and scale, so every point
                // of one markup goes through the same transform.
                MarkupPoint PtRot(double px, double py) => TransformPoint(px, py, rawWf, rawHf, pageRotate, scaleC);

                // A textbox is reduced to a single point: the centre of its /Rect after
                // subtracting the origin offsets.
                if (type == "Textbox")
                {
                    var rectM = System.Text.RegularExpressions.Regex.Match(
                        body, @"/Rect\s*\[\s*([\s\d.\-]+?)\s*\]");
                    if (rectM.Success)
                    {
                        double[] v = ParseFloats(rectM.Groups[1].Value);
                        if (v.Length >= 4)
                        {
                            double cx = (v[0] + v[2]) / 2.0 - globalOriginX;
                            double cy = (v[1] + v[3]) / 2.0 - globalOriginY;
                            points.Add(PtRot(cx, cy));
                            // Extract /Rotation — FreeText only, not QuadPoints shapes
                            var rotM = System.Text.RegularExpressions.Regex.Match(
                                body, @"/Rotation\s+(-?[\d.]+)");
                            double pdfRot = rotM.Success ? double.Parse(rotM.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                            // Example: /Rotation 90 on an unrotated page steps to (cx, cy − 1) in
                            // PDF space. The page transform flips Y, so the step points along +Y
                            // in the output, and Atan2 gives 90°. Without /Rotation, textRotation
                            // stays 0.
                            if (pdfRot != 0)
                            {
                                // Step one unit along the negated PDF rotation and measure
                                // the angle after the same page transform
                                double rad = -pdfRot * Math.PI / 180.0;
                                var origin = points[points.Count - 1];
                                var step = PtRot(cx + Math.Cos(rad), cy + Math.Sin(rad));
                                textRotation = Math.Atan2(step.Y - origin.Y, step.X - origin.X) * 180.0 / Math.PI;
                            }
                        }
                    }
                }
                else if (type == "Leader" && hasCL)
                {
                    // The /CL array is read as x,y pairs, and an odd trailing number is ignored.
                    var clM = System.Text.RegularExpressions.Regex.Match(
                        body, @"/CL\s*\[\s*([\s\d.\-]+?)\s*\]",
                        System.Text.RegularExpressions.RegexOptions.Singleline);
                    if (clM.Success)
                    {
                        double[] v = ParseFloats(clM.Groups[1].Value);
                        for (int i = 0; i + 1 < v.Length; i += 2)
                            points.Add(PtRot(v[i] - globalOriginX, v[i + 1] - globalOriginY));
                    }
                }
                else if (type == "Square" || type == "Circle")
                {
                    var rectM = System.Text.RegularExpressions.Regex.Match(
                        body, @"/Rect\s*\[\s*([\s\d.\-]+?)\s*\]");
                    if (rectM.Success)
                    {
                        double[] v = ParseFloats(rectM.Groups[1].Value);
                        if (v.Length >= 4)
                        {
                            // Bluebeam writes /RD [dx dy dx dy] on some shapes:
                            // the inset between /Rect and the drawn outline.
                            double minX = v[0];
                            double minY = v[1];
                            double maxX = v[2];
                            double maxY = v[3];
                            var rdM = System.Text.RegularExpressions.Regex.Match(
                                body, @"/RD\s*\[\s*([\s\d.\-]+?)\s*\]");
                            if (rdM.Success)
                            {
                                double[] rd = ParseFloats(rdM.Groups[1].Value);
                                if (rd.Length >= 4)
                                {
                                    // Example: /Rect [100 100 200 150] with /RD [5 5 5 5] gives
                                    // corners from (105, 105) to (195, 145).
                                    minX += rd[0];
                                    minY += rd[1];
                                    maxX -= rd[2];
                                    maxY -= rd[3];
                                }
                            }
                            // Corners are emitted in the order (min,min), (max,min), (max,max),
                            // (min,max) in PDF space. A circle is represented by the same four
                            // corners of its box.
                            points.Add(PtRot(minX - globalOriginX, minY - globalOriginY));
                            points.Add(PtRot(maxX - globalOriginX, minY - globalOriginY));
                            points.Add(PtRot(maxX - globalOriginX, maxY - globalOriginY));
                            points.Add(PtRot(minX - globalOriginX, maxY - globalOriginY));
                        }
                    }
                }
                else
                {
                    // A body with /Vertices uses that array; otherwise /L is read. The Singleline
                    // option lets the array span several lines.
                    bool hasVertices = System.Text.RegularExpressions.Regex.IsMatch(body, @"/Vertices\s*\[");
                    string arrKey = hasVertices ? "Vertices" : "L";
                    var arrM = System.Text.RegularExpressions.Regex.Match(
                        body, $@"/{arrKey}\s*\[\s*([\s\d.\-]+?)\s*\]",
                        System.Text.RegularExpressions.RegexOptions.Singleline);
                    if (arrM.Success)
                    {
                        double[] v = ParseFloats(arrM.Groups[1].Value);
                        for (int i = 0; i + 1 < v.Length; i += 2)
                            points.Add(PtRot(v[i] - globalOriginX, v[i + 1] - globalOriginY));

                        if (type == "Dimension" && v.Length >= 4)
                        {
                            // Offset point: from the midpoint of the measured line,
                            // perpendicular to it by /LL (leader line length in PDF units).
                            double dimX1 = v[0], dimY1 = v[1];
                            double dimX2 = v[2], dimY2 = v[3];

                            double ddx = dimX2 - dimX1;
                            double ddy = dimY2 - dimY1;
                            double dlen = Math.Sqrt(ddx * ddx + ddy * ddy);

                            // A zero-length dimension gets no offset point and keeps only its two
                            // endpoints.
                            if (dlen > 1e-9)
                            {
                                // /LL = leader line length in PDF drawing units (not mm)
                                double leaderLen;
                                var llM = System.Text.RegularExpressions.Regex.Match(
                                    body, @"/LL\s+(-?[\d.]+)");
                                if (llM.Success) leaderLen = double.Parse(llM.Groups[1].Value, CultureInfo.InvariantCulture);
                                else
                                {
                                    double cfgOffsetMm = 300;
                                    // Without /LL, the box value in millimetres is divided by 1000
                                    // and by scaleC to give PDF units: with 300 and scaleC
                                    // 0.0705556 that is about 4.25. If the box does not parse,
                                    // TryParse leaves 0 and the offset point lands on the
                                    // midpoint.
                                    double.TryParse(DimOffsetDefaultBox?.Text, out cfgOffsetMm);
                                    leaderLen = scaleC > 0
                                        ? (cfgOffsetMm / 1000.0) / scaleC
                                        : 0;
                                }

                                // Example: a line from (0,0) to (10,0) has u = (1,0) and normal n
                                // = (0,−1). With /LL 20, the offset point is (5,−20) before the
                                // origin offsets and transform.
                                double ux = ddx / dlen, uy = ddy / dlen;
                                // Perpendicular to the measured axis
                                double nx = uy, ny = -ux;
                                double midX = (dimX1 + dimX2) / 2.0;
                                double midY = (dimY1 + dimY2) / 2.0;

                                double p2x = midX + nx * leaderLen;
                                double p2y = midY + ny * leaderLen;
                                points.Add(PtRot(p2x - globalOriginX, p2y - globalOriginY));
                            }
                        }
                    }
                }

                // An annotation whose geometry could not be read is dropped entirely, so it
                // appears in no count, preview or export.
                if (points.Count == 0) continue;

                rows.Add(new MarkupRow
                {
                    Type = type,
                    Subject = subject,
                    Author = author,
                    Comment = comment,
                    Layer = layerName,
                    Colour = colour,
                    Date = date,
                    Page = pageStr,
                    Vertices = points,
                    AreaLen = MarkupRow.MeasureAreaLen(type, points),
                    TextRotation = textRotation
                });
            }

            // Sort by page number
            return rows.OrderBy(r =>
            {
                // OrderBy is a stable sort, so markups on the same page keep the order in which
                // they were found. A page string that does not parse sorts as 0.
                int.TryParse(r.Page, out int pg);
                return pg;
            }).ToList();
        }

        // ── PDF object stream decompression ──────────────────────────
        /// <summary>
        /// Locates and inflates the stream inside a Type/ObjStm object body.
        /// Returns the decompressed bytes, or null on failure.
        /// Handles both FlateDecode and uncompressed streams.
        /// </summary>
        private static byte[] DecompressObjStream(byte[] pdfBytes, string objBody, string raw)
        {
            // Any exception returns null, and ParseMarkupsFromPdf then skips that object stream.
            try
            {
                // Find the /Length value
                var lenM = System.Text.RegularExpressions.Regex.Match(objBody, @"/Length\s+(\d+)");
                if (!lenM.Success) return null;
                int length = int.Parse(lenM.Groups[1].Value);

                // Find this object's header line in the raw text to locate stream start
                // Pattern: "Length N > stream\r\n" or "Length N >stream\n"
                // We find the stream by looking for "stream" keyword after the dict end
                string objStart = objBody.Length > 60 ? objBody.Substring(0, 60) : objBody;
                // objBody itself starts with the dict content (number was consumed by outer regex)
                // Find its position in raw by content match
                objStart = objStart.TrimStart();
                if (objStart.Length == 0) return null;
                // Uses the first occurrence of the body's opening text anywhere in the file.
                // Because rawText holds one character per byte, bodyPos is also a byte offset into
                // pdfBytes.
                int bodyPos = raw.IndexOf(objStart, StringComparison.Ordinal);
                if (bodyPos < 0) return null;

                // Find "stream" keyword after the dict
                int streamKw = raw.IndexOf("stream", bodyPos, StringComparison.Ordinal);
                if (streamKw < 0) return null;

                // Skip "stream" + line ending (\r\n or \n)
                int dataStart = streamKw + 6;
                // "stream" is six characters long. An optional CR and then an optional LF after it
                // are skipped to reach the first data byte.
                if (dataStart < raw.Length && raw[dataStart] == '\r') dataStart++;
                if (dataStart < raw.Length && raw[dataStart] == '\n') dataStart++;

                // Read compressed bytes
                if (dataStart + length > pdfBytes.Length) return null;

                // Try zlib (skip 2-byte header) then raw DEFLATE
                byte[] result = TryDeflate(pdfBytes, dataStart + 2, length - 2);
                // The second try reads the same span without skipping, for data that has no zlib
                // header.
                if (result == null)
                    result = TryDeflate(pdfBytes, dataStart, length);
                return result;
            }
            catch { return null; }
        }

        private static byte[] TryDeflate(byte[] src, int offset, int count)
        {
            try
            {
                // An out-of-range or empty span returns null before any stream is created.
                if (offset < 0 || count <= 0 || offset + count > src.Length) return null;
                using var ms = new System.IO.MemoryStream(src, offset, count);
                using var ds = new System.IO.Compression.DeflateStream(ms,
                    System.IO.Compression.CompressionMode.Decompress);
                using var out2 = new System.IO.MemoryStream();
                // Corrupt compressed data surfaces as an exception during the copy and becomes
                // null.
                ds.CopyTo(out2);
                return out2.ToArray();
            }
            catch { return null; }
        }

        // ── Layer name resolution via /OC obj graph ────────────────────
        private static string ReadLayerName(string annotBody,
            Dictionary<string, string> objMap)
        {
            // /OC N 0 R → OCG object → /Name (LayerName)
            var ocRef = System.Text.RegularExpressions.Regex.Match(annotBody,
                @"/OC\s+(\d+) 0 R");
            // An annotation without an /OC reference, or whose reference is missing from objMap,
            // has no layer.
            if (!ocRef.Success) return "";
            if (!objMap.TryGetValue(ocRef.Groups[1].Value, out string ocgBody))
                return "";
            // Direct /Name on the OCG
            var nameM = System.Text.RegularExpressions.Regex.Match(
                ocgBody, @"/Name\s*\(([^)]*)\)");
            // Only a literal-string /Name is read. A hex-encoded name falls through to the checks
            // below.
            if (nameM.Success) return nameM.Groups[1].Value.Trim();
            // OC mediation dictionary — check /OCGs array inside the mediation obj
            var ocgsM = System.Text.RegularExpressions.Regex.Match(
                ocgBody, @"/OCGs\s*\[([^\]]+)\]");
            // For a membership dictionary, only the first group referenced in /OCGs supplies the
            // name.
            if (ocgsM.Success)
            {
                var firstRef = System.Text.RegularExpressions.Regex.Match(
                    ocgsM.Groups[1].Value, @"(\d+) 0 R");
                if (firstRef.Success &&
                    objMap.TryGetValue(firstRef.Groups[1].Value, out string ocgBody2))
                {
                    var nm2 = System.Text.RegularExpressions.Regex.Match(
                        ocgBody2, @"/Name\s*\(([^)]*)\)");
                    if (nm2.Success) return nm2.Groups[1].Value.Trim();
                }
            }
            return "";
        }

        // ── Page tree resolution (Catalog → Pages → Kids) ────────────
        private List<string> ResolvePageTree(Dictionary<string, string> objMap)
        {
            // Find catalog
            var catalog = objMap.Values
                .FirstOrDefault(b => b.Contains("/Type/Catalog") || b.Contains("/Type /Catalog"));
            // The catalog is the first object whose text contains "/Type/Catalog" or "/Type
            // /Catalog". With no catalog or no /Pages reference the list is empty, and every
            // markup is then filed under page 1 with the default geometry.
            if (catalog == null) return new List<string>();

            var pagesRef = System.Text.RegularExpressions.Regex.Match(catalog, @"/Pages\s+(\d+) 0 R");
            if (!pagesRef.Success) return new List<string>();

            var result = new List<string>();
            WalkPageTree(pagesRef.Groups[1].Value, objMap, result);
            return result;
        }

        private void WalkPageTree(string objNum, Dictionary<string, string> objMap,
            List<string> pages)
        {
            if (!objMap.TryGetValue(objNum, out string body)) return;

            // Match both /Type/Pages and /Type/Page exactly — not /Type/Pages when looking for pages
            var typeM = System.Text.RegularExpressions.Regex.Match(body, @"/Type\s*/(\w+)");
            string typeName = typeM.Success ? typeM.Groups[1].Value : "";

            // Leaves are added as the depth-first walk reaches them in /Kids order, which gives
            // document page order.
            if (typeName == "Page")
            {
                pages.Add(objNum);
                return;
            }
            if (typeName == "Pages")
            {
                // Scan all "N 0 R" references in the /Kids array
                var kidsM = System.Text.RegularExpressions.Regex.Match(body,
                    @"/Kids\s*\[(.*?)\]", System.Text.RegularExpressions.RegexOptions.Singleline);
                // Kids are matched as "N 0 R" references, so only generation-0 objects are
                // followed. A kid missing from objMap is skipped silently.
                if (kidsM.Success)
                {
                    var kids = System.Text.RegularExpressions.Regex.Matches(
                        kidsM.Groups[1].Value, @"(\d+) 0 R");
                    foreach (System.Text.RegularExpressions.Match k in kids)
                        WalkPageTree(k.Groups[1].Value, objMap, pages);
                }
            }
        }

        // ── Build page geometry: MediaBox + Rotate per page ───────────
        /// <summary>
        /// Returns rawW (PDF width), rawH (PDF height), rotate (page /Rotate)
        /// for every page number, independent of the preview.
        /// </summary>
        private Dictionary<string, (double rawW, double rawH, int rotate)>
            BuildPageGeometry(Dictionary<string, string> objMap,
                              List<string> pageObjNums)
        {
            // First find document-level defaults (from the Pages root object)
            double defW = 1684.08, defH = 2383.92;
            int defRotate = 0;
            // Defaults come from the first object whose text contains "/Type/Pages" or "/Type
            // /Pages". If it has no /MediaBox, the fixed default size stays.
            foreach (var v in objMap.Values)
            {
                if (v.Contains("/Type/Pages") || v.Contains("/Type /Pages"))
                {
                    var mb = System.Text.RegularExpressions.Regex.Match(v,
                        @"/MediaBox\s*\[\s*(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)");
                    if (mb.Success)
                    {
                        // Width and height are absolute differences of the box corners, so swapped
                        // or negative corners still give positive sizes. Example: [0 0 612 792]
                        // gives 612 by 792.
                        defW = Math.Abs(double.Parse(mb.Groups[3].Value, CultureInfo.InvariantCulture) - double.Parse(mb.Groups[1].Value, CultureInfo.InvariantCulture));
                        defH = Math.Abs(double.Parse(mb.Groups[4].Value, CultureInfo.InvariantCulture) - double.Parse(mb.Groups[2].Value, CultureInfo.InvariantCulture));
                    }
                    var ro = System.Text.RegularExpressions.Regex.Match(v, @"/Rotate\s+(-?\d+)");
                    if (ro.Success) defRotate = int.Parse(ro.Groups[1].Value) % 360;
                    break;
                }
            }

            // Now walk each page object in order — assign 1-based page indices
            var result = new Dictionary<string, (double, double, int)>();
            for (int i = 0; i < pageObjNums.Count; i++)
            {
                string pageNum = (i + 1).ToString();
                string? body = null;
                // A page object missing from objMap is parsed as an empty string, so it takes the
                // defaults.
                if (!objMap.TryGetValue(pageObjNums[i], out body)) { }
                string raw = body ?? "";

                var mb = System.Text.RegularExpressions.Regex.Match(raw,
                    @"/MediaBox\s*\[\s*(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)\s+(-?[\d.]+)");
                double w = defW, h = defH;
                if (mb.Success)
                {
                    w = Math.Abs(double.Parse(mb.Groups[3].Value, CultureInfo.InvariantCulture) - double.Parse(mb.Groups[1].Value, CultureInfo.InvariantCulture));
                    h = Math.Abs(double.Parse(mb.Groups[4].Value, CultureInfo.InvariantCulture) - double.Parse(mb.Groups[2].Value, CultureInfo.InvariantCulture));
                }

                var ro = System.Text.RegularExpressions.Regex.Match(raw, @"/Rotate\s+(-?\d+)");
                // Negative rotations are normalized into 0–359. Example: −90 gives ((−90 % 360) +
                // 360) % 360 = 270.
                int rot = ro.Success
                    ? ((int.Parse(ro.Groups[1].Value) % 360) + 360) % 360
                    : defRotate;

                result[pageNum] = (w, h, rot);
            }

            return result;
        }

        // ── Transform point ─────────────────────────────────────────────────
        /// <summary>
        /// Applies the page rotation to a PDF coordinate and scales it.
        /// </summary>
        private static MarkupPoint TransformPoint(
            double px, double py,
            double rawW, double rawH,
            int rotate, double scaleC)
        {
            double nx, ny;
            // With no rotation, Y is measured down from the MediaBox height. Example: py = rawH −
            // 100 gives ny = 100. Any rotation other than exactly 90, 180 or 270 falls to this
            // same case.
            switch (rotate)
            {
                case 90:
                    nx = py; ny = px;
                    break;
                case 180:
                    nx = rawW - px; ny = py;
                    break;
                case 270:
                    nx = rawH - py; ny = rawW - px;
                    break;
                default: // 0
                    nx = px; ny = rawH - py;
                    break;
            }
            // Scaling happens after the rotation, and results are rounded to four decimals.
            // Example: nx = 100 with scaleC 0.0705556 gives 7.0556.
            double scaledX = Math.Round(nx * scaleC, 4);
            double scaledY = Math.Round(ny * scaleC, 4);

            return new MarkupPoint(scaledX, scaledY);
        }

        // ── Parse floats from a numeric array string ──────────────────
        private static double[] ParseFloats(string s)
        {
            // Each number is an optional minus sign, digits and an optional fraction, with no
            // exponent. Everything else is skipped. Example: "10 -2.5 3" gives [10, −2.5, 3].
            return System.Text.RegularExpressions.Regex
                .Matches(s, @"-?[\d]+(?:\.[\d]+)?")
                .Cast<System.Text.RegularExpressions.Match>()
                .Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture))
                .ToArray();
        }

        private static string ReadPdfStringOrHex(string body, string key)
        {
            // A literal string ends at the first ')', and any escape sequences are kept as
            // written. The result is trimmed.
            var rawM = System.Text.RegularExpressions.Regex.Match(body, "/" + key + "\\s*\\(([^)]*)\\)");
            if (rawM.Success) return rawM.Groups[1].Value.Trim();

            var hexM = System.Text.RegularExpressions.Regex.Match(body, "/" + key + "\\s*<([0-9A-Fa-f\\s]+)>");
            if (hexM.Success)
            {
                try
                {
                    string hex = System.Text.RegularExpressions.Regex.Replace(hexM.Groups[1].Value, @"\s", "");
                    // A leading FEFF byte-order mark means UTF-16 big-endian, and the two mark
                    // bytes are skipped. Example: <FEFF0041> decodes to "A". Other hex strings,
                    // including a FEFF string with an odd byte count, are read as code page 1252.
                    if (hex.StartsWith("FEFF", StringComparison.OrdinalIgnoreCase) && hex.Length % 4 == 0)
                    {
                        byte[] bytes = HexToBytes(hex);
                        return System.Text.Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2).Trim('\0');
                    }
                    else
                    {
                        byte[] bytes = HexToBytes(hex);
                        return System.Text.Encoding.GetEncoding(1252).GetString(bytes).Trim('\0');
                    }
                }
                catch { }
            }
            // A missing key, or a hex string that fails to decode, gives an empty string.
            return "";
        }

        private static byte[] HexToBytes(string hex)
        {
            // An odd digit count gets a trailing 0. Example: "ABC" becomes the bytes AB and C0.
            if (hex.Length % 2 != 0) hex += "0";
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        private static string ReadColour(string body)
        {
            // Only three-component /C arrays become colours; one- or four-component arrays leave
            // the field empty. Example: [1 0.5 0] gives 255, 128 (127.5 rounds to even) and 0, so
            // "#FF8000".
            var cm = System.Text.RegularExpressions.Regex.Match(body,
                @"/C\s*\[\s*([\d.]+)\s+([\d.]+)\s+([\d.]+)\s*\]");
            if (!cm.Success) return "";
            int r = (int)Math.Round(double.Parse(cm.Groups[1].Value, CultureInfo.InvariantCulture) * 255);
            int g = (int)Math.Round(double.Parse(cm.Groups[2].Value, CultureInfo.InvariantCulture) * 255);
            int b = (int)Math.Round(double.Parse(cm.Groups[3].Value, CultureInfo.InvariantCulture) * 255);
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>
        /// Converts PDF geometry scale factor (e.g. 0.0007055556) to a display ratio
        /// by snapping to standard engineering metric scales (1:1, 2, 5, 10, 20, 25,
        /// 50, 100, 200, 250, 500, 1000, 1250, 2500, 5000). Returns the display
        /// string (e.g. "1:200").
        /// </summary>
        private static string ScaleToRatio(double scaleC)
        {
            if (scaleC <= 0 || scaleC >= 1)
                return "not found";
            // Example: 0.0705556 gives 0.0003527778 / 0.0705556 ≈ 0.005, and 1 / 0.005 = 200,
            // shown as "1:200".
            double mmPerUnit = 0.0003527778 / scaleC;
            int ratio = RoundToCommonScale(1.0 / mmPerUnit);
            return $"1:{ratio}";
        }

        private static int RoundToCommonScale(double d)
        {
            // Zero or negative input returns 1.
            if (d <= 0) return 1;
            int[] common = { 1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 1250, 2500, 5000 };
            int best = common[0];
            double bestDiff = Math.Abs(d - common[0]);
            // On a tie the first closest entry wins, because only a strictly smaller difference
            // replaces it. Example: 203 snaps to 200, being 1.5% off. 150 ties between 100 and 200
            // and keeps 100, but that is 33% off, so 150 itself is returned.
            foreach (int c in common)
            {
                double diff = Math.Abs(d - c);
                if (diff < bestDiff) { bestDiff = diff; best = c; }
            }
            // Only use the snapped value if it's within 5% of the raw value
            if (bestDiff / d > 0.05) return (int)Math.Round(d);
            return best;
        }

        /// <summary>
        /// Converts a display ratio (e.g. 200 for "1:200") to the PDF coordinate
        /// scale factor (0.0003527778 * 200 ≈ 0.0705556 m per PDF unit).
        /// </summary>
        private static double RatioToScale(double ratioDenominator)
        {
            return 0.0003527778 * ratioDenominator;
        }

        private double ReadViewportScale(string raw,
            Dictionary<string, string> objMap)
        {
            try
            {
                // Match exactly: /Type/NumberFormat /U (m) /C FACTOR
                // /D is always "1 Unit" — not the metres-per-unit factor.
                var numM = System.Text.RegularExpressions.Regex.Match(raw,
                    @"/Type\s*/NumberFormat\s*/U\s*\(m\)\s*/C\s+([\d.]+)");
                // This first pattern scans the raw file, so it sees only dictionaries stored
                // uncompressed. The loop below also covers objects unpacked from object streams.
                if (numM.Success)
                    return double.Parse(numM.Groups[1].Value, CultureInfo.InvariantCulture);

                // Fallback: search objMap for any NumberFormat with (m) unit
                foreach (var v in objMap.Values)
                {
                    // A candidate must mention /NumberFormat or (m) and also carry a /U (m) entry.
                    // Its first /C followed by a number is taken, and a zero value is passed over.
                    if (v.Contains("/NumberFormat") || v.Contains("(m)"))
                    {
                        try
                        {
                            if (System.Text.RegularExpressions.Regex.IsMatch(v, @"/U\s*\(m\)"))
                            {
                                var cm = System.Text.RegularExpressions.Regex.Match(v, @"/C\s+([\d.]+)");
                                if (cm.Success)
                                {
                                    double sc = double.Parse(cm.Groups[1].Value, CultureInfo.InvariantCulture);
                                    if (sc > 0) return sc;
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // 1.0 means no scale was found. ScanMarkups shows that as "not found", and unless
            // overridden, markups are multiplied by 1 and so stay in PDF units.
            return 1.0;
        }

        private string ParsePdfDate(string raw)
        {
            // D:20240103225950+10'00' format
            try
            {
                // Year, month and day are required, while hour and minute are optional. Seconds
                // and any time-zone suffix are ignored. Text that does not form a valid date is
                // returned unchanged.
                string s = raw.StartsWith("D:") ? raw.Substring(2) : raw;
                if (s.Length >= 8)
                {
                    int y = int.Parse(s.Substring(0, 4));
                    int mo = int.Parse(s.Substring(4, 2));
                    int d = int.Parse(s.Substring(6, 2));
                    int hh = s.Length >= 10 ? int.Parse(s.Substring(8, 2)) : 0;
                    int mm = s.Length >= 12 ? int.Parse(s.Substring(10, 2)) : 0;
                    var dt = new DateTime(y, mo, d, hh, mm, 0);
                    return dt.ToString("dd/MM/yyyy HH:mm");
                }
            }
            catch { }
            return raw;
        }

        // ── UI state ──────────────────────────────────────────────────

        private void SetControlsEnabled(bool enabled)
        {
            // Only these five buttons follow the loaded state: LoadPdf turns them on and
            // ClearFile_Click turns them off.
            ClearFileBtn.IsEnabled = enabled;
            RefreshPreviewBtn.IsEnabled = enabled;
            ExportBtn.IsEnabled = enabled;
            SelectAllSubjectsBtn.IsEnabled = enabled;
            SelectNoneSubjectsBtn.IsEnabled = enabled;
        }

        private void SetStatus(string msg) => StatusText.Text = msg;
    }
}

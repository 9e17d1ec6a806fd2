/*
 * A WPF dialog that lists the .docx, .xlsx, .xlsm and .pdf files at the top level of the user's
 * template folder, lets the user filter them by name and select several at once, shows a text
 * preview of the file just selected, and collects the values to fill into the templates. The
 * constructor fills in the date and time, loads the files into an observable collection behind a
 * filtered collection view, then hooks up the selection handler that drives the preview.
 * Generate_Click builds CustomFields, starting from the job's placeholders when a job was given,
 * stores SelectedTemplates, and closes with DialogResult true. Both properties are assigned only
 * there, so callers should read them only after a true result.
 */
using LittleHelper.Scripts;
using ClosedXML.Excel;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.IO;
using Xceed.Words.NET;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using LittleHelper.Prompts;
using static LittleHelper.App;

namespace LittleHelper.Prompts
{
    public partial class GenerateTemplateWindow : Window
    {
        /// <summary>
        /// Stays null when LoadTemplates has just created the folder and returned early, and so
        /// does _templatesView.
        /// </summary>
        private ObservableCollection<TemplateInfo> _allTemplates;
        private ICollectionView _templatesView;

        public List<TemplateInfo> SelectedTemplates { get; private set; }
        public Dictionary<string, string> CustomFields { get; private set; }

        /// <summary>
        /// May be null; Generate_Click then starts from an empty case-insensitive dictionary
        /// instead of the job's placeholders.
        /// </summary>
        private jobInfo _currentJob;

        public GenerateTemplateWindow(jobInfo currentJob = null)
        {
            InitializeComponent();
            _currentJob = currentJob;
            InitializeCustomFields();
            LoadTemplates();
            TemplateListBox.SelectionChanged += TemplateListBox_SelectionChanged;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the user move the window by dragging it with the left mouse button,
            // and it works only while that button is pressed, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void InitializeCustomFields()
        {
            DocumentDatePicker.SelectedDate = DateTime.Now;
            // The default is 24-hour text such as "14:05". The box is not validated, and
            // Generate_Click copies its trimmed text as it stands.
            DocumentTimeBox.Text = DateTime.Now.ToString("HH:mm");
        }

        private void LoadTemplates()
        {
            string templatesPath = App._UserPreferences.TemplateFolderPath;

            // After creating the folder the method returns without setting ItemsSource, so the
            // list stays empty until the window is opened again.
            if (!Directory.Exists(templatesPath))
            {
                Directory.CreateDirectory(templatesPath);
                MessageBox.Show(
                    $"Template folder created at:\n{templatesPath}\n\nAdd .docx or .xlsx template files to this folder.",
                    "Template Folder Created",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                return;
            }

            // Load all supported files and store in ObservableCollection
            _allTemplates = new ObservableCollection<TemplateInfo>();
            // The extension is lowercased before matching, so "Report.DOCX" is included. Names
            // starting with "~$", the owner files Office creates next to open documents, are left
            // out.
            var files = Directory.GetFiles(templatesPath, "*.*", SearchOption.TopDirectoryOnly)
                .Where(f => new[] { ".docx", ".xlsx", ".xlsm", ".pdf" }
                    .Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Where(f => !Path.GetFileName(f).StartsWith("~$"));

            foreach (var file in files)
            {
                _allTemplates.Add(new TemplateInfo
                {
                    Name = Path.GetFileNameWithoutExtension(file),
                    FilePath = file,
                    Description = GetTemplateDescription(file),
                    Extension = Path.GetExtension(file)
                });
            }

            // The view is still set up below even when nothing was found, so the filter box works
            // on an empty list.
            if (_allTemplates.Count == 0)
            {
                MessageBox.Show(
                    $"No templates found in:\n{templatesPath}\n\nAdd .docx or .xlsx files to use as templates.",
                    "No Templates",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }

            // Setup CollectionView with filtering
            _templatesView = CollectionViewSource.GetDefaultView(_allTemplates);
            // WPF runs the predicate on every item each time the view is refreshed.
            _templatesView.Filter = TemplateFilter;
            TemplateListBox.ItemsSource = _templatesView;
        }

        // ── Filter predicate ─────────────────────────────────

        private bool TemplateFilter(object item)
        {
            // Anything that is not a TemplateInfo is hidden.
            if (!(item is TemplateInfo template))
                return false;

            // A blank or whitespace-only search shows everything. Otherwise "inv" matches a
            // template named "Invoice_Client" because the comparison ignores case.
            string searchText = FilterTextBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(searchText))
                return true;

            // Case-insensitive filter on template name
            return template.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ── Text filter ──────────────────────────────────────

        private void FilterTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The ?. is needed because the view is null when the folder was only just created.
            _templatesView?.Refresh();
        }

        private string GetTemplateDescription(string filePath)
        {
            // For a 1,536,000-byte .docx this gives "DOCX Document • 1,500 KB". Integer division
            // means files under 1024 bytes show 0 KB.
            string ext = Path.GetExtension(filePath).ToUpper();
            long sizeKB = new FileInfo(filePath).Length / 1024;
            return $"{ext.TrimStart('.')} Document • {sizeKB:N0} KB";
        }

        private void TemplateListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int selectedCount = TemplateListBox.SelectedItems.Count;

            if (selectedCount == 1)
                SelectionInfoText.Text = "1 template selected";
            else
                SelectionInfoText.Text = $"{selectedCount} templates selected";

            // With nothing selected, the placeholder panel returns and the preview text is hidden.
            if (TemplateListBox.SelectedItems.Count == 0)
            {
                NoPreviewPanel.Visibility = Visibility.Visible;
                PreviewScrollViewer.Visibility = Visibility.Collapsed;
                PreviewTemplateNameText.Text = "Select a template to preview";
                return;
            }

            // This prefers the first item added by the change, which is the one just clicked. When
            // the change only removed items, for example by deselecting, it falls back to the last
            // entry in SelectedItems.
            TemplateInfo template = e.AddedItems.Count > 0
                ? e.AddedItems[0] as TemplateInfo
                : TemplateListBox.SelectedItems[TemplateListBox.SelectedItems.Count - 1] as TemplateInfo;

            if (template != null)
            {
                // Show "Template.docx (+ 4 more)" when multiple are selected
                if (TemplateListBox.SelectedItems.Count > 1)
                    PreviewTemplateNameText.Text = $"{template.Name}{template.Extension} (+ {TemplateListBox.SelectedItems.Count - 1} more)";
                else
                    PreviewTemplateNameText.Text = template.Name + template.Extension;

                // The file is read again from disk on every selection change, and nothing is
                // cached.
                LoadPreview(template);
            }
        }

        private void LoadPreview(TemplateInfo template)
        {
            // Any failure, such as a locked or corrupt file, ends up in the preview pane as the
            // exception message instead of propagating.
            try
            {
                string ext = template.Extension.ToLowerInvariant();
                var sb = new System.Text.StringBuilder();

                if (ext == ".docx")
                {
                    // Preview first 50 paragraphs of the Word document
                    using (var doc = DocX.Load(template.FilePath))
                    {
                        // Blank paragraphs are skipped but still count toward the 50, so fewer
                        // than 50 lines may appear.
                        const int maxParagraphs = 50;
                        var paragraphs = doc.Paragraphs.Take(maxParagraphs).ToList();

                        foreach (var para in paragraphs)
                        {
                            string text = para.Text?.Trim();
                            if (string.IsNullOrWhiteSpace(text)) continue;
                            sb.AppendLine(text);
                            sb.AppendLine();
                        }

                        // The buffer is empty only if none of the first 50 paragraphs had visible
                        // text.
                        if (sb.Length == 0)
                            sb.AppendLine("(Document appears to be empty or contains only images/tables)");
                    }
                }
                else if (ext == ".xlsx" || ext == ".xlsm")
                {
                    // Preview cell values from the first worksheets
                    using (var wb = new XLWorkbook(template.FilePath))
                    {
                        // Only the first three sheets and rows 1 to min(last used row, 20) are
                        // shown. A used range ending at row 45 shows rows 1 to 20.
                        const int maxSheets = 3;
                        const int maxRowsPerSheet = 20;

                        foreach (var ws in wb.Worksheets.Take(maxSheets))
                        {
                            sb.AppendLine($"═══ Sheet: {ws.Name} ═══");
                            sb.AppendLine();

                            var usedRange = ws.RangeUsed();
                            if (usedRange == null)
                            {
                                sb.AppendLine("(Empty sheet)");
                                sb.AppendLine();
                                continue;
                            }

                            // Both loops start at row and column 1, not at the used range's first
                            // cell. Blank cells are dropped, so the values joined with " | " do
                            // not line up by column.
                            int lastRow = Math.Min(usedRange.LastRow().RowNumber(), maxRowsPerSheet);
                            int lastCol = usedRange.LastColumn().ColumnNumber();

                            for (int row = 1; row <= lastRow; row++)
                            {
                                var rowValues = new List<string>();

                                for (int col = 1; col <= lastCol; col++)
                                {
                                    var cellValue = ws.Cell(row, col).GetValue<string>();
                                    if (!string.IsNullOrWhiteSpace(cellValue))
                                        rowValues.Add(cellValue);
                                }

                                if (rowValues.Count > 0)
                                    sb.AppendLine(string.Join(" | ", rowValues));
                            }

                            sb.AppendLine();
                        }

                        // Each sheet appends a header, so this fires only when the workbook has no
                        // worksheets at all.
                        if (sb.Length == 0)
                            sb.AppendLine("(Workbook appears to be empty)");
                    }
                }
                else if (ext == ".pdf")
                {
                    // Show page count and any FreeText annotation fields
                    using (var pdf = PdfReader.Open(template.FilePath, PdfDocumentOpenMode.ReadOnly))
                    {
                        sb.AppendLine($"PDF Document — {pdf.PageCount} page(s)");
                        sb.AppendLine();

                        bool foundFields = false;
                        foreach (var page in pdf.Pages)
                        {
                            // The raw /Annots array of each page is read directly. Pages without
                            // one are skipped.
                            var dict = page as PdfDictionary;
                            var annots = dict.Elements.GetArray("/Annots");
                            if (annots == null) continue;
                            for (int i = 0; i < annots.Elements.Count; i++)
                            {
                                var annot = annots.Elements.GetDictionary(i);
                                if (annot == null) continue;
                                string subtype = annot.Elements.GetString("/Subtype");
                                // The subtype is a PDF name that keeps its leading slash, so it is
                                // compared with "/FreeText". Only FreeText annotations with
                                // non-blank /Contents are listed.
                                if (!string.Equals(subtype, "/FreeText", StringComparison.OrdinalIgnoreCase)) continue;
                                string text = annot.Elements.GetString("/Contents");
                                if (!string.IsNullOrWhiteSpace(text))
                                {
                                    sb.AppendLine($"[Text field]: {text}");
                                    foundFields = true;
                                }
                            }
                        }

                        if (!foundFields)
                            sb.AppendLine("(No FreeText annotation fields found in this PDF)");
                    }
                }

                // On success the placeholder panel is swapped for the filled preview, the same as
                // in the catch block.
                PreviewTextBlock.Text = sb.ToString();
                NoPreviewPanel.Visibility = Visibility.Collapsed;
                PreviewScrollViewer.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                PreviewTextBlock.Text = $"Unable to preview this file:\n\n{ex.Message}";
                NoPreviewPanel.Visibility = Visibility.Collapsed;
                PreviewScrollViewer.Visibility = Visibility.Visible;
            }
        }

        private void Generate_Click(object sender, RoutedEventArgs e)
        {
            // Stops with a warning before any fields are built, so CustomFields and
            // SelectedTemplates stay unassigned.
            if (TemplateListBox.SelectedItems.Count == 0)
            {
                MessageBox.Show(
                    "Please select at least one template.",
                    "No Selection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            // Build shared custom fields (same for all selected templates)

            CustomFields = _currentJob != null
                ? LittleHelper.Scripts.PlaceholderBuilder.FromJob(_currentJob, true)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // These assignments run after the job's placeholders are loaded, so they replace any
            // job entry with the same key. All three date formats come from the picker and are
            // empty strings when no date is picked. The long form uses the current culture's day
            // and month names.
            CustomFields["DocumentDate"] = DocumentDatePicker.SelectedDate?.ToString("yyyy-MM-dd") ?? "";
            CustomFields["DocumentTime"] = DocumentTimeBox.Text?.Trim() ?? "";
            CustomFields["DocumentDateLong"] = DocumentDatePicker.SelectedDate?.ToString("dddd, MMMM dd, yyyy") ?? "";
            CustomFields["DocumentDateShort"] = DocumentDatePicker.SelectedDate?.ToString("dd/MM/yyyy") ?? "";
            CustomFields["ReferenceNumber"] = ReferenceNumberBox.Text?.Trim() ?? "";
            CustomFields["RecipientName"] = RecipientNameBox.Text?.Trim() ?? "";
            CustomFields["RecipientCompany"] = RecipientCompanyBox.Text?.Trim() ?? "";
            CustomFields["Subject"] = SubjectBox.Text?.Trim() ?? "";

            // Generic custom fields
            if (!string.IsNullOrWhiteSpace(CustomField1Box.Text?.Trim()))
                CustomFields["CustomField1"] = CustomField1Box.Text.Trim();
            // Unlike the fields above, which always exist (possibly empty), a blank generic field
            // is left out of the dictionary altogether.
            if (!string.IsNullOrWhiteSpace(CustomField2Box.Text?.Trim()))
                CustomFields["CustomField2"] = CustomField2Box.Text.Trim();
            if (!string.IsNullOrWhiteSpace(CustomField3Box.Text?.Trim()))
                CustomFields["CustomField3"] = CustomField3Box.Text.Trim();
            if (!string.IsNullOrWhiteSpace(CustomField4Box.Text?.Trim()))
                CustomFields["CustomField4"] = CustomField4Box.Text.Trim();

            // System-generated fields
            CustomFields["CurrentYear"] = DateTime.Now.Year.ToString();
            // Year, month and day come from the clock at the moment of clicking, not from the
            // picker, so they can differ from DocumentDate.
            CustomFields["CurrentMonth"] = DateTime.Now.ToString("MMMM");
            CustomFields["CurrentDay"] = DateTime.Now.Day.ToString();

            // Store selected templates
            SelectedTemplates = TemplateListBox.SelectedItems.Cast<TemplateInfo>().ToList();

            // A true result tells the code that called ShowDialog that SelectedTemplates and
            // CustomFields are filled in.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling leaves SelectedTemplates and CustomFields unassigned.
            DialogResult = false;
            Close();
        }

        // ── Template Info Class ──────────────────────────────
        public class TemplateInfo
        {
            /// <summary>
            /// Name is the file name without extension. Extension keeps its leading dot and
            /// original casing, and LoadPreview lowercases it before comparing.
            /// </summary>
            public string Name { get; set; }
            public string FilePath { get; set; }
            public string Description { get; set; }
            public string Extension { get; set; }
        }
    }
}

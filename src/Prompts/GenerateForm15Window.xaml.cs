/*
 * A WPF dialog for one job's Form 15 and Form 12 documents. It previews plan PDFs and lets the
 * user drag job, sheet and revision boxes on a page. It OCRs those boxes on every page of every
 * added PDF and appends the resulting references to a per-area text tab. It also builds scope and
 * standards strings from checkboxes over an area tree. Scope, standards and referenced
 * documentation all share one "[Area] text | [Area] text" format, and the dirty flags keep typed
 * edits from being regenerated over. On OK the strings go back into the job record, and a Word
 * template is filled for the area whose tab is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;  // for Rectangle on the canvas
using PdfiumViewer;
using Xceed.Words.NET;
using Tesseract;
using LittleHelper.Scripts;
using Path = System.IO.Path;
using Rect = System.Windows.Rect;

namespace LittleHelper.Prompts
{
    public partial class GenerateForm15Window : Window
    {
        /// <summary>
        /// The caller's job record. It supplies the folder and job number, and both OK handlers
        /// write the edited strings back into it.
        /// </summary>
        public jobInfo selectedJobInfo;

        // Engine used for OCR – created once
        private TesseractEngine _ocrEngine;
        /// <summary>
        /// The last OCR background task. OnClosed chains engine disposal after it, so the engine is
        /// not released while a page is still being read.
        /// </summary>
        private Task _ocrTask = Task.CompletedTask;

        // Middle-button panning state
        private bool _isMiddlePanning;
        /// <summary>
        /// Where the middle button went down. Each move measures its distance from here, not from
        /// the previous move.
        /// </summary>
        private Point _middlePanStartPoint;
        private double _middlePanStartHOffset;
        /// <summary>
        /// The scroll offsets at the start of the pan. The new offsets are computed from these plus
        /// the total drag distance.
        /// </summary>
        private double _middlePanStartVOffset;

        // ---------------- PDF PREVIEW STATE ----------------
        private PdfDocument? _pdf;
        /// <summary>
        /// The file now in the preview. The selection handler compares against it, ignoring case,
        /// so reselecting the same file does not reload it.
        /// </summary>
        private string? _currentPdfPath;
        /// <summary>
        /// The most recent thumbnail or page render. ClearPreview waits for it before disposing the
        /// document it reads.
        /// </summary>
        private Task _renderTask = Task.CompletedTask;

        // existing scaffolding / helpers you wrote for preview + drag-rect regions...
        private bool _isDragging;
        /// <summary>
        /// The mouse-down point in canvas coordinates. MouseMove builds the box from this corner
        /// and the current pointer.
        /// </summary>
        private Point _dragStartCanvas;
        /// <summary>
        /// The red rubber-band box, visible only while dragging. The saved region boxes below stay
        /// on the canvas.
        /// </summary>
        private Rectangle? _activeDragRect;
        private Rectangle? _jobRectShape;
        private Rectangle? _sheetRectShape;
        /// <summary>
        /// The three saved region outlines, created lazily by EnsureRegionShapes. They are
        /// repositioned from the normalized rects whenever zoom or layout changes.
        /// </summary>
        private Rectangle? _revRectShape;
        // Tracks unsaved edits so we don't overwrite what the user typed
        private bool _scope15Dirty = false;
        private bool _scope12Dirty = false;
        private bool _standardsDirty = false;
        /// <summary>
        /// Set while code writes the text boxes, so their TextChanged handlers do not mark
        /// programmatic text as a user edit.
        /// </summary>
        private bool _suppressTextEvents = false;


        // inputs you store/return
        public bool AsPerAttachedTransmittal { get; private set; }

        // ---------------- CALLER CONTRACT (used by MainWindow.xaml.cs) ----------------

        // The generated referenced documentation string (this is what you save into JSON)
        public string ReferencedDocumentation { get; private set; }

        // The edited referenced documentation string from the UI (this is what you save into JSON)
        public string ReferencedDocumentationString => _referencedDocCombined;

        // Regions (SetRegions stores normalized rects)
        public Rect? JobNumberRegionNormalized { get; private set; }
        /// <summary>
        /// Like the job region, these hold X, Y, width and height as fractions 0..1 of the rendered
        /// page bitmap. The same rect therefore fits the 110 dpi preview and the 300 dpi OCR
        /// render.
        /// </summary>
        public Rect? SheetNumberRegionNormalized { get; private set; }
        public Rect? RevisionRegionNormalized { get; private set; }

        // If you kept OcrItemIndex & listbox you can keep this too:
        public Rect? SelectedOcrRegionNormalized { get; private set; }

        // Then from edited textboxes expose the final strings for MainWindow:
        public string EndString1 { get; private set; } // F15Scope edited
        public string EndString2 { get; private set; } // F15Standards edited
        /// <summary>
        /// Only Ok12_Click sets this. Ok_Click sets the other two strings and leaves it null.
        /// </summary>
        public string EndString12 { get; private set; } // F12Scope edited

        // --- PDF preview fields (keep these only once) ---
        private readonly ObservableCollection<string> _planPaths = new();
        /// <summary>
        /// A copy of the plan list, taken by either OK handler when it runs.
        /// </summary>
        public List<string> SelectedPlanPaths { get; private set; } = new();

        /// <summary>
        /// Bound to the thumbnail list. It is replaced in one go after each document's thumbnails
        /// finish rendering.
        /// </summary>
        private readonly ObservableCollection<PdfThumbItem> _thumbItems = new();

        // Zoom
        private readonly ScaleTransform _zoomTransform = new(1.0, 1.0);
        /// <summary>
        /// The current scale factor. ZoomToPoint clamps it to 0.5–4.0; the slider handler assigns
        /// the slider value as it is.
        /// </summary>
        private double _zoom = 1.0;

        // Ref docs
        private string _referencedDocCombined = "";

        string templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Templates", "Form15.docx");

        /// <summary>
        /// Maps each scope-row node to its checkbox. BuildScopeTabs rebuilds it, and the selection
        /// readers use it to find which rows are ticked.
        /// </summary>
        private readonly Dictionary<TreeNode, CheckBox> _scopeCheckBoxByScopeNode = new();
        /// <summary>
        /// Area nodes whose children are scope rows, whose children are in turn standards. The
        /// constructor substitutes an empty collection for null.
        /// </summary>
        private readonly ObservableCollection<TreeNode> _areas;

        /// <summary>
        /// Which of the three OCR regions the radio buttons currently target.
        /// </summary>
        private enum RegionKind
        {
            JobNumber,
            SheetNumber,
            Revision
        }

        /// <summary>
        /// A per-area snapshot of ticked scope names and the standards under them.
        /// GetSelectionByArea produces it and the text builders read it.
        /// </summary>
        private sealed class AreaSelection
        {
            public string AreaName { get; set; }
            public List<string> ScopeNames { get; set; }
            public List<string> Standards { get; set; }
        }

        // ---------------- CONSTRUCTOR ----------------

        public GenerateForm15Window(string f15Scope, string existingReferencedDoc, jobInfo ji,ObservableCollection<TreeNode> areas, string existingStandards)
        {
            // Assigned before the tab build below, because default tab text reads the job number
            // from it.
            selectedJobInfo = ji ;

            InitializeComponent();
            // The zoom transform can only be attached once the named preview host exists and the
            // window has loaded.
            Loaded += GenerateForm15Window_Loaded;

            // existing referenced doc given by MainWindow
            _referencedDocCombined = existingReferencedDoc ?? "";

            // This runs before _areas is assigned; it needs only _referencedDocCombined and
            // selectedJobInfo. Tabs come from the "[Area]" tokens in the scope string, or a single
            // "General" tab when there are none.
            BuildReferencedDocTabsFromScope(f15Scope);

            // bind lists / previews
            PlansList.ItemsSource = _planPaths;
            Thumbs.ItemsSource = _thumbItems;

            // scope text given
            _areas = areas ?? new ObservableCollection<TreeNode>();

            // Needs _areas, assigned just above, to create one checkbox tab per area.
            BuildScopeTabs();

            // The programmatic fills below would otherwise mark all three boxes dirty.
            _suppressTextEvents = true;
            ExistingScopeBox.Text = f15Scope ?? "";
            ExistingStandardsBox.Text = existingStandards ?? "";
            ExistingScopeBox12.Text = ji.F12Scope??"";
            _suppressTextEvents = false;

            // If user provided no strings, auto-generate from checkbox selection
            // Otherwise keep/edit user-provided strings.
            if (string.IsNullOrWhiteSpace(ExistingScopeBox.Text) && string.IsNullOrWhiteSpace(ExistingStandardsBox.Text))
            {
                _scope15Dirty = false;
                // A saved Form 12 scope counts as a user edit even when the other two boxes are
                // empty, so regeneration leaves it alone.
                _scope12Dirty = !string.IsNullOrWhiteSpace(ExistingScopeBox12.Text);
                _standardsDirty = false;
                // No checkbox is ticked yet, so this writes empty strings and rebuilds the
                // reference tabs from the empty scope, which leaves one "General" tab.
                UpdateGeneratedTextFromSelection();
            }
            else
            {
                // Treat provided values as dirty so they don't get overwritten
                _scope15Dirty = true;
                // All three are protected even if only one string was supplied. The reset button
                // clears these flags.
                _scope12Dirty = true;
                _standardsDirty = true;
            }
        }

        private void AddPdfs_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens in the job's main folder.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select plan PDFs",
                Filter = "PDF files (*.pdf)|*.pdf",
                Multiselect = true,
                InitialDirectory = selectedJobInfo.mainFolderPath
            };

            if (dlg.ShowDialog() != true)
                return;

            foreach (var f in dlg.FileNames)
            {
                // The collection check uses default string equality, which is case-sensitive. An
                // identical path is skipped, but the same path in different case is added again.
                if (!_planPaths.Contains(f))
                    _planPaths.Add(f);
            }

            // Selecting the first entry raises SelectionChanged, which loads its preview.
            if (PlansList.SelectedItem == null && _planPaths.Count > 0)
                PlansList.SelectedIndex = 0;
        }

        private void RemoveSelected_Click(object sender, RoutedEventArgs e)
        {
            // The selected items are copied first, because removing items changes the collection
            // being enumerated. A removed selection raises SelectionChanged, and that clears the
            // preview.
            foreach (var item in PlansList.SelectedItems.Cast<string>().ToList())
                _planPaths.Remove(item);

            if (_planPaths.Count == 0)
                SelectedFileLabel.Text = "";
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the list drops the selection, and the selection handler then clears the
            // preview.
            _planPaths.Clear();
            SelectedFileLabel.Text = "";
        }

        private async void PlansList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = PlansList.SelectedItem as string;
            // With no selection or a missing file, the label, the remembered path and the preview
            // are all reset.
            if (selected == null || !File.Exists(selected))
            {
                SelectedFileLabel.Text = "";
                _currentPdfPath = null;
                ClearPreview();
                return;
            }

            SelectedFileLabel.Text = selected;

            // Reselecting the loaded file does nothing, because comparing paths ignoring case
            // treats it as the same file.
            if (string.Equals(_currentPdfPath, selected, StringComparison.OrdinalIgnoreCase))
                return;

            _currentPdfPath = selected;
            // Errors are caught inside LoadPdfAndRenderAsync, so this async void handler does not
            // throw.
            await LoadPdfAndRenderAsync(selected);
        }

        private void ClearPreview()
        {
            _thumbItems.Clear();
            BigPreviewImage.Source = null;

            // The canvas resize is deferred through the dispatcher, so it measures the image after
            // layout has processed the removed source.
            Dispatcher.BeginInvoke(new Action(SyncCanvasSize));

            // _pdf is nulled before disposal. Renders still running compare _pdf against their own
            // document and then discard their results.
            var old = _pdf;
            _pdf = null;
            // The document is disposed once its running render has finished with it.
            if (old != null) _renderTask.ContinueWith(_ => old.Dispose());
        }

        private async Task LoadPdfAndRenderAsync(string path)
        {
            try
            {
                // Clearing first releases any previous document before loading the next; it is
                // disposed once its running render finishes.
                ClearPreview();
                // A load failure falls into the catch below, which reports it and clears the
                // preview.
                _pdf = PdfDocument.Load(path);
                // This local copy stays tied to this load. Each later check compares it with _pdf
                // to tell whether another file replaced it.
                var doc = _pdf;

                // ----------------------------
                // THUMBNAILS (run off UI thread)
                // ----------------------------
                _renderTask = Task.Run(() =>
                {
                    // doc is read on the worker thread here. ClearPreview defers disposing it
                    // until this task finishes.
                    int pageCount = doc.PageCount;

                    // Thumbnails are collected off-thread and published to the bound collection in
                    // one UI-thread call.
                    var items = new PdfThumbItem[pageCount];

                    for (int i = 0; i < pageCount; i++)
                    {
                        var sizePt = doc.PageSizes[i];

                        const int thumbW = 180;
                        // Height follows the page's aspect ratio at a fixed 180 px width. A
                        // 595×842 pt page gives 842/595×180 ≈ 254.7, which rounds to 255 px.
                        int thumbH = (int)Math.Round((sizePt.Height / sizePt.Width) * thumbW);

                        // Each GDI bitmap is disposed per page. ToBitmapSource copies it into a
                        // frozen BitmapSource, which the UI thread can then use.
                        using var bmp = RenderPageToBitmap(doc, i, thumbW, thumbH, 96);
                        var bs = ToBitmapSource(bmp);

                        items[i] = new PdfThumbItem
                        {
                            PageIndex = i,
                            Image = bs,
                            Caption = $"Page {i + 1}"
                        };
                    }

                    // Push into UI collection on UI thread
                    Dispatcher.Invoke(() =>
                    {
                        // Another file may have been loaded while this task ran; its thumbnails
                        // must not be overwritten by stale ones.
                        if (_pdf != doc) return;
                        _thumbItems.Clear();
                        foreach (var it in items)
                            _thumbItems.Add(it);
                    });
                });
                // The await resumes on the UI thread, so _pdf and the controls can be read
                // directly afterwards.
                await _renderTask;
                // Skip the large preview if a different file replaced this one during thumbnail
                // rendering.
                if (_pdf != doc) return;

                // ----------------------------
                // LARGE PREVIEW: UI thread
                // ----------------------------
                await ShowBigPreviewAsync(0);
            }
            catch (Exception ex)
            {
                // On failure the preview is cleared. The document is still disposed only after its
                // render task ends.
                MessageBox.Show("Failed to load/render PDF:\n" + ex.Message,
                    "PDF Preview Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ClearPreview();
            }
        }

        private async void Thumb_Click(object sender, RoutedEventArgs e)
        {
            // The thumbnail button's DataContext is the PdfThumbItem it displays, which supplies
            // the page to show.
            if (sender is Button btn && btn.DataContext is PdfThumbItem item)
                await ShowBigPreviewAsync(item.PageIndex);
        }

        private async Task ShowBigPreviewAsync(int pageIndex)
        {
            // This document is captured now and compared with _pdf again after the await.
            var doc = _pdf;
            if (doc == null) return;

            try
            {
                // doc is read on the worker thread here. ClearPreview defers disposing it until
                // this render finishes.
                var render = Task.Run(() =>
                {
                    var pageSize = doc.PageSizes[pageIndex];
                    const double dpi = 110.0;

                    // PDF sizes are in points, 72 per inch. A 595 pt wide page at 110 dpi gives
                    // 595/72×110 ≈ 909 px.
                    int w = (int)Math.Round(pageSize.Width / 72.0 * dpi);
                    int h = (int)Math.Round(pageSize.Height / 72.0 * dpi);

                    using var bmp = RenderPageToBitmap(doc, pageIndex, w, h, 110);
                    return ToBitmapSource(bmp);
                });
                // Stored so that ClearPreview defers disposal until this render ends.
                _renderTask = render;
                var bs = await render;
                // The result is dropped if the document was replaced or cleared while rendering.
                if (_pdf != doc) return;

                BigPreviewImage.Source = bs;

                // Ensure overlay matches the rendered image size
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Forcing layout makes ActualWidth and ActualHeight reflect the new image
                    // before the overlay canvas is sized to them.
                    BigPreviewImage.UpdateLayout();
                    SyncOverlayToImage();
                }));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to render page:\n" + ex.Message,
                    "PDF Preview Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Both axes use the same dpi and include annotations. The cast is needed because Render
        /// returns a general Image.
        /// </summary>
        private static System.Drawing.Bitmap RenderPageToBitmap(
            PdfDocument doc,
            int pageIndex,
            int width,
            int height,
            int dpi)
        {
            // Returns a System.Drawing.Bitmap
            return (System.Drawing.Bitmap)doc.Render(
        pageIndex,
        width,
        height,
        dpi,
        dpi,
        PdfRenderFlags.Annotations);
        }

        private static BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap creates a GDI handle that the caller must delete, which is why the
            // finally block below exists.
            var hBitmap = bitmap.GetHbitmap();
            try
            {
                // Int32Rect.Empty converts the whole bitmap; the source rectangle is not cropped.
                var bs = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing lets a BitmapSource built on a worker thread be used by the UI thread.
                bs.Freeze();
                return bs;
            }
            finally
            {
                DeleteObject(hBitmap); // important GDI cleanup
            }
        }

        /// <summary>
        /// The native call that releases the handle created by GetHbitmap.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /* ---------- OK ---------- Form15 - Generate without replacing original text -------*/
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The paths are exposed to the caller even when generation fails or no area is
            // selected.
            SelectedPlanPaths = _planPaths.ToList();
            
            // Save into memory
            selectedJobInfo.F15ReferencedDoc = _referencedDocCombined;
            // Written before generation because the token builder reads these per-area strings
            // back from selectedJobInfo.
            selectedJobInfo.F15Scope = ExistingScopeBox.Text;
            selectedJobInfo.F15Standards = ExistingStandardsBox.Text;

            try
            {
                // The area comes from the selected referenced-documentation tab, not from the
                // scope checkbox tabs.
                string selectedAreaName = GetSelectedAreaFromTabs();
                if (string.IsNullOrWhiteSpace(selectedAreaName))
                {
                    MessageBox.Show("Please select an Area tab first.");
                    // Returning here leaves the window open with no end strings set.
                    return;
                }

                // Generate only this area
                string outputPath = GenerateForm15DocForArea(selectedJobInfo, selectedAreaName);

                var result = MessageBox.Show(
                    "Form 15 generated.\nOpen now?",
                    "Form 15",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                    OpenFileWithDefaultApp(outputPath);
            }
            catch (Exception ex)
            {
                // The failure is reported, but execution continues: the end strings are still set
                // and the window still closes with DialogResult true.
                MessageBox.Show("Failed to generate Form 15:\n" + ex.Message);
            }

            // EndString12 is not set on this path.
            EndString1 = ExistingScopeBox.Text ?? "";
            EndString2 = ExistingStandardsBox.Text ?? "";

            DialogResult = true;
            Close();
        }

        private void Ok12_Click(object sender, RoutedEventArgs e)
        {
            SelectedPlanPaths = _planPaths.ToList();

            // Save into memory
            selectedJobInfo.F15ReferencedDoc = _referencedDocCombined;
            // This path stores the Form 12 scope and leaves the job's Form 15 scope unchanged.
            selectedJobInfo.F12Scope = ExistingScopeBox12.Text;
            selectedJobInfo.F15Standards = ExistingStandardsBox.Text;

            try
            {
                string selectedAreaName = GetSelectedAreaFromTabs();
                if (string.IsNullOrWhiteSpace(selectedAreaName))
                {
                    MessageBox.Show("Please select an Area tab first.");
                    return;
                }

                // Generate only this area
                string outputPath = GenerateForm12DocForArea(selectedJobInfo, selectedAreaName);

                var result = MessageBox.Show(
                    "Form 12 generated.\nOpen now?",
                    "Form 12",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                    OpenFileWithDefaultApp(outputPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to generate Form 12:\n" + ex.Message);
                // Here a failure returns and keeps the window open.
                return;
            }

            // All three end strings are set, including both scopes.
            EndString12 = ExistingScopeBox12.Text ?? "";
            EndString2 = ExistingStandardsBox.Text ?? "";
            EndString1 = ExistingScopeBox.Text ?? "";

            DialogResult = true;
            Close();
        }

        private void BigPreviewHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A host resize changes the image's laid-out size, so the overlay is resized to match.
            SyncOverlayToImage();
        }

        private void SyncOverlayToImage()
        {
            // The canvas takes the image element's box. The bitmap may be letterboxed inside it;
            // the normalization methods account for that margin.
            SelectionCanvas.Width = BigPreviewImage.ActualWidth;
            SelectionCanvas.Height = BigPreviewImage.ActualHeight;
        }

        // DRAGGING TO FORM REGIONS

        private void SelectionCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging only works over a rendered page.
            if (BigPreviewImage.Source == null) return;

            // Ensures the shapes exist before _activeDragRect is used below.
            EnsureRegionShapes();

            _isDragging = true;
            _dragStartCanvas = e.GetPosition(SelectionCanvas);

            // show only the currently-selected region rect as the drag target
            if (_activeDragRect != null)
            {
                _activeDragRect.Visibility = Visibility.Visible;
                // The rubber band starts as a zero-size box at the press point and grows in
                // MouseMove.
                Canvas.SetLeft(_activeDragRect, _dragStartCanvas.X);
                Canvas.SetTop(_activeDragRect, _dragStartCanvas.Y);
                _activeDragRect.Width = 0;
                _activeDragRect.Height = 0;
            }

            // Capturing the mouse makes MouseUp reach the canvas even if the button is released
            // outside it.
            SelectionCanvas.CaptureMouse();
            e.Handled = true;
        }

        private void SelectionCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || _activeDragRect == null) return;

            var p = e.GetPosition(SelectionCanvas);

            // Taking the min corner and absolute size gives a valid rectangle when dragging up or
            // left. From (100,80) to (40,120), the box is (40,80) with size 60×40.
            double x = Math.Min(p.X, _dragStartCanvas.X);
            double y = Math.Min(p.Y, _dragStartCanvas.Y);
            double w = Math.Abs(p.X - _dragStartCanvas.X);
            double h = Math.Abs(p.Y - _dragStartCanvas.Y);

            Canvas.SetLeft(_activeDragRect, x);
            Canvas.SetTop(_activeDragRect, y);
            _activeDragRect.Width = w;
            _activeDragRect.Height = h;
        }

        private void SelectionCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDragging) return;
            _isDragging = false;
            // Capture is released before the early returns below, so the canvas never keeps the
            // mouse.
            SelectionCanvas.ReleaseMouseCapture();

            if (_activeDragRect == null || BigPreviewImage.Source == null) return;

            // Converts the box to page fractions. The result is null if the box misses the
            // displayed bitmap entirely.
            var norm = GetNormalizedFromCanvasRect(_activeDragRect);

            // hide drag rect until next drag
            _activeDragRect.Visibility = Visibility.Collapsed;

            // ignore tiny drags
            if (norm == null || norm.Value.Width < 0.005 || norm.Value.Height < 0.005)
            {
                // Boxes narrower or shorter than half a percent of the page are rejected, which
                // also filters out plain clicks.
                RegionStatusLabel.Text = "Selection too small — please drag a larger box.";
                return;
            }

            // Assign to selected radio
            var kind = GetSelectedRegionKind();

            // Only the region chosen by the radio buttons is replaced; the other two keep their
            // previous values.
            switch (kind)
            {
                case RegionKind.JobNumber:
                    JobNumberRegionNormalized = norm;
                    // The shape redraws from the clipped normalized rect, so it can end up smaller
                    // than the dragged box if the drag spilled past the page.
                    ApplyNormalizedToCanvasShape(norm.Value, _jobRectShape!);
                    _jobRectShape!.Visibility = Visibility.Visible;
                    break;

                case RegionKind.SheetNumber:
                    SheetNumberRegionNormalized = norm;
                    ApplyNormalizedToCanvasShape(norm.Value, _sheetRectShape!);
                    _sheetRectShape!.Visibility = Visibility.Visible;
                    break;

                case RegionKind.Revision:
                    RevisionRegionNormalized = norm;
                    ApplyNormalizedToCanvasShape(norm.Value, _revRectShape!);
                    _revRectShape!.Visibility = Visibility.Visible;
                    break;
            }

            UpdateRegionStatusText();
            e.Handled = true;
        }

        /// <summary>
        /// Maps a canvas box to fractions of the bitmap's pixel size, assuming the bitmap is drawn
        /// uniformly scaled and centred in the image element. Example: a 900×1200 px image in a
        /// 600×1000 box has scale min(0.667, 0.833) = 0.667, a displayed size of 600×800, and a top
        /// offset of 100. A box at (60,140) of size 120×80 becomes (90,60) size 180×120 in pixels,
        /// then (0.1, 0.05, 0.2, 0.1).
        /// </summary>
        private Rect? GetNormalizedFromCanvasRect(Rectangle rectOnCanvas)
        {
            if (BigPreviewImage.Source is not BitmapSource bs) return null;

            double rectLeft = Canvas.GetLeft(rectOnCanvas);
            double rectTop = Canvas.GetTop(rectOnCanvas);
            double rectW = rectOnCanvas.Width;
            double rectH = rectOnCanvas.Height;
            if (rectW <= 0 || rectH <= 0) return null;

            double canvasW = BigPreviewImage.ActualWidth;
            double canvasH = BigPreviewImage.ActualHeight;
            if (canvasW <= 0 || canvasH <= 0) return null;

            double imgPixelW = bs.PixelWidth;
            double imgPixelH = bs.PixelHeight;

            // The uniform fit scale is the smaller axis ratio, so the whole bitmap fits and the
            // other axis gets centred margins.
            double dispScale = Math.Min(canvasW / imgPixelW, canvasH / imgPixelH);
            double dispW = imgPixelW * dispScale;
            double dispH = imgPixelH * dispScale;

            double offsetX = (canvasW - dispW) / 2.0;
            double offsetY = (canvasH - dispH) / 2.0;

            // The box is clipped to the displayed bitmap, discarding any part over the margins. No
            // overlap returns null.
            double ix1 = Math.Max(rectLeft, offsetX);
            double iy1 = Math.Max(rectTop, offsetY);
            double ix2 = Math.Min(rectLeft + rectW, offsetX + dispW);
            double iy2 = Math.Min(rectTop + rectH, offsetY + dispH);

            double iw = ix2 - ix1;
            double ih = iy2 - iy1;
            if (iw <= 0 || ih <= 0) return null;

            double imgX = ix1 - offsetX;
            double imgY = iy1 - offsetY;
            double imgW = iw;
            double imgH = ih;

            double physX = imgX / dispScale;
            double physY = imgY / dispScale;
            double physW = imgW / dispScale;
            double physH = imgH / dispScale;

            double normX = physX / imgPixelW;
            double normY = physY / imgPixelH;
            double normW = physW / imgPixelW;
            double normH = physH / imgPixelH;

            // The final clamp keeps the rectangle inside the unit square, so X+Width and Y+Height
            // never exceed 1.
            normX = Math.Max(0, Math.Min(1, normX));
            normY = Math.Max(0, Math.Min(1, normY));
            normW = Math.Max(0, Math.Min(1 - normX, normW));
            normH = Math.Max(0, Math.Min(1 - normY, normH));

            return new Rect(normX, normY, normW, normH);
        }

        /// <summary>
        /// The inverse of GetNormalizedFromCanvasRect, using the same fit scale and centring
        /// offsets. The example rect (0.1, 0.05, 0.2, 0.1) maps back to (60,140) size 120×80. It
        /// does nothing until the image has a source and a laid-out size.
        /// </summary>
        private void ApplyNormalizedToCanvasShape(Rect norm, Rectangle shape)
        {
            if (shape == null) return;
            if (BigPreviewImage.Source is not BitmapSource bs) return;

            double canvasW = BigPreviewImage.ActualWidth;
            double canvasH = BigPreviewImage.ActualHeight;
            if (canvasW <= 0 || canvasH <= 0) return;

            double imgPixelW = bs.PixelWidth;
            double imgPixelH = bs.PixelHeight;

            double dispScale = Math.Min(canvasW / imgPixelW, canvasH / imgPixelH);
            double dispW = imgPixelW * dispScale;
            double dispH = imgPixelH * dispScale;

            double offsetX = (canvasW - dispW) / 2.0;
            double offsetY = (canvasH - dispH) / 2.0;

            double normX = norm.X * imgPixelW;
            double normY = norm.Y * imgPixelH;
            double normW = norm.Width * imgPixelW;
            double normH = norm.Height * imgPixelH;

            double left = offsetX + normX * dispScale;
            double top = offsetY + normY * dispScale;
            double w = normW * dispScale;
            double h = normH * dispScale;

            Canvas.SetLeft(shape, left);
            Canvas.SetTop(shape, top);
            shape.Width = w;
            shape.Height = h;
        }

        /// <summary>
        /// Resizes the overlay canvas exactly as SyncOverlayToImage does. ClearPreview queues this
        /// after removing the image.
        /// </summary>
        private void SyncCanvasSize()
        {
            SelectionCanvas.Width = BigPreviewImage.ActualWidth;
            SelectionCanvas.Height = BigPreviewImage.ActualHeight;
        }

        // CROP FUNCTIONS

        private static System.Drawing.Rectangle NormalizedToPixelRect(Rect norm, int pixelW, int pixelH)
        {
            // Fractions are scaled to this bitmap's pixels. With X = 0.1 on a 2479 px wide render,
            // the left edge is 247.9, which rounds to 248.
            int x = (int)Math.Round(norm.X * pixelW);
            int y = (int)Math.Round(norm.Y * pixelH);
            int w = (int)Math.Round(norm.Width * pixelW);
            int h = (int)Math.Round(norm.Height * pixelH);

            // Clamping keeps the origin inside the bitmap and the size at least 1×1 without
            // running past the edges, so CropBitmap always gets a valid source rectangle.
            x = Math.Max(0, Math.Min(pixelW - 1, x));
            y = Math.Max(0, Math.Min(pixelH - 1, y));
            w = Math.Max(1, Math.Min(pixelW - x, w));
            h = Math.Max(1, Math.Min(pixelH - y, h));

            return new System.Drawing.Rectangle(x, y, w, h);
        }

        /// <summary>
        /// Job number is the fallback when neither of the other radio buttons is checked.
        /// </summary>
        private RegionKind GetSelectedRegionKind()
        {
            if (RB_SheetNumber.IsChecked == true) return RegionKind.SheetNumber;
            if (RB_Revision.IsChecked == true) return RegionKind.Revision;
            return RegionKind.JobNumber;
        }

        /// <summary>
        /// Shapes are created once and reused. The drag box is added last, so it draws above the
        /// saved outlines on the canvas.
        /// </summary>
        private void EnsureRegionShapes()
        {
            if (_jobRectShape == null)
            {
                _jobRectShape = CreateRegionShape(Colors.LimeGreen);
                SelectionCanvas.Children.Add(_jobRectShape);
                _jobRectShape.Visibility = Visibility.Collapsed;
            }

            if (_sheetRectShape == null)
            {
                _sheetRectShape = CreateRegionShape(Colors.DeepSkyBlue);
                SelectionCanvas.Children.Add(_sheetRectShape);
                _sheetRectShape.Visibility = Visibility.Collapsed;
            }

            if (_revRectShape == null)
            {
                _revRectShape = CreateRegionShape(Colors.Orange);
                SelectionCanvas.Children.Add(_revRectShape);
                _revRectShape.Visibility = Visibility.Collapsed;
            }

            if (_activeDragRect == null)
            {
                _activeDragRect = CreateRegionShape(Colors.Red);
                _activeDragRect.StrokeThickness = 2.5;
                // A slightly stronger tint than the saved outlines, which use alpha 25 of 255.
                _activeDragRect.Fill = new SolidColorBrush(Color.FromArgb(30, 255, 0, 0));
                SelectionCanvas.Children.Add(_activeDragRect);
                _activeDragRect.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The fill is the stroke colour at alpha 25 of 255, so the page stays readable under the
        /// box.
        /// </summary>
        private Rectangle CreateRegionShape(Color stroke)
        {
            return new Rectangle
            {
                Stroke = new SolidColorBrush(stroke),
                StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(25, stroke.R, stroke.G, stroke.B))
            };
        }

        private void ClearSelectedRegion_Click(object sender, RoutedEventArgs e)
        {
            // Called so the shape fields are non-null even if the user clears before any drag.
            EnsureRegionShapes();

            var kind = GetSelectedRegionKind();
            switch (kind)
            {
                case RegionKind.JobNumber:
                    JobNumberRegionNormalized = null;
                    _jobRectShape!.Visibility = Visibility.Collapsed;
                    break;

                case RegionKind.SheetNumber:
                    SheetNumberRegionNormalized = null;
                    _sheetRectShape!.Visibility = Visibility.Collapsed;
                    break;

                case RegionKind.Revision:
                    RevisionRegionNormalized = null;
                    _revRectShape!.Visibility = Visibility.Collapsed;
                    break;
            }

            UpdateRegionStatusText();
        }

        private void ClearAllRegions_Click(object sender, RoutedEventArgs e)
        {
            // All three regions and their outlines are cleared. The next OCR run will then refuse
            // to start until all three are set again.
            EnsureRegionShapes();

            JobNumberRegionNormalized = null;
            SheetNumberRegionNormalized = null;
            RevisionRegionNormalized = null;

            _jobRectShape!.Visibility = Visibility.Collapsed;
            _sheetRectShape!.Visibility = Visibility.Collapsed;
            _revRectShape!.Visibility = Visibility.Collapsed;

            UpdateRegionStatusText();
        }

        /// <summary>
        /// The label uses a check or cross per region; all three must be ticks before OCR will run.
        /// </summary>
        private void UpdateRegionStatusText()
        {
            string j = JobNumberRegionNormalized != null ? "✓" : "✗";
            string s = SheetNumberRegionNormalized != null ? "✓" : "✗";
            string r = RevisionRegionNormalized != null ? "✓" : "✗";

            RegionStatusLabel.Text = $"Regions set: Job {j}, Sheet {s}, Revision {r}.";
        }

        // ------------------ OCR - TRY GRAB INFO FROM DOCUMENT -------------------------
        private void InitOcrEngine()
        {
            // The engine is created once and reused by every OcrBitmap call. Creating it is
            // costly, and OnClosed disposes it.
            if (_ocrEngine != null)
                return;

            // tessdata folder should contain eng.traineddata (English)
            _ocrEngine = new TesseractEngine(@".\Resources\tessdata", "eng", EngineMode.LstmOnly);

            // Limit characters for better accuracy on code/job/rev
            _ocrEngine.SetVariable("tessedit_char_whitelist",
                "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789/-_. ");
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The engine holds native memory and is released when the window closes, once any
            // running OCR has finished with it. A later OCR call would create a new one.
            _ocrTask.ContinueWith(_ =>
            {
                // ContinueWith runs after the OCR task whether it succeeded or faulted, so the
                // engine is released either way.
                _ocrEngine?.Dispose();
                _ocrEngine = null;
            });
        }

        /// <summary>
        /// Crops a region from a larger bitmap.
        /// </summary>
        private static System.Drawing.Bitmap CropBitmap(System.Drawing.Bitmap src, System.Drawing.Rectangle r)
        {
            // 24bpp RGB is good for OCR
            var outBmp = new System.Drawing.Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            // Copies pixel rectangle r of the source to the origin of a new bitmap at 1:1 scale.
            // The caller disposes the result.
            using (var g = System.Drawing.Graphics.FromImage(outBmp))
            {
                g.DrawImage(
                    src,
                    new System.Drawing.Rectangle(0, 0, r.Width, r.Height),
                    r,
                    System.Drawing.GraphicsUnit.Pixel);
            }

            return outBmp;
        }

        /// <summary>
        /// Simple global threshold: everything below threshold becomes black, else white.
        /// </summary>
        private static System.Drawing.Bitmap ToBlackAndWhite(System.Drawing.Bitmap input)
        {
            // Uses GetPixel and SetPixel per pixel. Brightness is the plain mean of R, G and B:
            // (200,150,100) gives 150, below 160, so it becomes black.
            var output = new System.Drawing.Bitmap(
                input.Width,
                input.Height,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            // You could make this smarter (Otsu) but a fixed threshold works well enough
            const int threshold = 160; // 0-255

            for (int y = 0; y < input.Height; y++)
            {
                for (int x = 0; x < input.Width; x++)
                {
                    var c = input.GetPixel(x, y);

                    // Simple luminance
                    int lum = (c.R + c.G + c.B) / 3;

                    // If pixel is dark-ish -> black text, else white
                    int v = lum < threshold ? 0 : 255;
                    var bw = System.Drawing.Color.FromArgb(v, v, v);

                    output.SetPixel(x, y, bw);
                }
            }

            return output;
        }

        /// <summary>
        /// Runs Tesseract OCR on a small bitmap.
        /// Returns trimmed text or "" if Tesseract didn't see anything.
        /// </summary>
        private string OcrBitmap(System.Drawing.Bitmap bmp)
        {
            InitOcrEngine();

            using var png = new System.IO.MemoryStream();
            // The bitmap goes through an in-memory PNG because Pix.LoadFromMemory needs encoded
            // image bytes, not a GDI bitmap.
            bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            using var pix = Pix.LoadFromMemory(png.ToArray());

            // PageSegMode.SingleLine is good for codes / numbers / one-line text
            using var page = _ocrEngine!.Process(pix, PageSegMode.SingleLine);

            // The text is normalized by CleanOcr before callers see it. The Normalize* methods
            // clean it again with CleanOcrRaw.
            var text = page.GetText() ?? "";

            return CleanOcr(text);
        }

        private static string CleanOcr(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";

            // Normalize whitespace
            s = s.Trim();
            // Trims, collapses whitespace, removes vertical bars, straightens curly quotes, then
            // trims edge punctuation. "  A1 ." becomes "A1".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " "); // collapse multiple spaces

            // Strip weird chars OCR might return
            s = s.Replace("|", "")
                 .Replace("“", "\"")
                 .Replace("”", "\"");

            // If OCR returns a tiny punctuation crumb, treat as empty
            s = s.Trim(new[] { ' ', ',', '.', ';', ':' });

            return s;
        }

        private static string CleanOcrRaw(string s)
        {
            // Unlike CleanOcr, this removes apostrophes, commas and semicolons anywhere in the
            // text, while keeping periods and dashes. "12,34;" becomes "1234".
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = s.Trim();
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ");
            s = s.Replace("|", "")
                 .Replace("“", "\"")
                 .Replace("”", "\"")
                 .Replace("'", "")
                 .Replace(",", "")
                 .Replace(";", "");
            return s.Trim();
        }

        private static string NormalizeRevision(string s)
        {
            s = CleanOcrRaw(s).ToUpperInvariant();

            // remove label words
            s = System.Text.RegularExpressions.Regex.Replace(
                s, @"\b(REV|REVISION|REVISIONS)\b", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // common OCR confusions
            s = s.Replace("O", "0")
                 .Replace("I", "1")
                 .Replace("S", "5");

            // Keep only REV-friendly chars (letters/digits). Often it's just A, B, P1, R2, etc.
            var m = System.Text.RegularExpressions.Regex.Match(s, @"[A-Z0-9]+");
            // Only the first letter/digit run is kept. Empty is returned when there is none, and
            // the caller then omits the revision.
            return m.Success ? m.Value : "";
        }

        /// <summary>
        /// OCR all job/sheet/revision regions for one PDF file.
        /// Returns a list of readable references: "JOB/SHEET" or "JOB/SHEET Rev X".
        /// </summary>
        private List<string> BuildPageIdStringsForPdf(PdfDocument doc, IProgress<string>? progress, string fileName)
        {
            // require all three regions
            if (JobNumberRegionNormalized == null || SheetNumberRegionNormalized == null || RevisionRegionNormalized == null)
                throw new InvalidOperationException("Please set all three OCR regions (Job, Sheet, Revision) before generating.");

            // Each page is cropped at the same fractional positions, so the three regions are read
            // from the same place on every page.
            var results = new List<string>(); // readable like "JOB/SHEET Rev X"

            for (int pageIndex = 0; pageIndex < doc.PageCount; pageIndex++)
            {
                progress?.Report($"OCR: {fileName} — page {pageIndex + 1} / {doc.PageCount}");

                var pageSize = doc.PageSizes[pageIndex];
                // A fixed 300 dpi render for OCR. A 595×842 pt page becomes 2479×3508 px.
                const double renderDpi = 300.0;

                int renderW = (int)Math.Round(pageSize.Width / 72.0 * renderDpi);
                int renderH = (int)Math.Round(pageSize.Height / 72.0 * renderDpi);

                using var fullBitmap = (System.Drawing.Bitmap)doc.Render(
                    pageIndex,
                    renderW,
                    renderH,
                    (float)renderDpi,
                    (float)renderDpi,
                    PdfRenderFlags.Annotations);

                // The normalized regions are scaled to this render's pixel size, which differs
                // from the preview's.
                var jobPixelRect = NormalizedToPixelRect(JobNumberRegionNormalized.Value, fullBitmap.Width, fullBitmap.Height);
                var sheetPixelRect = NormalizedToPixelRect(SheetNumberRegionNormalized.Value, fullBitmap.Width, fullBitmap.Height);
                var revPixelRect = NormalizedToPixelRect(RevisionRegionNormalized.Value, fullBitmap.Width, fullBitmap.Height);

                using var jobCrop = CropBitmap(fullBitmap, jobPixelRect);
                using var sheetCrop = CropBitmap(fullBitmap, sheetPixelRect);
                using var revCrop = CropBitmap(fullBitmap, revPixelRect);

                using var jobBW = ToBlackAndWhite(jobCrop);
                using var sheetBW = ToBlackAndWhite(sheetCrop);
                using var revBW = ToBlackAndWhite(revCrop);

                // The three reads run one after another on the shared engine, on the background
                // thread started by GrabReferences_Click.
                string jobRaw = OcrBitmap(jobBW);
                string sheetRaw = OcrBitmap(sheetBW);
                string revRaw = OcrBitmap(revBW);

                // Each field is cleaned with its own rules: labels stripped, letters mapped to
                // digits where look-alikes are likely, and the first plausible token kept.
                string job = NormalizeJobNumber(jobRaw);
                string sheet = NormalizeSheetNumber(sheetRaw);
                string rev = NormalizeRevision(revRaw);

                // REQUIRE job + sheet (rev can be blank if OCR fails)
                if (string.IsNullOrWhiteSpace(job) || string.IsNullOrWhiteSpace(sheet))
                    continue;

                // A job "1234" and sheet "E-01" give "1234/E-01", or "1234/E-01 Rev B" when a
                // revision was read. Pages missing a job or sheet were skipped above.
                string readable = string.IsNullOrWhiteSpace(rev)
                    ? $"{job}/{sheet}"
                    : $"{job}/{sheet} Rev {rev}";

                results.Add(readable);
            }

            // Repeats within one file are removed ignoring case, keeping the first occurrence's
            // order.
            return results.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private string BuildFinalReferencedDocString(List<string> pdfPaths, IProgress<string>? progress)
        {
            var refs = new List<string>(); // readable refs across all pdfs

            int fileIndex = 0;
            foreach (var path in pdfPaths)
            {
                fileIndex++;

                string filename = Path.GetFileName(path);
                progress?.Report($"Opening {filename} ({fileIndex}/{pdfPaths.Count})");

                // Each PDF is opened separately from the preview document, on the worker thread,
                // and is disposed at the end of its iteration.
                using var doc = PdfDocument.Load(path);

                // The missing-region exception from BuildPageIdStringsForPdf stops the whole run,
                // and GrabReferences_Click reports it.
                refs.AddRange(BuildPageIdStringsForPdf(doc, progress, filename));
            }

            // make refs unique across all pdfs
            refs = refs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // All files' references are joined with commas after removing duplicates across files.
            // With none found, the result is empty.
            return string.Join(", ", refs);
        }

        /// <summary>
        /// OCR all added PDFs for job/sheet/revision and append the resulting
        /// references to the selected referenced-documentation tab.
        /// </summary>
        private async void GrabReferences_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // snapshot added PDFs
                var pdfs = _planPaths.ToList();
                // The early return happens before the button is disabled; the finally block
                // re-enabling it is harmless.
                if (pdfs.Count == 0)
                {
                    MessageBox.Show("Please add at least one PDF first.",
                        "Grab References", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Disabled so a second run cannot start while this one uses the shared OCR engine.
                GrabReferencesButton.IsEnabled = false;

                // progress text shown in OcrStatusLabel
                var progress = new Progress<string>(msg => OcrStatusLabel.Text = msg);
                // A Progress created on the UI thread posts its callbacks back to that thread, so
                // the worker's Report calls can set the label.
                OcrStatusLabel.Text = "Starting OCR…";

                // Run OCR on a background thread.
                // IMPORTANT: PdfiumViewer/PdfDocument objects are used INSIDE the task only.
                var ocrTask = Task.Run(() =>
                {
                    // The copied path list is used, so adding or removing plans during the run
                    // does not affect it.
                    return BuildFinalReferencedDocString(pdfs, progress);
                });
                // Recorded so that closing the window waits for this run before disposing the
                // engine.
                _ocrTask = ocrTask;
                string finalReferencedDoc = await ocrTask;

                // Append result to the ACTIVE REF DOC TAB
                var tb = GetSelectedRefDocTextBox();
                // The result goes to whichever reference tab is selected when OCR finishes. That
                // tab's TextChanged updates _referencedDocCombined. Line breaks are flattened to
                // spaces when the combined string is built.
                if (tb != null && !string.IsNullOrWhiteSpace(finalReferencedDoc))
                {
                    if (string.IsNullOrWhiteSpace(tb.Text))
                        tb.Text = finalReferencedDoc;
                    else
                        tb.Text = tb.Text.Trim() + Environment.NewLine + finalReferencedDoc;

                    // Moves the caret and scroll position to the appended text.
                    tb.CaretIndex = tb.Text.Length;
                    tb.ScrollToEnd();
                }

                OcrStatusLabel.Text = "OCR complete.";
            }
            catch (Exception exMain)
            {
                OcrStatusLabel.Text = "OCR failed.";
                MessageBox.Show("Failed to grab references:\n" + exMain.Message,
                    "OCR Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                GrabReferencesButton.IsEnabled = true;
            }
        }

        private static string NormalizeJobNumber(string s)
        {
            // Example: "JOB NO: 2O24-15" loses its label to give ": 2O24-15", O becomes 0 to give
            // ": 2024-15", and the first run of letters, digits, dashes and slashes is "2024-15".
            // Every letter O is mapped, including in alphanumeric numbers, and no match yields "".
            s = CleanOcrRaw(s).ToUpperInvariant();

            // remove label words (longer labels first so "JOB NO" is not left as "NO")
            s = System.Text.RegularExpressions.Regex.Replace(
                s, @"\b(JOB NO|JOBNO|JOB|PROJECT NO|PROJECT)\b", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // common OCR confusions (tune as you see actual output)
            s = s.Replace("O", "0"); // Often OCR gives letter O instead of zero in numeric IDs

            // keep only "job-friendly" chars
            s = System.Text.RegularExpressions.Regex.Match(s, @"[A-Z0-9\-\/]+").Value; // allow 1234-567
            return s;
        }

        private static string NormalizeSheetNumber(string s)
        {
            // Example: "DWG E-01" loses its label, then its spaces, giving "E-01", which matches.
            // The pattern needs at least two characters, so a single "5" fails to match and the
            // cleaned string is returned instead.
            s = CleanOcrRaw(s).ToUpperInvariant();

            // remove label words
            s = System.Text.RegularExpressions.Regex.Replace(
                s, @"\b(SHEET|SHT|DRAWING|DRG|DWG)\b", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // tighten spacing + unify dashes
            s = s.Replace(" ", "").Replace("—", "-").Replace("_", "-");

            // keep typical sheet id characters
            var m = System.Text.RegularExpressions.Regex.Match(s, @"[A-Z0-9]+[-\.]?[A-Z0-9]+");
            return m.Success ? m.Value : s;
        }

        // ZOOM STUFF

        private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is used as is; only the wheel path goes through ZoomToPoint's
            // clamp.
            _zoom = ZoomSlider.Value;
            ApplyZoom();
        }

        private void ZoomReset_Click(object sender, RoutedEventArgs e)
        {
            _zoom = 1.0;
            // Setting the slider can raise ValueChanged, which applies the same value again.
            ZoomSlider.Value = 1.0;
            ApplyZoom();
        }

        private void BigPreviewScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // CTRL + wheel = zoom to mouse
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return;

            e.Handled = true;

            // Each wheel event moves 10 percentage points, whatever the size of Delta.
            double step = 0.10;
            double newZoom = _zoom + (e.Delta > 0 ? step : -step);

            var mouse = e.GetPosition(BigPreviewScroll); // viewer point (not content)
            // The point is taken relative to the ScrollViewer's viewport, which is what the offset
            // formula in ZoomToPoint expects. The slider is then set to match, and its
            // ValueChanged reapplies the same zoom.
            ZoomToPoint(newZoom, mouse);

            // Keep slider in sync without re-entrancy weirdness
            ZoomSlider.Value = _zoom;
        }

        private void ApplyZoom()
        {
            _zoomTransform.ScaleX = _zoom;
            _zoomTransform.ScaleY = _zoom;

            // Updates the percentage label at once; the overlay sync waits for layout.
            UpdateZoomUi();

            // After zoom, the image/canvas size and scroll extents change.
            // So re-sync and redraw at the NEW zoom, after layout has updated.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Deferred through the dispatcher so the image has been measured at the new scale
                // first; otherwise the region boxes would be placed at the old size.
                SyncOverlayToImage();
                RedrawSavedRegions();
            }));
        }

        private void UpdateZoomUi()
        {
            // The label can be null if the slider raises ValueChanged while the window's XAML is
            // still loading.
            if (ZoomLabel != null)
                ZoomLabel.Text = $"{(int)(_zoom * 100)}%";
        }

        private void RedrawSavedRegions()
        {
            // Every saved region is repositioned from its normalized rect, which makes the
            // outlines follow zoom and resizing.
            EnsureRegionShapes();

            if (JobNumberRegionNormalized != null)
            {
                ApplyNormalizedToCanvasShape(JobNumberRegionNormalized.Value, _jobRectShape!);
                _jobRectShape!.Visibility = Visibility.Visible;
            }
            else if (_jobRectShape != null) _jobRectShape.Visibility = Visibility.Collapsed;

            if (SheetNumberRegionNormalized != null)
            {
                ApplyNormalizedToCanvasShape(SheetNumberRegionNormalized.Value, _sheetRectShape!);
                _sheetRectShape!.Visibility = Visibility.Visible;
            }
            else if (_sheetRectShape != null) _sheetRectShape.Visibility = Visibility.Collapsed;

            if (RevisionRegionNormalized != null)
            {
                ApplyNormalizedToCanvasShape(RevisionRegionNormalized.Value, _revRectShape!);
                _revRectShape!.Visibility = Visibility.Visible;
            }
            else if (_revRectShape != null) _revRectShape.Visibility = Visibility.Collapsed;

            UpdateRegionStatusText();
        }

        private void ZoomToPoint(double newZoom, Point mousePosInViewer)
        {
            // Clamped to 50%–400%. If the clamp leaves the zoom unchanged, the method stops.
            newZoom = Math.Max(0.5, Math.Min(4.0, newZoom));
            if (Math.Abs(newZoom - _zoom) < 0.0001)
                return;

            double oldZoom = _zoom;

            // Current scroll offsets (viewport coords)
            double oldH = BigPreviewScroll.HorizontalOffset;
            double oldV = BigPreviewScroll.VerticalOffset;

            // Compute the offsets that keep the pixel under the mouse fixed
            // newOffset = (oldOffset + mouseX) * (newZoom/oldZoom) - mouseX
            double scaleChange = newZoom / oldZoom;

            // Keeps the content point under the cursor fixed. At zoom 1.0, offset 200 and cursor x
            // 300, the point is at 500; at 1.1 it is at 550, so the new offset is 500×1.1−300 =
            // 250.
            double newH = (oldH + mousePosInViewer.X) * scaleChange - mousePosInViewer.X;
            double newV = (oldV + mousePosInViewer.Y) * scaleChange - mousePosInViewer.Y;

            // Apply zoom (this will resize Grid due to LayoutTransform)
            _zoom = newZoom;
            _zoomTransform.ScaleX = _zoom;
            _zoomTransform.ScaleY = _zoom;
            UpdateZoomUi();

            // IMPORTANT:
            // Do NOT call ScrollToHorizontalOffset BEFORE layout updates.
            // After the layout update, clamp to extent limits and apply.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    // Ensure extents are updated for the new zoom
                    BigPreviewHost.UpdateLayout();
                    // Forcing layout makes the extents reflect the new scale before they are used
                    // for clamping.
                    BigPreviewScroll.UpdateLayout();

                    // The largest valid offset is the extent minus the viewport. Offsets are
                    // clamped into that range so zooming near an edge does not ask for an
                    // impossible scroll position.
                    double maxH = Math.Max(0, BigPreviewScroll.ExtentWidth - BigPreviewScroll.ViewportWidth);
                    double maxV = Math.Max(0, BigPreviewScroll.ExtentHeight - BigPreviewScroll.ViewportHeight);

                    newH = Math.Max(0, Math.Min(maxH, newH));
                    newV = Math.Max(0, Math.Min(maxV, newV));

                    BigPreviewScroll.ScrollToHorizontalOffset(newH);
                    BigPreviewScroll.ScrollToVerticalOffset(newV);

                    // The overlay and region boxes are resynced after scrolling, at Loaded
                    // priority, once layout has settled.
                    SyncOverlayToImage();
                    RedrawSavedRegions();
                }),
                System.Windows.Threading.DispatcherPriority.Loaded
            );
        }

        /// <summary>
        /// A LayoutTransform, unlike a RenderTransform, changes the measured size, so the
        /// ScrollViewer's extents grow with the zoom.
        /// </summary>
        private void GenerateForm15Window_Loaded(object sender, RoutedEventArgs e)
        {
            // apply zoom transform to the host element you zoom
            BigPreviewHost.LayoutTransform = _zoomTransform;
        }

        /* Panning */
        private void BigPreviewScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Start pan only on MIDDLE button
            if (e.MiddleButton != MouseButtonState.Pressed)
                return;
            
            // Pan state is recorded before capture so the first move has a baseline.
            _isMiddlePanning = true;
            _middlePanStartPoint = e.GetPosition(BigPreviewScroll);
            _middlePanStartHOffset = BigPreviewScroll.HorizontalOffset;
            _middlePanStartVOffset = BigPreviewScroll.VerticalOffset;

            // Capture keeps moves coming while the pointer is outside the viewer.
            BigPreviewScroll.CaptureMouse();
            BigPreviewScroll.Cursor = Cursors.Hand;

            e.Handled = true; // prevents other controls from stealing it
        }

        private void BigPreviewScroll_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isMiddlePanning) return;

            var cur = e.GetPosition(BigPreviewScroll);
            // The delta is measured from the start point. Dragging 50 px right from offset 400
            // sets the horizontal offset to 350.
            var delta = cur - _middlePanStartPoint;

            // Drag right/left/up/down should move the image in the same direction.
            // Scroll offsets move the opposite direction to produce that effect.
            BigPreviewScroll.ScrollToHorizontalOffset(_middlePanStartHOffset - delta.X);
            BigPreviewScroll.ScrollToVerticalOffset(_middlePanStartVOffset - delta.Y);

            e.Handled = true;
        }

        private void BigPreviewScroll_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isMiddlePanning) return;

            // Only stop middle-pan on MIDDLE release
            if (e.ChangedButton != MouseButton.Middle)
                return;

            _isMiddlePanning = false;
            BigPreviewScroll.ReleaseMouseCapture();
            BigPreviewScroll.Cursor = Cursors.Arrow;

            e.Handled = true;
        }

        /******/
        private static List<string> ExtractAreaNamesFromScopeString(string scope)
        {
            // Pull unique [Area] tokens from:
            // "[ARE 01] ... | [ARE 02] ... | [Elec] ..."
            var areas = new List<string>();
            if (string.IsNullOrWhiteSpace(scope)) return areas;

            // Every bracketed token counts, not only those starting a segment, so a bracket inside
            // text also becomes an area. "[A] x | [B] y | [a] z" gives A and B, keeping the first
            // spelling.
            var matches = System.Text.RegularExpressions.Regex.Matches(scope, @"\[(?<a>[^\]]+)\]");
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                var area = (m.Groups["a"].Value ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(area) && !areas.Contains(area, StringComparer.OrdinalIgnoreCase))
                    areas.Add(area);
            }

            return areas;
        }

        private static Dictionary<string, string> ParseBracketPipeString(string input)
        {
            // Parses:
            // "[ARE 01] text | [ARE 02] text | [Elec] text"
            // into dictionary: { "ARE 01" -> "text", "ARE 02" -> "text", "Elec" -> "text" }
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(input)) return dict;

            // The input is split on every bar, so a segment's text cannot itself contain a bar.
            // Segments that do not start with "[Area]" are ignored.
            var segments = input.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var seg in segments)
            {
                var s = seg.Trim();
                var m = System.Text.RegularExpressions.Regex.Match(s, @"^\[(?<a>[^\]]+)\]\s*(?<t>.*)$");
                if (!m.Success) continue;

                var area = (m.Groups["a"].Value ?? "").Trim();
                var text = (m.Groups["t"].Value ?? "").Trim();
                // Keys ignore case, and a later segment for the same area overwrites an earlier
                // one. "[A] x | [a] y" gives A → "y".
                if (!string.IsNullOrWhiteSpace(area))
                    dict[area] = text;
            }
            return dict;
        }

        private static string BuildBracketPipeString(IEnumerable<(string area, string text)> segments)
        {
            // rebuild "[A] text | [B] text"
            return string.Join(" | ", segments
                .Where(s => !string.IsNullOrWhiteSpace(s.area))
                .Select(s =>
                {
                    // flatten newlines so each area stays one segment
                    var cleanText = (s.text ?? "").Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
                    // Pairs with blank areas are dropped and text is collapsed to one line.
                    // [("A","x\ny"), ("B","")] becomes "[A] x y | [B]".
                    cleanText = System.Text.RegularExpressions.Regex.Replace(cleanText, @"\s+", " ").Trim();

                    return $"[{s.area}] {cleanText}".Trim();
                }));
        }

        private void BuildReferencedDocTabsFromScope(string f15Scope)
        {
            // Removing the old tabs loses nothing for areas still named in the scope, because
            // their text is already in _referencedDocCombined and is parsed back below. Areas no
            // longer in the scope drop out of the combined string.
            RefDocTabs.Items.Clear();

            var areas = ExtractAreaNamesFromScopeString(f15Scope);
            if (areas.Count == 0) areas.Add("General");

            // The lookup ignores case, so a saved "[elec]" entry fills an "Elec" tab.
            var parsed = ParseBracketPipeString(_referencedDocCombined ?? "");

            foreach (var area in areas)
            {
                // Areas with no saved entry get a default prefix built from the company name
                // preference and the job number. Text is set before the handler is attached, so
                // this raises no TextChanged.
                var tb = new TextBox
                {
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Height = 160,
                    Text = parsed.TryGetValue(area, out var t)
                        ? t
                        : App._UserPreferences.CompanyName+" Drawing Numbers (Reff:"+ selectedJobInfo.jobNumber+"): "
                };

                tb.TextChanged += RefDocTabTextChanged;

                var item = new TabItem
                {
                    Header = area,
                    Tag = area,
                    Content = tb
                };

                RefDocTabs.Items.Add(item);
            }

            if (RefDocTabs.Items.Count > 0)
                RefDocTabs.SelectedIndex = 0;

            // The label shows the selected tab's Tag, which holds the area name.
            SelectedAreaLabel.Text = GetSelectedAreaFromTabs() ?? "(none)";
            // Recomposes the combined string so it matches the tabs even before any edit is made.
            UpdateCombinedPreviewFromTabs();
        }


        private void RefDocTabTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCombinedPreviewFromTabs();
        }

        private void UpdateCombinedPreviewFromTabs()
        {
            // Segments follow tab order; tabs without a string Tag or a TextBox are skipped.
            var segments = new List<(string area, string text)>();

            foreach (var obj in RefDocTabs.Items)
            {
                if (obj is not TabItem tab) continue;

                if (tab.Tag is not string area || string.IsNullOrWhiteSpace(area))
                    continue;

                if (tab.Content is not TextBox tb)
                    continue;

                segments.Add((area, tb.Text));
            }

            _referencedDocCombined = BuildBracketPipeString(segments);
        }



        /// <summary>
        /// Prefers the Tag, which holds the exact area string, and falls back to the header text.
        /// </summary>
        private string? GetSelectedRefDocArea()
        {
            // Prefer TabItem selection; use Header as area name
            if (RefDocTabs.SelectedItem is TabItem tab)
                return tab.Tag as string ?? tab.Header?.ToString();

            return null;
        }

        private TextBox? GetSelectedRefDocTextBox()
        {
            if (RefDocTabs.SelectedItem is TabItem tab && tab.Content is TextBox tb)
                return tb;

            return null;
        }


        private void RefDocTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignore bubbled events
            if (e.Source != RefDocTabs) return;

            // The label shows "(none)" when no tab is selected.
            var area = GetSelectedAreaFromTabs();
            SelectedAreaLabel.Text = string.IsNullOrWhiteSpace(area) ? "(none)" : area;
        }


        private static Dictionary<string, string> BuildForm15Tokens(
    jobInfo? selectedJobInfo,
    UserPreferences prefs,
    string area)
        {
            // Keys match "{{Key}}" placeholders in the template; both this dictionary and the
            // replacement ignore case. A missing job or preference value becomes an empty string.
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["jobAddress"] = ExtractAddressLine1(selectedJobInfo?.jobAddress),
                ["jobSuburb"] = ExtractSuburbFromAddress(selectedJobInfo?.jobAddress),
                ["jobPostcode"] = selectedJobInfo?.jobPostcode ?? "",
                ["jobLotAddress"] = selectedJobInfo?.jobLotAddress ?? "",
                ["jobCouncil"] = selectedJobInfo?.jobCouncil ?? "",

                // From UserPreferences
                ["ContactNameFull"] = prefs?.ContactNameFull ?? "",
                ["CompanyName"] = prefs?.CompanyName ?? "",
                ["ContactPerson"] = prefs?.ContactPerson ?? "",
                ["BusinessPhone"] = prefs?.BusinessPhone ?? "",
                ["Mobile"] = prefs?.Mobile ?? "",
                ["EmailAddress"] = prefs?.EmailAddress ?? "",
                ["PostalAddress"] = prefs?.PostalAddress ?? "",
                ["SuburbLocality"] = prefs?.SuburbLocality ?? "",
                ["State"] = prefs?.State ?? "",
                ["Postcode"] = prefs?.Postcode ?? "",
                ["LicenceClassOrRegistrationType"] = prefs?.LicenceClassOrRegistrationType ?? "",
                ["LicenceOrRegistrationNumber"] = prefs?.LicenceOrRegistrationNumber ?? "",

                // Selected Area
                ["Area"] = area ?? "",
            };

            // Per-area strings: need per area
            tokens["F15Scope"] =  GetAreaText(selectedJobInfo?.F15Scope, area);
            // The per-area strings are reduced to the text for this area only. A missing area
            // yields an empty string.
            tokens["F15Standards"] =  GetAreaText(selectedJobInfo?.F15Standards, area);
            tokens["F15ReferencedDoc"] =  GetAreaText(selectedJobInfo?.F15ReferencedDoc, area);

            return tokens;
        }

        private static Dictionary<string, string> BuildForm12Tokens(
    jobInfo? selectedJobInfo,
    UserPreferences prefs,
    string area)
        {
            // The same tokens as Form 15, except that F12Scope replaces F15Scope.
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["jobAddress"] = ExtractAddressLine1(selectedJobInfo?.jobAddress),
                ["jobSuburb"] = ExtractSuburbFromAddress(selectedJobInfo?.jobAddress),
                ["jobPostcode"] = selectedJobInfo?.jobPostcode ?? "",
                ["jobLotAddress"] = selectedJobInfo?.jobLotAddress ?? "",
                ["jobCouncil"] = selectedJobInfo?.jobCouncil ?? "",

                // From UserPreferences
                ["ContactNameFull"] = prefs?.ContactNameFull ?? "",
                ["CompanyName"] = prefs?.CompanyName ?? "",
                ["ContactPerson"] = prefs?.ContactPerson ?? "",
                ["BusinessPhone"] = prefs?.BusinessPhone ?? "",
                ["Mobile"] = prefs?.Mobile ?? "",
                ["EmailAddress"] = prefs?.EmailAddress ?? "",
                ["PostalAddress"] = prefs?.PostalAddress ?? "",
                ["SuburbLocality"] = prefs?.SuburbLocality ?? "",
                ["State"] = prefs?.State ?? "",
                ["Postcode"] = prefs?.Postcode ?? "",
                ["LicenceClassOrRegistrationType"] = prefs?.LicenceClassOrRegistrationType ?? "",
                ["LicenceOrRegistrationNumber"] = prefs?.LicenceOrRegistrationNumber ?? "",

                // Selected Area
                ["Area"] = area ?? "",
            };

            // form 12 per area strings
            tokens["F12Scope"] =GetAreaText(selectedJobInfo?.F12Scope, area);
            tokens["F15Standards"] = GetAreaText( selectedJobInfo?.F15Standards, area);
            tokens["F15ReferencedDoc"] = GetAreaText(selectedJobInfo?.F15ReferencedDoc, area);

            return tokens;
        }

        private static string GetAreaText(string? bracketPipe, string area)
        {
            // Example: "[A] x | [B] y" with area "b" returns "y".
            if (string.IsNullOrWhiteSpace(bracketPipe) || string.IsNullOrWhiteSpace(area)) return "";
            var dict = ParseBracketPipeString(bracketPipe);
            return dict.TryGetValue(area, out var val) ? (val ?? "") : "";
        }

        private string GenerateForm15DocForArea(jobInfo? sJobInfo, string area)
        {
            // Throws for a missing job or area. Ok_Click and Ok12_Click catch the exception and
            // report it.
            if (sJobInfo == null) throw new ArgumentNullException(nameof(sJobInfo));
            if (string.IsNullOrWhiteSpace(area)) throw new Exception("No Area selected.");

            var prefs = App._UserPreferences;

            var templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Templates", "Form15.docx");
            if (!File.Exists(templatePath))
                throw new FileNotFoundException("Form15 template not found. Ensure it's copied to output.", templatePath);

            // Output goes to a fixed subfolder of the job folder, created if absent.
            var littleFolder = Path.Combine(sJobInfo.mainFolderPath, "Little Helper");
            Directory.CreateDirectory(littleFolder);

            // Characters not allowed in file names are removed, so area "A/B" gives "AB".
            var safeArea = string.Concat(area.Split(Path.GetInvalidFileNameChars()));
            // Job "1234" and area "Elec" give "1234_Form15_Elec.docx"; regenerating the same area
            // reuses that name.
            var outputPath = Path.Combine(littleFolder, $"{sJobInfo.jobNumber}_Form15_{safeArea}.docx");

            var tokens = BuildForm15Tokens(sJobInfo, prefs, area);

            // The template is only read. The filled copy is written to outputPath.
            using var doc = DocX.Load(templatePath);
            ReplacePlaceholdersInDoc(doc, tokens, true);
            doc.SaveAs(outputPath);

            return outputPath;
        }

        private string GenerateForm12DocForArea(jobInfo? sJobInfo, string area)
        {
            // Mirrors the Form 15 generator with its own template, file name and token set.
            if (sJobInfo == null) throw new ArgumentNullException(nameof(sJobInfo));
            if (string.IsNullOrWhiteSpace(area)) throw new Exception("No Area selected.");

            var prefs = App._UserPreferences;

            var templatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Templates", "Form12.docx");
            if (!File.Exists(templatePath))
                throw new FileNotFoundException("Form12 template not found. Ensure it's copied to output.", templatePath);

            var littleFolder = Path.Combine(sJobInfo.mainFolderPath, "Little Helper");
            Directory.CreateDirectory(littleFolder);

            var safeArea = string.Concat(area.Split(Path.GetInvalidFileNameChars()));
            var outputPath = Path.Combine(littleFolder, $"{sJobInfo.jobNumber}_Form12_{safeArea}.docx");

            var tokens = BuildForm12Tokens(sJobInfo, prefs, area);

            using var doc = DocX.Load(templatePath);
            ReplacePlaceholdersInDoc(doc, tokens, true);
            doc.SaveAs(outputPath);

            return outputPath;
        }

        private string GetSelectedAreaFromTabs()
        {
            // Prefers the Tag, which holds the area string the tabs were built from, and falls
            // back to the header text.
            if (RefDocTabs.SelectedItem is TabItem tab)
                return tab.Tag as string ?? tab.Header?.ToString();

            return null;
        }

        /// <summary>
        /// Replaces all occurrences of {{Token}} across:
        /// - body paragraphs
        /// - headers (odd/even/first)
        /// - footers (odd/even/first)
        ///
        /// Returns total replacements performed (useful for debugging / troubleshooting).
        ///
        /// NOTE:
        /// - Formatting is matched with MatchFormattingOptions.SubsetMatch.
        /// - This works best if your tokens are typed in-template as plain text (not spread across multiple runs).
        /// - Best place to enforce that is at template authoring time.
        /// </summary>
        private static int ReplacePlaceholdersInDoc(
    DocX doc,
    IDictionary<string, string> tokens,
    bool ignoreCase = false)
        {
            // The total sums match counts across the body, headers and footers for all tokens.
            int totalReplacements = 0;

            foreach (var pair in tokens)
            {
                // Each key is wrapped in double braces, so "Area" searches for "{{Area}}".
                var search = "{{" + pair.Key + "}}";
                var replace = pair.Value ?? "";

                // ---------- MAIN BODY ----------
                totalReplacements += ReplaceInParagraphs(doc.Paragraphs, search, replace, ignoreCase);

                // ---------- HEADERS ----------
                foreach (var header in new[] { doc.Headers?.Odd, doc.Headers?.Even, doc.Headers?.First }
                    .Where(x => x != null))
                {
                    // Missing header variants were filtered out above, leaving only the ones the
                    // document defines.
                    totalReplacements += ReplaceInParagraphs(header.Paragraphs, search, replace, ignoreCase);
                }

                // ---------- FOOTERS ----------
                foreach (var footer in new[] { doc.Footers?.Odd, doc.Footers?.Even, doc.Footers?.First }
                    .Where(x => x != null))
                {
                    totalReplacements += ReplaceInParagraphs(footer.Paragraphs, search, replace, ignoreCase);
                }
            }

            return totalReplacements;
        }

        private static int ReplaceInParagraphs(
    IEnumerable<Xceed.Document.NET.Paragraph> paragraphs,
    string search,
    string replace,
    bool ignoreCase)
        {
            int replacements = 0;

            // Case-insensitive when asked; both generators ask for it.
            var opts = ignoreCase
                ? System.Text.RegularExpressions.RegexOptions.IgnoreCase
                : System.Text.RegularExpressions.RegexOptions.None;

            // Escaping makes the braces literal, so this counts exact placeholder occurrences.
            var rx = new System.Text.RegularExpressions.Regex(
                System.Text.RegularExpressions.Regex.Escape(search),
                opts);

            foreach (var p in paragraphs)
            {
                var text = p?.Text;
                if (string.IsNullOrEmpty(text)) continue;

                // Matches are counted on the paragraph's text before replacement, and that count
                // is what gets returned.
                int count = rx.Matches(text).Count;
                if (count == 0) continue;

                replacements += count;

                // Each paragraph holding the token is replaced using the same search and case
                // option.
                p.ReplaceText(new Xceed.Document.NET.StringReplaceTextOptions
                {
                    SearchValue = search,
                    NewValue = replace,
                    RegExOptions = opts,
                    FormattingToMatchOptions = Xceed.Document.NET.MatchFormattingOptions.SubsetMatch
                });
            }

            return replacements;
        }

        // ---------- HELPERS ----------

        private static string ExtractSuburbFromAddress(string jobAddress)
        {
            // Typical: "street, suburb STATE postcode"
            if (string.IsNullOrWhiteSpace(jobAddress)) return "";

            // Only comma-separated parts are considered; blank parts are removed.
            var parts = jobAddress.Split(',').Select(p => p.Trim()).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            // An address without a comma has a single part, so no suburb is returned.
            if (parts.Count < 2) return "";

            // Strip state/postcode patterns at end like "NSW 2000"
            var last = parts[parts.Count - 1];
            // A state code followed by a 3–4 digit number is removed from the last part, then any
            // remaining standalone 3–4 digit number. A last part of town, state and postcode
            // leaves just the town.
            var suburb = System.Text.RegularExpressions.Regex.Replace(last, @"\b(NSW|VIC|QLD|SA|WA|TAS|ACT|NT)\b\s*\d{3,4}", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            suburb = System.Text.RegularExpressions.Regex.Replace(suburb, @"\b\d{3,4}\b", "").Trim();

            return suburb;
        }

        private static string ExtractAddressLine1(string jobAddress)
        {
            if (string.IsNullOrWhiteSpace(jobAddress)) return "";
            // Returns the text before the first comma, or the whole trimmed address when there is
            // no comma.
            var idx = jobAddress.IndexOf(',');
            return idx < 0 ? jobAddress.Trim() : jobAddress.Substring(0, idx).Trim();
        }

        private static void OpenFileWithDefaultApp(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return;
            // Shell execution opens the file in its associated application.
            Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
        }

        private void BuildScopeTabs()
        {
            ScopeTabs.Items.Clear();
            // The map is cleared with the tabs so it holds no nodes from an earlier build.
            _scopeCheckBoxByScopeNode.Clear();

            // One tab per area, each holding a checkbox per scope row tagged with its node.
            foreach (var area in _areas)
            {
                var tab = new TabItem
                {
                    Header = area.Name,
                    Tag = area
                };

                var panel = new StackPanel
                {
                    Margin = new Thickness(8)
                };

                foreach (var scopeNode in area.Children)
                {
                    var cb = new CheckBox
                    {
                        Content = scopeNode.Name,
                        Margin = new Thickness(0, 2, 0, 2),
                        Tag = scopeNode
                    };

                    // Both ticking and unticking regenerate the text.
                    cb.Checked += ScopeCheckBox_Changed;
                    cb.Unchecked += ScopeCheckBox_Changed;

                    // Keyed by the scope node, so the selection readers can test each of an area's
                    // children directly.
                    _scopeCheckBoxByScopeNode[scopeNode] = cb;
                    panel.Children.Add(cb);
                }

                var scroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = panel
                };

                tab.Content = scroll;
                ScopeTabs.Items.Add(tab);
            }

            if (ScopeTabs.Items.Count > 0)
                ScopeTabs.SelectedIndex = 0;
        }

        private void ScopeCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // Every tick regenerates the boxes not marked dirty and rebuilds the reference tabs.
            UpdateGeneratedTextFromSelection();
        }

        private void ExistingScopeBox15_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressTextEvents) return;
            // Any typed change protects this box from regeneration until ResetToSelection_Click.
            _scope15Dirty = true;
        }

        private void ExistingScopeBox12_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressTextEvents) return;
            _scope12Dirty = true;
        }

        private void ExistingStandardsBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressTextEvents) return;
            _standardsDirty = true;
        }

        private Tuple<string, string> GenerateStringsFromSelection_AllAreas()
        {
            // Builds the same Form 15 scope and standards strings that BuildForm15ScopeText and
            // BuildStandardsText produce from GetSelectionByArea, returned as a pair.
            var scopeString = new List<string>();
            var stdString = new List<string>();
            foreach (var area in _areas)
            {
                // Selected scope rows under this area
                var checkedScopeRows = area.Children
                    .Where(s => _scopeCheckBoxByScopeNode.TryGetValue(s, out var cb) && cb.IsChecked == true)
                    .ToList();

                if (checkedScopeRows.Count == 0)
                    continue;

                // Selected scope names (for listing in the scope sentence)
                var checkedScopeNames = checkedScopeRows
                    .Select(s => s.Name)
                    .ToList();

                // Standards = first-level expansion under selected scope rows
                var standardsNames = checkedScopeRows
                    .SelectMany(s => s.Children)                 // first-level only
                    .Select(std => std.Name?.Trim())
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Scope sentence
                var scopeList = JoinAsEnglishList(checkedScopeNames);
                var scopeSentence = string.IsNullOrWhiteSpace(scopeList)
                    ? $"{area.Name} design as depicted on the referenced documentation."
                    : $"{area.Name} design of {scopeList} items as depicted on the referenced documentation.";

                var segmentScope = $"[{area.Name}] {scopeSentence}";
                scopeString.Add(segmentScope);
                // Standards sentence
                var segmentStds = $"[{area.Name}] {(standardsNames.Count == 0 ? "" : string.Join(", ", standardsNames))}";
                stdString.Add(segmentStds);
            }
            return Tuple.Create(
    string.Join(" | ", scopeString),
    string.Join(" | ", stdString)
);
        }

        private void UpdateGeneratedTextFromSelection()
        {
            // Areas with nothing ticked are absent from the selection, and so from all three
            // generated strings.
            var selections = GetSelectionByArea();   // <-- list of {AreaName, ScopeNames, Standards}

            var scopeText = BuildForm15ScopeText(selections);   // one line with [Area] segments
            var scopeText12 = BuildForm12ScopeText(selections);   // one line with [Area] segments
            var stds = BuildStandardsText(selections);            // one line with [Area] segments

            _suppressTextEvents = true;
            if (!_scope15Dirty) ExistingScopeBox.Text = scopeText;
            if (!_scope12Dirty) ExistingScopeBox12.Text = scopeText12;
            if (!_standardsDirty) ExistingStandardsBox.Text = stds;
            _suppressTextEvents = false;
            // Reference tabs are rebuilt from the scope box as it now reads, generated or typed,
            // so the tabs track the areas it names.
            BuildReferencedDocTabsFromScope(ExistingScopeBox.Text);
        }

        private void ResetToSelection_Click(object sender, RoutedEventArgs e)
        {
            // Clearing all three flags discards typed edits; the boxes are regenerated from the
            // current ticks.
            _scope15Dirty = false;
            _scope12Dirty = false;
            _standardsDirty = false;
            UpdateGeneratedTextFromSelection();
        }

        private static string JoinAsEnglishList(IReadOnlyList<string> items)
        {
            // ["A","B","C"] becomes "A, B and C", and ["A","B"] becomes "A and B".
            if (items == null || items.Count == 0) return "";
            if (items.Count == 1) return items[0];
            if (items.Count == 2) return $"{items[0]} and {items[1]}";
            var last = items[items.Count - 1];
            return string.Join(", ", items.Take(items.Count - 1)) + " and " + last;
        }

        private string BuildForm15ScopeText(List<AreaSelection> selections)
        {
            var segments = new List<string>();

            foreach (var s in selections)
            {
                // Example: area "Elec" with "Lighting" and "Power" ticked gives "[Elec] Elec
                // design of Lighting and Power items as depicted on the referenced documentation."
                string items = JoinAsEnglishList(s.ScopeNames);
                var one = $"[{s.AreaName}] " + (string.IsNullOrWhiteSpace(items)
                    ? $"{s.AreaName} design as depicted on the referenced documentation."
                    : $"{s.AreaName} design of {items} items as depicted on the referenced documentation.");

                segments.Add(one);
            }

            return string.Join(" | ", segments);
        }

        private string BuildForm12ScopeText(List<AreaSelection> selections)
        {
            var segments = new List<string>();

            foreach (var s in selections)
            {
                // Same as Form 15 but without the "Area design of" prefix: "[Elec] Lighting and
                // Power items as depicted on the referenced documentation."
                string items = JoinAsEnglishList(s.ScopeNames);
                var one = $"[{s.AreaName}] " + (string.IsNullOrWhiteSpace(items)
                    ? $" as depicted on the referenced documentation."
                    : $"{items} items as depicted on the referenced documentation.");

                segments.Add(one);
            }

            return string.Join(" | ", segments);
        }

        private string BuildStandardsText(List<AreaSelection> selections)
        {
            var segments = new List<string>();

            foreach (var s in selections)
            {
                // An area with no standards still gets a segment, "[Area] " with nothing after it.
                // With standards the segment is "[Elec] Code, PDF".
                var one = $"[{s.AreaName}] " + (s.Standards.Count == 0
                    ? ""
                    : string.Join(", ", s.Standards));

                segments.Add(one);
            }

            return string.Join(" | ", segments);
        }


        private List<AreaSelection> GetSelectionByArea()
        {
            var result = new List<AreaSelection>();

            foreach (var area in _areas)
            {
                // The scope rows (first-level children under the area)
                var checkedScopeRows = area.Children
                    .Where(s => _scopeCheckBoxByScopeNode.TryGetValue(s, out var cb) && cb.IsChecked == true)
                    .ToList();

                // Skipping areas with nothing ticked keeps them out of the generated strings and,
                // through the scope string, out of the reference tabs.
                if (checkedScopeRows.Count == 0)
                    continue;

                // Selected scope item names (NO indexes)
                var scopeNames = checkedScopeRows
                    .Select(s => s.Name)
                    .ToList();

                // Standards names = FIRST-LEVEL expanded children under each selected scope row
                // (e.g. scope "Architects" -> children "Designer", "PDF", ...)
                var standardsNames = checkedScopeRows
                    .SelectMany(s => s.Children)                 // <-- first-level only
                    .Select(std => std.Name?.Trim())
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Standards are deduplicated ignoring case and then sorted. Ticked rows with
                // children ["PDF","Designer"] and ["pdf","Code"] give ["Code","Designer","PDF"].
                result.Add(new AreaSelection
                {
                    AreaName = area.Name,
                    ScopeNames = scopeNames,
                    Standards = standardsNames
                });
            }

            return result;
        }

        private void ScopeTabs_LostFocus(object sender, RoutedEventArgs e)
        {

        }
    }
}

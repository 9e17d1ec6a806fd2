/*
 * Lets the user choose a templates folder and one of its document types, then shows that type's
 * sections as a tree that can be ticked and reordered. The chosen folder is stored and saved in
 * the preferences. Picking a type rebuilds the tree and applies its saved order, and every move
 * saves the order again. Named styles save and restore the state of the current tree. Generating
 * fills the document with the job's tokens at a temporary path, which is then opened.
 */
using LittleHelper.Scripts;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Builds a document for a job from a document type folder under the generator folder: its
    /// sections are ticked and ordered in the tree, and the ticks can be kept as named styles.
    /// </summary>
    public partial class DocumentGeneratorWindow : Window
    {
        /// <summary>
        /// The job whose data becomes the tokens at generation.
        /// </summary>
        private readonly jobInfo _job;
        /// <summary>
        /// Root of the current type's tree. It is null until a type is chosen, and while it is null
        /// the style and generate buttons do nothing.
        /// </summary>
        private GeneratorNode _root;

        public DocumentGeneratorWindow(jobInfo job)
        {
            InitializeComponent();
            _job = job;
            // Each node shows as a GeneratorNodeView; its move arrows report back through OrderChanged.
            var view = new FrameworkElementFactory(typeof(GeneratorNodeView));
            // The handler is removed before it is added. A view that loads again, as WPF elements
            // can, keeps a single subscription, so each move saves only once.
            view.AddHandler(LoadedEvent, new RoutedEventHandler((s, _) =>
            { ((GeneratorNodeView)s).OrderChanged -= Node_OrderChanged; ((GeneratorNodeView)s).OrderChanged += Node_OrderChanged; }));
            // The Children binding makes the template recursive, so every level of the tree uses
            // the same view.
            DocumentTree.ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding("Children"), VisualTree = view };
            RootPath_TB.Text = App._UserPreferences.GeneratorFolderPath;
            // Types are listed from the folder saved in the preferences when the window opens.
            DocumentType_CB.ItemsSource = DocumentGeneratorEngine.GetDocumentTypes(RootPath_TB.Text);
        }

        private string RootPath => RootPath_TB.Text;
        private string DocType => DocumentType_CB.SelectedItem as string;

        private void BrowseRoot_Click(object sender, RoutedEventArgs e)
        {
            var path = RalreNia.BrowseForFolder("Choose the document templates folder", RootPath, this);
            if (path == null) return;
            // The chosen folder goes into both the box and the preferences and is saved at once;
            // then the type list reloads from it.
            RootPath_TB.Text = App._UserPreferences.GeneratorFolderPath = path;
            App._SaveAndLoadHandler.SaveUserPreferences();
            DocumentType_CB.ItemsSource = DocumentGeneratorEngine.GetDocumentTypes(path);
        }

        private void DocumentType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No selection leaves no tree. Otherwise the tree is built fresh from the files and
            // the saved order is applied over it.
            _root = DocType == null ? null : DocumentGeneratorEngine.BuildDocumentTree(RootPath, DocType);
            if (_root != null) DocumentOrderManager.LoadAndApplyOrder(RootPath, DocType, _root);
            // The tree's DataContext is the parent node of its top-level items for their move arrows.
            DocumentTree.DataContext = _root;
            DocumentTree.ItemsSource = _root?.Children;
            // Style names are listed for the current folder and type only, and cleared when there
            // is no tree.
            Style_CB.ItemsSource = _root == null ? null : DocumentStyleManager.GetStyleNames(RootPath, DocType);
        }

        /// <summary>
        /// Saves the order of the whole tree after any single move.
        /// </summary>
        private void Node_OrderChanged(object sender, RoutedEventArgs e) =>
            DocumentOrderManager.SaveOrder(RootPath, DocType, _root);

        private void SaveStyle_Click(object sender, RoutedEventArgs e)
        {
            var name = Style_CB.Text.Trim();
            // Needs a tree and a non-blank name.
            if (_root == null || name == "") return;
            DocumentStyleManager.SaveStyle(RootPath, DocType, name, _root);
            // The list reloads so a new name appears, and the text is set back afterwards because
            // replacing ItemsSource can clear it.
            Style_CB.ItemsSource = DocumentStyleManager.GetStyleNames(RootPath, DocType);
            Style_CB.Text = name;
        }

        private void LoadStyle_Click(object sender, RoutedEventArgs e)
        {
            if (_root == null || Style_CB.Text == "") return;
            // The style is applied to the existing tree. Only a missing style file is reported
            // here; other exceptions are not caught.
            try { DocumentStyleManager.LoadStyle(RootPath, DocType, Style_CB.Text, _root); }
            catch (FileNotFoundException ex) { MessageBox.Show(ex.Message, "Document Generator"); }
        }

        private void DeleteStyle_Click(object sender, RoutedEventArgs e)
        {
            if (_root == null || Style_CB.Text == "") return;
            DocumentStyleManager.DeleteStyle(RootPath, DocType, Style_CB.Text);
            // Reloads the names so the deleted style leaves the list.
            Style_CB.ItemsSource = DocumentStyleManager.GetStyleNames(RootPath, DocType);
        }

        private void Generate_Click(object sender, RoutedEventArgs e)
        {
            if (_root == null) return;
            // Tokens are built from the job on every click, so the job's current data is used.
            var (path, warnings) = DocumentGeneratorEngine.GenerateToTemp(_root, DocumentGeneratorEngine.BuildJobTokens(_job));
            if (warnings.Count > 0)
                MessageBox.Show(string.Join("\n", warnings), "Document Generator", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The document is left in the temp folder, open in Word.
            RalreNia.OpenFolder(path);
        }
    }
}

/*
 * Lets the user pick scopes grouped by area and turns the picks into two strings, one describing
 * scope and one listing standards. The constructor builds one tab of check boxes per area, maps
 * each scope node to its box, then seeds both text boxes. Every check or uncheck rebuilds both
 * strings from all areas, but a box only receives generated text while its dirty flag is clear.
 * Typing into a box sets that box's flag, and Reset clears both flags. OK copies whatever the
 * boxes show into EndString1 and EndString2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;

namespace LittleHelper.Prompts
{
    public partial class ScopePickerWindow : Window
    {
        /// <summary>
        /// While true, regeneration leaves the scope box alone so saved or typed text survives.
        /// Typing or non-blank seeding sets it; only blank seeding and Reset clear it.
        /// </summary>
        private bool _scopeDirty;
        private bool _standardsDirty;
        /// <summary>
        /// Raised around every write the code itself makes to the boxes, so the TextChanged
        /// handlers below do not mistake generated text for user edits.
        /// </summary>
        private bool _suppressTextEvents;
        
        private readonly ObservableCollection<TreeNode> _areas;
        /// <summary>
        /// Filled by BuildScopeTabs and read during generation to learn which scopes are checked; a
        /// scope with no entry counts as unchecked.
        /// </summary>
        private readonly Dictionary<TreeNode, CheckBox> _scopeCheckBoxByScopeNode = new();
        /// <summary>
        /// Set only by Ok_Click, so both stay null when the window closes any other way.
        /// </summary>
        public string? EndString1 { get; private set; }
        public string? EndString2 { get; private set; }

        public ScopePickerWindow(
            ObservableCollection<TreeNode> areas,
            string existingScope,
            string existingStandards)
        {
            InitializeComponent();

            _areas = areas ?? new ObservableCollection<TreeNode>();
            // Tabs must exist before the generation call below, because generation reads check
            // states through the box map.
            BuildScopeTabs();

            // Seed textboxes from saved values (these DO show saved/manual content)
            _suppressTextEvents = true;
            ExistingScopeBox.Text = existingScope ?? "";
            ExistingStandardsBox.Text = existingStandards ?? "";

            _suppressTextEvents = false;
            
            // If either saved value has content, both boxes count as edited, and checking boxes
            // will not overwrite either one until Reset. Only when both are blank does generation
            // fill them, and since nothing is checked yet each gets an empty string.
            if (string.IsNullOrWhiteSpace(ExistingScopeBox.Text) && string.IsNullOrWhiteSpace(ExistingStandardsBox.Text))
            {
                _scopeDirty = false;
                _standardsDirty = false;
                UpdateGeneratedTextFromSelection();
            }
            else
            {
                _scopeDirty = true;
                _standardsDirty = true;
            }
        }

        // -----------------------------
        // Tabs: one per Area; items = that Area's children scopes
        // -----------------------------
        private void BuildScopeTabs()
{
    ScopeTabs.Items.Clear();
    _scopeCheckBoxByScopeNode.Clear();

    foreach (var areaNode in _areas)
    {
        var tab = new TabItem
        {
            Header = areaNode.Name,
            Tag = areaNode
        };

        var stack = new StackPanel { Margin = new Thickness(8) };

        foreach (var scopeNode in areaNode.Children)
        {
            var cb = new CheckBox
            {
                Content = scopeNode.Name,
                Margin = new Thickness(0, 2, 0, 2),
                Tag = scopeNode // <-- keep the mapping
            };

            cb.Checked   += ScopeCheckBox_Changed;
            cb.Unchecked += ScopeCheckBox_Changed;

            _scopeCheckBoxByScopeNode[scopeNode] = cb;

            stack.Children.Add(cb);
        }

        tab.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = stack
        };

        ScopeTabs.Items.Add(tab);
    }

    if (ScopeTabs.Items.Count > 0)
        ScopeTabs.SelectedIndex = 0;
}

        
        private void ScopeCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateGeneratedTextFromSelection();
        }

        private void ExistingScopeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressTextEvents) return;
            _scopeDirty = true;
        }

        private void ExistingStandardsBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressTextEvents) return;
            _standardsDirty = true;
        }
        
        
        // -----------------------------
        // Selection-driven generation (one paragraph, one string)
        // -----------------------------
        private Tuple<string, string> GenerateStringsFromSelection_AllAreas()
{
    var scopeParagraphs = new List<string>();
    var standardsParagraphs = new List<string>();

    foreach (var areaNode in _areas) // iterate all Areas (tabs don't matter now)
    {
        // Checked scopes keep the order of the area's Children, which sets the order of names in
        // the sentence.
        var checkedScopes = areaNode.Children
            .Where(s => _scopeCheckBoxByScopeNode.TryGetValue(s, out var cb) && cb.IsChecked == true)
            .ToList();

        // Areas with nothing checked add no paragraph to either list, so both strings hold the
        // same areas in the same order.
        if (checkedScopes.Count == 0)
            continue;

        // Build scope sentence
        var scopeNames = checkedScopes.Select(s => s.Name).ToList();
        var scopeList = JoinAsEnglishList(scopeNames);

        // Example: area Civil with Grading and Paving checked gives "[Civil] Civil design of
        // Grading and Paving items as depicted on the referenced documentation." The shorter
        // wording is used only when the joined list is blank, which needs a single checked scope
        // with a blank name.
        var scopeParagraph =
            $"[{areaNode.Name}] " +
            (string.IsNullOrWhiteSpace(scopeList)
                ? $"{areaNode.Name} design as depicted on the referenced documentation."
                : $"{areaNode.Name} design of {scopeList} items as depicted on the referenced documentation.");

        scopeParagraphs.Add(scopeParagraph);

        // Collect deduped standards across all checked scopes in THIS area
        var stdList = checkedScopes
            .SelectMany(scope => scope.Children)                 // Standards are children of Scope
            .Select(std => (std.Name ?? "").Trim())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var standardsParagraph =
            $"[{areaNode.Name}] " +
            (stdList.Count == 0 ? "" : string.Join(", ", stdList));

        standardsParagraphs.Add(standardsParagraph);
    }

    // IMPORTANT:
    // - Put markers in the text so you can split into per-TextBox lines later.
    // - Format: "[AreaName] <paragraph>"
    var scopeString = string.Join(" | ", scopeParagraphs);
    var standardsString = string.Join(" | ", standardsParagraphs);

    return Tuple.Create(scopeString, standardsString);
}


        private void UpdateGeneratedTextFromSelection()
{
    var pair = GenerateStringsFromSelection_AllAreas();

    _suppressTextEvents = true;

    // Each box is written only while clean, so a box the user edited keeps its text while the
    // other still follows the check boxes.
    if (!_scopeDirty)
        ExistingScopeBox.Text = pair.Item1;

    if (!_standardsDirty)
        ExistingStandardsBox.Text = pair.Item2;

    _suppressTextEvents = false;
}

        
        // -----------------------------
        // Buttons
        // -----------------------------
        private void ResetToSelection_Click(object sender, RoutedEventArgs e)
        {
            // Discards any manual text in both boxes and replaces it with text built from the
            // current checks.
            _scopeDirty = false;
            _standardsDirty = false;
            UpdateGeneratedTextFromSelection();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Return what the user sees/edits (already generated by default)
            EndString1 = ExistingScopeBox.Text ?? "";
            EndString2 = ExistingStandardsBox.Text ?? "";
            DialogResult = true;
            Close();
        }

        // -----------------------------
        // Helpers
        // -----------------------------
        private static string JoinAsEnglishList(IReadOnlyList<string> items)
        {
            // Joins without a serial comma: [A] gives "A", [A, B] gives "A and B", and [A, B, C]
            // gives "A, B and C".
            if (items == null || items.Count == 0) return "";
            if (items.Count == 1) return items[0];
            if (items.Count == 2) return $"{items[0]} and {items[1]}";
            var last = items[items.Count - 1];
            return string.Join(", ", items.Take(items.Count - 1)) + " and " + last;
        }
    }
}

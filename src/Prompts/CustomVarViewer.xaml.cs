/*
 * Shows a project's custom variables in an editable grid and returns them, encoded, through a
 * callback the caller supplies. Load decodes the stored string with WebInfoDataHelper.Decode into
 * CustomVarRow objects kept in _rows, and fills in descriptions from the user's global
 * definitions. Editing a value, adding a row or deleting one all route to MarkDirty. CommitSave
 * re-encodes the rows in grid order, passes the result to the callback and then clears the dirty
 * state; closing with pending changes offers the same save. The grid is bound only in Load, so it
 * must be called after construction.
 */
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DataGrid = System.Windows.Controls.DataGrid;

namespace LittleHelper.Prompts
{
    public partial class CustomVarViewer : Window
    {
        /// <summary>
        /// Receives the encoded variable string. When null, Save is hidden and neither CommitSave
        /// nor the close prompt does anything.
        /// </summary>
        private Action<string> _saveCallback;
        /// <summary>
        /// Set by the first edit, add or delete after a Load or save. CommitSave and the close
        /// prompt both check it before acting.
        /// </summary>
        private bool _isDirty = false;
        /// <summary>
        /// One collection is reused across Load calls and bound as the grid's ItemsSource, so later
        /// adds and removes appear without rebinding.
        /// </summary>
        private readonly ObservableCollection<CustomVarRow> _rows = new ObservableCollection<CustomVarRow>();

        public CustomVarViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Resets everything for a new project: the callback, the dirty flag and the rows are all
        /// replaced, so calling Load again discards unsaved edits without asking. A blank label
        /// shows nothing; any other label gets a leading dash.
        /// </summary>
        public void Load(string projectLabel, string customVarData, Action<string> saveCallback = null)
        {
            _saveCallback = saveCallback;
            _isDirty = false;

            ProjectLabel.Text = string.IsNullOrWhiteSpace(projectLabel) ? "" : "— " + projectLabel;
            SaveBtn.Visibility = saveCallback != null ? Visibility.Visible : Visibility.Collapsed;

            // Build a name → description lookup from the registant's current definitions.
            var descriptions = App._UserPreferences?.CustomVarDefinitions?
                .Where(d => !string.IsNullOrWhiteSpace(d.Name))
                .ToDictionary(d => d.Name, d => d.Description ?? "", StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, string>();

            _rows.Clear();
            // Each decoded pair becomes one row. A name with no matching definition gets an empty
            // description, compared without regard to case.
            foreach (var kvp in WebInfoDataHelper.Decode(customVarData))
            {
                var row = new CustomVarRow
                {
                    Name = kvp.Key,
                    Value = kvp.Value,
                    Description = descriptions.TryGetValue(kvp.Key, out var desc) ? desc : ""
                };
                // The handler is attached only after the initializer has set Value, so loading
                // rows never marks the window dirty.
                row.ValueChanged += OnRowValueChanged;
                _rows.Add(row);
            }

            RefreshGrid();
        }

        private void OnRowValueChanged(object sender, EventArgs e) => MarkDirty();

        /// <summary>
        /// Returns early once already dirty, so repeated edits update the marker and the Save
        /// button only once.
        /// </summary>
        private void MarkDirty()
        {
            if (_isDirty) return;
            _isDirty = true;
            DirtyLabel.Visibility = Visibility.Visible;
            SaveBtn.IsEnabled = true;
        }

        /// <summary>
        /// Runs only after the callback has returned. It hides the unsaved marker and disables Save
        /// until the next change.
        /// </summary>
        private void ClearDirty()
        {
            _isDirty = false;
            DirtyLabel.Visibility = Visibility.Collapsed;
            SaveBtn.IsEnabled = false;
        }

        /// <summary>
        /// Switches between the grid and the empty-state label and updates the count text, e.g. 1
        /// row gives "1 variable" and 3 rows give "3 variables". Load, add and delete each call it.
        /// </summary>
        private void RefreshGrid()
        {
            if (_rows.Count == 0)
            {
                InfoGrid.Visibility = Visibility.Collapsed;
                EmptyLabel.Visibility = Visibility.Visible;
            }
            else
            {
                InfoGrid.Visibility = Visibility.Visible;
                EmptyLabel.Visibility = Visibility.Collapsed;
                InfoGrid.ItemsSource = _rows;
            }

            var count = _rows.Count;
            CountLabel.Text = count == 0 ? "0 variables" : $"{count} variable{(count == 1 ? "" : "s")}";
        }

        /// <summary>
        /// Trims the typed name and ignores blank input. A name already present is refused with a
        /// message, compared case-insensitively, so "Foo" blocks "FOO".
        /// </summary>
        private void AddVar_Click(object sender, RoutedEventArgs e)
        {
            var name = AdHocNameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name)) return;

            if (_rows.Any(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show($"'{name}' is already present on this project.", "Duplicate Variable",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Pick up description + default value from the global definitions if we know this name.
            var def = App._UserPreferences?.CustomVarDefinitions?
                .FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

            // A name with no global definition starts with an empty value and description. The
            // handler is attached after Value is set, so MarkDirty is called explicitly below.
            var row = new CustomVarRow
            {
                Name = name,
                Value = def?.DefaultValue ?? "",
                Description = def?.Description ?? ""
            };
            row.ValueChanged += OnRowValueChanged;
            _rows.Add(row);

            // Clearing the box and returning focus to it lets several names be entered one after
            // another.
            AdHocNameBox.Text = "";
            AdHocNameBox.Focus();
            RefreshGrid();
            MarkDirty();
        }

        /// <summary>
        /// The clicked element's Tag carries the bound row; any other sender is ignored.
        /// Unsubscribing before removal keeps the discarded row from marking the window dirty
        /// later.
        /// </summary>
        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not CustomVarRow row) return;
            row.ValueChanged -= OnRowValueChanged;
            _rows.Remove(row);
            RefreshGrid();
            MarkDirty();
        }

        private void Save_Click(object sender, RoutedEventArgs e) => CommitSave();

        /// <summary>
        /// Does nothing without a callback or without changes. Null values are written as empty
        /// strings. The dirty flag is cleared only after the callback returns, so if the callback
        /// throws, the changes stay marked unsaved.
        /// </summary>
        private void CommitSave()
        {
            if (_saveCallback == null || !_isDirty) return;
            var encoded = WebInfoDataHelper.Encode(_rows.Select(r => (r.Name, r.Value ?? "")).ToList());
            _saveCallback(encoded);
            ClearDirty();
        }

        /// <summary>
        /// Asks only when there are unsaved changes and a callback to save them. Cancel keeps the
        /// window open, Yes saves and then closes, and No closes and drops the edits.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isDirty || _saveCallback == null) return;
            var result = MessageBox.Show(
                "You have unsaved changes. Save before closing?",
                "Unsaved Changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            if (result == MessageBoxResult.Yes) CommitSave();
        }

        /// <summary>
        /// Writes one tab-separated name and value line per row. An empty list leaves the clipboard
        /// unchanged.
        /// </summary>
        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0) return;
            var sb = new StringBuilder();
            foreach (var row in _rows)
                sb.AppendLine($"{row.Name}\t{row.Value}");
            System.Windows.Clipboard.SetText(sb.ToString());
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// A left-button press anywhere on the window starts DragMove, so the window can be dragged
        /// from any point.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Takes over Tab so that focus moves only between value boxes: Tab goes to the next row
        /// and Shift+Tab to the previous one. At the first or last box the key is swallowed and
        /// focus stays where it is. Only Shift on its own counts as backwards, so Ctrl+Shift+Tab
        /// moves forward.
        /// </summary>
        private void ValueBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Tab) return;
            e.Handled = true;
            var current = (System.Windows.Controls.TextBox)sender;
            var allBoxes = GetAllValueBoxes();
            var index = allBoxes.IndexOf(current);
            var next = e.KeyboardDevice.Modifiers == ModifierKeys.Shift ? index - 1 : index + 1;
            if (next >= 0 && next < allBoxes.Count) allBoxes[next].Focus();
        }

        /// <summary>
        /// Collects the text box inside column 1 of each row, in display order. Rows whose
        /// containers are not generated (ContainerFromIndex returns null, e.g. when virtualized)
        /// are skipped, so Tab reaches only rows that currently have containers.
        /// </summary>
        private System.Collections.Generic.List<System.Windows.Controls.TextBox> GetAllValueBoxes()
        {
            var boxes = new System.Collections.Generic.List<System.Windows.Controls.TextBox>();
            for (var i = 0; i < InfoGrid.Items.Count; i++)
            {
                var row = (System.Windows.Controls.DataGridRow)InfoGrid.ItemContainerGenerator.ContainerFromIndex(i);
                if (row == null) continue;
                var cell = GetCell(row, 1);
                var box = cell != null ? FindVisualChild<System.Windows.Controls.TextBox>(cell) : null;
                if (box != null) boxes.Add(box);
            }
            return boxes;
        }

        /// <summary>
        /// Finds the row's cells presenter in its visual tree and returns the cell container at the
        /// given column. Returns null if the presenter is not there yet.
        /// </summary>
        private System.Windows.Controls.DataGridCell GetCell(System.Windows.Controls.DataGridRow row, int columnIndex)
        {
            var presenter = FindVisualChild<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row);
            if (presenter == null) return null;
            return (System.Windows.Controls.DataGridCell)presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex);
        }

        /// <summary>
        /// Searches depth-first and returns the first descendant of type T, checking each child
        /// before descending into it. Returns null when there is no such descendant.
        /// </summary>
        private static T FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                var found = FindVisualChild<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// A bindable row. Name and Description are set once at creation. Value raises
        /// PropertyChanged for the grid and ValueChanged for the window, and assigning an equal
        /// string raises neither.
        /// </summary>
        public class CustomVarRow : System.ComponentModel.INotifyPropertyChanged
        {
            public string Name { get; set; }
            public string Description { get; set; }

            private string _value;
            public string Value
            {
                get => _value;
                set
                {
                    if (_value == value) return;
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public event EventHandler ValueChanged;

            protected void OnPropertyChanged(string name)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}

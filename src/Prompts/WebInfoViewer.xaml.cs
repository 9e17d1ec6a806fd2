/*
 * Shows a list of name/value pairs for editing, optionally labelled with a project name. Load
 * decodes the encoded string into WebInfoRow objects, and each row's ValueChanged event marks the
 * window dirty. Deleting a row also marks it dirty. The Save button, and the unsaved-changes
 * prompt when the window closes, only apply when Load was given a save callback. Saving re-encodes
 * the rows in their current order and passes the string to that callback. The dirty flag then
 * clears.
 */
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LittleHelper.Prompts
{
    public partial class WebInfoViewer : Window
    {
        // callback receives the re-encoded webinfo string when the user saves
        private Action<string> _saveCallback;
        /// <summary>
        /// True once any value is edited or a row is deleted since the last Load or save. It gates
        /// both CommitSave and the closing prompt.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// Bindable row whose Value setter raises PropertyChanged for the grid and a separate
        /// ValueChanged event for the window's dirty tracking.
        /// </summary>
        public class WebInfoRow : INotifyPropertyChanged
        {
            public string Name { get; set; }

            private string _value;
            public string Value
            {
                get => _value;
                set
                {
                    // Assigning the same text again raises neither event, so re-committing an
                    // unchanged cell does not mark the window dirty.
                    if (_value == value) return;
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public event EventHandler ValueChanged;

            protected void OnPropertyChanged(string name) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Stays the same collection instance for the window's lifetime, so the grid's ItemsSource
        /// only needs to be set once.
        /// </summary>
        private ObservableCollection<WebInfoRow> _rows = new ObservableCollection<WebInfoRow>();

        public WebInfoViewer()
        {
            InitializeComponent();
        }

        public void Load(string projectLabel, string webInfoData, Action<string> saveCallback = null)
        {
            // State is reset on every call, so calling Load again replaces the previous callback
            // and rows.
            _saveCallback = saveCallback;
            _isDirty = false;

            ProjectLabel.Text = string.IsNullOrWhiteSpace(projectLabel)
                ? "" : "— " + projectLabel;

            // Without a callback the window is view-only: Save is hidden, and CommitSave and
            // Window_Closing both return early.
            SaveBtn.Visibility = saveCallback != null
                ? Visibility.Visible : Visibility.Collapsed;

            _rows.Clear();

            var pairs = WebInfoDataHelper.Decode(webInfoData);
            foreach (var (name, value) in pairs)
            {
                // Value is set in the initializer before the handler is attached, so loading rows
                // never marks the window dirty.
                var row = new WebInfoRow { Name = name, Value = value };
                row.ValueChanged += OnRowValueChanged;
                _rows.Add(row);
            }

            RefreshGrid();
        }

        private void OnRowValueChanged(object sender, EventArgs e) => MarkDirty();

        private void MarkDirty()
        {
            // Repeated edits skip the UI updates after the first one.
            if (_isDirty) return;
            _isDirty = true;
            DirtyLabel.Visibility = Visibility.Visible;
            SaveBtn.IsEnabled = true;
        }

        private void ClearDirty()
        {
            _isDirty = false;
            DirtyLabel.Visibility = Visibility.Collapsed;
            SaveBtn.IsEnabled = false;
        }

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

            int count = _rows.Count;
            // For example, 1 gives "1 entry" and 3 gives "3 entries".
            CountLabel.Text = count == 0 ? "0 entries"
                            : $"{count} entr{(count == 1 ? "y" : "ies")}";
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            // The delete button's Tag carries the row it belongs to. Any other sender is ignored.
            if ((sender as FrameworkElement)?.Tag is not WebInfoRow row) return;
            // The handler is detached before removal so the discarded row no longer holds a
            // reference back to this window.
            row.ValueChanged -= OnRowValueChanged;
            _rows.Remove(row);
            RefreshGrid();
            MarkDirty();
        }

        private void Save_Click(object sender, RoutedEventArgs e) => CommitSave();

        private void CommitSave()
        {
            if (_saveCallback == null || !_isDirty) return;
            var pairs = new List<(string, string)>();
            foreach (var row in _rows)
                pairs.Add((row.Name, row.Value ?? ""));
            _saveCallback(WebInfoDataHelper.Encode(pairs));
            ClearDirty();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_isDirty || _saveCallback == null) return;
            var result = MessageBox.Show(
                "You have unsaved changes. Save before closing?",
                "Unsaved Changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            // Cancel keeps the window open. No closes and discards the edits. Yes saves first and
            // then lets the close go ahead.
            if (result == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            if (result == MessageBoxResult.Yes) CommitSave();
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0) return;
            var sb = new System.Text.StringBuilder();
            foreach (var row in _rows)
                sb.AppendLine($"{row.Name}\t{row.Value}");
            Clipboard.SetText(sb.ToString());
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only left-button presses start a window drag.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}

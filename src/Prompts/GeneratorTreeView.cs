/*
 * A tree row control that builds its visuals on Loaded from the GeneratorNode in its DataContext:
 * a checkbox, an icon, the node name and, for movable nodes, up/down arrows that appear on hover.
 * The checkbox and the node's IsSelected are kept in step in both directions, and a guard stops
 * the two from feeding back into each other. An arrow click walks the visual tree to find the
 * parent node, asks DocumentOrderManager to move this node among its siblings, and raises
 * OrderChanged only when the move reports success. The file also holds small view models for
 * contacts, contact categories, client details and contact snapshots; only some of their
 * properties raise PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LittleHelper.Scripts;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// Has no template: all content is created in code each time the control is loaded.
    /// </summary>
    public class GeneratorNodeView : ContentControl
    {
        /// <summary>
        /// Created in OnLoaded; stays null for hidden master nodes, so the handlers check it before
        /// use.
        /// </summary>
        private CheckBox _cb;
        /// <summary>
        /// Taken from DataContext on every load; null when the DataContext is not a GeneratorNode.
        /// </summary>
        private GeneratorNode _node;
        /// <summary>
        /// Both stay null for the top master node, which gets no arrows.
        /// </summary>
        private Button _upBtn; private Button _downBtn;

        // Fires after a successful move.
        public event RoutedEventHandler OrderChanged;

        public GeneratorNodeView()
        {
            // Content is built on Loaded rather than here, so the inherited DataContext is
            // available when it is read.
            Loaded += OnLoaded;
            // Unloaded removes the node subscription made on load, so each load and unload pair
            // stays balanced.
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _node = DataContext as GeneratorNode;
            // A non-GeneratorNode DataContext leaves the control with no content.
            if (_node == null) return;

            // Master nodes other than the top master are collapsed and get no content or node
            // subscription.
            if (_node.IsMaster && !_node.IsTopMaster)
            { Visibility = Visibility.Collapsed; return; }

            // A transparent brush, unlike a null background, makes the whole row hit-testable, so
            // MouseEnter and MouseLeave also fire over empty space.
            var border = new Border { Background = Brushes.Transparent };

            var grid = new Grid();
            // The star column takes the label, and the auto column keeps the arrows at the right
            // edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // ── checkbox + label ─────────────────────────────────
            var labelPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 6, 2)
            };

            // Starts from the node's current IsSelected value before any handlers are attached.
            _cb = new CheckBox
            {
                IsChecked = _node.IsSelected,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 5, 0)
            };
            // These handlers write the user's click back to the node.
            _cb.Checked += CbChecked;
            _cb.Unchecked += CbUnchecked;

            // Push model changes into the bound checkbox
            _node.PropertyChanged += Node_PropertyChanged;

            labelPanel.Children.Add(_cb);
            // The icon shows the node kind: folder, top master, or any other node.
            labelPanel.Children.Add(new TextBlock
            {
                Text = _node.IsFolder ? "📁 " : _node.IsTopMaster ? "📄 " : "📝 ",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0)
            });

            var nameBlock = new TextBlock
            {
                Text = _node.Name,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = _node.ToolTip
            };
            // Folders get a muted colour and semi-bold text, the top master italic blue, and all
            // other nodes plain white.
            if (_node.IsFolder)
            { nameBlock.Foreground = new SolidColorBrush(Color.FromRgb(160, 180, 204)); nameBlock.FontWeight = FontWeights.SemiBold; nameBlock.FontSize = 13; }
            else if (_node.IsTopMaster)
            { nameBlock.Foreground = new SolidColorBrush(Color.FromRgb(61, 169, 252)); nameBlock.FontStyle = FontStyles.Italic; nameBlock.FontWeight = FontWeights.SemiBold; nameBlock.FontSize = 13; }
            else
            { nameBlock.Foreground = Brushes.White; }

            labelPanel.Children.Add(nameBlock);
            Grid.SetColumn(labelPanel, 0);
            grid.Children.Add(labelPanel);

            // ── up/down buttons ───────────────────────────────────
            // Only show for non-top-master nodes — move is scoped to siblings only.
            if (!_node.IsTopMaster)
            {
                // Starts collapsed and only appears while the pointer is over the row.
                var btnPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 2, 0),
                    Visibility = Visibility.Collapsed
                };

                _upBtn = MakeArrowButton("▲", "Move up");
                _downBtn = MakeArrowButton("▼", "Move down");

                _upBtn.Click += UpBtn_Click;
                _downBtn.Click += DownBtn_Click;

                btnPanel.Children.Add(_upBtn);
                btnPanel.Children.Add(_downBtn);
                Grid.SetColumn(btnPanel, 1);
                grid.Children.Add(btnPanel);

                // Show buttons on mouse-enter, hide on mouse-leave
                border.MouseEnter += (s, _) => btnPanel.Visibility = Visibility.Visible;
                border.MouseLeave += (s, _) => btnPanel.Visibility = Visibility.Collapsed;
            }

            border.Child = grid;
            Content = border;
        }

        /// <summary>
        /// Shared factory for both arrows; a null FocusVisualStyle removes the dashed focus
        /// rectangle after a click.
        /// </summary>
        private static Button MakeArrowButton(string text, string tip) => new Button
        {
            Content = text,
            ToolTip = tip,
            Width = 20,
            Height = 16,
            FontSize = 9,
            Padding = new Thickness(0),
            Margin = new Thickness(1, 0, 1, 0),
            Background = new SolidColorBrush(Color.FromRgb(33, 40, 58)),
            Foreground = new SolidColorBrush(Color.FromRgb(160, 180, 204)),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(61, 169, 252)),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            FocusVisualStyle = null
        };

        private void UpBtn_Click(object sender, RoutedEventArgs e)
        {
            // Marks the Click as handled so ancestors such as the TreeViewItem do not react to the
            // bubbling event.
            e.Handled = true;
            var parent = FindParentNode();
            // With no parent node found, nothing is moved and no event is raised.
            if (parent == null) return;
            if (DocumentOrderManager.MoveUp(parent, _node))
                OrderChanged?.Invoke(this, new RoutedEventArgs());
        }

        private void DownBtn_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var parent = FindParentNode();
            if (parent == null) return;
            if (DocumentOrderManager.MoveDown(parent, _node))
                OrderChanged?.Invoke(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Finds the nearest TreeViewItem above this view, then climbs to the next TreeViewItem or
        /// the TreeView and returns its DataContext as a GeneratorNode, or null if none matches.
        /// </summary>
        private GeneratorNode FindParentNode()
        {
            // Walk up from this view to its TreeViewItem, then on to the
            // parent TreeViewItem (or TreeView) whose DataContext is the parent node
            DependencyObject dep = this;
            TreeViewItem myItem = null;
            while (dep != null) { if (dep is TreeViewItem tvi) { myItem = tvi; break; } dep = VisualTreeHelper.GetParent(dep); }
            if (myItem == null) return null;
            // Starts two visual levels above the item so the search cannot stop on the item
            // itself.
            DependencyObject parentDep = VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(myItem));
            while (parentDep != null && !(parentDep is TreeViewItem) && !(parentDep is TreeView))
                parentDep = VisualTreeHelper.GetParent(parentDep);
            var rawParent = (parentDep as TreeViewItem)?.DataContext as GeneratorNode;
            // Top-level items have no parent TreeViewItem, so the TreeView's own DataContext
            // serves as their parent node.
            if (rawParent == null) rawParent = (parentDep as TreeView)?.DataContext as GeneratorNode;
            return rawParent;
        }

        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected changes affect the checkbox; all other property changes are ignored.
            if (e.PropertyName != nameof(GeneratorNode.IsSelected)) return;
            if (_cb == null || _node == null) return;
            // The update is queued on the dispatcher, so changes raised off the UI thread or in
            // the middle of another event are applied later on the UI thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Detaching first stops the programmatic IsChecked change from firing CbChecked or
                // CbUnchecked and writing the value back to the node.
                _cb.Checked -= CbChecked;
                _cb.Unchecked -= CbUnchecked;
                _cb.IsChecked = _node.IsSelected;
                _cb.Checked += CbChecked;
                _cb.Unchecked += CbUnchecked;
            }));
        }

        private void CbChecked(object s, RoutedEventArgs a) { if (_node != null) _node.IsSelected = true; }
        private void CbUnchecked(object s, RoutedEventArgs a) { if (_node != null) _node.IsSelected = false; }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        { if (_node != null) _node.PropertyChanged -= Node_PropertyChanged; }
    }

    // ── View models ───────────────────────────────────────────────────────

    public class WhoContact : INotifyPropertyChanged
    {
        /// <summary>
        /// These plain properties raise no notification; of this class only Notes does.
        /// </summary>
        public string SourceCompanyName { get; set; } = "";
        public string SourceEmployeeName { get; set; } = "";
        /// <summary>
        /// The popup fills DisplayName and CompanyName from the same values as the two Source
        /// properties, so each pair starts out equal.
        /// </summary>
        public string DisplayName { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Position { get; set; } = "";

        private string _notes;
        public string Notes { get => _notes; set { _notes = value; OnPropertyChanged(); } }

        /// <summary>
        /// CallerMemberName supplies the property name, so setters call this without arguments; it
        /// fires on every set, even when the value is unchanged.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class WhoCategory : INotifyPropertyChanged
    {
        private string _categoryName;
        public string CategoryName { get => _categoryName; set { _categoryName = value; OnPropertyChanged(); } }
        /// <summary>
        /// The collection reports its own adds and removals, but replacing it through the setter
        /// raises nothing.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<WhoContact> Contacts { get; set; } = new System.Collections.ObjectModel.ObservableCollection<WhoContact>();

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class ProjectClientInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Unlike the properties below, this one raises no change notification.
        /// </summary>
        public string SourceCrmCompanyName { get; set; } = "";

        private string _companyName;
        public string CompanyName { get => _companyName; set { _companyName = value; OnPropertyChanged(); } }

        private string _businessNumber;
        public string BusinessNumber { get => _businessNumber; set { _businessNumber = value; OnPropertyChanged(); } }

        private string _phone;
        public string Phone { get => _phone; set { _phone = value; OnPropertyChanged(); } }

        private string _email;
        public string Email { get => _email; set { _email = value; OnPropertyChanged(); } }

        private string _street;
        public string Street { get => _street; set { _street = value; OnPropertyChanged(); } }

        private string _cityState;
        public string CityState { get => _cityState; set { _cityState = value; OnPropertyChanged(); } }

        private string _postcode;
        public string Postcode { get => _postcode; set { _postcode = value; OnPropertyChanged(); } }

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class ProjectContactSnapshot : INotifyPropertyChanged
    {
        /// <summary>
        /// These two source fields are plain; the remaining properties notify on every set.
        /// </summary>
        public string SourceCrmCompanyName { get; set; } = "";
        public string SourceEmployeeName { get; set; } = "";

        private string _roleLabel;
        public string RoleLabel { get => _roleLabel; set { _roleLabel = value; OnPropertyChanged(); } }

        private string _name;
        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }

        private string _position;
        public string Position { get => _position; set { _position = value; OnPropertyChanged(); } }

        private string _phone;
        public string Phone { get => _phone; set { _phone = value; OnPropertyChanged(); } }

        private string _email;
        public string Email { get => _email; set { _email = value; OnPropertyChanged(); } }

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        public event PropertyChangedEventHandler PropertyChanged;
    }
}

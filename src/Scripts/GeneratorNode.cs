/*
 * A bindable tree node for a folder or document whose selection cascades downward: setting
 * IsSelected sets the node and then each child through its own setter, so the change runs through
 * the whole subtree and every node raises its own change notification. SetSelectedWithoutCascade
 * changes only this node's flag, which lets a node be marked without touching its children. Nodes
 * start expanded.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// A node of a document type's folder tree: a folder, the top master, a hidden submaster or a segment .docx.
    /// Ticking a folder ticks everything under it.
    /// </summary>
    public class GeneratorNode : INotifyPropertyChanged
    {
        private bool _isSelected;
        private bool _isExpanded = true;

        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsFolder { get; set; }
        public bool IsMaster { get; set; }
        public bool IsTopMaster { get; set; }
        public GeneratorNode HiddenSubMaster { get; set; }
        public ObservableCollection<GeneratorNode> Children { get; } = new ObservableCollection<GeneratorNode>();
        public int SortOrder { get; set; }
        public string ToolTip => FullPath;

        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The node is set before its children. Each child's setter recurses, so a tick on
                // a folder reaches every descendant.
                SetSelectedWithoutCascade(value);
                foreach (var child in Children)
                    child.IsSelected = value;
            }
        }

        public void SetSelectedWithoutCascade(bool value)
        {
            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

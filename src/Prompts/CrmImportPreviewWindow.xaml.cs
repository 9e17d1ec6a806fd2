/*
 * Holds one contact candidate for the import preview, with an IsSelected flag that starts as true.
 * It also has colour strings picked from its Source value. Name, Position and IsSelected raise
 * change notifications, so edits and ticks update the bound view.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace LittleHelper.Prompts
{
    public class CrmContactCandidate : INotifyPropertyChanged
    {
        private string _name;
        private string _position;

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(); }
        }

        public string Position
        {
            get => _position;
            set { _position = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Email and Source raise no notification, so they should be set before the item is bound.
        /// </summary>
        public string Email  { get; set; }
        public string Source { get; set; }

        private bool _isSelected = true;
        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        public string SourceBackground
        {
            // "From" and "To" get their own colours, and any other value, including null, falls
            // back to the third set; the two brushes below follow the same rule.
            get => Source == "From" ? "#1F1A2B"
                 : Source == "To"   ? "#1A2B1A"
                 :                   "#1A1A2B";
        }
        public string SourceBorder
        {
            get => Source == "From" ? "#4A2B6B"
                 : Source == "To"   ? "#2B5A2B"
                 :                   "#2B2B5A";
        }
        public string SourceForeground
        {
            get => Source == "From" ? "#C87EE8"
                 : Source == "To"   ? "#7EC898"
                 :                   "#7EA8C8";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

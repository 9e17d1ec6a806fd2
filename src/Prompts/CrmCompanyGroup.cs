/*
 * Holds one company's contact candidates with display values for binding. IsMatched picks the
 * icon, colours, label and which name field shows. The contact count picks the count text and the
 * "all known" state. Only CompanyName raises a change notification. Every other value is read from
 * the current state when the binding asks for it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LittleHelper.Prompts
{
    // ─── One company group of contact candidates ──────────────────────
    public class CrmCompanyGroup : INotifyPropertyChanged
    {
        private string _companyName;
        public string CompanyName
        {
            get => _companyName;
            set { _companyName = value; OnPropertyChanged(); }
        }

        public string Domain       { get; set; }
        /// <summary>
        /// Every IsMatched-based display value below switches on this flag, so it should be set
        /// before the group is shown.
        /// </summary>
        public bool   IsMatched    { get; set; }   // true = existing CRMListInfo

        public System.Collections.ObjectModel.ObservableCollection<CrmContactCandidate> Contacts { get; }
            = new System.Collections.ObjectModel.ObservableCollection<CrmContactCandidate>();

        // UI helpers
        public string DomainLabel    => "@" + Domain;
        /// <summary>
        /// For example, 1 contact gives "1 new contact", 3 give "3 new contacts", and 0 gives "all
        /// known".
        /// </summary>
        public string CountLabel     => Contacts.Count > 0
            ? $"{Contacts.Count} new contact{(Contacts.Count == 1 ? "" : "s")}"
            : "all known";

        public string Icon           => IsMatched ? "🏢" : "🏗\uFE0F";
        public string IconBackground => IsMatched ? "#1A2845" : "#1A1E2B";
        public string IconBorder     => IsMatched ? "#2B3D6B" : "#2B3552";

        public string MatchLabel     => IsMatched
            ? "✓  Matched to existing CRM company"
            : "New company";
        public string MatchLabelColour => IsMatched ? "#7EC898" : "#6B7FA3";
        /// <summary>
        /// Visibility values are strings, which WPF bindings turn into Visibility values. This one
        /// is always "Visible".
        /// </summary>
        public string MatchLabelVisibility => "Visible";
        public string MatchedNameVisibility => IsMatched ? "Visible"   : "Collapsed";
        public string NewNameVisibility     => IsMatched ? "Collapsed" : "Visible";
        /// <summary>
        /// Pairs with CountLabel: it shows the all-known note only when no contacts remain.
        /// </summary>
        public string AllExistingVisibility => Contacts.Count == 0 ? "Visible" : "Collapsed";

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

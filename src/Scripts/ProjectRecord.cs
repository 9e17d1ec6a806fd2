/*
 * A project's list row, holding stored job details and cached totals. It also has display-only
 * values that are filled in or derived for views and left out of JSON. The tag display strings are
 * built from ResolvedTags, whose setter is the only place here that raises change events, so views
 * refresh tags by assigning a new list. SelectableTag wraps a tag with a selection flag that
 * notifies on change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace LittleHelper.Scripts
{
    public class ProjectRecord : INotifyPropertyChanged
    {
        public string Id           { get; set; } = System.Guid.NewGuid().ToString("N");
        public string JobNumber    { get; set; } = "";
        public string JobName      { get; set; } = "";
        public string CompanyId    { get; set; } = "";
        public string Client       { get; set; } = "";
        public string ContactName  { get; set; } = "";
        public string ContactEmail { get; set; } = "";
        public string ContactPhone { get; set; } = "";
        public string JobAddress   { get; set; } = "";
        public string TagIds       { get; set; } = "";
        public string SpecialTags  { get; set; } = "";
        public string Status       { get; set; } = "Proposal";
        public string QuoteDate    { get; set; } = "";
        public string TargetStartDate { get; set; } = "";
        public string TargetEndDate   { get; set; } = "";
        public string CreatedBy    { get; set; } = "";
        public string LastModifiedBy { get; set; } = "";
        public string LastModified   { get; set; } = "";
        /// <summary>
        /// Starts as an empty JSON object rather than an empty string.
        /// </summary>
        public string DetailJson   { get; set; } = "{}";
        public bool   IsArchived   { get; set; }

        /// <summary>
        /// Stored values, not computed here. They stay as last assigned, or as loaded, until
        /// something sets them again.
        /// </summary>
        public double TotalFee { get; set; }

        public double TotalDays { get; set; }

        [JsonIgnore] public string CurrentPhaseName       { get; set; } = "";
        private List<CompanyTag> _resolvedTags = new List<CompanyTag>();
        [JsonIgnore]
        public List<CompanyTag> ResolvedTags
        {
            get => _resolvedTags;
            set
            {
                // A null list becomes an empty one, so the display strings below never meet null.
                // All four notices are raised because each display string derives from this list.
                // Changing the list in place raises none of them.
                _resolvedTags = value ?? new List<CompanyTag>();
                OnPropertyChanged(nameof(ResolvedTags));
                OnPropertyChanged(nameof(DepartmentTagDisplay));
                OnPropertyChanged(nameof(TypeTagDisplay));
                OnPropertyChanged(nameof(TeamTagDisplay));
            }
        }

        /// <summary>
        /// Matches Category exactly and case-sensitively, and joins the names with a comma and a
        /// space. No matching tag gives an empty string.
        /// </summary>
        [JsonIgnore] public string DepartmentTagDisplay =>
            string.Join(", ", _resolvedTags.FindAll(t => t.Category == "Department")
                                           .ConvertAll(t => t.Name));
        [JsonIgnore] public string TypeTagDisplay =>
            string.Join(", ", _resolvedTags.FindAll(t => t.Category == "Type")
                                           .ConvertAll(t => t.Name));
        [JsonIgnore] public string TeamTagDisplay =>
            string.Join(", ", _resolvedTags.FindAll(t => t.Category == "Team")
                                           .ConvertAll(t => t.Name));

        [JsonIgnore] public bool   CurrentPhaseIsComplete { get; set; }
        /// <summary>
        /// A zero or negative total shows as blank. N0 rounds to whole units with the culture's
        /// group separators, so 12345.6 shows as $12,346. Days use N1 and keep one decimal.
        /// </summary>
        [JsonIgnore] public string FeeDisplay  =>
            TotalFee  > 0 ? $"${TotalFee:N0}"      : "";
        [JsonIgnore] public string DaysDisplay =>
            TotalDays > 0 ? $"{TotalDays:N1} days" : "";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        protected bool SetField<T>(ref T field, T value,
            [CallerMemberName] string n = null)
        {
            if (Equals(field, value)) return false;
            field = value; OnPropertyChanged(n); return true;
        }
    }

    public class SelectableTag : INotifyPropertyChanged
    {
        public CompanyTag Tag { get; set; }
        /// <summary>
        /// Both fall back to an empty string while Tag is null; assigning Tag raises no change
        /// event.
        /// </summary>
        public string Name     => Tag?.Name     ?? "";
        public string Category => Tag?.Category ?? "";

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Unchanged values return early, so only real toggles notify.
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}

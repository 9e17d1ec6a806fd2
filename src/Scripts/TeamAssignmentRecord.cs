/*
 * Holds one assignment passed between two resources. Persisted fields are read and written through
 * Newtonsoft.Json, while display-only fields are marked JsonIgnore. Setting Status or either "new"
 * flag raises change notifications for that property and for the StatusLabel or IsNew value
 * derived from it, so bound views refresh both. IsNew picks the originator or recipient flag
 * according to IsOutgoing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// MVP Team Record model for the Team Assignment module.
    /// </summary>
    public class TeamAssignmentRecord : INotifyPropertyChanged
    {
        /// <summary>
        /// Each new instance gets a 32-hex-digit GUID with no hyphens. A deserialized record whose
        /// JSON has an Id replaces it through the setter.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string TeamId { get; set; } = "";
        public string FromResourceId { get; set; } = "";
        public string ToResourceId { get; set; } = "";
        public string Kind { get; set; } = "Task";
        public string GateId { get; set; } = "";
        public string JobNumber { get; set; } = "";
        public string JobDescription { get; set; } = "";
        public string JobFolderPath { get; set; } = "";
        public string TaskTypeId { get; set; } = "";
        public string TaskTypeLabel { get; set; } = "";
        public string Scope { get; set; } = "";
        public string Notes { get; set; } = "";
        public string ResponseNotes { get; set; } = "";
        public string ResponseUtc { get; set; } = "";
        public string CreatedUtc { get; set; } = "";

        /// <summary>
        /// Starts true, so a freshly created record counts as new for its recipient, while the
        /// originator flag starts false.
        /// </summary>
        private bool _isNewForRecipient = true;

        /// <summary>
        /// Display names.
        /// Not persisted (JsonIgnore).
        /// </summary>
        [JsonIgnore] public string FromName { get; set; } = "";
        [JsonIgnore] public string ToName { get; set; } = "";

        private AssignmentStatus _status;
        public AssignmentStatus Status
        {
            get => _status;
            // Both notifications fire on every set, even when the value is unchanged.
            set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusLabel)); }
        }

        // Optional file links
        [JsonIgnore] public List<AssignmentLinkRecord> Links { get; set; } = new List<AssignmentLinkRecord>();
        /// <summary>
        /// Links and ResponseLinks are JsonIgnore, so serialization neither writes nor reads them;
        /// they start as empty lists.
        /// </summary>
        [JsonIgnore] public List<AssignmentLinkRecord> ResponseLinks { get; set; } = new List<AssignmentLinkRecord>();

        // UI helper: status as display text.
        [JsonIgnore]
        public string StatusLabel => Status.ToString();

        /// <summary>
        /// Persisted, unlike IsNew, which is recomputed from this flag, the originator flag and
        /// IsOutgoing.
        /// </summary>
        public bool IsNewForRecipient
        {
            get => _isNewForRecipient;
            set
            {
                _isNewForRecipient = value;
                OnPropertyChanged(nameof(IsNewForRecipient));
                OnPropertyChanged(nameof(IsNew));
            }
        }

        private bool _isNewForOriginator;
        public bool IsNewForOriginator
        {
            get => _isNewForOriginator;
            set
            {
                _isNewForOriginator = value;
                OnPropertyChanged(nameof(IsNewForOriginator));
                OnPropertyChanged(nameof(IsNew));
            }
        }

        /// <summary>Runtime-only flag: true when displaying outgoing (originator) tasks, false when incoming (recipient).</summary>
        [JsonIgnore]
        public bool IsOutgoing { get; set; }

        /// <summary>Computed: true when the current view direction (incoming/outgoing) has a new event.</summary>
        [JsonIgnore]
        public bool IsNew => IsOutgoing ? IsNewForOriginator : IsNewForRecipient;

        private bool _isExpanded;
        [JsonIgnore]
        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name when none is passed, though every
        /// call here passes one explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Stored as an integer (column default 0 = Pending).
    /// </summary>
    public enum AssignmentStatus
    {
        /// <summary>
        /// The later members take 1 to 4 in declaration order, so reordering them changes what
        /// stored integers mean.
        /// </summary>
        Pending = 0,
        Seen,
        Approved,
        Declined,
        Withdrawn
    }
}

/*
 * Defines two shapes for deliverables: a plain template tree and a live item that raises change
 * notifications. A template node holds its timing as whole-day offsets and links to a predecessor
 * by a template id string. DeliverableItem stores real dates and routes every notifying setter
 * through SetField. SetField raises PropertyChanged only when the stored value actually changes. A
 * small Also extension lets a setup action run inside an expression.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LittleHelper.Prompts
{
    internal static class FluentExt
    {
        /// <summary>
        /// Runs the action on the object, then returns that same object so a chain can continue;
        /// the action is called directly, so a null action throws.
        /// </summary>
        public static T Also<T>(this T obj, Action<T> action) { action(obj); return obj; }
    }
}

namespace LittleHelper.Prompts
{
    public class DeliverableTemplateNode
    {
        public string Description { get; set; } = "";
        public string Who { get; set; } = "";
        /// <summary>
        /// Both offsets are plain day counts with no check that the end offset is not before the
        /// start offset.
        /// </summary>
        public int StartOffsetDays { get; set; } = 0;
        public int EndOffsetDays { get; set; } = 0;
        public int PercentComplete { get; set; } = 0;
        public string TemplateId { get; set; } = "";
        /// <summary>
        /// Holds another node's TemplateId as a string; the empty default is never looked up here.
        /// </summary>
        public string PredecessorTemplateId { get; set; } = "";
        public List<DeliverableTemplateNode> Children { get; set; } = new();
    }

    public class DeliverableTemplate
    {
        public string Name { get; set; } = "Untitled Template";
        public List<DeliverableTemplateNode> Nodes { get; set; } = new();
    }
}

namespace LittleHelper.Prompts
{
    public class DeliverableItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Each new instance gets a fresh GUID string; the public setter lets a loaded value
        /// replace it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        private string _predecessorId = "";
        public string PredecessorId
        {
            get => _predecessorId;
            // Null is stored as an empty string, so PredecessorId never reads back null; setting
            // null when the value is already empty raises no event.
            set => SetField(ref _predecessorId, value ?? "");
        }

        private string _predecessorLabel = "";
        /// <summary>
        /// Ignored by both the Newtonsoft and System.Text.Json serializers, so this value and
        /// ColorHex are neither written nor read when items are saved or loaded.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string PredecessorLabel
        {
            get => _predecessorLabel;
            set => SetField(ref _predecessorLabel, value);
        }

        private string _description = "";
        public string Description
        {
            get => _description;
            set => SetField(ref _description, value);
        }

        private string _who = "";
        public string Who
        {
            get => _who;
            set => SetField(ref _who, value);
        }

        private DateTime? _startDate;
        public DateTime? StartDate
        {
            get => _startDate;
            set => SetField(ref _startDate, value);
        }

        private DateTime? _endDate;
        public DateTime? EndDate
        {
            get => _endDate;
            set => SetField(ref _endDate, value);
        }

        private DateTime? _targetDate;
        public DateTime? TargetDate
        {
            get => _targetDate;
            set => SetField(ref _targetDate, value);
        }

        private int _percentComplete = 0;
        public int PercentComplete
        {
            get => _percentComplete;
            // Clamps before the equality check, so 150 is stored as 100 and -5 as 0. Setting 150
            // while already at 100 raises no event.
            set => SetField(ref _percentComplete, Math.Max(0, Math.Min(100, value)));
        }

        /// <summary>
        /// A plain auto-property: replacing the whole collection raises no PropertyChanged, though
        /// changes inside the collection notify as usual.
        /// </summary>
        public ObservableCollection<DeliverableItem> Children { get; set; } = new();

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetField(ref _isExpanded, value);
        }

        private bool _hideFromGantt = false;
        public bool HideFromGantt
        {
            get => _hideFromGantt;
            set => SetField(ref _hideFromGantt, value);
        }

        private string _colorHex = "#3DA9FC";
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string ColorHex
        {
            get => _colorHex;
            set => SetField(ref _colorHex, value);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        /// <summary>
        /// Compares with object.Equals, boxing value types, and returns true only when the field
        /// changed; CallerMemberName fills in the calling property's name for the event.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}

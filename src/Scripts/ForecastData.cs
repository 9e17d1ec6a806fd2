/*
 * Holds a job's forecast as a tree. The document has phases, each phase has subphases and gates,
 * and each subphase has resource allocations giving days at an hourly rate. Only inputs such as
 * days, rates and week numbers are saved. Totals, week spans and labels marked JsonIgnore are
 * recomputed on read by summing, or by taking min and max, up the tree. Editable fields raise
 * PropertyChanged through a per-class SetField, and the setters clamp days to zero or more and
 * week numbers to one or more.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace LittleHelper.Scripts
{
    // ── ForecastAllocation ────────────────────────────────────────────────────
    /// <summary>
    /// One resource allocated within a SubPhase. Rate is hourly (Cost/hr).
    /// Days is stored input. Hours = Days * 7.5. Fee = Days * HourlyRate * 7.5.
    /// ResourceName, Role and ResourceType can still be free text if needed
    /// for legacy/manual rows.
    /// </summary>
    public class ForecastAllocation : INotifyPropertyChanged
    {
        private string _resourceId   = "";
        private string _resourceName = "";
        private string _role         = "";
        private string _resourceType = "";
        private double _hourlyRate;
        private double _days;

        public string ResourceId
        {
            get => _resourceId;
            set => SetField(ref _resourceId, value);
        }

        public string ResourceName
        {
            get => _resourceName;
            set => SetField(ref _resourceName, value);
        }

        public string Role
        {
            get => _role;
            set => SetField(ref _role, value);
        }

        public string ResourceType
        {
            get => _resourceType;
            set => SetField(ref _resourceType, value);
        }

        public double HourlyRate
        {
            get => _hourlyRate;
            set => SetField(ref _hourlyRate, value);
        }

        /// <summary>
        /// Negative input is clamped to 0 before the compare, so setting -3 stores 0, and does
        /// nothing if Days is already 0. Hours and Fee derive from this: 2 days at rate 100 give 15
        /// hours and a fee of 1500.
        /// </summary>
        public double Days
        {
            get => _days;
            set => SetField(ref _days, Math.Max(0, value));
        }

        /// <summary>Hours = Days * 7.5 (read-only).</summary>
        [JsonIgnore]
        public double Hours => Days * 7.5;

        /// <summary>Fee = Days * HourlyRate * 7.5 (read-only).</summary>
        [JsonIgnore]
        public double Fee => Days * HourlyRate * 7.5;

        /// <summary>
        /// An empty or whitespace-only role gives the bare resource name; otherwise it gives the
        /// name, two spaces and the role in brackets.
        /// </summary>
        [JsonIgnore]
        public string DisplayLabel =>
            string.IsNullOrWhiteSpace(Role) ? ResourceName : $"{ResourceName}  ({Role})";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        protected bool SetField<T>(ref T field, T value,
            [CallerMemberName] string n = null)
        {
            // Doubles and strings compare by value here, so re-entering the same number or text
            // raises nothing and returns false.
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(n);
            return true;
        }
    }

    // ── ForecastSubPhase ──────────────────────────────────────────────────────
    /// <summary>
    /// A slot within a Phase. Has its own start week, duration, description, and allocations.
    /// </summary>
    public class ForecastSubPhase : INotifyPropertyChanged
    {
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

        private string _description   = "";
        /// <summary>
        /// Week numbers are 1-based. The setters below keep StartWeek and DurationWeeks at 1 or
        /// more, so a subphase always spans at least one week.
        /// </summary>
        private int    _startWeek      = 1;
        private int    _durationWeeks  = 1;

        public string Description
        {
            get => _description;
            set => SetField(ref _description, value);
        }

        public int StartWeek
        {
            get => _startWeek;
            set => SetField(ref _startWeek, Math.Max(1, value));
        }

        public int DurationWeeks
        {
            get => _durationWeeks;
            set => SetField(ref _durationWeeks, Math.Max(1, value));
        }

        /// <summary>
        /// Inclusive last week: a start of 3 with a duration of 2 gives EndWeek 4.
        /// </summary>
        [JsonIgnore]
        public int EndWeek => StartWeek + DurationWeeks - 1;

        public List<ForecastAllocation> Allocations { get; set; } = new List<ForecastAllocation>();

        /// <summary>
        /// Recomputed over the allocations on each read; an empty list gives 0.
        /// </summary>
        [JsonIgnore]
        public double TotalDays => Allocations.Sum(a => a.Days);

        [JsonIgnore]
        public double TotalFee => Allocations.Sum(a => a.Fee);

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        protected bool SetField<T>(ref T field, T value,
            [CallerMemberName] string n = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(n);
            return true;
        }
    }

    // ── ForecastPhase ─────────────────────────────────────────────────────────
    /// <summary>
    /// A named job phase containing one or more SubPhases.
    /// StartWeek/EndWeek/DurationWeeks are derived from subphases.
    /// </summary>
    public class ForecastPhase : INotifyPropertyChanged
    {
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

        private string _description    = "";
        private bool   _isComplete     = false;
        private string _completedDate  = "";

        public string Description
        {
            get => _description;
            set => SetField(ref _description, value);
        }

        public bool IsComplete
        {
            get => _isComplete;
            set
            {
                // SetField returns true only on a real change. So the completion date is stamped
                // with the local date as yyyy-MM-dd, or cleared, once per toggle, and StatusLabel
                // is told to refresh. Code that sets both IsComplete and CompletedDate must set
                // IsComplete first, or the date it set is overwritten.
                if (SetField(ref _isComplete, value))
                {
                    CompletedDate = value ? DateTime.Now.ToString("yyyy-MM-dd") : "";
                    OnPropertyChanged(nameof(StatusLabel));
                }
            }
        }

        public string CompletedDate
        {
            get => _completedDate;
            // Null is stored as an empty string, so readers never get null here.
            set => SetField(ref _completedDate, value ?? "");
        }

        public List<ForecastSubPhase> SubPhases { get; set; } = new List<ForecastSubPhase>();
        /// <summary>
        /// Gates are carried with the phase but take no part in its week span or totals.
        /// </summary>
        public List<ForecastGate>     Gates     { get; set; } = new List<ForecastGate>();

        /// <summary>
        /// Earliest subphase start. A phase with no subphases reports 1 for both StartWeek and
        /// EndWeek.
        /// </summary>
        [JsonIgnore]
        public int StartWeek => SubPhases.Count > 0 ? SubPhases.Min(s => s.StartWeek) : 1;

        [JsonIgnore]
        public int EndWeek => SubPhases.Count > 0 ? SubPhases.Max(s => s.EndWeek) : 1;

        /// <summary>
        /// Counts gaps between subphases too: subphases over weeks 2–4 and 6–7 give start 2, end 7
        /// and duration 6. With no subphases it is 1.
        /// </summary>
        [JsonIgnore]
        public int DurationWeeks => EndWeek - StartWeek + 1;

        [JsonIgnore]
        public double TotalDays => SubPhases.Sum(s => s.TotalDays);

        [JsonIgnore]
        public double TotalFee => SubPhases.Sum(s => s.TotalFee);

        [JsonIgnore]
        public string StatusLabel => IsComplete ? "Complete" : "In Progress";

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        protected bool SetField<T>(ref T field, T value,
            [CallerMemberName] string n = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(n);
            return true;
        }
    }

    // ── ForecastGate ──────────────────────────────────────────────────────────
    /// <summary>
    /// A design gate marker belonging to a phase.
    /// </summary>
    public class ForecastGate
    {
        public string Id         { get; set; } = System.Guid.NewGuid().ToString("N");
        public string Label      { get; set; } = "Design Gate";
        public string Notes      { get; set; } = "";
        public string TaskTypeId { get; set; } = "";
        public string TaskTypeLabel { get; set; } = "";
        /// <summary>
        /// New gates start as hard blocks.
        /// </summary>
        public bool IsHardBlock  { get; set; } = true;
        public string ReviewerResourceId { get; set; } = "";
        public string ReviewerName  { get; set; } = "";
        public string ReviewerTeamId { get; set; } = "";
        public string CreatedByResourceId { get; set; } = "";
        public string CreatedByName { get; set; } = "";
    }

    // ── ForecastData ──────────────────────────────────────────────────────────
    /// <summary>
    /// Full forecast document.
    /// </summary>
    public class ForecastData
    {
        public List<ForecastPhase> Phases { get; set; } = new List<ForecastPhase>();

        [JsonIgnore]
        public double TotalDays => Phases.Sum(p => p.TotalDays);

        [JsonIgnore]
        public double TotalFee  => Phases.Sum(p => p.TotalFee);

        /// <summary>
        /// Only phases that have subphases can raise the maximum, since empty phases report EndWeek
        /// 1. When no phase has any subphase, the value falls back to 4.
        /// </summary>
        [JsonIgnore]
        public int TotalWeeks =>
            Phases.Count > 0 && Phases.Any(p => p.SubPhases.Count > 0)
                ? Phases.Max(p => p.EndWeek) : 4;

        /// <summary>
        /// Returns the first incomplete phase, or the last phase if all are complete.
        /// Sorted by StartWeek ascending.
        /// </summary>
        [JsonIgnore]
        public ForecastPhase CurrentPhase
        {
            get
            {
                // Null when the list is missing or empty.
                if (Phases == null || Phases.Count == 0) return null;
                // OrderBy is stable, so phases sharing a start week keep list order, and phases
                // without subphases sort as week 1.
                var sorted = Phases.OrderBy(p => p.StartWeek).ToList();
                // Takes the first phase not yet complete. If all are complete, it takes the one
                // with the latest start, and on ties the last of those in list order.
                return sorted.FirstOrDefault(p => !p.IsComplete) ?? sorted.Last();
            }
        }
    }
}

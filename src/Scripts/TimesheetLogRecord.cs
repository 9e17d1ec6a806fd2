/*
 * A week's hours for one resource on one job, with one number per weekday plus a stored total and
 * a published flag. Display helpers are computed on read and kept out of JSON. PhaseOption
 * supplies the choices for a phase picker, where an empty PhaseId means no phase.
 */
using System;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// One timesheet row — one resource, one job, one week, hours Mon-Sun.
    /// </summary>
    public class TimesheetLogRecord
    {
        public string Id          { get; set; } = System.Guid.NewGuid().ToString("N");
        public string ResourceId  { get; set; } = "";
        public string JobNumber   { get; set; } = "";
        public string PhaseId     { get; set; } = "";
        public string PhaseName   { get; set; } = "";   // Denormalised for display
        public string WeekStart   { get; set; } = "";   // yyyy-MM-dd Monday

        public double Mon { get; set; }
        public double Tue { get; set; }
        public double Wed { get; set; }
        public double Thu { get; set; }
        public double Fri { get; set; }
        public double Sat { get; set; }
        public double Sun { get; set; }

        /// <summary>
        /// Stored on its own; nothing here recomputes it from Mon to Sun.
        /// </summary>
        public double TotalHours { get; set; }
        /// <summary>
        /// Only 1 counts as published; any other value shows as Draft.
        /// </summary>
        public int    IsPublished  { get; set; } = 0; // 0=Draft, 1=Published
        public string PublishedAt  { get; set; } = "";
        public string LastSaved    { get; set; } = "";

        [Newtonsoft.Json.JsonIgnore]
        public string WeekDisplayText
        {
            get
            {
                // Parses with the current culture. On success it shows the start date and the day
                // six later with its year. Otherwise it returns WeekStart unchanged, including
                // when it is empty.
                if (DateTime.TryParse(WeekStart, out var d))
                    return $"{d:MMM dd} – {d.AddDays(6):MMM dd, yyyy}";
                return WeekStart;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public string PublishedLabel => IsPublished == 1 ? "✓" : "Draft";

        [Newtonsoft.Json.JsonIgnore]
        public string PublishedForeground => IsPublished == 1 ? "#4EC94E" : "#8899AA";

        /// <summary>Populated for display purposes.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string ResourceName { get; set; } = "";

        [Newtonsoft.Json.JsonIgnore]
        public string ResourceRole { get; set; } = "";

        [Newtonsoft.Json.JsonIgnore]
        public string ResourceDisplay =>
            string.IsNullOrWhiteSpace(ResourceRole)
                ? ResourceName
                : $"{ResourceName}  ({ResourceRole})";
    }

    /// <summary>Lightweight option for the PhaseDropdown in the timesheet grid.</summary>
    public class PhaseOption
    {
        public string PhaseId      { get; set; } = "";
        public string DisplayName  { get; set; } = "";

        /// <summary>
        /// Builds a new instance on each read, so two reads are not the same reference; compare
        /// options by PhaseId.
        /// </summary>
        public static PhaseOption Unallocated => new PhaseOption
        {
            PhaseId     = "",
            DisplayName = "Unallocated"
        };

        /// <summary>
        /// Lets controls that render items through ToString show the display name.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}

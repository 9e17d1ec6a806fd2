/*
 * Models a weekly timesheet whose weeks start on Monday. TimesheetViewModel and TimeSheetEntry
 * each work out the current Monday the same way, and TimesheetWeekData groups entries for one week
 * with submission and approval flags. Each entry stores hours per weekday, plus runtime-only
 * timing state (buttons, timer, start time) that both JSON serializers skip. UpdateElapsedTime
 * adds a timed span to today's column, after which UpdateTimeSheetRowTotal refreshes TotalTime.
 */
using LittleHelper.Scripts;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LittleHelper.Prompts
{
    public class TimesheetViewModel
    {
        public DateTime CurrentWeekStart { get; set; } = GetMondayOfCurrentWeek();

        /// <summary>
        /// Six days after the Monday start, i.e. Sunday. There is no time part, because the start
        /// comes from DateTime.Today.
        /// </summary>
        public DateTime CurrentWeekEnd => CurrentWeekStart.AddDays(6);

        public string WeekDisplayText =>
            $"Week of {CurrentWeekStart:MMM dd} - {CurrentWeekEnd:MMM dd, yyyy}";

        private static DateTime GetMondayOfCurrentWeek()
        {
            var today = DateTime.Today;
            // Shifts DayOfWeek so Monday is 0 and Sunday 6. Example: Sunday (0) gives (0 - 1 + 7)
            // % 7 = 6, six days back to the previous Monday; Wednesday (3) gives 2.
            var dayOfWeek = ((int)today.DayOfWeek - 1 + 7) % 7; // Monday = 0
            return today.AddDays(-dayOfWeek);
        }
    }

    public class TimesheetWeekData
    {
        public DateTime WeekStartDate { get; set; }
        public DateTime WeekEndDate => WeekStartDate.AddDays(6);
        public List<TimeSheetEntry> Entries { get; set; } = new List<TimeSheetEntry>();
        public DateTime LastModified { get; set; }
        public bool IsSubmitted { get; set; } = false;
        public bool IsApproved { get; set; } = false;
        public string Notes { get; set; }
    }

    public class TimeSheetEntry
    {
        public string EntryID { get; set; }
        public string JobNumber { get; set; }
        public string JobDescription { get; set; }
        // Phase tracking
        public string PhaseId { get; set; } = "";
        public string PhaseName { get; set; } = "";

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public List<PhaseOption> PhaseOptions { get; set; } = new List<PhaseOption>();

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasPhaseOptions => PhaseOptions.Count > 0;
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public PhaseOption SelectedPhaseOption
        {
            // Matches on display name, not PhaseId, returning the first option with that name, or
            // null when none matches.
            get => PhaseOptions.FirstOrDefault(o => o.DisplayName == PhaseName);
            set
            {
                // A null assignment, such as a list clearing its selection, leaves the stored
                // phase name and id as they were.
                if (value == null) return;
                PhaseName = value.DisplayName;
                PhaseId = value.PhaseId;
            }
        }

        // date references 
        public DateTime WeekStartDate { get; set; }

        // time values
        public float Thu_Time { get; set; }
        public float Fri_Time { get; set; }
        public float Sat_Time { get; set; }
        public float Sun_Time { get; set; }
        public float Mon_Time { get; set; }
        public float Tue_Time { get; set; }
        public float Wed_Time { get; set; }
		[JsonIgnore]
		[System.Text.Json.Serialization.JsonIgnore]
		public string ElapsedTimeDisplay { get; set; } = "";
		[JsonIgnore]
		[System.Text.Json.Serialization.JsonIgnore]
		public Button StartButton { get; set; }
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public Button StopButton { get; set; }
        [JsonIgnore]
		[System.Text.Json.Serialization.JsonIgnore]
		public DateTime StartTime { get; set; }
		[JsonIgnore]
		[System.Text.Json.Serialization.JsonIgnore]
		public DispatcherTimer Timer { get; set; }
		[JsonIgnore]
		[System.Text.Json.Serialization.JsonIgnore]
		public bool IsTiming { get; set; } = false;
        /// <summary>
        /// Changes only through UpdateTimeSheetRowTotal or direct assignment; editing a day field
        /// does not refresh it.
        /// </summary>
        public float TotalTime { get; set; } = 0;
        public void Timer_Tick(object sender, EventArgs e)
        {
            if (IsTiming)
            {
                // Shows the running time as zero-padded hours, minutes and seconds from StartTime;
                // the day columns stay untouched.
                TimeSpan elapsedTime = DateTime.Now - StartTime;
                this.ElapsedTimeDisplay = $"{elapsedTime.Hours:D2}:{elapsedTime.Minutes:D2}:{elapsedTime.Seconds:D2}";
                // we do not update the total time here
            }
        }
        public void UpdateTimeSheetRowTotal()
        {
            // Sums all seven day columns, so it must be called again after any day value changes.
            TotalTime = Thu_Time + Fri_Time + Sat_Time + Sun_Time + Mon_Time + Tue_Time + Wed_Time;
		}
        public TimeSheetEntry()
        {
            // Format "N" gives 32 hex digits; every constructed entry starts with a fresh id.
            EntryID = Guid.NewGuid().ToString("N"); // Simpler than full GUID with dashes
            StartButton = new Button();
            StopButton = new Button();
            StopButton.IsEnabled = false; // Stop button is initially disabled
            // The timer gets its interval here, but no Tick handler is attached and it is not
            // started. Whoever uses it must hook Timer_Tick and call Start.
            Timer = new DispatcherTimer();
            Timer.Interval = TimeSpan.FromMinutes(1); // Update every minute
                                                      // Set WeekStartDate to current week's Monday
            WeekStartDate = GetCurrentWeekStart();
        }

        private DateTime GetCurrentWeekStart()
        {
            var today = DateTime.Today;
            var dayOfWeek = ((int)today.DayOfWeek - 1 + 7) % 7; // Monday = 0
            return today.AddDays(-dayOfWeek);
        }

        /// <summary>
        /// Adds the span's hours to the column for the current local weekday, whatever week
        /// WeekStartDate holds. Example: 1 h 30 min adds 1.5. TotalTime is not updated here.
        /// </summary>
        public void UpdateElapsedTime(TimeSpan roundedTime)
        {
            var today = DateTime.Now.DayOfWeek;
            switch (today)
            {
                case DayOfWeek.Thursday:
                    Thu_Time += (float)roundedTime.TotalHours;
                    break;
                case DayOfWeek.Friday:
                    Fri_Time += (float)roundedTime.TotalHours;
                    break;
                case DayOfWeek.Saturday:
                    Sat_Time += (float)roundedTime.TotalHours;
                    break;
                case DayOfWeek.Sunday:
                    Sun_Time += (float)roundedTime.TotalHours;
                    break;
                case DayOfWeek.Monday:
                    Mon_Time += (float)roundedTime.TotalHours;
                    break;
                case DayOfWeek.Tuesday:
                    Tue_Time += (float)roundedTime.TotalHours;
                    break;
                case DayOfWeek.Wednesday:
                    Wed_Time += (float)roundedTime.TotalHours;
                    break;
            }
        }
    }
}

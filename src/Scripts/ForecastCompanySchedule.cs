/*
 * Shapes for a week-by-week forecast grid. A result holds the week columns plus project and
 * resource rows, and each row maps a date key to a cell of days and fee. Row totals and monthly
 * sums are recomputed from the cells on each read rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace LittleHelper.Scripts
{
    // ── ForecastWeekColumn ────────────────────────────────────────────────────

    public class ForecastWeekColumn
    {
        public DateTime WeekStart { get; set; }
        /// <summary>
        /// Both labels format with the current culture, so month names follow the machine's locale.
        /// </summary>
        public string Label => $"Wk {WeekStart:dd MMM}";
        public string MonthLabel => WeekStart.ToString("MMM yy");
        public bool   IsMonthStart { get; set; }

        /// <summary>Working days (Mon–Fri) in this week.</summary>
        public int WorkingDaysInWeek => CountWorkingDays(WeekStart, WeekStart.AddDays(6));

        /// <summary>
        /// Counts Monday to Friday dates from from to to, with both ends included and time of day
        /// dropped. Friday to the next Monday gives 2, and a from later than to gives 0.
        /// WorkingDaysInWeek passes a seven-day span, so it gives 5 for any start day.
        /// </summary>
        public static int CountWorkingDays(DateTime from, DateTime to)
        {
            int count = 0;
            for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
                if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
                    count++;
            return count;
        }
    }

    // ── ForecastCell ──────────────────────────────────────────────────────────

    public class ForecastCell
    {
        public double Days  { get; set; }
        public double Fee   { get; set; }
        /// <summary>
        /// Exact comparison: a cell counts as empty only when both values are exactly 0.
        /// </summary>
        public bool   IsEmpty => Days == 0 && Fee == 0;
    }

    // ── CompanyForecastRow ────────────────────────────────────────────────────

    public class CompanyForecastRow
    {
        public string Label       { get; set; } = "";    // Project name or resource name
        public string SubLabel    { get; set; } = "";    // Phase/subphase or role
        public string ProjectId   { get; set; } = "";    // For navigation on click
        public Color  RowColor    { get; set; } = Color.FromRgb(0x3D, 0xA9, 0xFC);
        public Dictionary<DateTime, ForecastCell> Cells { get; set; }
            = new Dictionary<DateTime, ForecastCell>();

        /// <summary>
        /// Summed afresh on each read, so an empty Cells map gives 0. DaysInMonth picks cells by
        /// the month of their key alone, so a cell keyed late in one month adds all its days to
        /// that month even if its week runs into the next.
        /// </summary>
        public double TotalDays => Cells.Values.Sum(c => c.Days);
        public double TotalFee  => Cells.Values.Sum(c => c.Fee);

        /// <summary>Total days in the week cells that fall within a given year+month.
        /// Sums all individual week cells that land in the requested month.</summary>
        public double DaysInMonth(int year, int month) =>
            Cells.Where(kv => kv.Key.Year == year && kv.Key.Month == month)
                 .Sum(kv => kv.Value.Days);
    }

    // ── CompanyForecastResult ─────────────────────────────────────────────────

    public class CompanyForecastResult
    {
        public List<ForecastWeekColumn> Weeks { get; set; } = new List<ForecastWeekColumn>();
        public List<CompanyForecastRow> ProjectRows  { get; set; } = new List<CompanyForecastRow>();
        public List<CompanyForecastRow> ResourceRows { get; set; } = new List<CompanyForecastRow>();
        /// <summary>
        /// Weeks are ignored, so a result with columns but no rows still counts as empty.
        /// </summary>
        public bool IsEmpty => ProjectRows.Count == 0 && ResourceRows.Count == 0;
    }
}

/*
 * Tests the local timesheet store, its sync and publishing to the company log, the hour totals of
 * a single entry, and the plan limits in the feature gate. xUnit builds a new instance per test,
 * so each test gets its own temporary folder, created in the constructor and deleted with
 * everything in it by Dispose. Repositories live in named subfolders, which lets two independent
 * stores sit side by side for the sync test. The plan test changes the static App.CurrentAccount
 * and restores it to null afterwards.
 */
using LittleHelper.Data;
using LittleHelper.Prompts;
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace LittleHelper.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, which keeps the static account set by
    /// the plan test from leaking into other tests of this collection.
    /// </summary>
    [Collection("App state")]
    public class TimesheetTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lh-ts-" + Guid.NewGuid().ToString("N"));

        public TimesheetTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// The subfolder is created first and then handed to the repository, so names "a" and "b"
        /// give two separate stores.
        /// </summary>
        private LocalTimesheetRepository Local(string name)
        {
            Directory.CreateDirectory(Path.Combine(_dir, name));
            return new LocalTimesheetRepository(Path.Combine(_dir, name));
        }

        /// <summary>
        /// Only Monday carries hours, so TotalTime equals mon; an empty saved value means the
        /// record has no save time.
        /// </summary>
        private static LocalTimesheetRecord Rec(string id, string week, double mon, string saved = "") =>
            new LocalTimesheetRecord { EntryID = id, JobNumber = "J" + id, WeekStart = week, Mon = mon, TotalTime = mon, LastSaved = saved };

        [Fact]
        public void WeekIsSavedReadBackAndListedNewestFirst()
        {
            var repo = Local("a");
            repo.SaveEntriesForWeek("2026-12-07", new List<LocalTimesheetRecord> { Rec("1", "2026-12-07", 2), Rec("2", "2026-12-07", 3) });
            repo.SaveEntriesForWeek("2026-11-30", new List<LocalTimesheetRecord> { Rec("3", "2026-11-30", 1) });

            Assert.Equal(new[] { 2.0, 3.0 }, repo.GetEntriesForWeek("2026-12-07").OrderBy(r => r.EntryID).Select(r => r.Mon));
            // Weeks come back newest first, so 2026-12-07 precedes 2026-11-30.
            Assert.Equal(new[] { "2026-12-07", "2026-11-30" }, repo.GetAvailableWeeks());
        }

        [Fact]
        public void SavingAWeekReplacesItUpsertUpdatesAndDeleteRemoves()
        {
            var repo = Local("a");
            repo.SaveEntriesForWeek("2026-12-07", new List<LocalTimesheetRecord> { Rec("1", "2026-12-07", 2), Rec("2", "2026-12-07", 3) });
            // The second save holds only entry "2", so entry "1" disappears: saving a week
            // replaces its whole set.
            repo.SaveEntriesForWeek("2026-12-07", new List<LocalTimesheetRecord> { Rec("2", "2026-12-07", 4) });
            Assert.Equal("2", Assert.Single(repo.GetEntriesForWeek("2026-12-07")).EntryID);

            // Upsert changes entry "2" to 5 and adds "9", which is then deleted, leaving only "2"
            // with Mon 5.
            repo.UpsertEntry(Rec("2", "2026-12-07", 5));
            repo.UpsertEntry(Rec("9", "2026-12-07", 1));
            repo.DeleteEntry("9");
            Assert.Equal(5, Assert.Single(repo.GetAllEntries()).Mon);
        }

        [Fact]
        public void SyncCopiesMissingEntriesBothWaysAndTheNewerSaveWins()
        {
            var mine = Local("a");
            var other = Local("b");
            mine.SaveEntriesForWeek("2026-12-07", new List<LocalTimesheetRecord>
                { Rec("old", "2026-12-07", 1, "2026-12-01T00:00:00Z"), Rec("new", "2026-12-07", 8, "2026-12-09T00:00:00Z"), Rec("onlyMine", "2026-12-07", 1) });
            other.SaveEntriesForWeek("2026-12-07", new List<LocalTimesheetRecord>
                { Rec("old", "2026-12-07", 6, "2026-12-05T00:00:00Z"), Rec("new", "2026-12-07", 2, "2026-12-02T00:00:00Z"), Rec("onlyOther", "2026-12-07", 1) });

            // After one call both stores must match. For "old", other's save time of 12-05 is
            // later than mine's 12-01, so its 6 wins; for "new", mine's 12-09 beats 12-02, so 8
            // wins; each entry held by one side only is copied to the other.
            mine.SyncWith(other);

            foreach (var repo in new[] { mine, other })
            {
                var byId = repo.GetAllEntries().ToDictionary(r => r.EntryID);
                // Ordinal order puts "new" before "old", and "onlyMine" before "onlyOther".
                Assert.Equal(new[] { "new", "old", "onlyMine", "onlyOther" }, byId.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal((6.0, 8.0), (byId["old"].Mon, byId["new"].Mon));
            }
        }

        [Fact]
        public void PublishedWeekLandsInTheCompanyLogUnderTheResource()
        {
            var local = Local("a");
            var company = new CompanyRepository(_dir);
            // The schema is ensured before the first publish writes to the log.
            company.EnsureSchema();
            local.SaveEntriesForWeek("2026-11-30", new List<LocalTimesheetRecord> { Rec("2", "2026-11-30", 3) });
            local.SaveEntriesForWeek("2026-12-07", new List<LocalTimesheetRecord> { Rec("1", "2026-12-07", 2) });
            local.PublishWeek("2026-12-07", company, "res-7");
            local.SaveEntriesForWeek("2026-12-07", new List<LocalTimesheetRecord> { Rec("1", "2026-12-07", 5) });
            // Publishing the week again leaves a single log row holding the latest Mon of 5. Week
            // 2026-11-30 is never published, so its entry keeps IsPublished 0 and a published time
            // is set only on entry "1".
            local.PublishWeek("2026-12-07", company, "res-7");

            var log = Assert.Single(company.GetTimesheetLogForWeek("2026-12-07"));
            Assert.Equal(("res-7", "J1", 5.0, 5.0, 1), (log.ResourceId, log.JobNumber, log.Mon, log.TotalHours, log.IsPublished));
            var byId = local.GetAllEntries().ToDictionary(r => r.EntryID);
            Assert.Equal((1, 0), (byId["1"].IsPublished, byId["2"].IsPublished));
            Assert.NotEqual("", byId["1"].PublishedAt);
        }

        [Fact]
        public void EntryTotalsItsDaysAndTheTimerCreditsToday()
        {
            // The constructor makes WPF buttons, which the test host cannot load; the hour logic needs none.
            var entry = (TimeSheetEntry)RuntimeHelpers.GetUninitializedObject(typeof(TimeSheetEntry));
            entry.Mon_Time = 1; entry.Sun_Time = 2;
            // Ninety minutes, or 1.5 hours, are added to the column for today's day of the week.
            entry.UpdateElapsedTime(TimeSpan.FromMinutes(90));
            entry.UpdateTimeSheetRowTotal();

            var days = new Dictionary<DayOfWeek, float> { [DayOfWeek.Monday] = entry.Mon_Time, [DayOfWeek.Tuesday] = entry.Tue_Time,
                [DayOfWeek.Wednesday] = entry.Wed_Time, [DayOfWeek.Thursday] = entry.Thu_Time, [DayOfWeek.Friday] = entry.Fri_Time,
                [DayOfWeek.Saturday] = entry.Sat_Time, [DayOfWeek.Sunday] = entry.Sun_Time };
            // This is the preset value of today's column: 1 on Monday, 2 on Sunday, otherwise 0.
            // The total is 1 + 2 + 1.5 = 4.5 on any day.
            float before = DateTime.Now.DayOfWeek == DayOfWeek.Monday ? 1 : DateTime.Now.DayOfWeek == DayOfWeek.Sunday ? 2 : 0;
            Assert.Equal(before + 1.5f, days[DateTime.Now.DayOfWeek]);
            Assert.Equal(4.5f, entry.TotalTime);
        }

        [Theory]
        [InlineData(null, null, 2, true)]
        [InlineData(null, null, 3, false)]
        [InlineData("free", "active", 3, false)]
        [InlineData("pro", "active", 3, true)]
        [InlineData("pro", "past_due", 3, false)]
        public void FreePlanStopsAtThreeAndAPaidPlanHasNoCap(string plan, string status, int count, bool allowed)
        {
            // A null plan means no account. With no account, a count of 2 is allowed and 3 is
            // refused. At 3, only an active pro plan passes, while free and past_due are refused.
            App.CurrentAccount = plan == null ? null : new AccountInfo { Plan = plan, Status = status, AccessLevel = 1 };
            try
            {
                // All three gates must give the same answer for the same count.
                Assert.Equal((allowed, allowed, allowed),
                    (FeatureGate.CanAddTimesheetEntry(count), FeatureGate.CanAddProject(count), FeatureGate.CanAddCrmEntry(count)));
            }
            finally { App.CurrentAccount = null; }
        }
    }
}

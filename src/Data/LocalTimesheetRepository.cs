/*
 * Stores weekly timesheet rows in a local SQLite file named Timesheet.db inside a given folder,
 * using Dapper to map rows to LocalTimesheetRecord by column name. Each public method opens and
 * disposes its own connection, and most call EnsureSchema first; DeleteEntry and MarkPublished do
 * not. Saving a week replaces that whole week inside one transaction, while upserts are keyed on
 * EntryID. PublishWeek sends a week's rows to a CompanyRepository and then flags them as published
 * locally. SyncWith merges two such stores row by row, letting the newer LastSaved win.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace LittleHelper.Data
{
    public class LocalTimesheetRecord
    {
        /// <summary>
        /// The primary key is a GUID in "N" form, which is 32 hex digits with no hyphens; upserts,
        /// publishing and syncing all match rows on it.
        /// </summary>
        public string EntryID { get; set; } = System.Guid.NewGuid().ToString("N");
        public string JobNumber { get; set; } = "";
        public string JobDescription { get; set; } = "";
        /// <summary>
        /// WeekStart is compared as exact text and sorted as text, so weeks only order
        /// chronologically when every value uses the same fixed-width form, such as an ISO date.
        /// </summary>
        public string WeekStart { get; set; } = "";
        public string PhaseId { get; set; } = "";
        public string PhaseName { get; set; } = "";
        public double Mon { get; set; }
        public double Tue { get; set; }
        public double Wed { get; set; }
        public double Thu { get; set; }
        public double Fri { get; set; }
        public double Sat { get; set; }
        public double Sun { get; set; }
        /// <summary>
        /// TotalTime is stored exactly as given; nothing in this class sums the day columns to
        /// produce it.
        /// </summary>
        public double TotalTime { get; set; }
        public int IsPublished { get; set; }
        public string PublishedAt { get; set; } = "";
        /// <summary>
        /// SyncWith reads LastSaved with DateTime.TryParse; an empty or unreadable value counts as
        /// DateTime.MinValue, so it loses to any readable time.
        /// </summary>
        public string LastSaved { get; set; } = "";
    }

    public class LocalTimesheetRepository
    {
        private readonly string _dbPath;

        public LocalTimesheetRepository(string timesheetsFolderPath)
        {
            _dbPath = Path.Combine(timesheetsFolderPath, "Timesheet.db");
        }

        public string DbPath => _dbPath;

        /// <summary>
        /// WAL journaling lets readers run while one writer is active, and busy_timeout makes a
        /// locked database wait up to 3000 ms before the call fails. The caller owns the returned
        /// open connection and must dispose it.
        /// </summary>
        private SQLiteConnection OpenConnection()
        {
            var conn = new SQLiteConnection($"Data Source={_dbPath};Version=3;");
            conn.Open();
            conn.Execute("PRAGMA journal_mode=WAL;");
            conn.Execute("PRAGMA busy_timeout=3000;");
            return conn;
        }

        /// <summary>
        /// Creates the folder if it is missing, then the table and its two indexes with IF NOT
        /// EXISTS, so the method is idempotent and cheap to call before each operation.
        /// </summary>
        public void EnsureSchema()
        {
            var dir = Path.GetDirectoryName(_dbPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using var conn = OpenConnection();
            conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS LocalTimesheetEntries (
                        EntryID         TEXT PRIMARY KEY,
                        JobNumber       TEXT NOT NULL DEFAULT '',
                        JobDescription  TEXT NOT NULL DEFAULT '',
                        WeekStart       TEXT NOT NULL,
                        PhaseId         TEXT NOT NULL DEFAULT '',
                        PhaseName       TEXT NOT NULL DEFAULT '',
                        Mon             REAL NOT NULL DEFAULT 0,
                        Tue             REAL NOT NULL DEFAULT 0,
                        Wed             REAL NOT NULL DEFAULT 0,
                        Thu             REAL NOT NULL DEFAULT 0,
                        Fri             REAL NOT NULL DEFAULT 0,
                        Sat             REAL NOT NULL DEFAULT 0,
                        Sun             REAL NOT NULL DEFAULT 0,
                        TotalTime       REAL NOT NULL DEFAULT 0,
                        IsPublished     INTEGER NOT NULL DEFAULT 0,
                        PublishedAt     TEXT NOT NULL DEFAULT '',
                        LastSaved       TEXT NOT NULL DEFAULT ''
                    );

                    CREATE INDEX IF NOT EXISTS idx_localts_week
                        ON LocalTimesheetEntries (WeekStart);
                    CREATE INDEX IF NOT EXISTS idx_localts_job
                        ON LocalTimesheetEntries (JobNumber);
                ");
        }

        /// <summary>
        /// The match is exact text, so the same week written in a different text form returns no
        /// rows.
        /// </summary>
        public List<LocalTimesheetRecord> GetEntriesForWeek(string weekStartIso)
        {
            EnsureSchema();
            using var conn = OpenConnection();
            return conn.Query<LocalTimesheetRecord>(@"
                    SELECT * FROM LocalTimesheetEntries
                    WHERE WeekStart = @weekStart",
                new { weekStart = weekStartIso }).AsList();
        }

        /// <summary>
        /// The delete and all the inserts share one transaction. If any insert throws, for example
        /// on an EntryID repeated in the list or already present under another week, the
        /// transaction is disposed without Commit and the week is left unchanged. An empty list
        /// simply clears the week.
        /// </summary>
        public void SaveEntriesForWeek(string weekStartIso, List<LocalTimesheetRecord> entries)
        {
            EnsureSchema();
            using var conn = OpenConnection();
            using var txn = conn.BeginTransaction();

            conn.Execute("DELETE FROM LocalTimesheetEntries WHERE WeekStart = @weekStart",
                new { weekStart = weekStartIso }, txn);

            // Each entry is inserted with its own WeekStart, not weekStartIso, so an entry
            // carrying a different week lands in that week instead.
            foreach (var entry in entries)
            {
                conn.Execute(@"
                        INSERT INTO LocalTimesheetEntries
                            (EntryID, JobNumber, JobDescription, WeekStart, PhaseId, PhaseName,
                             Mon, Tue, Wed, Thu, Fri, Sat, Sun, TotalTime,
                             IsPublished, PublishedAt, LastSaved)
                        VALUES
                            (@EntryID, @JobNumber, @JobDescription, @WeekStart, @PhaseId, @PhaseName,
                             @Mon, @Tue, @Wed, @Thu, @Fri, @Sat, @Sun, @TotalTime,
                             @IsPublished, @PublishedAt, @LastSaved)",
                    entry, txn);
            }

            txn.Commit();
        }

        /// <summary>
        /// Returns each distinct week once, newest first by text order.
        /// </summary>
        public List<string> GetAvailableWeeks()
        {
            EnsureSchema();
            using var conn = OpenConnection();
            return conn.Query<string>(@"
                    SELECT DISTINCT WeekStart FROM LocalTimesheetEntries
                    ORDER BY WeekStart DESC").AsList();
        }

        public List<LocalTimesheetRecord> GetAllEntries()
        {
            EnsureSchema();
            using var conn = OpenConnection();
            return conn.Query<LocalTimesheetRecord>(
                "SELECT * FROM LocalTimesheetEntries").AsList();
        }

        /// <summary>
        /// This overload runs without a transaction on a fresh connection; the private overload
        /// takes the connection and transaction from its caller.
        /// </summary>
        public void UpsertEntry(LocalTimesheetRecord record)
        {
            EnsureSchema();
            using var conn = OpenConnection();
            UpsertEntry(conn, null, record);
        }

        private void UpsertEntry(SQLiteConnection conn, SQLiteTransaction txn, LocalTimesheetRecord record)
        {
            // Inserts a new row, or, when the EntryID already exists, overwrites every other
            // column with the incoming values, which are referenced as excluded. A row can
            // therefore move to a different week.
            conn.Execute(@"
                INSERT INTO LocalTimesheetEntries
                    (EntryID, JobNumber, JobDescription, WeekStart, PhaseId, PhaseName,
                     Mon, Tue, Wed, Thu, Fri, Sat, Sun, TotalTime,
                     IsPublished, PublishedAt, LastSaved)
                VALUES
                    (@EntryID, @JobNumber, @JobDescription, @WeekStart, @PhaseId, @PhaseName,
                     @Mon, @Tue, @Wed, @Thu, @Fri, @Sat, @Sun, @TotalTime,
                     @IsPublished, @PublishedAt, @LastSaved)
                ON CONFLICT(EntryID) DO UPDATE SET
                    JobNumber      = excluded.JobNumber,
                    JobDescription = excluded.JobDescription,
                    WeekStart      = excluded.WeekStart,
                    PhaseId        = excluded.PhaseId,
                    PhaseName      = excluded.PhaseName,
                    Mon            = excluded.Mon,
                    Tue            = excluded.Tue,
                    Wed            = excluded.Wed,
                    Thu            = excluded.Thu,
                    Fri            = excluded.Fri,
                    Sat            = excluded.Sat,
                    Sun            = excluded.Sun,
                    TotalTime      = excluded.TotalTime,
                    IsPublished    = excluded.IsPublished,
                    PublishedAt    = excluded.PublishedAt,
                    LastSaved      = excluded.LastSaved",
                record, txn);
        }

        public void DeleteEntry(string entryId)
        {
            // An id with no matching row deletes nothing and raises no error.
            using var conn = OpenConnection();
            conn.Execute("DELETE FROM LocalTimesheetEntries WHERE EntryID = @id",
                new { id = entryId });
        }

        public void MarkPublished(IEnumerable<string> entryIds, string publishedAtIso)
        {
            using var conn = OpenConnection();
            // Each id gets its own UPDATE with no shared transaction. If one call throws, the ids
            // before it stay marked, and ids with no matching row change nothing.
            foreach (var id in entryIds)
            {
                conn.Execute(@"
                        UPDATE LocalTimesheetEntries
                        SET IsPublished = 1, PublishedAt = @publishedAt
                        WHERE EntryID = @id",
                    new { id, publishedAt = publishedAtIso });
            }
        }

        /// <summary>
        /// Publishes the week to the company timesheet log under the given resource (the log Id is
        /// the local EntryID, so publishing again updates the same rows), then marks it published here.
        /// </summary>
        public void PublishWeek(string weekStartIso, CompanyRepository company, string resourceId)
        {
            // Reads from the local store, so the company log receives whatever was last saved for
            // this week.
            var entries = GetEntriesForWeek(weekStartIso);
            // The local EntryID becomes the log Id, and TotalTime is carried across as TotalHours.
            foreach (var e in entries)
                company.UpsertTimesheetLog(new LittleHelper.Scripts.TimesheetLogRecord
                {
                    Id = e.EntryID, ResourceId = resourceId, JobNumber = e.JobNumber, PhaseId = e.PhaseId,
                    PhaseName = e.PhaseName, WeekStart = e.WeekStart, Mon = e.Mon, Tue = e.Tue, Wed = e.Wed,
                    Thu = e.Thu, Fri = e.Fri, Sat = e.Sat, Sun = e.Sun, TotalHours = e.TotalTime, LastSaved = e.LastSaved
                });
            var ids = entries.Select(e => e.EntryID).ToList();
            // The company side is updated before the local flag is set. If either company call
            // throws, the local rows remain unpublished, and a retry re-upserts the same log rows.
            company.PublishTimesheetEntries(ids);
            // The "o" format writes a round-trip ISO 8601 timestamp in UTC.
            MarkPublished(ids, DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Performs a two-way merge: after it runs, each store holds every EntryID that either
        /// store had, and each row shared by both keeps the version with the later LastSaved.
        /// </summary>
        public void SyncWith(LocalTimesheetRepository other)
        {
            EnsureSchema();
            other.EnsureSchema();

            // EntryID is the table's primary key, so ToDictionary meets no duplicate keys here.
            var myEntries = GetAllEntries().ToDictionary(e => e.EntryID);
            var otherEntries = other.GetAllEntries().ToDictionary(e => e.EntryID);

            var allIds = myEntries.Keys.Union(otherEntries.Keys).ToList();
            foreach (var id in allIds)
            {
                bool inMine = myEntries.TryGetValue(id, out var mine);
                bool inOther = otherEntries.TryGetValue(id, out var theirs);

                // A row that exists on only one side is copied to the other side unchanged.
                if (inMine && !inOther) { other.UpsertEntry(mine); continue; }
                if (inOther && !inMine) { UpsertEntry(theirs); continue; }

                // A failed parse leaves DateTime.MinValue. For example, a row with an empty
                // LastSaved loses to one saved at any readable time, while two rows whose times
                // parse as equal are both left alone even if their hours differ.
                DateTime.TryParse(mine.LastSaved, out var myTime);
                DateTime.TryParse(theirs.LastSaved, out var theirTime);
                if (myTime > theirTime) other.UpsertEntry(mine);
                else if (theirTime > myTime) UpsertEntry(theirs);
            }
        }
    }
}

/*
 * Keeps the Teams module's data in a SQLite file, projects.db, through Dapper: teams and members,
 * per-team master statuses and each member's mapping onto them, a weekly resourcing grid of cells
 * and locations, and assignments between resources with their links. The constructor runs the
 * schema script once per process, and each call that reaches the database opens and disposes its
 * own connection. Sets are saved by deleting the rows under their key and inserting the new ones,
 * while single records are upserted. The write methods set each assignment's status and two read
 * flags, and the inbox, outbox, notice and count queries filter on them.
 */
using Dapper;
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Data.SQLite;

namespace LittleHelper.Data
{
    /// <summary>
    /// All persistence for the Teams module (resourcing run, task assignments).
    /// Follows the site's Dapper + SQLite convention:
    ///   - opens a fresh connection per call
    ///   - dynamic row mapping
    ///   - INSERT ... ON CONFLICT(pk) DO UPDATE upserts
    ///   - IsNew* read-state flags on the assignment rows
    /// Same Scripts/ persistence-POCO namespace as the existing repositories.
    /// </summary>
    public class TeamRepository
    {
        /// <summary>
        /// Shared by every instance, so constructors running at the same time all wait on the same
        /// object while one of them runs EnsureSchema.
        /// </summary>
        private static readonly object _schemaLock = new object();
        /// <summary>
        /// Static, so once it is set, later instances in the same process skip the schema script.
        /// It is set only after EnsureSchema returns without throwing, so a failed run is tried
        /// again by the next constructor.
        /// </summary>
        private static bool _schemaEnsured = false;
        /// <summary>
        /// Full path to projects.db inside the folder given to the constructor. Each OpenConnection
        /// call builds its connection string from it.
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// Creating an instance touches the database. The first construction in a process opens a
        /// connection and runs the schema script, so construction can throw if that open or script
        /// fails.
        /// </summary>
        public TeamRepository(string dbFolderPath)
        {
            // Path.Combine adds the separator, so the folder can be passed with or without a
            // trailing one.
            _dbPath = Path.Combine(dbFolderPath, "projects.db");
            // Runs before any other method can be called on this instance, so the tables the
            // script creates exist for every later query.
            EnsureSchemaOnce();
        }

        private void EnsureSchemaOnce()
        {
            // Fast path without the lock: after the first successful run this returns at once.
            if (_schemaEnsured) return;
            lock (_schemaLock)
            {
                // Second check inside the lock. A thread that waited while another thread ran the
                // script sees the flag set here and does not run it again.
                if (_schemaEnsured) return;
                EnsureSchema();
                // Set only after EnsureSchema completes. If the script throws, the flag stays
                // false and the exception reaches the constructor.
                _schemaEnsured = true;
            }
        }

        // Returns a NEW connection with busy_timeout applied at connection level
        private SQLiteConnection OpenConnection()
        {
            // Version=3 selects the SQLite 3 format in System.Data.SQLite's connection string. The
            // file is created on open if it does not exist yet.
            var conn = new SQLiteConnection($"Data Source={_dbPath};Version=3;");
            conn.Open();
            // busy_timeout is a setting on each connection, so it has to be issued on every new
            // one. With it, a statement that meets a lock held by another connection waits up to
            // 3000 ms before it fails with a busy error, instead of failing at once.
            conn.Execute("PRAGMA busy_timeout=3000;");
            // The caller owns the open connection and disposes it in a using block.
            return conn;
        }

        /// <summary>
        /// The round-trip "o" format writes UTC as fixed-width ISO 8601 text ending in Z. Plain
        /// text comparison therefore orders these stamps by time, which the ORDER BY CreatedUtc and
        /// ResponseUtc clauses rely on.
        /// </summary>
        private static string NowUtc() => DateTime.UtcNow.ToString("o");

        // ---- Schema ----

        public void EnsureSchema()
        {
            // Runs in full on every direct call, not just the first. Every statement is
            // idempotent, so calling it on an existing database leaves what is already present
            // unchanged.
            using (var conn = OpenConnection())
            {
                // WAL mode is stored in the database file, so it stays on for connections opened
                // later. Under WAL, readers can proceed while one connection writes.
                conn.Execute("PRAGMA journal_mode=WAL;");
                // One script creates all nine tables and their indexes, and IF NOT EXISTS skips
                // any that are already there. The column defaults let rows be inserted with
                // columns left out. Resources is not part of this script, although several queries
                // below join or select from it, so that table must already exist in the same file.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Teams (
                        TeamId          TEXT PRIMARY KEY,
                        TeamName        TEXT NOT NULL DEFAULT '',
                        BlockCount      INTEGER NOT NULL DEFAULT 4,
                        LastModifiedUtc TEXT NOT NULL DEFAULT ''
                    );

                    CREATE TABLE IF NOT EXISTS TeamMembers (
                        TeamId     TEXT NOT NULL,
                        ResourceId TEXT NOT NULL,
                        Role       TEXT NOT NULL DEFAULT '',
                        PRIMARY KEY (TeamId, ResourceId)
                    );

                    CREATE TABLE IF NOT EXISTS TeamMasterStatuses (
                        Id        TEXT PRIMARY KEY,
                        TeamId    TEXT NOT NULL,
                        Label     TEXT NOT NULL DEFAULT '',
                        ColorHex  TEXT NOT NULL DEFAULT '#FFD3D3D3',
                        SortOrder INTEGER NOT NULL DEFAULT 0
                    );

                    CREATE TABLE IF NOT EXISTS TeamStatusMappings (
                        TeamId           TEXT NOT NULL,
                        ResourceId       TEXT NOT NULL,
                        LocalStatusIndex INTEGER NOT NULL,
                        MasterStatusId   TEXT NOT NULL DEFAULT '',
                        PRIMARY KEY (TeamId, ResourceId, LocalStatusIndex)
                    );

                    CREATE TABLE IF NOT EXISTS ResourcingWeeks (
                        TeamId          TEXT NOT NULL,
                        WeekStart       TEXT NOT NULL,
                        LastModifiedUtc TEXT NOT NULL DEFAULT '',
                        PRIMARY KEY (TeamId, WeekStart)
                    );

                    CREATE TABLE IF NOT EXISTS ResourcingCells (
                        TeamId         TEXT NOT NULL,
                        WeekStart      TEXT NOT NULL,
                        RowKey         TEXT NOT NULL,
                        BlockRow       INTEGER NOT NULL,
                        DayIndex       INTEGER NOT NULL,
                        Label          TEXT NOT NULL DEFAULT '',
                        MasterStatusId TEXT NOT NULL DEFAULT '',
                        IsPreset       INTEGER NOT NULL DEFAULT 0,
                        JobNumber      TEXT NOT NULL DEFAULT '',
                        PRIMARY KEY (TeamId, WeekStart, RowKey, BlockRow, DayIndex)
                    );

                    CREATE TABLE IF NOT EXISTS ResourcingLocation (
                        TeamId     TEXT NOT NULL,
                        WeekStart  TEXT NOT NULL,
                        ResourceId TEXT NOT NULL,
                        DayIndex   INTEGER NOT NULL,
                        Location   TEXT NOT NULL DEFAULT '',
                        PRIMARY KEY (TeamId, WeekStart, ResourceId, DayIndex)
                    );

                    CREATE TABLE IF NOT EXISTS TeamAssignments (
                        Id                 TEXT PRIMARY KEY,
                        TeamId             TEXT NOT NULL,
                        FromResourceId     TEXT NOT NULL DEFAULT '',
                        ToResourceId       TEXT NOT NULL DEFAULT '',
                        Kind               TEXT NOT NULL DEFAULT 'Task',
                        GateId             TEXT NOT NULL DEFAULT '',
                        JobNumber          TEXT NOT NULL DEFAULT '',
                        JobDescription     TEXT NOT NULL DEFAULT '',
                        JobFolderPath      TEXT NOT NULL DEFAULT '',
                        TaskTypeId         TEXT NOT NULL DEFAULT '',
                        TaskTypeLabel      TEXT NOT NULL DEFAULT '',
                        Scope              TEXT NOT NULL DEFAULT '',
                        Notes              TEXT NOT NULL DEFAULT '',
                        Status             INTEGER NOT NULL DEFAULT 0,
                        ResponseNotes      TEXT NOT NULL DEFAULT '',
                        ResponseUtc        TEXT NOT NULL DEFAULT '',
                        CreatedUtc         TEXT NOT NULL DEFAULT '',
                        IsNewForRecipient  INTEGER NOT NULL DEFAULT 1,
                        IsNewForOriginator INTEGER NOT NULL DEFAULT 0
                    );

                    CREATE TABLE IF NOT EXISTS TeamAssignmentLinks (
                        AssignmentId TEXT NOT NULL,
                        LinkKind     TEXT NOT NULL DEFAULT 'Request',
                        Label        TEXT NOT NULL DEFAULT '',
                        Path         TEXT NOT NULL DEFAULT ''
                    );

                    CREATE INDEX IF NOT EXISTS idx_teammembers_resource
                        ON TeamMembers (ResourceId);
                    CREATE INDEX IF NOT EXISTS idx_masterstatuses_team
                        ON TeamMasterStatuses (TeamId);
                    CREATE INDEX IF NOT EXISTS idx_resourcingcells_week
                        ON ResourcingCells (WeekStart);
                    CREATE INDEX IF NOT EXISTS idx_resourcingcells_job
                        ON ResourcingCells (JobNumber);
                    CREATE INDEX IF NOT EXISTS idx_resourcinglocation_resource
                        ON ResourcingLocation (ResourceId, Location);
                    CREATE INDEX IF NOT EXISTS idx_assignments_recipient
                        ON TeamAssignments (ToResourceId, IsNewForRecipient);
                    CREATE INDEX IF NOT EXISTS idx_assignments_originator
                        ON TeamAssignments (FromResourceId, IsNewForOriginator);
                    CREATE INDEX IF NOT EXISTS idx_assignments_team
                        ON TeamAssignments (TeamId);
                    CREATE INDEX IF NOT EXISTS idx_assignments_job
                        ON TeamAssignments (JobNumber);
                    CREATE INDEX IF NOT EXISTS idx_assignmentlinks_assignment
                        ON TeamAssignmentLinks (AssignmentId);
                ");

                // ---- Migrations: additive columns on existing tables ----
                // Each guarded with EnsureColumnExists; never drops data.

                EnsureColumnExists(conn, "TeamAssignments", "Kind",          "TEXT NOT NULL DEFAULT 'Task'");
                // On a database just created by the script above, these columns already exist, so
                // each check finds them and adds nothing. They change only a TeamAssignments table
                // that was created without them.
                EnsureColumnExists(conn, "TeamAssignments", "TaskTypeId",    "TEXT NOT NULL DEFAULT ''");
                EnsureColumnExists(conn, "TeamAssignments", "TaskTypeLabel", "TEXT NOT NULL DEFAULT ''");
                EnsureColumnExists(conn, "TeamAssignments", "GateId", "TEXT NOT NULL DEFAULT ''");
                // This index is created here, after GateId is guaranteed to exist. Inside the main
                // script it would fail on a TeamAssignments table that still lacked the column.
                conn.Execute("CREATE INDEX IF NOT EXISTS idx_assignments_gate ON TeamAssignments (GateId);");
            }
        }

        private static void EnsureColumnExists(SQLiteConnection conn,
                                               string table,
                                               string column,
                                               string columnDefSql)
        {
            var cols = conn.Query("PRAGMA table_info(" + table + ")");
            // The comparison ignores case because SQLite treats column names case-insensitively.
            // For example, an existing column named gateid counts as GateId, so no second column
            // is added.
            bool exists = cols
                .Select(r => (string)r.name)
                .ToList()
                .Contains(column, StringComparer.OrdinalIgnoreCase);
            // Only presence is checked. A column that exists with a different definition is left
            // as it is.
            if (!exists)
                conn.Execute($"ALTER TABLE {table} ADD COLUMN {column} {columnDefSql}");
        }

        // ---- Teams ----

        public List<TeamRecord> GetAllTeams()
        {
            // Sorted by TeamName as text. An empty table gives an empty list.
            using (var conn = OpenConnection())
                return conn.Query<TeamRecord>(
                    "SELECT * FROM Teams ORDER BY TeamName").AsList();
        }

        /// <summary>
        /// Returns the type's default value when no team has this id, so callers must handle a
        /// missing row.
        /// </summary>
        public TeamRecord GetTeam(string teamId)
        {
            using (var conn = OpenConnection())
                return conn.QueryFirstOrDefault<TeamRecord>(
                    "SELECT * FROM Teams WHERE TeamId = @teamId", new { teamId });
        }

        /// <summary>Teams a given resource is a member of.</summary>
        public List<TeamRecord> GetTeamsForResource(string resourceId)
        {
            // The inner join lists only teams that have a TeamMembers row for this resource.
            // Because TeamMembers is keyed on (TeamId, ResourceId), each team appears at most
            // once.
            using (var conn = OpenConnection())
                return conn.Query<TeamRecord>(@"
                    SELECT t.* FROM Teams t
                    INNER JOIN TeamMembers m ON m.TeamId = t.TeamId
                    WHERE m.ResourceId = @resourceId
                    ORDER BY t.TeamName", new { resourceId }).AsList();
        }

        /// <summary>
        /// Inserts a new team, or overwrites the name, block count and stamp of an existing team
        /// with the same TeamId.
        /// </summary>
        public void UpsertTeam(TeamRecord team)
        {
            // Writes the stamp onto the caller's object before the insert. After the call, the
            // passed record carries the same LastModifiedUtc as the stored row.
            team.LastModifiedUtc = NowUtc();
            using (var conn = OpenConnection())
                conn.Execute(@"
                    INSERT INTO Teams (TeamId, TeamName, BlockCount, LastModifiedUtc)
                    VALUES (@TeamId, @TeamName, @BlockCount, @LastModifiedUtc)
                    ON CONFLICT(TeamId) DO UPDATE SET
                        TeamName        = excluded.TeamName,
                        BlockCount      = excluded.BlockCount,
                        LastModifiedUtc = excluded.LastModifiedUtc", team);
        }

        /// <summary>
        /// Removes the team together with its rows in the member, master-status, mapping,
        /// grid-cell, week-stamp, assignment and link tables, all on one connection.
        /// </summary>
        public void DeleteTeam(string teamId)
        {
            using (var conn = OpenConnection())
            {
                conn.Execute("DELETE FROM TeamMembers        WHERE TeamId = @teamId", new { teamId });
                conn.Execute("DELETE FROM TeamMasterStatuses WHERE TeamId = @teamId", new { teamId });
                conn.Execute("DELETE FROM TeamStatusMappings WHERE TeamId = @teamId", new { teamId });
                conn.Execute("DELETE FROM ResourcingCells    WHERE TeamId = @teamId", new { teamId });
                conn.Execute("DELETE FROM ResourcingWeeks    WHERE TeamId = @teamId", new { teamId });
                // Links are removed before their assignments because this subquery finds them
                // through the team's TeamAssignments rows. After the next statement runs, the
                // subquery would match nothing.
                conn.Execute(@"DELETE FROM TeamAssignmentLinks
                               WHERE AssignmentId IN
                                   (SELECT Id FROM TeamAssignments WHERE TeamId = @teamId)", new { teamId });
                conn.Execute("DELETE FROM TeamAssignments     WHERE TeamId = @teamId", new { teamId });
                // The Teams row goes last, after every row that refers to its id.
                conn.Execute("DELETE FROM Teams               WHERE TeamId = @teamId", new { teamId });
            }
        }

        // ---- Members ----

        /// <summary>
        /// Members of a team joined with Resources so the view can show Name/Email
        /// without a second round-trip. Resource may be null-named if the resource
        /// row was deleted — callers should fall back to the ResourceId.
        /// </summary>
        public List<TeamMemberRecord> GetTeamMembers(string teamId)
        {
            // The LEFT JOIN keeps members whose resource row is gone, with ResourceName and
            // ResourceEmail set to null. Within a role, members sort by name, and SQLite places
            // null names before any text.
            using (var conn = OpenConnection())
                return conn.Query<TeamMemberRecord>(@"
                    SELECT m.TeamId, m.ResourceId, m.Role,
                           r.Name AS ResourceName,
                           r.Email AS ResourceEmail
                    FROM TeamMembers m
                    LEFT JOIN Resources r ON r.Id = m.ResourceId
                    WHERE m.TeamId = @teamId
                    ORDER BY m.Role, r.Name", new { teamId }).AsList();
        }

        /// <summary>
        /// TeamId and ResourceId together form the primary key, so the count is 0 or 1. The
        /// comparison turns it into a bool.
        /// </summary>
        public bool IsMember(string teamId, string resourceId)
        {
            using (var conn = OpenConnection())
                return conn.ExecuteScalar<int>(@"
                    SELECT COUNT(*) FROM TeamMembers
                    WHERE TeamId = @teamId AND ResourceId = @resourceId",
                    new { teamId, resourceId }) > 0;
        }

        /// <summary>
        /// For an existing (TeamId, ResourceId) pair, only Role is updated. Adding an existing
        /// member therefore changes their role instead of failing.
        /// </summary>
        public void UpsertMember(TeamMemberRecord member)
        {
            using (var conn = OpenConnection())
                conn.Execute(@"
                    INSERT INTO TeamMembers (TeamId, ResourceId, Role)
                    VALUES (@TeamId, @ResourceId, @Role)
                    ON CONFLICT(TeamId, ResourceId) DO UPDATE SET
                        Role = excluded.Role", member);
        }

        /// <summary>
        /// Removes the membership and the member's status mappings for this team. Their grid cells
        /// and assignments are not touched here.
        /// </summary>
        public void RemoveMember(string teamId, string resourceId)
        {
            using (var conn = OpenConnection())
            {
                conn.Execute(@"DELETE FROM TeamMembers
                               WHERE TeamId = @teamId AND ResourceId = @resourceId",
                             new { teamId, resourceId });
                // Drop their status mapping too
                conn.Execute(@"DELETE FROM TeamStatusMappings
                               WHERE TeamId = @teamId AND ResourceId = @resourceId",
                             new { teamId, resourceId });
            }
        }

        // ---- Master statuses ----

        public List<TeamMasterStatusRecord> GetMasterStatuses(string teamId)
        {
            // SortOrder sets the position and Label breaks ties. For example, two statuses with
            // SortOrder 1 appear in alphabetical order.
            using (var conn = OpenConnection())
                return conn.Query<TeamMasterStatusRecord>(@"
                    SELECT * FROM TeamMasterStatuses
                    WHERE TeamId = @teamId
                    ORDER BY SortOrder, Label", new { teamId }).AsList();
        }

        /// <summary>
        /// Keyed by Id alone. Because TeamId is among the updated columns, upserting an existing Id
        /// with a different TeamId moves that status to the other team.
        /// </summary>
        public void UpsertMasterStatus(TeamMasterStatusRecord status)
        {
            using (var conn = OpenConnection())
                conn.Execute(@"
                    INSERT INTO TeamMasterStatuses (Id, TeamId, Label, ColorHex, SortOrder)
                    VALUES (@Id, @TeamId, @Label, @ColorHex, @SortOrder)
                    ON CONFLICT(Id) DO UPDATE SET
                        TeamId    = excluded.TeamId,
                        Label     = excluded.Label,
                        ColorHex  = excluded.ColorHex,
                        SortOrder = excluded.SortOrder", status);
        }

        /// <summary>
        /// Replace the full master-status set for a team. Orphaned mappings
        /// pointing at deleted statuses are left as-is.
        /// </summary>
        public void ReplaceMasterStatuses(string teamId,
                                          IEnumerable<TeamMasterStatusRecord> statuses)
        {
            using (var conn = OpenConnection())
            {
                // Clears only this team's statuses before the inserts. Mappings and grid cells
                // that refer to status Ids are not changed.
                conn.Execute("DELETE FROM TeamMasterStatuses WHERE TeamId = @teamId",
                             new { teamId });
                foreach (var s in statuses)
                {
                    // Overwrites TeamId on the caller's objects, so every status is stored under
                    // teamId whatever team it carried before.
                    s.TeamId = teamId;
                    // This is a plain INSERT, not an upsert. Two statuses with the same Id in the
                    // input, or an Id still used by another team's status, violate the primary key
                    // and throw.
                    conn.Execute(@"
                        INSERT INTO TeamMasterStatuses (Id, TeamId, Label, ColorHex, SortOrder)
                        VALUES (@Id, @TeamId, @Label, @ColorHex, @SortOrder)", s);
                }
            }
        }

        /// <summary>
        /// Deletes one status by Id. Mappings and cells that name it keep that Id.
        /// </summary>
        public void DeleteMasterStatus(string statusId)
        {
            using (var conn = OpenConnection())
                conn.Execute("DELETE FROM TeamMasterStatuses WHERE Id = @statusId",
                             new { statusId });
        }

        // ---- Status mappings ----

        public List<TeamStatusMappingRecord> GetStatusMappings(string teamId, string resourceId)
        {
            // Returns the member's mappings in ascending LocalStatusIndex order, for example 0, 1,
            // 2.
            using (var conn = OpenConnection())
                return conn.Query<TeamStatusMappingRecord>(@"
                    SELECT * FROM TeamStatusMappings
                    WHERE TeamId = @teamId AND ResourceId = @resourceId
                    ORDER BY LocalStatusIndex", new { teamId, resourceId }).AsList();
        }

        /// <summary>
        /// Replaces one member's whole mapping set for a team: their existing rows are deleted,
        /// then every supplied mapping is inserted. An empty sequence leaves the member with no
        /// mappings.
        /// </summary>
        public void ReplaceStatusMappings(string teamId,
                                          string resourceId,
                                          IEnumerable<TeamStatusMappingRecord> mappings)
        {
            using (var conn = OpenConnection())
            {
                conn.Execute(@"DELETE FROM TeamStatusMappings
                               WHERE TeamId = @teamId AND ResourceId = @resourceId",
                             new { teamId, resourceId });
                foreach (var m in mappings)
                {
                    // TeamId and ResourceId are forced onto each record, so the caller only needs
                    // to fill LocalStatusIndex and MasterStatusId.
                    m.TeamId = teamId;
                    m.ResourceId = resourceId;
                    // Two mappings with the same LocalStatusIndex break the (TeamId, ResourceId,
                    // LocalStatusIndex) key and throw.
                    conn.Execute(@"
                        INSERT INTO TeamStatusMappings
                            (TeamId, ResourceId, LocalStatusIndex, MasterStatusId)
                        VALUES (@TeamId, @ResourceId, @LocalStatusIndex, @MasterStatusId)", m);
                }
            }
        }

        // ---- Resourcing grid ----

        public List<ResourcingCellRecord> GetResourcingCells(string teamId, string weekStartIso)
        {
            // WeekStart is matched as exact text, so the week string must be formatted the same
            // way it was when saved. The argument is passed under the name @weekStart that the SQL
            // uses.
            using (var conn = OpenConnection())
                return conn.Query<ResourcingCellRecord>(@"
                    SELECT * FROM ResourcingCells
                    WHERE TeamId = @teamId AND WeekStart = @weekStart",
                    new { teamId, weekStart = weekStartIso }).AsList();
        }

        /// <summary>
        /// Cross-team version — all cells in one week across every team.
        /// </summary>
        public List<ResourcingCellRecord> GetAllResourcingCellsForWeek(string weekStartIso)
        {
            // Unlike GetResourcingCells, this filters by week only, so it returns rows from all
            // teams. The TeamId on each row tells them apart.
            using (var conn = OpenConnection())
                return conn.Query<ResourcingCellRecord>(@"
                    SELECT * FROM ResourcingCells
                    WHERE WeekStart = @weekStart",
                    new { weekStart = weekStartIso }).AsList();
        }

        /// <summary>
        /// Cross-team cells for a specific job in one week.
        /// </summary>
        public List<ResourcingCellRecord> GetResourcingCellsForJob(
            string jobNumber, string weekStartIso)
        {
            // Filters on the JobNumber stored with each cell. Cells saved with an empty JobNumber
            // never match a real job number.
            using (var conn = OpenConnection())
                return conn.Query<ResourcingCellRecord>(@"
                    SELECT * FROM ResourcingCells
                    WHERE JobNumber = @jobNumber AND WeekStart = @weekStart",
                    new { jobNumber, weekStart = weekStartIso }).AsList();
        }

        /// <summary>When the week row last changed — or null if never saved.</summary>
        public string GetResourcingWeekLastModified(string teamId, string weekStartIso)
        {
            // QueryFirstOrDefault gives null when there is no ResourcingWeeks row.
            // SaveResourcingWeek is the method that creates one.
            using (var conn = OpenConnection())
                return conn.QueryFirstOrDefault<string>(@"
                    SELECT LastModifiedUtc FROM ResourcingWeeks
                    WHERE TeamId = @teamId AND WeekStart = @weekStart",
                    new { teamId, weekStart = weekStartIso });
        }

        /// <summary>
        /// Replace the whole week: DELETE this team+week's cells, then INSERT the
        /// supplied set, and stamp the week's last-modified time.
        /// </summary>
        public void SaveResourcingWeek(string teamId,
                                       string weekStartIso,
                                       IEnumerable<ResourcingCellRecord> cells)
        {
            // One connection carries the delete, the cell inserts and the stamp upsert.
            using (var conn = OpenConnection())
            {
                // Everything for this team and week is deleted first, so cells missing from the
                // new set disappear. Saving an empty set clears the week.
                conn.Execute(@"DELETE FROM ResourcingCells
                               WHERE TeamId = @teamId AND WeekStart = @weekStart",
                             new { teamId, weekStart = weekStartIso });
                foreach (var c in cells)
                {
                    // Skip empty cells — only entered cells are stored.
                    if (string.IsNullOrWhiteSpace(c.Label)) continue;
                    // Team and week come from the arguments, not the records, so every cell is
                    // filed under the week being saved. For example, of three cells labelled A, a
                    // single space and B, the blank one is skipped and two rows are inserted. Two
                    // cells with the same RowKey, BlockRow and DayIndex would violate the key and
                    // throw.
                    c.TeamId = teamId;
                    c.WeekStart = weekStartIso;
                    conn.Execute(@"
                        INSERT INTO ResourcingCells
                            (TeamId, WeekStart, RowKey, BlockRow, DayIndex,
                             Label, MasterStatusId, IsPreset, JobNumber)
                        VALUES
                            (@TeamId, @WeekStart, @RowKey, @BlockRow, @DayIndex,
                             @Label, @MasterStatusId, @IsPreset, @JobNumber)", c);
                }
                // The stamp is upserted even when no cell was inserted, so an emptied week still
                // reports a last-modified time.
                conn.Execute(@"
                    INSERT INTO ResourcingWeeks (TeamId, WeekStart, LastModifiedUtc)
                    VALUES (@teamId, @weekStart, @now)
                    ON CONFLICT(TeamId, WeekStart) DO UPDATE SET
                        LastModifiedUtc = excluded.LastModifiedUtc",
                    new { teamId, weekStart = weekStartIso, now = NowUtc() });
            }
        }

        /// <summary>
        /// Drop every cell for one member in THIS team+week.
        /// </summary>
        public void PurgeMemberResourcing(string teamId,
                                          string weekStartIso,
                                          string resourceId)
        {
            // RowKey is compared with resourceId, so this removes the rows whose grid row key is
            // that resource's id. The week's stamp in ResourcingWeeks is left unchanged.
            using (var conn = OpenConnection())
                conn.Execute(@"DELETE FROM ResourcingCells
                               WHERE TeamId = @teamId
                                 AND WeekStart = @weekStart
                                 AND RowKey = @rowKey",
                             new { teamId, weekStart = weekStartIso, rowKey = resourceId });
        }

        /// <summary>
        /// Uses the same exact-text week match as GetResourcingCells, here for the per-day location
        /// entries.
        /// </summary>
        public List<ResourcingLocationRecord> GetResourcingLocations(string teamId,
                                                                     string weekStartIso)
        {
            using (var conn = OpenConnection())
                return conn.Query<ResourcingLocationRecord>(@"
                    SELECT * FROM ResourcingLocation
                    WHERE TeamId = @teamId AND WeekStart = @weekStart",
                    new { teamId, weekStart = weekStartIso }).AsList();
        }

        /// <summary>
        /// Replaces the team's locations for the week by deleting everything for that team and
        /// week, then inserting the supplied rows. It writes no ResourcingWeeks stamp.
        /// </summary>
        public void SaveResourcingLocations(string teamId,
                                            string weekStartIso,
                                            IEnumerable<ResourcingLocationRecord> locations)
        {
            using (var conn = OpenConnection())
            {
                conn.Execute(@"DELETE FROM ResourcingLocation
                               WHERE TeamId = @teamId AND WeekStart = @weekStart",
                             new { teamId, weekStart = weekStartIso });
                foreach (var l in locations)
                {
                    // Blank or whitespace locations are not stored, so clearing a day's location
                    // removes its row. A repeated ResourceId and DayIndex pair breaks the key and
                    // throws.
                    if (string.IsNullOrWhiteSpace(l.Location)) continue;
                    l.TeamId = teamId;
                    l.WeekStart = weekStartIso;
                    conn.Execute(@"
                        INSERT INTO ResourcingLocation
                            (TeamId, WeekStart, ResourceId, DayIndex, Location)
                        VALUES
                            (@TeamId, @WeekStart, @ResourceId, @DayIndex, @Location)", l);
                }
            }
        }

        // ---- Assignments ----

        /// <summary>
        /// Inbox for one resource: assignments sent TO them that are not
        /// Approved, Declined or Withdrawn.
        /// </summary>
        public List<TeamAssignmentRecord> GetInbox(string teamId,
                                                   string resourceId)
        {
            // The three excluded statuses are passed as int parameters because Status is stored as
            // an INTEGER. Every other status value, including Pending and Seen, stays in the
            // inbox. Rows come newest first by CreatedUtc text.
            using (var conn = OpenConnection())
                return conn.Query<TeamAssignmentRecord>(@"
            SELECT * FROM TeamAssignments
            WHERE TeamId = @teamId
              AND ToResourceId = @resourceId
              AND Status NOT IN (@approved, @declined, @withdrawn)
            ORDER BY CreatedUtc DESC",
                    new
                    {
                        teamId,
                        resourceId,
                        approved = (int)AssignmentStatus.Approved,
                        declined = (int)AssignmentStatus.Declined,
                        withdrawn = (int)AssignmentStatus.Withdrawn
                    }).AsList();
        }

        /// <summary>
        /// The resource's outbox: assignments they created that are not
        /// Approved, Declined or Withdrawn. Approved and Declined items are
        /// surfaced via GetReturnedItems.
        /// </summary>
        public List<TeamAssignmentRecord> GetOutboxPending(string teamId,
                                                           string resourceId)
        {
            // Uses the same status filter as GetInbox but matches the sender, FromResourceId,
            // instead of the recipient.
            using (var conn = OpenConnection())
                return conn.Query<TeamAssignmentRecord>(@"
            SELECT * FROM TeamAssignments
            WHERE TeamId = @teamId
              AND FromResourceId = @resourceId
              AND Status NOT IN (@approved, @declined, @withdrawn)
            ORDER BY CreatedUtc DESC",
                    new
                    {
                        teamId,
                        resourceId,
                        approved = (int)AssignmentStatus.Approved,
                        declined = (int)AssignmentStatus.Declined,
                        withdrawn = (int)AssignmentStatus.Withdrawn
                    }).AsList();
        }

        /// <summary>
        /// Withdrawn-notice rows the current user needs to dismiss: assignments
        /// addressed TO them, withdrawn by the sender, not yet acknowledged.
        /// </summary>
        public List<TeamAssignmentRecord> GetWithdrawnNotices(string teamId,
                                                              string resourceId)
        {
            // WithdrawAssignment sets IsNewForRecipient back to 1. MarkInboxSeen clears that flag
            // on every row it matches, withdrawn ones included, so calling it also drops these
            // notices.
            using (var conn = OpenConnection())
                return conn.Query<TeamAssignmentRecord>(@"
            SELECT * FROM TeamAssignments
            WHERE TeamId = @teamId
              AND ToResourceId = @resourceId
              AND Status = @withdrawn
              AND IsNewForRecipient = 1
            ORDER BY CreatedUtc DESC",
                    new { teamId, resourceId, withdrawn = (int)AssignmentStatus.Withdrawn })
                    .AsList();
        }

        /// <summary>
        /// Items the resource sent out that have been approved or declined AND
        /// haven't been acknowledged yet (IsNewForOriginator still set).
        /// </summary>
        public List<TeamAssignmentRecord> GetReturnedItems(string teamId,
                                                           string resourceId)
        {
            // RecordResponse sets IsNewForOriginator to 1 and AcknowledgeReturnedItem clears it.
            // Rows are sorted by ResponseUtc, so the latest reply comes first.
            using (var conn = OpenConnection())
                return conn.Query<TeamAssignmentRecord>(@"
            SELECT * FROM TeamAssignments
            WHERE TeamId = @teamId
              AND FromResourceId = @resourceId
              AND Status IN (@approved, @declined)
              AND IsNewForOriginator = 1
            ORDER BY ResponseUtc DESC",
                    new
                    {
                        teamId,
                        resourceId,
                        approved = (int)AssignmentStatus.Approved,
                        declined = (int)AssignmentStatus.Declined
                    }).AsList();
        }

        /// <summary>
        /// Every assignment for a given job, across all teams — including
        /// Approved/Declined/Withdrawn history.
        /// </summary>
        public List<TeamAssignmentRecord> GetAssignmentsForProject(string jobNumber)
        {
            // Has no team or status filter. It returns the full history for one job across teams,
            // newest first.
            using (var conn = OpenConnection())
                return conn.Query<TeamAssignmentRecord>(@"
                    SELECT * FROM TeamAssignments
                    WHERE JobNumber = @jobNumber
                    ORDER BY CreatedUtc DESC", new { jobNumber }).AsList();
        }

        /// <summary>
        /// Returns the type's default value when no assignment has this Id.
        /// </summary>
        public TeamAssignmentRecord GetAssignment(string assignmentId)
        {
            using (var conn = OpenConnection())
                return conn.QueryFirstOrDefault<TeamAssignmentRecord>(
                    "SELECT * FROM TeamAssignments WHERE Id = @assignmentId",
                    new { assignmentId });
        }

        /// <summary>
        /// Every assignment row that currently needs this resource's attention,
        /// across all teams: rows addressed TO them that are still unread, OR
        /// rows they sent OUT that are flagged new for the originator.
        /// </summary>
        public int GetUnreadCountForResource(string resourceId)
        {
            // Counts each row once even when both conditions hold. For example, a resource who
            // sent an assignment to themselves and has an unread reply on it counts 1, not 2.
            // Withdrawn rows addressed to the resource count while their recipient flag is set.
            using (var conn = OpenConnection())
                return conn.ExecuteScalar<int>(@"
                    SELECT COUNT(*) FROM TeamAssignments
                    WHERE (ToResourceId   = @resourceId AND IsNewForRecipient  = 1)
                       OR (FromResourceId = @resourceId AND IsNewForOriginator = 1)",
                    new { resourceId });
        }

        /// <summary>
        /// The caller must supply Id. It is the TeamAssignments primary key, so reusing one throws.
        /// Status and both flags are overwritten on the passed record before the insert, whatever
        /// values it held.
        /// </summary>
        public void InsertAssignment(TeamAssignmentRecord a,
                                     IEnumerable<AssignmentLinkRecord> requestLinks)
        {
            // A non-blank CreatedUtc from the caller is kept. A blank one is filled with the
            // current time.
            if (string.IsNullOrWhiteSpace(a.CreatedUtc)) a.CreatedUtc = NowUtc();
            // A new row starts as Pending, unread for the recipient (1) and not new for the sender
            // (0). GetInbox and the recipient side of GetUnreadCountForResource see it at once.
            a.Status = AssignmentStatus.Pending;
            a.IsNewForRecipient = true;
            a.IsNewForOriginator = false;

            using (var conn = OpenConnection())
            {
                // An anonymous object is passed instead of the record so that Status goes in as
                // its int value and the two bools as 1 or 0. These match the INTEGER columns the
                // queries compare against.
                conn.Execute(@"
                    INSERT INTO TeamAssignments
(Id, TeamId, FromResourceId, ToResourceId, Kind, GateId,
                         JobNumber, JobDescription, JobFolderPath, TaskTypeId, TaskTypeLabel,
                         Scope, Notes, Status, ResponseNotes, ResponseUtc, CreatedUtc,
                         IsNewForRecipient, IsNewForOriginator)
                    VALUES
                        (@Id, @TeamId, @FromResourceId, @ToResourceId, @Kind, @GateId,
                         @JobNumber, @JobDescription, @JobFolderPath, @TaskTypeId, @TaskTypeLabel,
                         @Scope, @Notes, @Status, @ResponseNotes, @ResponseUtc, @CreatedUtc,
                         @IsNewForRecipient, @IsNewForOriginator)", new
                {
                    a.Id,
                    a.TeamId,
                    a.FromResourceId,
                    a.ToResourceId,
                    a.Kind,
                    a.GateId,
                    a.JobNumber,
                    a.JobDescription,
                    a.JobFolderPath,
                    a.TaskTypeId,
                    a.TaskTypeLabel,
                    a.Scope,
                    a.Notes,
                    Status = (int)a.Status,
                    a.ResponseNotes,
                    a.ResponseUtc,
                    a.CreatedUtc,
                    IsNewForRecipient = a.IsNewForRecipient ? 1 : 0,
                    IsNewForOriginator = a.IsNewForOriginator ? 1 : 0
                });

                // Request links are written after the assignment row, on the same connection.
                // InsertLinks skips null or blank links.
                InsertLinks(conn, a.Id, "Request", requestLinks);
            }
        }

        /// <summary>
        /// Recipient responds. Sets the status, records the note and any
        /// response attachments, and flips the read-state flags so the original
        /// sender is notified (Recipient = 0, Originator = 1).
        /// </summary>
        public void RecordResponse(string assignmentId,
                                   AssignmentStatus response,
                                   string responseNotes,
                                   IEnumerable<AssignmentLinkRecord> responseLinks)
        {
            // response can be any AssignmentStatus. GetReturnedItems shows the row to the sender
            // only when it is Approved or Declined, but the flag change below counts it in the
            // sender's unread total either way.
            using (var conn = OpenConnection())
            {
                // A null note is stored as an empty string because ResponseNotes is NOT NULL.
                // ResponseUtc gets the current time on each call, so an amended response moves to
                // the top of GetReturnedItems.
                conn.Execute(@"
                    UPDATE TeamAssignments SET
                        Status             = @status,
                        ResponseNotes      = @responseNotes,
                        ResponseUtc        = @now,
                        IsNewForRecipient  = 0,
                        IsNewForOriginator = 1
                    WHERE Id = @assignmentId",
                    new
                    {
                        assignmentId,
                        status = (int)response,
                        responseNotes = responseNotes ?? "",
                        now = NowUtc()
                    });

                // Clear any prior response links (a response can be amended),
                // then write the new set
                conn.Execute(@"DELETE FROM TeamAssignmentLinks
                               WHERE AssignmentId = @assignmentId AND LinkKind = 'Response'",
                             new { assignmentId });
                // Only Response links were deleted above, so the Request links written by
                // InsertAssignment stay alongside the new set.
                InsertLinks(conn, assignmentId, "Response", responseLinks);
            }
        }

        /// <summary>
        /// Mark everything currently in this resource's inbox as seen
        /// (IsNewForRecipient = 0); Pending rows move to Seen.
        /// </summary>
        public void MarkInboxSeen(string teamId, string resourceId)
        {
            // Touches only rows still flagged new, so calling it again changes nothing. The CASE
            // moves Pending to Seen and keeps any other status: for example, a Withdrawn row stays
            // Withdrawn but loses its flag.
            using (var conn = OpenConnection())
                conn.Execute(@"
                    UPDATE TeamAssignments SET
                        IsNewForRecipient = 0,
                        Status = CASE WHEN Status = @pending THEN @seen ELSE Status END
                    WHERE TeamId = @teamId
                      AND ToResourceId = @resourceId
                      AND IsNewForRecipient = 1",
                    new
                    {
                        teamId,
                        resourceId,
                        pending = (int)AssignmentStatus.Pending,
                        seen = (int)AssignmentStatus.Seen
                    });
        }

        /// <summary>
        /// Sender withdraws their own request. Flips Status to Withdrawn and
        /// sets IsNewForRecipient so the recipient notices on their next refresh;
        /// IsNewForOriginator is left as-is.
        /// </summary>
        public void WithdrawAssignment(string assignmentId)
        {
            // The update has no status condition, so it applies whatever the current status is.
            // Raising the recipient flag puts the row in GetWithdrawnNotices and in the
            // recipient's unread count, while GetInbox now excludes it.
            using (var conn = OpenConnection())
                conn.Execute(@"
                    UPDATE TeamAssignments SET
                        Status = @withdrawn,
                        IsNewForRecipient = 1
                    WHERE Id = @assignmentId",
                    new { assignmentId, withdrawn = (int)AssignmentStatus.Withdrawn });
        }

        /// <summary>
        /// Originator acknowledges a responded task — clears IsNewForOriginator
        /// so it stops appearing as "awaiting my attention".
        /// </summary>
        public void AcknowledgeReturnedItem(string assignmentId)
        {
            // Clears only the sender's flag. Status and the recipient flag stay as they are.
            using (var conn = OpenConnection())
                conn.Execute(@"UPDATE TeamAssignments
                               SET IsNewForOriginator = 0
                               WHERE Id = @assignmentId", new { assignmentId });
        }

        /// <summary>
        /// Deletes the links first and then the row, so no link is left pointing at a removed Id.
        /// </summary>
        public void DeleteAssignment(string assignmentId)
        {
            using (var conn = OpenConnection())
            {
                conn.Execute("DELETE FROM TeamAssignmentLinks WHERE AssignmentId = @assignmentId",
                             new { assignmentId });
                conn.Execute("DELETE FROM TeamAssignments WHERE Id = @assignmentId",
                             new { assignmentId });
            }
        }

        /// <summary>
        /// Returns Request and Response links together, with no ORDER BY. Callers tell them apart
        /// by LinkKind.
        /// </summary>
        public List<AssignmentLinkRecord> GetLinks(string assignmentId)
        {
            using (var conn = OpenConnection())
                return conn.Query<AssignmentLinkRecord>(@"
                    SELECT * FROM TeamAssignmentLinks
                    WHERE AssignmentId = @assignmentId", new { assignmentId }).AsList();
        }

        /// <summary>
        /// Batch NAME lookup for an arbitrary set of resource ids.
        /// Returns id → name, omitting unknown ids.
        /// </summary>
        public Dictionary<string, string> GetResourceNames(
            IEnumerable<string> resourceIds)
        {
            // Null input becomes an empty list, blank ids are dropped and duplicates are removed.
            // For example, ["r1", "", "r1"] becomes ["r1"].
            var ids = resourceIds?.Where(id => !string.IsNullOrWhiteSpace(id))
                                  .Distinct().ToList() ?? new List<string>();
            // Returns before opening a connection when nothing is left to look up.
            if (ids.Count == 0) return new Dictionary<string, string>();

            using (var conn = OpenConnection())
            {
                // Dapper expands the list into an IN list of parameters and maps each row onto the
                // value tuple by column position, Id first, then Name.
                var rows = conn.Query<(string Id, string Name)>(
                    "SELECT Id, Name FROM Resources WHERE Id IN @ids",
                    new { ids });
                var d = new Dictionary<string, string>();
                // A null Name is stored as an empty string, so every returned id maps to a
                // non-null value. Ids with no Resources row are left out.
                foreach (var r in rows) d[r.Id] = r.Name ?? "";
                return d;
            }
        }

        /// <summary>
        /// The active resources (not deleted in the Company tab), ordered by name.
        /// </summary>
        public List<ResourceRecord> GetResources()
        {
            // Returns only rows with IsActive = 1. Inactive resources still resolve by name
            // through GetResourceNames, which has no such filter.
            using (var conn = OpenConnection())
                return conn.Query<ResourceRecord>(
                    "SELECT * FROM Resources WHERE IsActive = 1 ORDER BY Name").AsList();
        }

        // ---- Helpers ----

        private static void InsertLinks(SQLiteConnection conn,
                                        string assignmentId,
                                        string kind,
                                        IEnumerable<AssignmentLinkRecord> links)
        {
            // A null sequence means no links, not an error.
            if (links == null) return;
            foreach (var l in links)
            {
                // A link is kept if it has a path or a label, and the missing one is stored as an
                // empty string. For example, Label "Spec" with a null Path is written with Path
                // "".
                if (string.IsNullOrWhiteSpace(l.Path) && string.IsNullOrWhiteSpace(l.Label))
                    continue;
                // kind is written as given. InsertAssignment passes Request and RecordResponse
                // passes Response, which is the value RecordResponse filters on when it clears old
                // links.
                conn.Execute(@"
                    INSERT INTO TeamAssignmentLinks (AssignmentId, LinkKind, Label, Path)
                    VALUES (@assignmentId, @kind, @label, @path)",
                    new
                    {
                        assignmentId,
                        kind,
                        label = l.Label ?? "",
                        path = l.Path ?? ""
                    });
            }
        }

        // ---- Bundled fetches --------------------------------------------
        // Loads consolidated into one SQLiteConnection to cut round-trips.

        public class ResourcingWeekBundle
        {
            /// <summary>
            /// Null when no Teams row has the id.
            /// </summary>
            public TeamRecord Team;
            public List<TeamMemberRecord> Members;
            public List<ResourcingCellRecord> Cells;
            public List<ResourcingLocationRecord> Locations;
            /// <summary>
            /// Null when this team has never saved the week.
            /// </summary>
            public string LastModifiedUtc;
        }

        /// <summary>
        /// The lists start empty, so a call with no usable team ids returns empty collections
        /// instead of nulls.
        /// </summary>
        public class ResourcingWeekMultiBundle
        {
            public List<TeamRecord> Teams = new List<TeamRecord>();
            public List<TeamMemberRecord> Members = new List<TeamMemberRecord>();
            public List<ResourcingCellRecord> Cells = new List<ResourcingCellRecord>();
            public List<ResourcingLocationRecord> Locations = new List<ResourcingLocationRecord>();
        }

        /// <summary>
        /// Single-connection fetch of everything needed to render one team's
        /// weekly resourcing grid: the team row, its members (joined with
        /// Resources), every cell + location assignment for the week, and the
        /// week's last-modified stamp.
        /// </summary>
        public ResourcingWeekBundle GetResourcingWeekBundle(string teamId, string weekStartIso)
        {
            // Runs the same five reads as GetTeam, GetTeamMembers, GetResourcingCells,
            // GetResourcingLocations and GetResourcingWeekLastModified, but all on one connection.
            using (var conn = OpenConnection())
            {
                var team = conn.QueryFirstOrDefault<TeamRecord>(
                    "SELECT * FROM Teams WHERE TeamId = @teamId",
                    new { teamId });

                // Same member query as GetTeamMembers: a left join to Resources, ordered by role
                // and then name.
                var members = conn.Query<TeamMemberRecord>(@"
            SELECT m.TeamId, m.ResourceId, m.Role, r.Name AS ResourceName, r.Email AS ResourceEmail
            FROM TeamMembers m
            LEFT JOIN Resources r ON r.Id = m.ResourceId
            WHERE m.TeamId = @teamId
            ORDER BY m.Role, r.Name",
                    new { teamId }).AsList();

                var cells = conn.Query<ResourcingCellRecord>(@"
            SELECT * FROM ResourcingCells
            WHERE TeamId = @teamId AND WeekStart = @weekStartIso",
                    new { teamId, weekStartIso }).AsList();

                var locations = conn.Query<ResourcingLocationRecord>(@"
            SELECT * FROM ResourcingLocation
            WHERE TeamId = @teamId AND WeekStart = @weekStartIso",
                    new { teamId, weekStartIso }).AsList();

                // Null if this team has never saved the week.
                var stamp = conn.QueryFirstOrDefault<string>(@"
            SELECT LastModifiedUtc FROM ResourcingWeeks
            WHERE TeamId = @teamId AND WeekStart = @weekStartIso",
                    new { teamId, weekStartIso });

                return new ResourcingWeekBundle
                {
                    Team = team,
                    Members = members,
                    Cells = cells,
                    Locations = locations,
                    LastModifiedUtc = stamp
                };
            }
        }

        /// <summary>
        /// Single-connection batched fetch for several teams — one query per
        /// per-team table, all filtered with IN.
        /// </summary>
        public ResourcingWeekMultiBundle GetResourcingWeekBundleForTeams(
            IEnumerable<string> teamIds, string weekStartIso)
        {
            // Ids are cleaned the same way as in GetResourceNames. If none are left, the fresh
            // empty bundle is returned without opening a connection.
            var ids = teamIds?.Where(id => !string.IsNullOrWhiteSpace(id))
                              .Distinct().ToList() ?? new List<string>();
            var result = new ResourcingWeekMultiBundle();
            if (ids.Count == 0) return result;

            using (var conn = OpenConnection())
            {
                // Teams come back in no set order, and ids with no Teams row are simply absent.
                result.Teams = conn.Query<TeamRecord>(
                    "SELECT * FROM Teams WHERE TeamId IN @ids",
                    new { ids }).AsList();

                // Sorted by TeamId first so that each team's members are next to each other, then
                // by role and name as in GetTeamMembers.
                result.Members = conn.Query<TeamMemberRecord>(@"
            SELECT m.TeamId, m.ResourceId, m.Role, r.Name AS ResourceName, r.Email AS ResourceEmail
            FROM TeamMembers m
            LEFT JOIN Resources r ON r.Id = m.ResourceId
            WHERE m.TeamId IN @ids
            ORDER BY m.TeamId, m.Role, r.Name",
                    new { ids }).AsList();

                // Loads every requested team's cells for the one week, and the TeamId on each row
                // says which team it belongs to. No week stamps are loaded here;
                // GetResourcingWeekStamps fetches those for the same ids.
                result.Cells = conn.Query<ResourcingCellRecord>(@"
            SELECT * FROM ResourcingCells
            WHERE TeamId IN @ids AND WeekStart = @weekStartIso",
                    new { ids, weekStartIso }).AsList();

                result.Locations = conn.Query<ResourcingLocationRecord>(@"
            SELECT * FROM ResourcingLocation
            WHERE TeamId IN @ids AND WeekStart = @weekStartIso",
                    new { ids, weekStartIso }).AsList();

                return result;
            }
        }

        /// <summary>
        /// Batch the per-team master-status fetches. Returns teamId → sorted list.
        /// </summary>
        public Dictionary<string, List<TeamMasterStatusRecord>> GetMasterStatusesForTeams(
            IEnumerable<string> teamIds)
        {
            var ids = teamIds?.Where(id => !string.IsNullOrWhiteSpace(id))
                              .Distinct().ToList() ?? new List<string>();
            // Every requested id is added as a key up front, so a team with no statuses maps to an
            // empty list instead of being missing.
            var result = ids.ToDictionary(id => id, _ => new List<TeamMasterStatusRecord>());
            if (ids.Count == 0) return result;

            using (var conn = OpenConnection())
            {
                // Rows arrive sorted by TeamId, SortOrder and Label and are appended in that
                // sequence, so each team's list keeps the order GetMasterStatuses would give.
                foreach (var row in conn.Query<TeamMasterStatusRecord>(@"
            SELECT * FROM TeamMasterStatuses
            WHERE TeamId IN @ids
            ORDER BY TeamId, SortOrder, Label", new { ids }))
                {
                    // Creates a list for a TeamId that was not added up front; otherwise the row
                    // is appended to the existing list.
                    if (!result.TryGetValue(row.TeamId, out var list))
                        result[row.TeamId] = list = new List<TeamMasterStatusRecord>();
                    list.Add(row);
                }
            }
            return result;
        }

        /// <summary>
        /// Batch the assignment-link fetch. Returns assignmentId → link list.
        /// </summary>
        public Dictionary<string, List<AssignmentLinkRecord>> GetLinksForAssignments(
            IEnumerable<string> assignmentIds)
        {
            var ids = assignmentIds?.Where(id => !string.IsNullOrWhiteSpace(id))
                                   .Distinct().ToList() ?? new List<string>();
            // Not filled up front: an assignment with no links has no key, so callers must use
            // TryGetValue or ContainsKey.
            var result = new Dictionary<string, List<AssignmentLinkRecord>>();
            if (ids.Count == 0) return result;

            using (var conn = OpenConnection())
            {
                foreach (var row in conn.Query<AssignmentLinkRecord>(@"
            SELECT * FROM TeamAssignmentLinks
            WHERE AssignmentId IN @ids", new { ids }))
                {
                    // Groups rows by AssignmentId. Within a list, rows keep the order SQLite
                    // returned them in, and Request and Response links share the same list.
                    if (!result.TryGetValue(row.AssignmentId, out var list))
                        result[row.AssignmentId] = list = new List<AssignmentLinkRecord>();
                    list.Add(row);
                }
            }
            return result;
        }

        /// <summary>
        /// Bulk-look up LastModifiedUtc stamps across MULTIPLE teams for one
        /// week. Returns teamId → lastModifiedUtc (null if the team has no
        /// row for that week yet).
        /// </summary>
        public Dictionary<string, string> GetResourcingWeekStamps(
            IEnumerable<string> teamIds, string weekStartIso)
        {
            var ids = teamIds?.Where(id => !string.IsNullOrWhiteSpace(id))
                              .Distinct().ToList() ?? new List<string>();
            // Every requested id starts at null, which is the value kept for teams with no
            // ResourcingWeeks row for this week.
            var result = ids.ToDictionary(id => id, _ => (string)null);
            if (ids.Count == 0) return result;

            using (var conn = OpenConnection())
            {
                // The week is matched as exact text, and the value tuple takes TeamId and
                // LastModifiedUtc by column position.
                foreach (var row in conn.Query<(string TeamId, string LastModifiedUtc)>(@"
            SELECT TeamId, LastModifiedUtc FROM ResourcingWeeks
            WHERE TeamId IN @ids AND WeekStart = @weekStartIso",
                    new { ids, weekStartIso }))
                {
                    // (TeamId, WeekStart) is the key, so each team has at most one row here and
                    // its stamp is set once.
                    result[row.TeamId] = row.LastModifiedUtc;
                }
            }
            return result;
        }
    }
}

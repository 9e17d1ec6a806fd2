/*
 * Stores and queries projects, companies, contacts, tags, staff resources, timesheet entries,
 * issued drawings and bookable-resource bookings in a single SQLite file, using Dapper. Each
 * method that touches the database opens its own connection through OpenConnection, runs one or a
 * few statements, and disposes the connection on return, so no connection or transaction is shared
 * between calls. EnsureSchema must run before any other call on a new database file, because it
 * creates the tables and indexes and adds columns that older files lack. Tags, resources and
 * bookable resources are soft-deleted by clearing IsActive, and the read methods that filter on
 * that flag hide them; bookings, timesheet rows, drawings and projects are deleted outright. Dates
 * and times are stored as text, so filters and sorts over them compare strings.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using LittleHelper.Scripts;

namespace LittleHelper.Data
{
    /// <summary>
    /// Local SQLite database for all company, project, tag,
    /// and resource data.
    /// </summary>
    public class CompanyRepository
    {
        /// <summary>
        /// Full path of the database file, fixed at construction; every connection in this class
        /// opens this same file.
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// Only builds the path; it neither creates nor opens anything, so a missing file is
        /// created by SQLite on the first OpenConnection and gets its tables only once EnsureSchema
        /// runs.
        /// </summary>
        public CompanyRepository(string dbFolderPath)
        {
            _dbPath = Path.Combine(dbFolderPath, "projects.db");
        }

        private SQLiteConnection OpenConnection()
        {
            // Each call creates a new connection, and the caller owns it; every method here wraps
            // it in a using declaration so it is disposed when the method returns.
            var conn = new SQLiteConnection($"Data Source={_dbPath};Version=3;");
            conn.Open();
            // Write-ahead logging is stored in the database file itself, so once it is set,
            // repeating it on each open has no further effect on the mode.
            conn.Execute("PRAGMA journal_mode=WAL;");   // Safer for concurrent access
            // busy_timeout applies only to the connection it is set on, so it has to run on every
            // open; without it, a call made while another connection holds a write lock fails at
            // once instead of retrying for up to 3000 ms.
            conn.Execute("PRAGMA busy_timeout=3000;");  // Wait up to 3s if locked
            return conn;
        }

        // ------------------------------------------------------------------
        // Schema bootstrap
        // ------------------------------------------------------------------
        public void EnsureSchema()
        {
            // Safe to call on every start-up: each CREATE statement uses IF NOT EXISTS, so running
            // it against an existing database leaves the stored data and any existing indexes
            // untouched.
            using var conn = OpenConnection();

            // The whole schema is sent as one multi-statement batch; CREATE TABLE IF NOT EXISTS
            // skips a table that already exists even when its columns differ, which is why the
            // column checks that follow are needed.
            conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Projects (
                        Id              TEXT PRIMARY KEY,
                        JobNumber       TEXT NOT NULL,
                        JobName         TEXT NOT NULL DEFAULT '',
                        CompanyId       TEXT NOT NULL DEFAULT '',
                        Client          TEXT NOT NULL DEFAULT '',
                        ContactName     TEXT NOT NULL DEFAULT '',
                        ContactEmail    TEXT NOT NULL DEFAULT '',
                        ContactPhone    TEXT NOT NULL DEFAULT '',
                        JobAddress      TEXT NOT NULL DEFAULT '',
                        TagIds          TEXT NOT NULL DEFAULT '',
                        SpecialTags     TEXT NOT NULL DEFAULT '',
                        Status          TEXT NOT NULL DEFAULT 'Proposal',
                        IsArchived      INTEGER NOT NULL DEFAULT 0,
                        TotalFee        REAL    NOT NULL DEFAULT 0,
                        TotalDays       REAL    NOT NULL DEFAULT 0,
                        QuoteDate       TEXT    NOT NULL DEFAULT '',
                        TargetStartDate TEXT    NOT NULL DEFAULT '',
                        TargetEndDate   TEXT    NOT NULL DEFAULT '',
                        CreatedBy       TEXT    NOT NULL DEFAULT '',
                        LastModifiedBy  TEXT    NOT NULL DEFAULT '',
                        LastModified    TEXT    NOT NULL DEFAULT '',
                        DetailJson      TEXT    NOT NULL DEFAULT '{}'
                    );

                    CREATE TABLE IF NOT EXISTS Tags (
                        Id       TEXT PRIMARY KEY,
                        Name     TEXT NOT NULL,
                        Category TEXT NOT NULL,
                        IsActive INTEGER NOT NULL DEFAULT 1
                    );

                    CREATE TABLE IF NOT EXISTS Companies (
                        Id          TEXT PRIMARY KEY,
                        Name        TEXT NOT NULL DEFAULT '',
                        Abn         TEXT NOT NULL DEFAULT '',
                        Phone       TEXT NOT NULL DEFAULT '',
                        Email       TEXT NOT NULL DEFAULT '',
                        EmailDomain TEXT NOT NULL DEFAULT '',
                        Address     TEXT NOT NULL DEFAULT '',
                        Notes       TEXT NOT NULL DEFAULT '',
                        CrmStatus   INTEGER NOT NULL DEFAULT 0
                    );

                    CREATE TABLE IF NOT EXISTS Contacts (
                        Id        TEXT PRIMARY KEY,
                        CompanyId TEXT NOT NULL DEFAULT '',
                        Name      TEXT NOT NULL DEFAULT '',
                        Email     TEXT NOT NULL DEFAULT '',
                        Phone     TEXT NOT NULL DEFAULT '',
                        Notes     TEXT NOT NULL DEFAULT ''
                    );

                    CREATE TABLE IF NOT EXISTS Resources (
                        Id           TEXT PRIMARY KEY,
                        Name         TEXT NOT NULL DEFAULT '',
                        Role         TEXT NOT NULL DEFAULT '',
                        ResourceType TEXT NOT NULL DEFAULT '',
                        Email        TEXT NOT NULL DEFAULT '',
                        HourlyRate   REAL NOT NULL DEFAULT 0,
                        IsActive     INTEGER NOT NULL DEFAULT 1
                    );

                    CREATE INDEX IF NOT EXISTS idx_projects_status
                        ON Projects (Status, IsArchived);
                    CREATE INDEX IF NOT EXISTS idx_projects_jobnumber
                        ON Projects (JobNumber);
                    CREATE INDEX IF NOT EXISTS idx_tags_category
                        ON Tags (Category);
                    CREATE INDEX IF NOT EXISTS idx_companies_name
                        ON Companies (Name);
                    CREATE INDEX IF NOT EXISTS idx_contacts_company
                        ON Contacts (CompanyId);
                    CREATE INDEX IF NOT EXISTS idx_resources_name
                        ON Resources (Name);

CREATE TABLE IF NOT EXISTS TimesheetLog (
        Id          TEXT PRIMARY KEY,
        ResourceId  TEXT NOT NULL DEFAULT '',
        JobNumber   TEXT NOT NULL,
        PhaseId     TEXT NOT NULL DEFAULT '',
        PhaseName   TEXT NOT NULL DEFAULT '',
        WeekStart   TEXT NOT NULL,
        Mon         REAL NOT NULL DEFAULT 0,
        Tue         REAL NOT NULL DEFAULT 0,
        Wed         REAL NOT NULL DEFAULT 0,
        Thu         REAL NOT NULL DEFAULT 0,
        Fri         REAL NOT NULL DEFAULT 0,
        Sat         REAL NOT NULL DEFAULT 0,
        Sun         REAL NOT NULL DEFAULT 0,
        TotalHours  REAL NOT NULL DEFAULT 0,
        IsPublished INTEGER NOT NULL DEFAULT 0,
        PublishedAt TEXT NOT NULL DEFAULT '',
        LastSaved   TEXT NOT NULL DEFAULT ''
    );
 
    CREATE INDEX IF NOT EXISTS idx_timesheetlog_job
        ON TimesheetLog (JobNumber);
    CREATE INDEX IF NOT EXISTS idx_timesheetlog_resource
        ON TimesheetLog (ResourceId);
                
CREATE TABLE IF NOT EXISTS IssuedDrawings (
    Id                 TEXT PRIMARY KEY,
    ProjectId          TEXT NOT NULL DEFAULT '',
    JobNumber          TEXT NOT NULL DEFAULT '',
    PhaseId            TEXT NOT NULL DEFAULT '',
    PhaseName          TEXT NOT NULL DEFAULT '',
    Discipline         TEXT NOT NULL DEFAULT '',
    FileName           TEXT NOT NULL DEFAULT '',
    RelativePath       TEXT NOT NULL DEFAULT '',
    SourcePath         TEXT NOT NULL DEFAULT '',
    IssueDate          TEXT NOT NULL DEFAULT '',
    Revision           TEXT NOT NULL DEFAULT '',
    Notes              TEXT NOT NULL DEFAULT '',
    IssuedByResourceId TEXT NOT NULL DEFAULT '',
    IssuedByName       TEXT NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS idx_issueddrawings_project
    ON IssuedDrawings (ProjectId);
CREATE INDEX IF NOT EXISTS idx_issueddrawings_job
    ON IssuedDrawings (JobNumber);

CREATE TABLE IF NOT EXISTS BookableResources (
    Id           TEXT PRIMARY KEY,
    Name         TEXT NOT NULL DEFAULT '',
    ResourceType TEXT NOT NULL DEFAULT '',
    OutlookEmail TEXT NOT NULL DEFAULT '',
    Location     TEXT NOT NULL DEFAULT '',
    Capacity     INTEGER NOT NULL DEFAULT 0,
    Notes        TEXT NOT NULL DEFAULT '',
    IsActive     INTEGER NOT NULL DEFAULT 1
);

CREATE INDEX IF NOT EXISTS idx_bookableresources_type
    ON BookableResources (ResourceType);
CREATE INDEX IF NOT EXISTS idx_bookableresources_name
    ON BookableResources (Name);

CREATE TABLE IF NOT EXISTS ResourceBookings (
    Id                 TEXT PRIMARY KEY,
    BookableResourceId TEXT NOT NULL DEFAULT '',
    Title              TEXT NOT NULL DEFAULT '',
    Notes              TEXT NOT NULL DEFAULT '',
    StartUtc           TEXT NOT NULL DEFAULT '',
    EndUtc             TEXT NOT NULL DEFAULT '',
    BookedByResourceId TEXT NOT NULL DEFAULT '',
    BookedByName       TEXT NOT NULL DEFAULT '',
    OutlookEntryId     TEXT NOT NULL DEFAULT '',
    Status             TEXT NOT NULL DEFAULT 'Draft',
    CreatedAt          TEXT NOT NULL DEFAULT ''
);

CREATE INDEX IF NOT EXISTS idx_resourcebookings_resource
    ON ResourceBookings (BookableResourceId, StartUtc);


");


            // Lightweight migration safety: add missing columns if an older DB exists.
            EnsureColumnExists(conn, "IssuedDrawings", "Discipline", "TEXT NOT NULL DEFAULT ''");
            // Each check inspects the live table and adds the column only when it is absent, so
            // these lines do nothing on a database created by the batch above and only alter files
            // whose tables predate these columns.
            EnsureColumnExists(conn, "IssuedDrawings", "SourcePath", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(conn, "IssuedDrawings", "Notes", "TEXT NOT NULL DEFAULT ''");
            EnsureColumnExists(conn, "Resources", "Email", "TEXT NOT NULL DEFAULT ''");
        }

        /// <summary>
        /// Adds one column to a table when its name is not already present; table and column are
        /// placed straight into the SQL text, so both must be plain identifiers.
        /// </summary>
        private static void EnsureColumnExists(SQLiteConnection conn, string table, string column, string columnDefSql)
        {
            var cols = conn.Query($"PRAGMA table_info({table})").Select(r => (string)r.name).ToList();
            // SQLite treats column names as case-insensitive, so the comparison ignores case; for
            // example, an existing "email" column counts as present when "Email" is requested.
            if (!cols.Contains(column, StringComparer.OrdinalIgnoreCase))
            {
                // SQLite refuses to add a NOT NULL column without a non-null default, so each
                // definition passed in carries DEFAULT '' to fill existing rows.
                conn.Execute($"ALTER TABLE {table} ADD COLUMN {column} {columnDefSql}");
            }
        }

        // ------------------------------------------------------------------
        // Seed default Tags - only insert if table is empty
        // ------------------------------------------------------------------
        public void SeedDefaultTagsIfEmpty()
        {
            using var conn = OpenConnection();

            // The count includes soft-deleted tags, so a table whose tags have all been
            // deactivated still counts as non-empty and is not reseeded.
            var count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Tags");
            if (count > 0) return;

            // Nine starter tags in three categories; Id and IsActive are not set here, so they
            // come from the defaults of CompanyTag.
            var seeds = new[]
            {
                new CompanyTag { Name = "Structural",  Category = "Department" },
                new CompanyTag { Name = "Civil",       Category = "Department" },
                new CompanyTag { Name = "Geotech",     Category = "Department" },
                new CompanyTag { Name = "New Build",   Category = "Type"       },
                new CompanyTag { Name = "Renovation",  Category = "Type"       },
                new CompanyTag { Name = "Report",      Category = "Type"       },
                new CompanyTag { Name = "DoH",         Category = "Type"       },
                new CompanyTag { Name = "Magenta",     Category = "Team"       },
                new CompanyTag { Name = "Azure",       Category = "Team"       },
            };

            // Each tag is inserted with its own statement on the one open connection; a duplicate
            // Id would raise a primary-key error partway through and leave the earlier tags
            // inserted.
            foreach (var tag in seeds)
            {
                conn.Execute(@"
                        INSERT INTO Tags (Id, Name, Category, IsActive)
                        VALUES (@Id, @Name, @Category, @IsActive)", tag);
            }
        }

        /// <summary>
        /// Finds a soft-deleted tag by name and category, for example so a caller can reuse it
        /// rather than create a duplicate; it returns null when no inactive tag matches.
        /// </summary>
        public CompanyTag FindInactiveTag(string name, string category)
        {
            using var conn = OpenConnection();
            // COLLATE NOCASE applies only to the Name comparison, so "civil" matches a stored
            // "Civil", while Category must match exactly; when several rows match, the first one
            // returned is used.
            return conn.QueryFirstOrDefault<CompanyTag>(@"
                    SELECT * FROM Tags
                    WHERE IsActive = 0
                      AND Category = @category
                      AND Name = @name COLLATE NOCASE",
                new { name, category });
        }


        // =================================================================
        // TAGS
        // =================================================================

        public List<CompanyTag> GetTags(string category = null)
        {
            using var conn = OpenConnection();
            // A null or empty category returns every active tag, grouped by category and then
            // sorted by name; otherwise only that category's active tags are returned, sorted by
            // name.
            var sql = string.IsNullOrEmpty(category)
                ? "SELECT * FROM Tags WHERE IsActive = 1 ORDER BY Category, Name"
                : "SELECT * FROM Tags WHERE IsActive = 1 AND Category = @category ORDER BY Name";
            // The category parameter is always passed, and the unfiltered query simply ignores it.
            return conn.Query<CompanyTag>(sql, new { category }).AsList();
        }

        public void UpsertTag(CompanyTag tag)
        {
            using var conn = OpenConnection();
            // Inserts a new Id or overwrites name, category and active flag for an existing one,
            // so upserting with IsActive set reactivates a soft-deleted tag.
            conn.Execute(@"
                    INSERT INTO Tags (Id, Name, Category, IsActive)
                    VALUES (@Id, @Name, @Category, @IsActive)
                    ON CONFLICT(Id) DO UPDATE SET
                        Name     = excluded.Name,
                        Category = excluded.Category,
                        IsActive = excluded.IsActive", tag);
        }

        public void DeleteTag(string tagId)
        {
            using var conn = OpenConnection();
            // Soft delete: the row stays, so projects whose TagIds still hold this Id resolve to
            // it whenever the tag list given to ResolveTagIds includes inactive tags.
            conn.Execute("UPDATE Tags SET IsActive = 0 WHERE Id = @id", new { id = tagId });
        }

        // =================================================================
        // RESOURCES
        // =================================================================

        public List<ResourceRecord> GetResources()
        {
            using var conn = OpenConnection();
            // Only active resources are listed, so resources removed through DeleteResource
            // disappear here while their timesheet rows remain.
            return conn.Query<ResourceRecord>(
                "SELECT * FROM Resources WHERE IsActive = 1 ORDER BY Name")
                .AsList();
        }

        public List<ResourceRecord> SearchResources(string query)
        {
            using var conn = OpenConnection();
            // Substring search across four columns, capped at 10 rows in name order; an empty or
            // null query becomes "%%", which matches every non-null value and so returns the first
            // 10 active resources.
            return conn.Query<ResourceRecord>(@"
                    SELECT * FROM Resources
                    WHERE IsActive = 1
                      AND (Name LIKE @q OR Role LIKE @q OR ResourceType LIKE @q OR Email LIKE @q)
                    ORDER BY Name
                    LIMIT 10",
                new { q = $"%{query}%" })
                .AsList();
        }

        public void UpsertResource(ResourceRecord resource)
        {
            using var conn = OpenConnection();
            // Insert-or-update keyed on Id; every column except Id is replaced by the incoming
            // values, including IsActive.
            conn.Execute(@"
                    INSERT INTO Resources (Id, Name, Role, ResourceType, Email, HourlyRate, IsActive)
                    VALUES (@Id, @Name, @Role, @ResourceType, @Email, @HourlyRate, @IsActive)
                    ON CONFLICT(Id) DO UPDATE SET
                        Name         = excluded.Name,
                        Role         = excluded.Role,
                        ResourceType = excluded.ResourceType,
                        Email        = excluded.Email,
                        HourlyRate   = excluded.HourlyRate,
                        IsActive     = excluded.IsActive", resource);
        }

        public void DeleteResource(string resourceId)
        {
            using var conn = OpenConnection();
            // Soft delete, matching DeleteTag: the row stays and keeps its Id for any timesheet
            // entries that refer to it.
            conn.Execute("UPDATE Resources SET IsActive = 0 WHERE Id = @id", new { id = resourceId });
        }


        public List<ResourceBookingRecord> GetBookingsForResources(
    IEnumerable<string> bookableResourceIds,
    DateTime weekStart,
    DateTime weekEnd)
        {
            using var conn = OpenConnection();
            // Overlap test between a booking and the week: a booking is returned when it starts
            // before weekEnd and ends after weekStart. For example, with weekStart Monday 00:00
            // and weekEnd the next Monday 00:00, a Sunday 23:00 to Monday 01:00 booking is
            // included, but one that ends exactly at weekStart is not.
            return conn.Query<ResourceBookingRecord>(@"
            SELECT * FROM ResourceBookings
            WHERE BookableResourceId IN @ids
              AND StartUtc < @weekEnd
              AND EndUtc   > @weekStart
            ORDER BY StartUtc",
                new
                {
                    ids = bookableResourceIds.ToList(),
                    weekStart = weekStart.ToString("o"),
                    weekEnd = weekEnd.ToString("o")
                })
                .AsList();
        }

        public void InsertBooking(ResourceBookingRecord booking)
        {
            using var conn = OpenConnection();
            // Plain insert with no conflict clause, so reusing an existing Id fails with a
            // primary-key error rather than overwriting the booking.
            conn.Execute(@"
            INSERT INTO ResourceBookings
                (Id, BookableResourceId, Title, Notes, StartUtc, EndUtc,
                 BookedByResourceId, BookedByName, OutlookEntryId, Status, CreatedAt)
            VALUES
                (@Id, @BookableResourceId, @Title, @Notes, @StartUtc, @EndUtc,
                 @BookedByResourceId, @BookedByName, @OutlookEntryId, @Status, @CreatedAt)",
                booking);
        }

        public void UpdateBookingOutlookInfo(string id, string status, string outlookEntryId)
        {
            using var conn = OpenConnection();
            // Changes only Status and OutlookEntryId; the booking's times and title are left as
            // inserted, and an unknown Id updates nothing without raising an error.
            conn.Execute(@"
            UPDATE ResourceBookings
            SET Status = @status, OutlookEntryId = @outlookEntryId
            WHERE Id = @id",
                new { id, status, outlookEntryId });
        }

        public void DeleteBooking(string id)
        {
            using var conn = OpenConnection();
            // Hard delete; the booking row is gone for good, unlike bookable resources, which are
            // only deactivated.
            conn.Execute("DELETE FROM ResourceBookings WHERE Id = @id", new { id });
        }

        public List<BookableResourceRecord> GetBookableResources(string resourceType = null)
        {
            using var conn = OpenConnection();
            // Same pattern as GetTags: an empty type returns all active items, ordered by type and
            // then name; a given type returns only that type, ordered by name.
            var sql = string.IsNullOrEmpty(resourceType)
                ? "SELECT * FROM BookableResources WHERE IsActive = 1 ORDER BY ResourceType, Name"
                : "SELECT * FROM BookableResources WHERE IsActive = 1 AND ResourceType = @resourceType ORDER BY Name";
            return conn.Query<BookableResourceRecord>(sql, new { resourceType }).AsList();
        }

        public List<BookableResourceRecord> SearchBookableResources(string query)
        {
            using var conn = OpenConnection();
            // Substring match over name, type and location, active rows only, at most 10 results;
            // an empty query matches every row.
            return conn.Query<BookableResourceRecord>(@"
            SELECT * FROM BookableResources
            WHERE IsActive = 1
              AND (Name LIKE @q OR ResourceType LIKE @q OR Location LIKE @q)
            ORDER BY Name
            LIMIT 10",
                new { q = $"%{query}%" })
                .AsList();
        }

        public void UpsertBookableResource(BookableResourceRecord res)
        {
            using var conn = OpenConnection();
            // Insert-or-update on Id that replaces every other column, so passing IsActive as true
            // brings back a deactivated item.
            conn.Execute(@"
            INSERT INTO BookableResources
                (Id, Name, ResourceType, OutlookEmail, Location, Capacity, Notes, IsActive)
            VALUES
                (@Id, @Name, @ResourceType, @OutlookEmail, @Location, @Capacity, @Notes, @IsActive)
            ON CONFLICT(Id) DO UPDATE SET
                Name         = excluded.Name,
                ResourceType = excluded.ResourceType,
                OutlookEmail = excluded.OutlookEmail,
                Location     = excluded.Location,
                Capacity     = excluded.Capacity,
                Notes        = excluded.Notes,
                IsActive     = excluded.IsActive", res);
        }

        public void DeleteBookableResource(string id)
        {
            using var conn = OpenConnection();
            // Soft delete; existing ResourceBookings rows that point at this Id are kept and still
            // returned by GetBookingsForResources.
            conn.Execute("UPDATE BookableResources SET IsActive = 0 WHERE Id = @id", new { id });
        }





        // =================================================================
        // COMPANIES & CONTACTS
        // =================================================================

        public List<CompanyRecord> GetAllCompanies()
        {
            using var conn = OpenConnection();
            // Companies have no active flag, so every stored company is returned, sorted by name.
            return conn.Query<CompanyRecord>(
                "SELECT * FROM Companies ORDER BY Name")
                .AsList();
        }

        public List<CompanyRecord> SearchCompanies(string query)
        {
            using var conn = OpenConnection();
            // Matches the text anywhere in the name or the email domain and returns at most 20
            // companies.
            return conn.Query<CompanyRecord>(@"
                    SELECT * FROM Companies
                    WHERE Name LIKE @q OR EmailDomain LIKE @q
                    ORDER BY Name LIMIT 20",
                new { q = $"%{query}%" })
                .AsList();
        }

        public CompanyRecord GetCompany(string id)
        {
            using var conn = OpenConnection();
            // Returns null when no company has this Id.
            return conn.QueryFirstOrDefault<CompanyRecord>(
                "SELECT * FROM Companies WHERE Id = @id", new { id });
        }

        public void UpsertCompany(CompanyRecord company)
        {
            using var conn = OpenConnection();
            // Insert-or-update on Id, replacing every other column with the incoming values.
            conn.Execute(@"
                    INSERT INTO Companies (Id, Name, Abn, Phone, Email, EmailDomain, Address, Notes, CrmStatus)
                    VALUES (@Id, @Name, @Abn, @Phone, @Email, @EmailDomain, @Address, @Notes, @CrmStatus)
                    ON CONFLICT(Id) DO UPDATE SET
                        Name        = excluded.Name,
                        Abn         = excluded.Abn,
                        Phone       = excluded.Phone,
                        Email       = excluded.Email,
                        EmailDomain = excluded.EmailDomain,
                        Address     = excluded.Address,
                        Notes       = excluded.Notes,
                        CrmStatus   = excluded.CrmStatus", company);
        }

        public List<ContactRecord> GetContactsForCompany(string companyId)
        {
            using var conn = OpenConnection();
            // Contacts are linked only by the CompanyId text; an unknown company Id just yields an
            // empty list.
            return conn.Query<ContactRecord>(
                "SELECT * FROM Contacts WHERE CompanyId = @companyId ORDER BY Name",
                new { companyId })
                .AsList();
        }

        public void UpsertContact(ContactRecord contact)
        {
            using var conn = OpenConnection();
            // On an existing Id, name, email, phone and notes are updated but CompanyId is not, so
            // an upsert cannot move a contact to another company.
            conn.Execute(@"
                    INSERT INTO Contacts (Id, CompanyId, Name, Email, Phone, Notes)
                    VALUES (@Id, @CompanyId, @Name, @Email, @Phone, @Notes)
                    ON CONFLICT(Id) DO UPDATE SET
                        Name  = excluded.Name,
                        Email = excluded.Email,
                        Phone = excluded.Phone,
                        Notes = excluded.Notes", contact);
        }

        // =================================================================
        // PROJECTS
        // =================================================================

        public List<ProjectRecord> GetProjects(string status = null, bool showArchived = false, string search = null)
        {
            using var conn = OpenConnection();

            // WHERE clauses and their parameters are collected separately and joined with AND at
            // the end, so any mix of the three filters can be applied.
            var where = new List<string>();
            var param = new DynamicParameters();

            // Archived projects are hidden unless showArchived is true; when it is true, archived
            // and open projects are returned together.
            if (!showArchived) where.Add("IsArchived = 0");
            // A blank status or the literal "All" applies no status filter.
            if (!string.IsNullOrWhiteSpace(status) && status != "All")
            {
                where.Add("Status = @status");
                param.Add("status", status);
            }
            // A search term is matched as a substring of job number, job name or client; for
            // example, "12" finds job number "2412" as well as a client name containing "12".
            if (!string.IsNullOrWhiteSpace(search))
            {
                where.Add("(JobNumber LIKE @search OR JobName LIKE @search OR Client LIKE @search)");
                param.Add("search", $"%{search}%");
            }

            // With no filters, the query has no WHERE at all. For example, status "Active" with
            // default flags gives "WHERE IsArchived = 0 AND Status = @status".
            var sql = where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "";
            // Newest first by LastModified, compared as text; ArchiveProject and UnarchiveProject
            // write that value in the round-trip "o" format.
            return conn.Query<ProjectRecord>(
                $"SELECT * FROM Projects {sql} ORDER BY LastModified DESC", param)
                .AsList();
        }

        /// <summary>
        /// Returns active, non-archived projects that have a target start date set
        /// and mention a Forecast phase in their detail data.
        /// </summary>
        public List<ProjectRecord> GetActiveProjectsForForecast()
        {
            using var conn = OpenConnection();
            // LIKE '%Forecast%' matches the word anywhere in the JSON text, including keys or
            // values unrelated to phases, and in SQLite it ignores ASCII case; the empty-string
            // test excludes rows that still hold the column default.
            return conn.Query<ProjectRecord>(@"
            SELECT * FROM Projects
            WHERE Status         = 'Active'
              AND IsArchived     = 0
              AND TargetStartDate != ''
              AND DetailJson     LIKE '%Forecast%'
            ORDER BY TargetStartDate ASC").AsList();
        }

        public ProjectRecord GetProject(string id)
        {
            using var conn = OpenConnection();
            // Returns null when no project has this Id.
            return conn.QueryFirstOrDefault<ProjectRecord>(
                "SELECT * FROM Projects WHERE Id = @id", new { id });
        }

        public void InsertProject(ProjectRecord project)
        {
            using var conn = OpenConnection();
            // Plain insert; a duplicate Id raises a primary-key error, and every column, including
            // DetailJson, must be supplied by the record.
            conn.Execute(@"
                    INSERT INTO Projects (
                        Id, JobNumber, JobName, CompanyId, Client,
                        ContactName, ContactEmail, ContactPhone, JobAddress,
                        TagIds, Status, IsArchived, TotalFee, TotalDays,
                        QuoteDate, TargetStartDate, TargetEndDate,
                        SpecialTags, CreatedBy, LastModifiedBy, LastModified, DetailJson)
                    VALUES (
                        @Id, @JobNumber, @JobName, @CompanyId, @Client,
                        @ContactName, @ContactEmail, @ContactPhone, @JobAddress,
                        @TagIds, @Status, @IsArchived, @TotalFee, @TotalDays,
                        @QuoteDate, @TargetStartDate, @TargetEndDate,
                        @SpecialTags, @CreatedBy, @LastModifiedBy, @LastModified, @DetailJson)",
                    project);
        }

        public void UpdateProject(ProjectRecord project)
        {
            using var conn = OpenConnection();
            // Overwrites every column except Id and CreatedBy, so the creator recorded at insert
            // is kept; an unknown Id updates no rows and raises no error.
            conn.Execute(@"
                    UPDATE Projects SET
                        JobNumber       = @JobNumber,
                        JobName         = @JobName,
                        CompanyId       = @CompanyId,
                        Client          = @Client,
                        ContactName     = @ContactName,
                        ContactEmail    = @ContactEmail,
                        ContactPhone    = @ContactPhone,
                        JobAddress      = @JobAddress,
                        TagIds          = @TagIds,
                        Status          = @Status,
                        IsArchived      = @IsArchived,
                        TotalFee        = @TotalFee,
                        TotalDays       = @TotalDays,
                        QuoteDate       = @QuoteDate,
                        TargetStartDate = @TargetStartDate,
                        TargetEndDate   = @TargetEndDate,
                        SpecialTags     = @SpecialTags,
                        LastModifiedBy  = @LastModifiedBy,
                        LastModified    = @LastModified,
                        DetailJson      = @DetailJson
                    WHERE Id = @Id", project);
        }

        /// <summary>Lightweight update for just the DetailJson column.</summary>
        public void UpdateProjectDetailJson(string id, string detailJson)
        {
            using var conn = OpenConnection();
            // Touches only DetailJson, leaving LastModified and LastModifiedBy unchanged, unlike
            // ArchiveProject.
            conn.Execute(
                "UPDATE Projects SET DetailJson = @detailJson WHERE Id = @id",
                new { id, detailJson });
        }

        public void ArchiveProject(string id, string finalStatus, string modifiedBy)
        {
            using var conn = OpenConnection();
            // Sets the archive flag and the final status together and stamps the modification time
            // in UTC.
            conn.Execute(@"
                    UPDATE Projects SET
                        IsArchived     = 1,
                        Status         = @finalStatus,
                        LastModifiedBy = @modifiedBy,
                        LastModified   = @now
                    WHERE Id = @id",
                new { id, finalStatus, modifiedBy, now = DateTime.UtcNow.ToString("o") });
        }
        /// <summary>
        /// Insert-or-update keyed on the entry Id, replacing every field, including IsPublished and
        /// PublishedAt, with the values in the record.
        /// </summary>
        public void UpsertTimesheetLog(TimesheetLogRecord record)
        {
            using var conn = OpenConnection();
            conn.Execute(@"
                    INSERT INTO TimesheetLog
                        (Id, ResourceId, JobNumber, PhaseId, PhaseName,
                         WeekStart, Mon, Tue, Wed, Thu, Fri, Sat, Sun,
                         TotalHours, IsPublished, PublishedAt, LastSaved)
                    VALUES
                        (@Id, @ResourceId, @JobNumber, @PhaseId, @PhaseName,
                         @WeekStart, @Mon, @Tue, @Wed, @Thu, @Fri, @Sat, @Sun,
                         @TotalHours, @IsPublished, @PublishedAt, @LastSaved)
                    ON CONFLICT(Id) DO UPDATE SET
                        ResourceId  = excluded.ResourceId,
                        JobNumber   = excluded.JobNumber,
                        PhaseId     = excluded.PhaseId,
                        PhaseName   = excluded.PhaseName,
                        WeekStart   = excluded.WeekStart,
                        Mon         = excluded.Mon,
                        Tue         = excluded.Tue,
                        Wed         = excluded.Wed,
                        Thu         = excluded.Thu,
                        Fri         = excluded.Fri,
                        Sat         = excluded.Sat,
                        Sun         = excluded.Sun,
                        TotalHours  = excluded.TotalHours,
                        IsPublished = excluded.IsPublished,
                        PublishedAt = excluded.PublishedAt,
                        LastSaved   = excluded.LastSaved", record);
        }
        public void PublishTimesheetEntries(IEnumerable<string> entryIds)
        {
            using var conn = OpenConnection();
            // One timestamp is shared by every entry published in this call.
            var now = DateTime.UtcNow.ToString("o");
            // One UPDATE per Id. The IsPublished = 0 guard leaves entries that are already
            // published, and their original PublishedAt, unchanged, so repeated or duplicate Ids
            // are harmless.
            foreach (var id in entryIds)
                conn.Execute(@"
                        UPDATE TimesheetLog
                        SET IsPublished = 1, PublishedAt = @now
                        WHERE Id = @id AND IsPublished = 0",
                    new { id, now });
        }

        public void DeleteTimesheetLog(string entryId)
        {
            using var conn = OpenConnection();
            // Hard delete of a single timesheet entry by Id.
            conn.Execute(@"DELETE FROM TimesheetLog WHERE Id = @id", new { id = entryId });
        }

        public void UnarchiveProject(string projectId, string modifiedBy)
        {
            using var conn = OpenConnection();
            // Clears only the archive flag; Status keeps whatever final status ArchiveProject set.
            conn.Execute(@"
                    UPDATE Projects
                    SET IsArchived = 0,
                        LastModifiedBy = @modifiedBy,
                        LastModified = @now
                    WHERE Id = @id",
                new { id = projectId, modifiedBy, now = DateTime.UtcNow.ToString("o") });
        }

        public void DeleteProject(string projectId)
        {
            using var conn = OpenConnection();

            // Remove all TimesheetLog entries for this project
            conn.Execute(
                @"DELETE FROM TimesheetLog WHERE JobNumber IN (SELECT JobNumber FROM Projects WHERE Id = @id)",
                new { id = projectId });

            // Issued drawings for the project are not touched by this method.
            conn.Execute(@"DELETE FROM Projects WHERE Id = @id", new { id = projectId });
        }

        public void DeleteTimesheetLogForResourceWeek(string resourceId, string weekStartIso)
        {
            using var conn = OpenConnection();
            // Removes every entry for one resource in one week; weekStartIso must equal the stored
            // WeekStart text exactly, since the comparison is plain string equality.
            conn.Execute(@"
            DELETE FROM TimesheetLog
            WHERE ResourceId = @resourceId
              AND WeekStart  = @weekStart",
                new { resourceId, weekStart = weekStartIso });
        }

        public List<TimesheetLogRecord> GetTimesheetLogForJob(string jobNumber)
        {
            using var conn = OpenConnection();
            // Newest week first, ordered by comparing the WeekStart text.
            return conn.Query<TimesheetLogRecord>(@"
                    SELECT * FROM TimesheetLog
                    WHERE JobNumber = @jobNumber
                    ORDER BY WeekStart DESC",
                new { jobNumber })
                .AsList();
        }

        public List<TimesheetLogRecord> GetTimesheetLogForWeek(string weekStartIso)
        {
            using var conn = OpenConnection();
            // Exact text match on the week start, grouped by job and then phase name for display.
            return conn.Query<TimesheetLogRecord>(@"
                    SELECT * FROM TimesheetLog
                    WHERE WeekStart = @weekStart
                    ORDER BY JobNumber, PhaseName",
                new { weekStart = weekStartIso })
                .AsList();
        }

        public void InsertIssuedDrawing(IssuedDrawingRecord rec)
        {
            using var conn = OpenConnection();
            // Plain insert; a repeated Id raises a primary-key error.
            conn.Execute(@"
                    INSERT INTO IssuedDrawings
                        (Id, ProjectId, JobNumber, PhaseId, PhaseName, Discipline, FileName,
                         RelativePath, SourcePath, IssueDate, Revision, Notes,
                         IssuedByResourceId, IssuedByName)
                    VALUES
                        (@Id, @ProjectId, @JobNumber, @PhaseId, @PhaseName, @Discipline, @FileName,
                         @RelativePath, @SourcePath, @IssueDate, @Revision, @Notes,
                         @IssuedByResourceId, @IssuedByName)", rec);
        }

        public List<IssuedDrawingRecord> GetIssuedDrawings(string projectId)
        {
            using var conn = OpenConnection();
            // Newest issue date first, with file name breaking ties among drawings issued on the
            // same date.
            return conn.Query<IssuedDrawingRecord>(@"
                    SELECT * FROM IssuedDrawings
                    WHERE ProjectId = @ProjectId
                    ORDER BY IssueDate DESC, FileName",
                new { ProjectId = projectId })
                .ToList();
        }

        public void DeleteIssuedDrawing(string id)
        {
            using var conn = OpenConnection();
            // Hard delete of one drawing record; only the database row is removed.
            conn.Execute("DELETE FROM IssuedDrawings WHERE Id = @Id", new { Id = id });
        }

        // =================================================================
        // JOIN HELPER - resolves tag IDs to CompanyTag objects
        // =================================================================

        public List<CompanyTag> ResolveTagIds(string tagIds, List<CompanyTag> allTags)
        {
            // A null, empty or whitespace-only string gives an empty list instead of an attempt to
            // split it.
            if (string.IsNullOrWhiteSpace(tagIds)) return new List<CompanyTag>();
            // Ids are compared ignoring case but are not trimmed, so "t1,T2" matches tags "t1" and
            // "t2" while "t1, t2" would look for " t2".
            var ids = new HashSet<string>(tagIds.Split(','), StringComparer.OrdinalIgnoreCase);
            // The result keeps the order of allTags, and Ids missing from allTags are dropped
            // without error.
            return allTags.FindAll(t => ids.Contains(t.Id));
        }

        /// <summary>Attach hydrated tags to a list of projects in bulk.</summary>
        public void HydrateTags(List<ProjectRecord> projects, List<CompanyTag> allTags)
        {
            // Resolves every project against one shared tag list, so the tags are loaded once by
            // the caller rather than queried per project; each project's ResolvedTags is replaced.
            foreach (var p in projects)
                p.ResolvedTags = ResolveTagIds(p.TagIds, allTags);
        }
    }
}

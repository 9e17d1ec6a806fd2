/*
 * Static entry point over TeamRepository, keyed by a database folder path, covering teams,
 * membership, status mappings, weekly resourcing grids and assignments. Each public method builds
 * its own repository instance, so no state is shared between calls. Week dates are normalised to
 * their Monday and stored as yyyy-MM-dd keys. Resourcing loads build a grid of rows, an
 * awaiting-allocation row per team followed by one row per member, and overlay stored cells and
 * locations on it; saving flattens the grid back into records. Assignment loads fill in names and
 * links in batches, and recording a response also writes a text QA note.
 */
using LittleHelper.Data;
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LittleHelper.Services
{
    /// <summary>
    /// Team workload utilisation module backed by the local database.
    /// </summary>
    public static class TeamService
    {
        /// <summary>
        /// A new repository is created on every call and is never cached, so each public method
        /// works against its own instance.
        /// </summary>
        private static TeamRepository Repo(string dbFolderPath) => new TeamRepository(dbFolderPath);

        /// <summary>
        /// Produces the week key used for storage. A Sunday maps to the Monday six days earlier,
        /// and a Monday maps to itself.
        /// </summary>
        private static string MondayIso(DateTime weekStart) => GetMondayOfWeek(weekStart).ToString("yyyy-MM-dd");

        /// <summary>
        /// Bulk-loads the resourcing week-data freshness stamps for the given teams.
        /// </summary>
        public static Dictionary<string, string> GetResourcingWeekStamps(string dbFolderPath, IEnumerable<string> teamIds, DateTime weekStart)
            => Repo(dbFolderPath).GetResourcingWeekStamps(teamIds, MondayIso(weekStart));

        // ---------------------------------------------------------------- Teams

        public static List<TeamRecord> GetAllTeams(string dbFolderPath)
            => Repo(dbFolderPath).GetAllTeams();

        /// <summary>
        /// Plain pass-through to the repository, like the other one-line team and member methods
        /// below.
        /// </summary>
        public static List<TeamRecord> GetTeamsForResource(string dbFolderPath, string resourceId)
            => Repo(dbFolderPath).GetTeamsForResource(resourceId);

        public static TeamRecord GetTeam(string dbFolderPath, string teamId)
            => Repo(dbFolderPath).GetTeam(teamId);

        public static void SaveTeam(string dbFolderPath, TeamRecord team) => Repo(dbFolderPath).UpsertTeam(team);

        public static void DeleteTeam(string dbFolderPath, string teamId) => Repo(dbFolderPath).DeleteTeam(teamId);

        // -------------------------------------------------------------- Members

        public static void JoinTeam(string dbFolderPath, string teamId, string resourceId, string role = "")
            => Repo(dbFolderPath).UpsertMember(new TeamMemberRecord { TeamId = teamId, ResourceId = resourceId, Role = role });

        public static void LeaveTeam(string dbFolderPath, string teamId, string resourceId) => Repo(dbFolderPath).RemoveMember(teamId, resourceId);

        public static bool IsMember(string dbFolderPath, string teamId, string resourceId)
            => Repo(dbFolderPath).IsMember(teamId, resourceId);

        public static List<TeamMemberRecord> GetTeamMembers(string dbFolderPath, string teamId)
            => Repo(dbFolderPath).GetTeamMembers(teamId);

        /// <summary>
        /// Builds the same record as JoinTeam and goes through the same upsert, so setting a role
        /// for someone who is not yet a member takes the same path as joining.
        /// </summary>
        public static void SetMemberRole(string dbFolderPath, string teamId, string resourceId, string role)
            => Repo(dbFolderPath).UpsertMember(new TeamMemberRecord { TeamId = teamId, ResourceId = resourceId, Role = role });

        // ------------------------------------------------------------- Statuses

        public static List<TeamMasterStatusRecord> GetMasterStatuses(string dbFolderPath, string teamId)
            => Repo(dbFolderPath).GetMasterStatuses(teamId);

        /// <summary>
        /// The whole set goes to ReplaceMasterStatuses in one call rather than being saved item by
        /// item.
        /// </summary>
        public static void SaveMasterStatuses(string dbFolderPath, string teamId, IEnumerable<TeamMasterStatusRecord> statuses)
            => Repo(dbFolderPath).ReplaceMasterStatuses(teamId, statuses);

        public static List<TeamStatusMappingRecord> GetStatusMappings(string dbFolderPath, string teamId, string resourceId)
            => Repo(dbFolderPath).GetStatusMappings(teamId, resourceId);

        public static void SaveStatusMappings(string dbFolderPath, string teamId, string resourceId, IEnumerable<TeamStatusMappingRecord> mappings)
            => Repo(dbFolderPath).ReplaceStatusMappings(teamId, resourceId, mappings);

        /// <summary>
        /// Resolves the master status a given local status maps to for a given
        /// member in a team, or null if no mapping exists.
        /// </summary>
        public static TeamMasterStatusRecord ResolveMasterStatus(string dbFolderPath, string teamId, string resourceId, int localStatusIndex)
        {
            // Uses two lookups on one repository: first the member's mapping for the local index,
            // then the team's master status with the mapped id.
            var repo = Repo(dbFolderPath);
            var mappings = repo.GetStatusMappings(teamId, resourceId);
            // If several mappings share the index, the first one returned wins.
            TeamStatusMappingRecord mapping = mappings.FirstOrDefault(m => m.LocalStatusIndex == localStatusIndex);
            // A mapping with a blank master id counts as unmapped.
            if (mapping == null || string.IsNullOrWhiteSpace(mapping.MasterStatusId)) return null;
            // Returns null when the mapped id matches none of the team's current master statuses.
            return repo.GetMasterStatuses(teamId).FirstOrDefault(ms => ms.Id == mapping.MasterStatusId);
        }

        // -------------------------------------------------------- Resourcing

        /// <summary>
        /// Loads (or builds) the resourcing week for a team, one member per team member (plus general).
        /// Cell data persisted in the database is merged on top.
        /// </summary>
        public static ResourcingWeekData LoadResourcingWeek(string dbFolderPath, string teamId, DateTime weekStart)
        {
            var repo = Repo(dbFolderPath);
            // The returned data carries this Monday date, and SaveResourcingWeek formats that date
            // directly as its key without normalising it again.
            weekStart = GetMondayOfWeek(weekStart);
            string wsIso = weekStart.ToString("yyyy-MM-dd");

            var bundle = repo.GetResourcingWeekBundle(teamId, wsIso);
            // With no team record, the grid falls back to 4 block rows per member and an empty
            // team name.
            int blockCount = bundle.Team?.BlockCount ?? 4;
            string teamName = bundle.Team?.TeamName ?? "";

            var data = new ResourcingWeekData { WeekStart = weekStart };
            // The freshness stamp is set only when it is present and parses; otherwise
            // LastModifiedUtc keeps its default.
            if (!string.IsNullOrWhiteSpace(bundle.LastModifiedUtc)
                && DateTime.TryParse(bundle.LastModifiedUtc, out DateTime stampDt))
                data.LastModifiedUtc = stampDt;
            // Row 1 is always the Awaiting-Allocation "general" bucket.
            data.Members.Add(new MemberResourcingData
            {
                ResourceId = "__general__",
                DisplayName = "__general__",
                TeamId = teamId,
                TeamName = teamName,
                Role = "",
                Blocks = MemberResourcingData.CreateEmptyGeneralBlocks()
            });
            // Member rows follow the general row in bundle order. The display name falls back to
            // the resource id when the name is blank.
            foreach (TeamMemberRecord m in bundle.Members)
            {
                data.Members.Add(new MemberResourcingData
                {
                    ResourceId = m.ResourceId,
                    DisplayName = string.IsNullOrWhiteSpace(m.ResourceName) ? m.ResourceId : m.ResourceName,
                    TeamId = teamId,
                    TeamName = teamName,
                    Role = m.Role ?? "",
                    Blocks = MemberResourcingData.CreateEmptyBlocks(blockCount)
                });
            }

            // Merge existing cell data
            var byMember = data.Members.ToDictionary(mm => mm.ResourceId, mm => mm);
            // Rows must have distinct resource ids, because the ToDictionary lookup built above
            // throws on a duplicate key. Cells find their row through RowKey, and the general row
            // uses "__general__".
            foreach (ResourcingCellRecord c in bundle.Cells)
            {
                // A cell is dropped without notice when its row key is unknown, its block row is
                // outside that row's blocks (for example block row 5 when the team has 4 blocks),
                // or its day is outside 0 to 6.
                if (byMember.TryGetValue(c.RowKey, out MemberResourcingData md)
                    && c.BlockRow >= 0 && c.BlockRow < md.Blocks.Length
                    && c.DayIndex >= 0 && c.DayIndex < 7)
                {
                    // A stored cell replaces the empty cell at its position. If two records share
                    // a position, the later one wins.
                    md.Blocks[c.BlockRow][c.DayIndex] = new ResourcingCell
                    {
                        Label = c.Label,
                        MasterStatusId = c.MasterStatusId,
                        IsPreset = c.IsPreset,
                        JobNumber = c.JobNumber
                    };
                }
            }

            // Locations use the same row lookup and the same 0 to 6 day check as cells.
            foreach (ResourcingLocationRecord l in bundle.Locations)
            {
                if (byMember.TryGetValue(l.ResourceId, out MemberResourcingData md)
                    && l.DayIndex >= 0 && l.DayIndex < 7)
                {
                    // The per-day array is created only when a location exists, so members with
                    // none keep a null LocationByDay.
                    if (md.LocationByDay == null) md.LocationByDay = new string[7];
                    // A null stored location becomes an empty string.
                    md.LocationByDay[l.DayIndex] = l.Location ?? "";
                }
            }

            return data;
        }

        /// <summary>
        /// Loads the combined resourcing week across several teams in one
        /// round-trip: each team's own awaiting-allocation bucket plus its
        /// members, with all persisted cells/locations merged in.
        /// </summary>
        public static ResourcingWeekData LoadResourcingWeekForTeams(
            string dbFolderPath, IEnumerable<string> teamIds, DateTime weekStart)
        {
            weekStart = GetMondayOfWeek(weekStart);
            string wsIso = weekStart.ToString("yyyy-MM-dd");
            // Null input is treated as empty, and blank and duplicate ids are removed. Rows then
            // follow the order in which the ids were given.
            var ids = (teamIds ?? Enumerable.Empty<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
            var data = new ResourcingWeekData { WeekStart = weekStart };
            // When no ids remain, the result holds only WeekStart and the repository is never
            // called.
            if (ids.Count == 0) return data;

            var bundle = Repo(dbFolderPath).GetResourcingWeekBundleForTeams(ids, wsIso);
            // Bundle teams are indexed by id; a duplicate team id would make ToDictionary throw.
            var teamById = bundle.Teams.ToDictionary(t => t.TeamId, t => t);

            foreach (string teamId in ids)
            {
                // An id with no team record leaves team null, which gives the 4-block default and
                // an empty name below.
                teamById.TryGetValue(teamId, out TeamRecord team);
                int blockCount = team?.BlockCount ?? 4;
                string teamName = team?.TeamName ?? "";

                // Each team gets its own awaiting-allocation bucket row.
                data.Members.Add(new MemberResourcingData
                {
                    ResourceId = "__general__",
                    DisplayName = "__general__",
                    TeamId = teamId,
                    TeamName = teamName,
                    Role = "",
                    Blocks = MemberResourcingData.CreateEmptyGeneralBlocks()
                });
                // All members come from one bundle and are filtered per team. A resource in two
                // teams therefore gets a row under each team.
                foreach (TeamMemberRecord m in bundle.Members.Where(mm => mm.TeamId == teamId))
                {
                    data.Members.Add(new MemberResourcingData
                    {
                        ResourceId = m.ResourceId,
                        DisplayName = string.IsNullOrWhiteSpace(m.ResourceName) ? m.ResourceId : m.ResourceName,
                        TeamId = teamId,
                        TeamName = teamName,
                        Role = m.Role ?? "",
                        Blocks = MemberResourcingData.CreateEmptyBlocks(blockCount)
                    });
                }
            }

            // The key is the pair (TeamId, ResourceId), because "__general__" and any shared
            // resource appear once per team and a key on resource id alone would collide.
            var byMember = data.Members.ToDictionary(mm => (mm.TeamId, mm.ResourceId), mm => mm);
            foreach (ResourcingCellRecord c in bundle.Cells)
            {
                // Cells are matched by both team and row key, so a cell lands only in its own
                // team's row. Out-of-range block rows and days are dropped as in the single-team
                // load.
                if (byMember.TryGetValue((c.TeamId, c.RowKey), out MemberResourcingData md)
                    && c.BlockRow >= 0 && c.BlockRow < md.Blocks.Length
                    && c.DayIndex >= 0 && c.DayIndex < 7)
                {
                    md.Blocks[c.BlockRow][c.DayIndex] = new ResourcingCell
                    {
                        Label = c.Label,
                        MasterStatusId = c.MasterStatusId,
                        IsPreset = c.IsPreset,
                        JobNumber = c.JobNumber
                    };
                }
            }

            foreach (ResourcingLocationRecord l in bundle.Locations)
            {
                // Locations are matched by team and resource in the same way and allocated lazily.
                if (byMember.TryGetValue((l.TeamId, l.ResourceId), out MemberResourcingData md)
                    && l.DayIndex >= 0 && l.DayIndex < 7)
                {
                    if (md.LocationByDay == null) md.LocationByDay = new string[7];
                    md.LocationByDay[l.DayIndex] = l.Location ?? "";
                }
            }

            return data;
        }

        /// <summary>Loads master statuses for many teams in one round-trip, keyed by team id.</summary>
        public static Dictionary<string, List<TeamMasterStatusRecord>> GetMasterStatusesForTeams(string dbFolderPath, IEnumerable<string> teamIds)
            => Repo(dbFolderPath).GetMasterStatusesForTeams(teamIds);

        public static void SaveResourcingWeek(string dbFolderPath, string teamId, ResourcingWeekData data)
        {
            // Null data is ignored, and nothing is written.
            if (data == null) return;
            // The key is taken from WeekStart as it stands, so callers should pass the
            // Monday-normalised date that the load methods return.
            string weekIso = data.WeekStart.ToString("yyyy-MM-dd");
            var cells = new List<ResourcingCellRecord>();
            var locs = new List<ResourcingLocationRecord>();
            foreach (MemberResourcingData m in data.Members)
            {
                // Rows without blocks are skipped, and so are null block rows and null cells
                // inside them.
                if (m?.Blocks == null) continue;
                for (int b = 0; b < m.Blocks.Length; b++)
                {
                    ResourcingCell[] row = m.Blocks[b];
                    if (row == null) continue;
                    // At most seven days are read per block row, even if the row is longer.
                    for (int d = 0; d < row.Length && d < 7; d++)
                    {
                        ResourcingCell c = row[d];
                        // Cells with a blank label are not added, so a cell whose label has been
                        // cleared is left out of the list passed to the repository.
                        if (c == null || string.IsNullOrWhiteSpace(c.Label)) continue;
                        cells.Add(new ResourcingCellRecord
                        {
                            TeamId = teamId, WeekStart = weekIso, RowKey = m.ResourceId,
                            BlockRow = b, DayIndex = d, Label = c.Label,
                            MasterStatusId = c.MasterStatusId, IsPreset = c.IsPreset, JobNumber = c.JobNumber
                        });
                    }
                }
                // Locations of the general row are never saved, and only non-blank days are kept.
                if (m.ResourceId != "__general__" && m.LocationByDay != null)
                {
                    for (int d = 0; d < m.LocationByDay.Length && d < 7; d++)
                    {
                        string l = m.LocationByDay[d];
                        if (string.IsNullOrWhiteSpace(l)) continue;
                        locs.Add(new ResourcingLocationRecord { TeamId = teamId, WeekStart = weekIso, ResourceId = m.ResourceId, DayIndex = d, Location = l });
                    }
                }
            }
            // Cells and locations are saved in two separate repository calls, cells first.
            var repo = Repo(dbFolderPath);
            repo.SaveResourcingWeek(teamId, weekIso, cells);
            repo.SaveResourcingLocations(teamId, weekIso, locs);
        }

        /// <summary>All resourcing cells stored for the given week across every team.</summary>
        public static List<ResourcingCellRecord> GetAllResourcingForWeek(string dbFolderPath, DateTime weekStart)
            => Repo(dbFolderPath).GetAllResourcingCellsForWeek(MondayIso(weekStart));

        /// <summary>All resourcing cells a person has been assigned to the given job.</summary>
        public static List<ResourcingCellRecord> GetResourcingForJob(string dbFolderPath, string jobNumber, DateTime weekStart)
        {
            var repo = Repo(dbFolderPath);
            // The week is normalised to its Monday before the lookup, so any date in the week
            // gives the same result.
            return repo.GetResourcingCellsForJob(jobNumber, MondayIso(weekStart));
        }

        // ---------------------------------------------------------- Assignments

        /// <summary>Send an assignment from one member to another.</summary>
        public static void SendAssignment(string dbFolderPath, TeamAssignmentRecord assignment, IEnumerable<AssignmentLinkRecord> requestLinks = null)
        {
            var repo = Repo(dbFolderPath);
            // Null request links become an empty list, so the repository always receives a list.
            repo.InsertAssignment(assignment, requestLinks ?? new List<AssignmentLinkRecord>());
        }

        public static List<TeamAssignmentRecord> LoadInbox(string dbFolderPath, string teamId, string resourceId)
        {
            var repo = Repo(dbFolderPath);
            var list = repo.GetInbox(teamId, resourceId);
            // Inbox items are marked as incoming; returned items and pending outbox items below
            // are marked as outgoing.
            HydrateAssignments(repo, list, isOutgoing: false);
            return list;
        }

        public static List<TeamAssignmentRecord> LoadReturnedItems(string dbFolderPath, string teamId, string resourceId)
        {
            var repo = Repo(dbFolderPath);
            var list = repo.GetReturnedItems(teamId, resourceId);
            HydrateAssignments(repo, list, isOutgoing: true);
            return list;
        }

        public static int GetUnreadCount(string dbFolderPath, string resourceId)
            => Repo(dbFolderPath).GetUnreadCountForResource(resourceId);

        public static List<TeamAssignmentRecord> LoadAssignmentsForProject(string dbFolderPath, string jobNumber)
        {
            var repo = Repo(dbFolderPath);
            var list = repo.GetAssignmentsForProject(jobNumber);
            // Project assignments are hydrated as incoming whatever their actual direction.
            HydrateAssignments(repo, list, isOutgoing: false);
            return list;
        }

        /// <summary>Mark all of the receiving member's new (unseen) assignments in a team as seen, so the badge clears.</summary>
        public static void MarkInboxSeen(string dbFolderPath, string teamId, string resourceId)
        {
            Repo(dbFolderPath).MarkInboxSeen(teamId, resourceId);
        }

        /// <summary>Accept / decline / partial → persists response and pushes a running QA note file.</summary>
        public static void RecordResponse(string dbFolderPath, TeamAssignmentRecord assignment,
                                          AssignmentStatus response, string responseNotes,
                                          IEnumerable<AssignmentLinkRecord> responseLinks,
                                          string qaFolderPath)
        {
            // The links are materialised once, so the same list is sent to the repository and
            // attached to the assignment.
            var links = (responseLinks ?? new List<AssignmentLinkRecord>()).ToList();
            var repo = Repo(dbFolderPath);
            // The database write comes first. If it throws, the in-memory assignment is left
            // unchanged and no note is written.
            repo.RecordResponse(assignment.Id, response, responseNotes, links);

            // These lines mirror the stored response on the passed object so callers see it
            // without reloading.
            assignment.Status = response;
            assignment.ResponseNotes = responseNotes ?? "";
            // The time is taken here in round-trip UTC format and may differ slightly from any
            // time the repository recorded.
            assignment.ResponseUtc = DateTime.UtcNow.ToString("o");
            assignment.IsNewForRecipient = false;
            // The new flag moves from the recipient to the originator, so the response shows as
            // new for the sender.
            assignment.IsNewForOriginator = true;
            assignment.ResponseLinks = links;

            // The note is written after the fields are set, so it includes the response status,
            // time and links.
            SaveQaNote(assignment, qaFolderPath);
        }

        public static List<TeamAssignmentRecord> LoadOutboxPending(string dbFolderPath, string teamId, string resourceId)
        {
            var repo = Repo(dbFolderPath);
            var list = repo.GetOutboxPending(teamId, resourceId);
            HydrateAssignments(repo, list, isOutgoing: true);
            return list;
        }

        /// <summary>Items you've sent that the recipient withdrew (removed from their inbox before responding).</summary>
        public static List<TeamAssignmentRecord> LoadWithdrawnNotices(string dbFolderPath, string teamId, string resourceId)
        {
            var repo = Repo(dbFolderPath);
            var list = repo.GetWithdrawnNotices(teamId, resourceId);
            HydrateAssignments(repo, list, isOutgoing: false);
            return list;
        }

        /// <summary>Pull back a still-pending assignment from the recipient's inbox.</summary>
        public static void WithdrawAssignment(string dbFolderPath, string assignmentId)
            => Repo(dbFolderPath).WithdrawAssignment(assignmentId);

        /// <summary>The sender has seen a returned item's response — drop it from their outbox.</summary>
        public static void AcknowledgeReturnedItem(string dbFolderPath, string assignmentId)
            => Repo(dbFolderPath).AcknowledgeReturnedItem(assignmentId);

        public static void RemoveAssignment(string dbFolderPath, string assignmentId) => Repo(dbFolderPath).DeleteAssignment(assignmentId);

        private static void SaveQaNote(TeamAssignmentRecord a, string qaFolderPath)
        {
            try
            {
                // Without a QA folder no note is written; a missing folder is created.
                if (string.IsNullOrWhiteSpace(qaFolderPath)) return;
                if (!Directory.Exists(qaFolderPath)) Directory.CreateDirectory(qaFolderPath);
                string date = DateTime.Now.ToString("yyMMdd");
                // The name is yyMMdd_scope_recipient_job.txt. Scope and recipient are sanitised,
                // but the job number is used as is.
                string fileName = $"{date}_{SanitiseName(a.Scope)}_{SanitiseName(a.ToName)}_{a.JobNumber}.txt";
                string path = Path.Combine(qaFolderPath, fileName);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=== LITTLE HELPER - ASSIGNMENT REVIEW SUMMARY ===");
                sb.AppendLine($"Date        : {DateTime.Now:yyyy-MM-dd HH:mm}");
                sb.AppendLine($"Job No      : {a.JobNumber}");
                sb.AppendLine($"Job Desc    : {a.JobDescription}");
                sb.AppendLine($"Assigned By : {a.FromName}");
                sb.AppendLine($"Assigned To : {a.ToName}");
                sb.AppendLine($"Scope       : {a.Scope}");
                sb.AppendLine($"Notes       : {a.Notes}");
                if (a.Links?.Count > 0)
                {
                    sb.AppendLine("Links Provided:");
                    foreach (var l in a.Links) sb.AppendLine($"  - {l.Label}: {l.Path}");
                }
                sb.AppendLine();
                string respStamp = "";
                // The stored UTC time is converted to local time for display; a missing or
                // unparseable value leaves the stamp blank.
                if (!string.IsNullOrWhiteSpace(a.ResponseUtc)
                    && DateTime.TryParse(a.ResponseUtc, out DateTime respDt))
                    respStamp = respDt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                sb.AppendLine($"Response    : {a.Status}  ({respStamp})");
                sb.AppendLine($"Notes       : {a.ResponseNotes}");
                if (a.ResponseLinks?.Count > 0)
                {
                    sb.AppendLine("Review Items Linked:");
                    foreach (var l in a.ResponseLinks) sb.AppendLine($"  - {l.Label}: {l.Path}");
                }
                sb.AppendLine("=================================================");

                // WriteAllText replaces any existing file, so a second response on the same day
                // for the same scope, recipient and job overwrites the earlier note.
                File.WriteAllText(path, sb.ToString());
            }
            catch
            {
                // QA note is best-effort; never break the assignment flow over a file write.
            }
        }

        /// <summary>
        /// Callers use this to fill in display names and links for assignment lists, with one
        /// batched name lookup and one batched link lookup instead of one query per item.
        /// </summary>
        private static void HydrateAssignments(TeamRepository repo, List<TeamAssignmentRecord> items, bool isOutgoing)
        {
            if (items == null || items.Count == 0) return;
            // Sender and recipient ids are combined into one name query.
            var nameById = repo.GetResourceNames(items.Select(a => a.FromResourceId)
                                                       .Concat(items.Select(a => a.ToResourceId)));
            var linksById = repo.GetLinksForAssignments(items.Select(a => a.Id));
            foreach (var a in items)
            {
                a.IsOutgoing = isOutgoing;
                // A missing name falls back to the raw resource id.
                a.FromName = nameById.TryGetValue(a.FromResourceId, out string fn) ? fn : a.FromResourceId;
                a.ToName = nameById.TryGetValue(a.ToResourceId, out string tn) ? tn : a.ToResourceId;
                // An assignment with no stored links gets empty lists.
                var all = linksById.TryGetValue(a.Id, out var l) ? l : new List<AssignmentLinkRecord>();
                // Links are split by kind. Any kind other than "Request" or "Response" is dropped.
                a.Links = all.Where(x => x.LinkKind == "Request").ToList();
                a.ResponseLinks = all.Where(x => x.LinkKind == "Response").ToList();
            }
        }

        internal static DateTime GetMondayOfWeek(DateTime date)
        {
            // DayOfWeek runs from Sunday as 0, so adding 7 keeps the result non-negative. Sunday
            // gives (0 - 1 + 7) % 7 = 6 and Saturday gives 5.
            int diff = ((int)date.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
            // Date removes the time of day, so the result is midnight on the Monday.
            return date.Date.AddDays(-diff);
        }

        private static string SanitiseName(string name)
        {
            // Blank names become "_unknown" so the file name keeps all its parts.
            if (string.IsNullOrWhiteSpace(name)) return "_unknown";
            // Each character not allowed in file names becomes an underscore, so "QA/Check"
            // becomes "QA_Check". Trimming happens after the replacement.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}

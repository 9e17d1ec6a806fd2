/*
 * Tests TeamService and TeamRepository against a CompanyDbFolder that each test creates and
 * disposes. It covers membership and roles, master-status mappings, the assignment inbox and
 * outbox with their unread count, and the weekly resourcing grid with its save stamp. Every test
 * starts from TeamWith, which saves a team and registers each member as a resource before joining
 * it, so member names can be read from resource records. Each call takes the folder's path, so
 * state passes between calls only through what is stored there.
 */
using LittleHelper.Data;
using LittleHelper.Scripts;
using LittleHelper.Services;
using System;
using System.Linq;
using Xunit;

namespace LittleHelper.Tests
{
    public class TeamsTests
    {
        /// <summary>
        /// Each member id becomes a resource whose name is the id upper-cased, so "ann" reads back
        /// as "ANN". BlockCount 2 sets how many blocks each member's resourcing row has.
        /// </summary>
        private static TeamRecord TeamWith(CompanyDbFolder db, params string[] members)
        {
            var team = new TeamRecord { TeamName = "Azure", BlockCount = 2 };
            TeamService.SaveTeam(db.Path, team);
            foreach (var m in members)
            {
                db.Repo.UpsertResource(new ResourceRecord { Id = m, Name = m.ToUpper() });
                TeamService.JoinTeam(db.Path, team.TeamId, m);
            }
            return team;
        }

        [Fact]
        public void TeamIsSavedWithMembersRolesAndLeavers()
        {
            using var db = new CompanyDbFolder();
            var team = TeamWith(db, "ann", "bob", "cat");
            TeamService.SetMemberRole(db.Path, team.TeamId, "ann", "Leader");
            TeamService.LeaveTeam(db.Path, team.TeamId, "cat");
            var members = TeamService.GetTeamMembers(db.Path, team.TeamId);
            // cat has left, and the remaining members come back as bob then ann, not in joining
            // order.
            Assert.Equal(new[] { "bob", "ann" }, members.Select(m => m.ResourceId));
            Assert.Equal("Leader", members.Single(m => m.ResourceId == "ann").Role);
            Assert.Equal("BOB", members[0].ResourceName);
            Assert.False(TeamService.IsMember(db.Path, team.TeamId, "cat"));
            Assert.Equal("Azure", TeamService.GetTeamsForResource(db.Path, "bob").Single().TeamName);
        }

        // AddEditTeamWindow offers the resources of TeamRepository: one deleted in the Company tab is left out.
        [Fact]
        public void TeamEditorOffersOnlyActiveResources()
        {
            using var db = new CompanyDbFolder();
            TeamWith(db, "ann", "bob");
            db.Repo.DeleteResource("bob");
            // GetResources leaves out a resource removed through DeleteResource, though bob is
            // still a team member.
            Assert.Equal(new[] { "ann" }, new TeamRepository(db.Path).GetResources().Select(r => r.Id));
        }

        /// <summary>
        /// Only index 2 mapped to the existing status s2 resolves to a label; an empty id, an id
        /// with no master status and no mapping at all each give null.
        /// </summary>
        [Theory]
        [InlineData(2, "s2", "Active")]
        [InlineData(3, "", null)]
        [InlineData(4, "gone", null)]
        [InlineData(5, null, null)]
        public void ResolveMasterStatusFollowsTheMembersMapping(int localStatus, string mappedTo, string expected)
        {
            using var db = new CompanyDbFolder();
            var team = TeamWith(db, "ann");
            TeamService.SaveMasterStatuses(db.Path, team.TeamId, new[] { new TeamMasterStatusRecord { Id = "s2", TeamId = team.TeamId, Label = "Active" } });
            if (mappedTo != null)
                TeamService.SaveStatusMappings(db.Path, team.TeamId, "ann", new[] { new TeamStatusMappingRecord { TeamId = team.TeamId, ResourceId = "ann", LocalStatusIndex = localStatus, MasterStatusId = mappedTo } });
            Assert.Equal(expected, TeamService.ResolveMasterStatus(db.Path, team.TeamId, "ann", localStatus)?.Label);
        }

        [Fact]
        public void AssignmentIsSentSeenAnsweredAndWithdrawnWithTheUnreadCount()
        {
            using var db = new CompanyDbFolder();
            var team = TeamWith(db, "ann", "bob");
            var first = new TeamAssignmentRecord { TeamId = team.TeamId, FromResourceId = "ann", ToResourceId = "bob", JobNumber = "J1", Kind = "Project" };
            var second = new TeamAssignmentRecord { TeamId = team.TeamId, FromResourceId = "ann", ToResourceId = "bob", JobNumber = "J2", Kind = "Project" };
            TeamService.SendAssignment(db.Path, first);
            TeamService.SendAssignment(db.Path, second);
            // Each unseen incoming assignment counts once, so two sends give 2.
            Assert.Equal(2, TeamService.GetUnreadCount(db.Path, "bob"));
            Assert.Equal("ANN", TeamService.LoadInbox(db.Path, team.TeamId, "bob")[0].FromName);

            TeamService.MarkInboxSeen(db.Path, team.TeamId, "bob");
            Assert.Equal(0, TeamService.GetUnreadCount(db.Path, "bob"));
            Assert.All(TeamService.LoadInbox(db.Path, team.TeamId, "bob"), a => Assert.Equal(AssignmentStatus.Seen, a.Status));

            var answered = TeamService.LoadInbox(db.Path, team.TeamId, "bob").Single(a => a.JobNumber == "J1");
            // Answering moves an unread item to the sender: ann has 1 until
            // AcknowledgeReturnedItem clears it.
            TeamService.RecordResponse(db.Path, answered, AssignmentStatus.Approved, "done", null, "");
            Assert.Equal(1, TeamService.GetUnreadCount(db.Path, "ann"));
            Assert.Equal("done", TeamService.LoadReturnedItems(db.Path, team.TeamId, "ann").Single().ResponseNotes);
            TeamService.AcknowledgeReturnedItem(db.Path, first.Id);
            Assert.Equal(0, TeamService.GetUnreadCount(db.Path, "ann"));

            // J1 has been answered, so only J2 is still pending in the outbox.
            Assert.Equal("J2", TeamService.LoadOutboxPending(db.Path, team.TeamId, "ann").Single().JobNumber);
            // Withdrawing removes J2 from outbox and inbox. It leaves bob a notice that counts as
            // unread until MarkInboxSeen clears it.
            TeamService.WithdrawAssignment(db.Path, second.Id);
            Assert.Empty(TeamService.LoadOutboxPending(db.Path, team.TeamId, "ann"));
            Assert.Empty(TeamService.LoadInbox(db.Path, team.TeamId, "bob"));
            Assert.Equal("J2", TeamService.LoadWithdrawnNotices(db.Path, team.TeamId, "bob").Single().JobNumber);
            Assert.Equal(1, TeamService.GetUnreadCount(db.Path, "bob"));
            TeamService.MarkInboxSeen(db.Path, team.TeamId, "bob");
            Assert.Empty(TeamService.LoadWithdrawnNotices(db.Path, team.TeamId, "bob"));
        }

        [Fact]
        public void ResourcingWeekIsSavedAndLoadedForOneTeamAndForSeveral()
        {
            using var db = new CompanyDbFolder();
            var azure = TeamWith(db, "ann");
            var magenta = new TeamRecord { TeamName = "Magenta" };
            TeamService.SaveTeam(db.Path, magenta);
            TeamService.JoinTeam(db.Path, magenta.TeamId, "ann");
            var thursday = new DateTime(2026, 12, 17);

            // A mid-week day loads the week that starts on its Monday. The rows are a general row
            // keyed "__general__" and then one per member, each with BlockCount blocks.
            var week = TeamService.LoadResourcingWeek(db.Path, azure.TeamId, thursday);
            Assert.Equal(new DateTime(2026, 12, 14), week.WeekStart);
            Assert.Equal(new[] { "__general__", "ann" }, week.Members.Select(m => m.ResourceId));
            Assert.Equal(2, week.Members[1].Blocks.Length);
            week.Members[1].Blocks[1][3] = new ResourcingCell { Label = "Bridge", JobNumber = "J1", MasterStatusId = "s1" };
            TeamService.SaveResourcingWeek(db.Path, azure.TeamId, week);

            // Two days later is still the same week, so the saved cell in block 1, slot 3 is read
            // back.
            var back = TeamService.LoadResourcingWeek(db.Path, azure.TeamId, thursday.AddDays(2));
            Assert.Equal("J1", back.Members[1].Blocks[1][3].JobNumber);
            Assert.Equal("ann", TeamService.GetResourcingForJob(db.Path, "J1", thursday).Single().RowKey);

            // The repeated id is loaded once and the teams keep the order given. Each team brings
            // its general row and ann's row, four rows in all.
            var both = TeamService.LoadResourcingWeekForTeams(db.Path, new[] { magenta.TeamId, azure.TeamId, azure.TeamId }, thursday);
            Assert.Equal(new[] { "Magenta", "Magenta", "Azure", "Azure" }, both.Members.Select(m => m.TeamName));
            // ann's Magenta row is empty because the cell was saved under Azure only.
            Assert.True(both.Members[1].Blocks.All(r => r.All(c => c.IsEmpty)));
            Assert.Equal("Bridge", both.Members[3].Blocks[1][3].Label);
        }

        [Fact]
        public void ANewerSaveIsToldByTheWeekStamp()
        {
            using var db = new CompanyDbFolder();
            var team = TeamWith(db, "ann");
            var monday = new DateTime(2026, 12, 14);
            // Before any save, the stamp is null.
            Assert.Null(TeamService.GetResourcingWeekStamps(db.Path, new[] { team.TeamId }, monday)[team.TeamId]);
            TeamService.SaveResourcingWeek(db.Path, team.TeamId, TeamService.LoadResourcingWeek(db.Path, team.TeamId, monday));
            var loaded = TeamService.LoadResourcingWeek(db.Path, team.TeamId, monday);
            // Three days after the Monday still addresses the same week.
            DateTime Stamp() => DateTime.Parse(TeamService.GetResourcingWeekStamps(db.Path, new[] { team.TeamId }, monday.AddDays(3))[team.TeamId]);
            Assert.Equal(loaded.LastModifiedUtc, Stamp());
            TeamService.SaveResourcingWeek(db.Path, team.TeamId, loaded);
            // A second save moves the stamp past the loaded LastModifiedUtc, so a stamp later than
            // a held copy means the week was saved since it was loaded.
            Assert.True(Stamp() > loaded.LastModifiedUtc);
        }
    }
}

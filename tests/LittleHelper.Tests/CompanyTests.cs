/*
 * Tests CompanyRepository against a real SQLite database that lives in a fresh temp folder for
 * each test. CompanyDbFolder creates the folder and ensures the schemas; each test then writes
 * records and checks what the repository reads back. The tests cover projects with tags through
 * archive, unarchive and delete, the seeding and revival of tags, tag id resolution, the upsert
 * and search of resources and contacts, and bookings listed by week. Disposing the folder releases
 * the pooled connections before it deletes the files.
 */
using LittleHelper.Data;
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace LittleHelper.Tests
{
    /// <summary>A company database in a folder of its own, as the Company tab links it.</summary>
    public sealed class CompanyDbFolder : IDisposable
    {
        /// <summary>
        /// The folder is created in the property initializer, which runs before the constructor, so
        /// Repo is handed a folder that already exists; the "N" GUID format gives 32 hex digits
        /// with no dashes.
        /// </summary>
        public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lh-" + Guid.NewGuid().ToString("N"))).FullName;
        public CompanyRepository Repo { get; }

        public CompanyDbFolder()
        {
            Repo = new CompanyRepository(Path);
            Repo.EnsureSchema();
            // TeamRepository is pointed at the same folder only to ensure its schema; the instance
            // is not kept.
            new TeamRepository(Path).EnsureSchema();
        }

        public void Dispose()
        {
            // Pooled SQLite connections keep the database file open, and on Windows
            // Directory.Delete fails while they do.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            // An IOException leaves the temp folder behind instead of failing the test; other
            // exceptions still propagate.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    public class CompanyTests
    {
        [Fact]
        public void ProjectWithTagsIsArchivedRestoredAndDeletedWithItsTimeLog()
        {
            using var db = new CompanyDbFolder();
            var repo = db.Repo;
            repo.SeedDefaultTagsIfEmpty();
            var tags = repo.GetTags();
            var structural = tags.Single(t => t.Name == "Structural");
            var azure = tags.Single(t => t.Name == "Azure");
            // TagIds holds tag Ids joined by commas.
            var p = new ProjectRecord { JobNumber = "J100", JobName = "Bridge", Status = "Active", TagIds = $"{structural.Id},{azure.Id}" };
            repo.InsertProject(p);
            repo.UpsertTimesheetLog(new TimesheetLogRecord { ResourceId = "r1", JobNumber = "J100", WeekStart = "2026-12-14" });

            // The arguments are the status, whether archived projects are included, and search
            // text; "brid" finds "Bridge", so the search matches part of the name and ignores
            // case.
            var listed = repo.GetProjects("Active", false, "brid");
            // HydrateTags fills the display properties from the given tag list; Structural comes
            // out as the department tag and Azure as the team tag.
            repo.HydrateTags(listed, tags);
            Assert.Equal("Structural", listed.Single().DepartmentTagDisplay);
            Assert.Equal("Azure", listed.Single().TeamTagDisplay);

            repo.ArchiveProject(p.Id, "Active", "me");
            Assert.Empty(repo.GetProjects());
            Assert.True(repo.GetProjects(null, true).Single().IsArchived);
            repo.UnarchiveProject(p.Id, "me");
            Assert.Single(repo.GetProjects());

            repo.DeleteProject(p.Id);
            Assert.Empty(repo.GetProjects(null, true));
            // Deleting the project also removes the timesheet log rows for its job number.
            Assert.Empty(repo.GetTimesheetLogForJob("J100"));
        }

        [Fact]
        public void DefaultTagsAreSeededOnceAndADeletedTagIsRevivedNotDuplicated()
        {
            using var db = new CompanyDbFolder();
            db.Repo.SeedDefaultTagsIfEmpty();
            var civil = db.Repo.GetTags("Department").Single(t => t.Name == "Civil");
            db.Repo.DeleteTag(civil.Id);
            // A second seed does not recreate Civil, because the table is no longer empty.
            db.Repo.SeedDefaultTagsIfEmpty();
            Assert.DoesNotContain(db.Repo.GetTags("Department"), t => t.Name == "Civil");

            // Deletion only deactivates the tag: the same Id is found again, and the lookup by
            // "CIVIL" ignores case.
            var revived = db.Repo.FindInactiveTag("CIVIL", "Department");
            Assert.Equal(civil.Id, revived.Id);
            revived.IsActive = true;
            // Upserting with the existing Id reactivates the row; the Single check proves no
            // second Civil was inserted.
            db.Repo.UpsertTag(revived);
            Assert.Single(db.Repo.GetTags("Department"), t => t.Name == "Civil");
        }

        /// <summary>
        /// "" gives 0; "A,b" gives 2 because ids match ignoring case; in "a,zz" the unknown "zz" is
        /// dropped, which gives 1.
        /// </summary>
        [Theory]
        [InlineData("", 0)]
        [InlineData("A,b", 2)]
        [InlineData("a,zz", 1)]
        public void ResolveTagIdsMatchesIgnoringCaseAndDropsUnknownIds(string tagIds, int expected)
        {
            var all = new List<CompanyTag> { new CompanyTag { Id = "a" }, new CompanyTag { Id = "B" } };
            // ResolveTagIds works on the list passed in, so a repository on a folder without a
            // schema is enough.
            Assert.Equal(expected, new CompanyRepository(Path.GetTempPath()).ResolveTagIds(tagIds, all).Count);
        }

        [Fact]
        public void ResourcesAndContactsAreUpsertedAndSearched()
        {
            using var db = new CompanyDbFolder();
            var ann = new ResourceRecord { Name = "Ann", Role = "Engineer", Email = "ann@x.test", HourlyRate = 90 };
            db.Repo.UpsertResource(ann);
            db.Repo.UpsertResource(new ResourceRecord { Name = "Bob", Role = "Drafter" });
            ann.Role = "Senior Engineer";
            db.Repo.UpsertResource(ann);
            // "ann@" matches on the email, which shows the search covers more than the name.
            Assert.Equal("Senior Engineer", db.Repo.SearchResources("ann@").Single().Role);
            db.Repo.DeleteResource(ann.Id);
            Assert.Empty(db.Repo.SearchResources("Ann"));
            // Only Bob is left after Ann is deleted.
            Assert.Single(db.Repo.GetResources());

            var co = new CompanyRecord { Name = "Acme Builders", Phone = "1" };
            db.Repo.UpsertCompany(co);
            co.Phone = "2";
            db.Repo.UpsertCompany(co);
            var contact = new ContactRecord { CompanyId = co.Id, Name = "Cat", Email = "cat@acme.test" };
            db.Repo.UpsertContact(contact);
            contact.Phone = "555";
            db.Repo.UpsertContact(contact);
            Assert.Equal("2", db.Repo.SearchCompanies("acme").Single().Phone);
            // Both the company and the contact were updated in place: the search finds one company
            // with the second phone, and the company has one contact.
            Assert.Equal("555", db.Repo.GetContactsForCompany(co.Id).Single().Phone);
        }

        [Fact]
        public void BookingIsListedForItsWeekOnlyAndDeleted()
        {
            using var db = new CompanyDbFolder();
            var room = new BookableResourceRecord { Name = "Room A", ResourceType = "Room" };
            db.Repo.UpsertBookableResource(room);
            // A UTC midnight; the booking runs from 09:00 to 10:00 two days later, stored as
            // round-trip "o" strings.
            var monday = new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);
            var booking = new ResourceBookingRecord
            {
                BookableResourceId = room.Id, Title = "Review",
                StartUtc = monday.AddDays(2).AddHours(9).ToString("o"), EndUtc = monday.AddDays(2).AddHours(10).ToString("o")
            };
            db.Repo.InsertBooking(booking);
            Assert.Equal("Review", db.Repo.GetBookingsForResources(new[] { room.Id }, monday, monday.AddDays(7)).Single().Title);
            // The following week's window does not include the booking.
            Assert.Empty(db.Repo.GetBookingsForResources(new[] { room.Id }, monday.AddDays(7), monday.AddDays(14)));
            db.Repo.DeleteBooking(booking.Id);
            Assert.Empty(db.Repo.GetBookingsForResources(new[] { room.Id }, monday, monday.AddDays(7)));
        }
    }
}

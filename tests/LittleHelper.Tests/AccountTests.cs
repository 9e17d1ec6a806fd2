/*
 * Checks three account paths of the program. One copies the company-wide settings from one
 * UserPreferences to another through a JSON-serialized CompanyProfile. One writes manual backups
 * of the preferences and entries files and runs the integrity checks on good and damaged content.
 * One saves entries with a task and each kind of shape and loads them back. The two file tests
 * work in a fresh temporary folder, which is deleted in finally, and they set static App members.
 * The "App state" collection makes xUnit run these tests one after another with every other class
 * in that collection.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LittleHelper.Prompts;
using LittleHelper.Scripts;
using Newtonsoft.Json;
using Xunit;

namespace LittleHelper.Tests
{
    [Collection("App state")]
    public class AccountTests
    {
        // LoadFromPath asks for a Yes before applying and Export asks for a file, so the profile goes through the
        // snapshot and apply steps those two wrap.
        private static object Call(string method, params object[] args) => typeof(CompanyProfileHandler)
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void CompanyProfileExportedAndLoadedCopiesSharedFieldsOnly()
        {
            var source = new UserPreferences();
            source.CompanyName = "Acme";
            source.Status3Label = "On hold";
            source.Form15TreeText = "Area|Scope";
            source.ProjectRoots = new List<ProjectRoot> { new ProjectRoot { Directory = @"P:\Jobs" } };
            // The snapshot is sent through JSON and back, so the test also checks that every
            // shared field survives serialization and not only an in-memory copy.
            string json = JsonConvert.SerializeObject(Call("SnapshotFromPreferences", source));

            var target = new UserPreferences();
            target.Name = "Kim";
            target.LastLoginEmail = "kim@site.test";
            target.ServerSaveLocation = @"S:\Kim";
            Call("ApplyToPreferences", JsonConvert.DeserializeObject<CompanyProfile>(json), target);

            Assert.Equal("On hold", target.Status3Label);
            Assert.Equal("Area|Scope", target.Form15TreeText);
            // The source carries only ProjectRoots, so the target's ProjectDirectory is expected
            // to be taken from that root.
            Assert.Equal(@"P:\Jobs", target.ProjectDirectory);
            // Name, LastLoginEmail and ServerSaveLocation belong to the target user and must stay
            // as they were. CompanyName must end up "" even though the source has "Acme", so it
            // does not travel with the profile.
            Assert.Equal("Kim", target.Name);
            Assert.Equal("kim@site.test", target.LastLoginEmail);
            Assert.Equal(@"S:\Kim", target.ServerSaveLocation);
            Assert.Equal("", target.CompanyName);
        }

        /// <summary>
        /// A full entries object counts as intact, and a cut-off file counts as damaged. "{}" is
        /// also damaged for both files, so valid JSON alone does not pass the check.
        /// </summary>
        [Theory]
        [InlineData("{\"taskInfoEntries\":[{\"Text\":\"a\"}]}", true)]
        [InlineData("{\"taskInfoEntries\":[{\"Text\":\"a\"", false)]
        [InlineData("{}", false)]
        public void ManualBackupIsWrittenAndIntegrityCheckFindsDamage(string content, bool intact)
        {
            // CreateManualPreferencesBackup and VerifyPreferencesIntegrity take no folder, so they
            // find the temporary folder only through this static setting.
            string dir = App.UserInfoFolderLocation = Directory.CreateTempSubdirectory().FullName;
            try
            {
                foreach (string name in new[] { "UserPreferences.json", "UserEntires.json" }) File.WriteAllText(Path.Combine(dir, name), content);
                var handler = new SaveAndLoadHandler();

                handler.CreateManualPreferencesBackup();
                handler.CreateManualEntriesBackup(dir);

                foreach (string name in new[] { "UserPreferences.json", "UserEntires.json" })
                    Assert.Equal(content, File.ReadAllText(Assert.Single(Directory.GetFiles(dir, name + ".manual_*.backup"))));
                Assert.Equal((intact, intact), (handler.VerifyPreferencesIntegrity(), handler.VerifyEntriesIntegrity(dir)));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void EntriesWithTasksAndShapesSavedAndLoadedBackUnchanged()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            var handler = new SaveAndLoadHandler();
            try
            {
                handler.LoadUserEntries(dir); // no file yet: fresh entries, saving allowed
                UserEntries entries = App._UserEntries;
                var task = new TaskInfo { Text = "Check beams", BackgroundColor = "#FFFFFFE0", Width = 160, Height = 80, X = 20, Y = 30, IsTitle = true };
                entries.taskInfoEntries.Add(task);
                entries.lineInfoEntries.Add(new LineInfo { StartX = 1, StartY = 2, EndX = 3, EndY = 4, StrokeColor = "#FF000000", StrokeThickness = 2 });
                entries.rectangleInfoEntries = new List<RectangleInfo> { new RectangleInfo { X = 5, Y = 6, Width = 7, Height = 8, StrokeColor = "#FF0000FF", FillColor = "#FFADD8E6", StrokeThickness = 1 } };
                entries.ellipseInfoEntries.Add(new EllipseInfo { X = 9, Y = 10, Width = 11, Height = 12, StrokeColor = "#FF00FF00", StrokeThickness = 3 });
                entries.connectorInfoEntries.Add(new ConnectorInfo { SourceId = task.Id, TargetId = "other", StrokeColor = "#FFFF0000", StrokeThickness = 2 });
                string json = JsonConvert.SerializeObject(entries);

                handler.SaveUserEntries(dir);
                // Clearing the static entries makes the next load rebuild them from the saved file
                // instead of keeping the objects already in memory.
                App._UserEntries = null;
                handler.LoadUserEntries(dir);

                // The JSON was taken before saving, so equal JSON means every serialized field of
                // the task and the shapes came back with the same values and in the same order.
                Assert.Equal(json, JsonConvert.SerializeObject(App._UserEntries));
                Assert.Equal(task.Id, App._UserEntries.connectorInfoEntries[0].SourceId);
                Assert.Equal("#FFADD8E6", App._UserEntries.rectangleInfoEntries[0].FillColor);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}

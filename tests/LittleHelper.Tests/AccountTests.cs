using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using LittleHelper.Prompts;
using LittleHelper.Scripts;
using Newtonsoft.Json;
using Xunit;

namespace LittleHelper.Tests
{
    // App (a WPF Application) can't load on Linux, so preferences are made without their constructor,
    // whose TemplateFolderPath default reads App, and the entries leave out the lists of WPF-bound rows.
    public class AccountTests
    {
        private static object Call(string method, params object[] args) => typeof(CompanyProfileHandler)
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void CompanyProfileExportedAndLoadedCopiesSharedFieldsOnly()
        {
            var source = (UserPreferences)RuntimeHelpers.GetUninitializedObject(typeof(UserPreferences));
            source.CompanyName = "Acme";
            source.Status3Label = "On hold";
            source.Form15TreeText = "Area|Scope";
            source.ProjectRoots = new List<ProjectRoot> { new ProjectRoot { Directory = @"P:\Jobs" } };
            string json = JsonConvert.SerializeObject(Call("SnapshotFromPreferences", source));

            var target = (UserPreferences)RuntimeHelpers.GetUninitializedObject(typeof(UserPreferences));
            target.Name = "Kim";
            target.LastLoginEmail = "kim@site.test";
            target.ServerSaveLocation = @"S:\Kim";
            Call("ApplyToPreferences", JsonConvert.DeserializeObject<CompanyProfile>(json), target);

            Assert.Equal("On hold", target.Status3Label);
            Assert.Equal("Area|Scope", target.Form15TreeText);
            Assert.Equal(@"P:\Jobs", target.ProjectDirectory);
            Assert.NotNull(target.ContactProfiles);
            Assert.Equal("Kim", target.Name);
            Assert.Equal("kim@site.test", target.LastLoginEmail);
            Assert.Equal(@"S:\Kim", target.ServerSaveLocation);
            Assert.Null(target.CompanyName);
        }

        [Theory]
        [InlineData("{\"taskInfoEntries\":[{\"Text\":\"a\"}]}", true)]
        [InlineData("{\"taskInfoEntries\":[{\"Text\":\"a\"", false)]
        [InlineData("{}", false)]
        public void ManualEntriesBackupIsWrittenAndIntegrityCheckFindsDamage(string content, bool intact)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "UserEntires.json"), content);
            var handler = new SaveAndLoadHandler();

            handler.CreateManualEntriesBackup(dir);

            string backup = Assert.Single(Directory.GetFiles(dir, "UserEntires.json.manual_*.backup"));
            Assert.Equal(content, File.ReadAllText(backup));
            Assert.Equal(intact, handler.VerifyEntriesIntegrity(dir));
        }

        [Fact]
        public void EntriesWithTasksAndShapesRoundTripUnchanged()
        {
            var task = new TaskInfo { Text = "Check beams", BackgroundColor = "#FFFFFFE0", Width = 160, Height = 80, X = 20, Y = 30, IsTitle = true };
            var entries = new UserEntries { timeSheetEntries = null, cRMEntries = null, ProjectEntries = null, ArchivedProjectEntries = null };
            entries.taskInfoEntries.Add(task);
            entries.lineInfoEntries.Add(new LineInfo { StartX = 1, StartY = 2, EndX = 3, EndY = 4, StrokeColor = "#FF000000", StrokeThickness = 2 });
            entries.rectangleInfoEntries = new List<RectangleInfo> { new RectangleInfo { X = 5, Y = 6, Width = 7, Height = 8, StrokeColor = "#FF0000FF", FillColor = "#FFADD8E6", StrokeThickness = 1 } };
            entries.ellipseInfoEntries.Add(new EllipseInfo { X = 9, Y = 10, Width = 11, Height = 12, StrokeColor = "#FF00FF00", StrokeThickness = 3 });
            entries.connectorInfoEntries.Add(new ConnectorInfo { SourceId = task.Id, TargetId = "other", StrokeColor = "#FFFF0000", StrokeThickness = 2 });

            string json = JsonConvert.SerializeObject(entries, Formatting.Indented);
            UserEntries back = JsonConvert.DeserializeObject<UserEntries>(json);

            Assert.Equal(json, JsonConvert.SerializeObject(back, Formatting.Indented));
            Assert.Equal(task.Id, back.connectorInfoEntries[0].SourceId);
            Assert.Equal("#FFADD8E6", back.rectangleInfoEntries[0].FillColor);
        }
    }
}

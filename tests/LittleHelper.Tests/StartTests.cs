using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LittleHelper.Scripts;
using Xunit;

namespace LittleHelper.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, which keeps these static App settings
    /// from being changed by another test class in the same collection mid-test.
    /// </summary>
    [Collection("App state")]
    public class StartTests
    {
        internal static readonly Lazy<object> StandIn = new Lazy<object>(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            CloudEndpoints.BaseAddress = $"http://127.0.0.1:{port}";
            return CloudStandIn.Start(CloudEndpoints.BaseAddress);
        });

        [Fact]
        public async Task SignUpSignInRefreshAndWrongPasswordRefused()
        {
            _ = StandIn.Value;
            var email = Guid.NewGuid().ToString("N") + "@test.example";

            var created = await FirebaseAuthService.CreateUserAsync(email, "secret1");
            var signedIn = await FirebaseAuthService.SignInWithEmailPasswordAsync(email, "secret1");
            var refreshed = await FirebaseAuthService.RefreshIdTokenAsync(signedIn.RefreshToken);

            Assert.False(string.IsNullOrEmpty(created.IdToken));
            Assert.Equal(created.LocalId, signedIn.LocalId);
            Assert.Equal(created.LocalId, refreshed.LocalId);
            Assert.False(string.IsNullOrEmpty(refreshed.IdToken));
            // The service throws a plain Exception whose message is the server's error code, here
            // INVALID_PASSWORD.
            var wrong = await Assert.ThrowsAsync<Exception>(() => FirebaseAuthService.SignInWithEmailPasswordAsync(email, "wrong12"));
            Assert.Equal("INVALID_PASSWORD", wrong.Message);
        }

        [Fact]
        public async Task AgreementsAreKeptAndTheLicenceRefuses()
        {
            _ = StandIn.Value;
            var uid = Guid.NewGuid().ToString("N");

            // A new uid starts with neither agreement accepted; after recording both, the same uid
            // reads back (true, true).
            Assert.Equal((false, false), await FirestoreLicenseService.GetAgreementStatusAsync(uid, "t"));
            await FirestoreLicenseService.RecordAgreementAcceptanceAsync(uid, "t", true, true);
            Assert.Equal((true, true), await FirestoreLicenseService.GetAgreementStatusAsync(uid, "t"));

            // For this new uid the licence check refuses access and also reports that no new
            // licence record was created.
            var lic = await FirestoreLicenseService.CheckLicenseAsync(uid, "t", "a@b.c", "A", "C", "u", "d");
            Assert.False(lic.Allowed);
            Assert.False(lic.CreatedNew);
        }

        [Fact]
        public async Task AnotherServersAccessLevelOneLeavesThePlanFree()
        {
            // This test uses its own one-shot server, so the shared address is saved here and put
            // back in the finally block.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string before = CloudEndpoints.BaseAddress;
            CloudEndpoints.BaseAddress = $"http://127.0.0.1:{port}";
            var server = new HttpListener();
            server.Prefixes.Add(CloudEndpoints.BaseAddress + "/");
            server.Start();
            // The background task answers exactly one request with a Firestore-style document
            // holding AccessLevel 1 and status active; a second request would get no answer.
            _ = Task.Run(async () =>
            {
                var ctx = await server.GetContextAsync();
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                    "{\"fields\":{\"AccessLevel\":{\"integerValue\":\"1\"},\"SubscriptionStatus\":{\"stringValue\":\"active\"}}}"));
                ctx.Response.Close();
            });
            try
            {
                App.CurrentAccount = await FirestoreLicenseService.GetAccountInfoAsync("uid", "t");
                // Even with that document loaded, the account is not treated as paid and adding a
                // third project is refused.
                Assert.False(App.IsPaid);
                Assert.False(FeatureGate.CanAddProject(3));
            }
            finally { server.Stop(); CloudEndpoints.BaseAddress = before; App.CurrentAccount = null; }
        }

        /// <summary>
        /// Traced rows: access level 0 is never entitled; level 1 with no paid-until date is
        /// entitled for active or empty status but not past_due; with a date, trialing or canceled
        /// is entitled at +5 days, while active or canceled at -1 day (already past) is not.
        /// </summary>
        [Theory]
        [InlineData(0, "active", null, false)]
        [InlineData(1, "active", null, true)]
        [InlineData(1, "trialing", 5, true)]
        [InlineData(1, "active", -1, false)]
        [InlineData(1, "canceled", 5, true)]
        [InlineData(1, "canceled", -1, false)]
        [InlineData(1, "", null, true)]
        [InlineData(1, "past_due", null, false)]
        public void EntitlementRule(int accessLevel, string status, int? paidUntilDays, bool entitled)
        {
            var info = new AccountInfo
            {
                AccessLevel = accessLevel,
                Status = status,
                PaidUntilUtc = paidUntilDays.HasValue ? DateTime.UtcNow.AddDays(paidUntilDays.Value) : (DateTime?)null
            };
            Assert.Equal(entitled, App.IsUserEntitled(info));
            // A null account is never entitled, whatever the other rows say.
            Assert.False(App.IsUserEntitled(null));
        }

        [Fact]
        public void PreferencesSaveKeepsABackupAndLoadReadsThemBack()
        {
            // Each test points the preferences folder at a new temp directory so no real user
            // files are read or overwritten.
            App.UserInfoFolderLocation = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var handler = new SaveAndLoadHandler();
            try
            {
                handler.LoadUserPreferences(); // no files: fresh preferences, first run still to do
                Assert.False(App._UserPreferences.HasCompletedFirstRun);
                // Freshly created preferences default MaxIndexDepth to 3, and the second load
                // shows that file was written to disk.
                Assert.Equal(3, App._UserPreferences.MaxIndexDepth);
                App._UserPreferences = null;
                handler.LoadUserPreferences(); // a restart before first-run setup reads the fresh file back
                Assert.Equal(3, App._UserPreferences.MaxIndexDepth);

                // Two saves in a row: after the second, main holds Second and the backup holds the
                // previous contents, First.
                App._UserPreferences = new UserPreferences { Company = "First" };
                handler.SaveUserPreferences();
                App._UserPreferences = new UserPreferences { Company = "Second" };
                handler.SaveUserPreferences();
                App._UserPreferences = null;
                handler.LoadUserPreferences();

                Assert.Equal("Second", App._UserPreferences.Company);
                Assert.Contains("First", File.ReadAllText(Path.Combine(App.UserInfoFolderLocation, "UserPreferences.json.backup")));

                // A save that fails before main is written leaves main as last saved (its MessageBox can't show here).
                Directory.CreateDirectory(Path.Combine(App.UserInfoFolderLocation, "UserPreferences.json.tmp"));
                // A directory sitting at the .tmp path makes the save fail, so Third never reaches
                // the main file.
                App._UserPreferences = new UserPreferences { Company = "Third" };
                try { handler.SaveUserPreferences(); } catch (Exception) { }
                handler.LoadUserPreferences();
                Assert.Equal("Second", App._UserPreferences.Company);
            }
            finally { Directory.Delete(App.UserInfoFolderLocation, true); }
        }

        [Fact]
        public void PreferencesWithTwoRootsLoadBackTwoRootsEachTime()
        {
            App.UserInfoFolderLocation = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var handler = new SaveAndLoadHandler();
            try
            {
                App._UserPreferences = new UserPreferences { Company = "C" };
                App._UserPreferences.ProjectRoots = new List<ProjectRoot> { new ProjectRoot { Directory = "P:/A" }, new ProjectRoot { Directory = "P:/B" } };
                // Saving and loading twice checks the round trip neither drops nor duplicates
                // roots, so the list stays A, B and not four entries.
                for (int i = 0; i < 2; i++)
                {
                    handler.SaveUserPreferences();
                    handler.LoadUserPreferences();
                }

                Assert.Equal(new[] { "P:/A", "P:/B" }, App._UserPreferences.ProjectRoots.ConvertAll(r => r.Directory));
            }
            finally { Directory.Delete(App.UserInfoFolderLocation, true); }
        }

        /// <summary>
        /// Versions compare numerically: 1.0.9 is below 1.0.11, though as text it would sort
        /// higher, so no update. An update is forced only when min is above current (1.0.12); empty
        /// or unparsable strings give false for both.
        /// </summary>
        [Theory]
        [InlineData("1.0.11", "1.0.12", "1.0.11", true, false)]
        [InlineData("1.0.11", "1.0.12", "1.0.12", true, true)]
        [InlineData("1.0.11", "1.0.11", "", false, false)]
        [InlineData("1.0.11", "bad", "bad", false, false)]
        [InlineData("1.0.11", "1.0.9", "1.0.10", false, false)]
        public void UpdateRules(string current, string latest, string min, bool available, bool forced)
        {
            Assert.Equal(available, UpdateService.IsUpdateAvailable(current, latest));
            Assert.Equal(forced, UpdateService.IsForcedUpdate(current, min));
        }

        [Fact]
        public async Task InstallerWithWrongSha256IsRefused()
        {
            // The installer is a local file reached through a file URI; new string('0', 64) has
            // the length of a hex SHA-256 digest, and the test expects a refusal naming SHA256.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllText(file, "installer");
            try
            {
                var ex = await Assert.ThrowsAsync<Exception>(() =>
                    UpdateInstaller.DownloadInstallerAsync(new Uri(file).AbsoluteUri, new string('0', 64), null));
                Assert.Contains("SHA256", ex.Message);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void SetupFileGivesTheDefaults()
        {
            // TryLoad reads Setup/setup.json next to the assembly, so the test creates that folder
            // and deletes it afterwards.
            var dir = Path.Combine(Path.GetDirectoryName(typeof(SetupFileReader).Assembly.Location), "Setup");
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "setup.json"),
                    "{\"ProjectRoots\":[{\"Directory\":\"P:/Jobs\",\"MaxIndexDepth\":2}],\"CorrespondenceSubPath\":\"Corr\"}");
                var setup = SetupFileReader.TryLoad();
                Assert.Equal("P:/Jobs", setup.ProjectRoots[0].Directory);
                Assert.Equal(2, setup.ProjectRoots[0].MaxIndexDepth);
                Assert.Equal("Corr", setup.CorrespondenceSubPath);

                // Malformed JSON makes TryLoad return null instead of throwing.
                File.WriteAllText(Path.Combine(dir, "setup.json"), "{ not json");
                Assert.Null(SetupFileReader.TryLoad());
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}

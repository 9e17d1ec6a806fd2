using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LittleHelper.Scripts;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace LittleHelper.Tests
{
    /// <summary>The parts of the main window's jobs that run without WPF windows.</summary>
    // Not here: the sub-folder shortcut tree (every ToolStripMenuItem asks USER32 for the screen's DPI) and the
    // Bluebeam markup reading (private methods of the BluebeamExtractor window).
    [Collection("App state")]
    public class MainWindowJobsTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("lh-main-").FullName;
        public void Dispose() => Directory.Delete(_dir, true);

        private string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine(new[] { _dir }.Concat(parts).ToArray())).FullName;

        // The job box's lookup through the job-folder cache.
        [Fact]
        public void JobLookupPrefersTheFolderStartingWithTheNumberAndSkipsArchives()
        {
            string job = Dir("root", "2024", "Housing", "25509 Smith St");
            Dir("root", "2024", "Jobs", "Lot 125509 Bold");
            Dir("root", "2024", "Archive", "25510 Gone");
            var cache = new JobFolderCache(new JobFolderCache.Options { Roots = { Path.Combine(_dir, "root") }, MaxDepth = 3, CacheFilePath = Path.Combine(_dir, "cache.json") });
            cache.BuildContainersOnly();

            Assert.Equal(job, cache.FindOrDedupe("25509"));
            Assert.Equal("", cache.FindOrDedupe("25510"));
            Assert.Equal("", cache.FindOrDedupe("99999"));
            Assert.Equal("Smith St", jobInfo.GetFolderDescription(Path.GetFileName(job), "25509"));
        }

        // A lookup is saved with the containers and read back at the next start.
        [Fact]
        public void JobCacheIsReadBackAtTheNextStart()
        {
            string job = Dir("root", "2024", "25509 Smith St");
            var options = new JobFolderCache.Options { Roots = { Path.Combine(_dir, "root") }, MaxDepth = 2, CacheFilePath = Path.Combine(_dir, "cache", "job_cache.json") };
            var first = new JobFolderCache(options);
            first.BuildContainersOnly();
            first.FindOrDedupe("25509");

            var next = new JobFolderCache(options);
            Assert.True(next.LoadIfExists());
            Assert.Equal((1, job), (next.ContainerCount, next.TryGet("25509")));
        }

        // Each button's event is logged and read back by the time-saved window.
        [Fact]
        public void TrackedEventsAreReadBackAndFilteredByTime()
        {
            typeof(RalreNia).GetField("_analyticsDbPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, Path.Combine(_dir, "analytics.db"));
            RalreNia.TrackEvent("Folder_BTN", "25509");

            List<UsageEventInfo> events = null;
            for (int i = 0; i < 100 && (events = RalreNia.GetUsageEvents()).Count == 0; i++) Thread.Sleep(50);

            var e = Assert.Single(events);
            Assert.Equal(("Folder_BTN", "25509"), (e.EventKey, e.ProjectId));
            Assert.Single(RalreNia.GetUsageEvents(DateTime.UtcNow.AddMinutes(-5)));
            Assert.Empty(RalreNia.GetUsageEvents(DateTime.UtcNow.AddMinutes(5)));
        }

        // Lighten lays a translucent white veil over each page.
        [Fact]
        public void LightenCoversThePageWithSeventyPercentWhite()
        {
            var doc = new PdfDocument();
            doc.AddPage();
            using (var gfx = XGraphics.FromPdfPage(doc.Pages[0])) RalreNia.DrawRectangle(gfx, 1, 0.7f);
            string lightened = Path.Combine(_dir, "light.pdf");
            doc.Save(lightened);
            Assert.Contains("/ExtGState/ca 0.698", File.ReadAllText(lightened));
        }

        // Combine joins every page of the chosen PDFs, in order, into one file.
        [Fact]
        public void CombineJoinsEveryPageOfTheChosenPdfs()
        {
            string Pdf(string name, int pages)
            {
                using var doc = new PdfDocument();
                for (int i = 0; i < pages; i++) doc.AddPage().Width = XUnit.FromPoint(100 * pages);
                doc.Save(Path.Combine(_dir, name));
                return Path.Combine(_dir, name);
            }
            using var combined = PdfReader.Open(RalreNia.CombinePDFSetFiles(new[] { Pdf("a.pdf", 1), Pdf("b.pdf", 2) }), PdfDocumentOpenMode.Import);
            Assert.Equal(new[] { 100.0, 200, 200 }, combined.Pages.Cast<PdfPage>().Select(p => p.Width.Point));
            Assert.Null(RalreNia.CombinePDFSetFiles(new string[0]));
        }

        // A job without current structural or civil drawing folders (jobInfo starts them "") has none.
        [Fact]
        public void CurrentDrawingsOfAJobWithoutTheirFoldersAreNone()
        {
            var ji = new jobInfo { jobNumber = "25509", mainFolderPath = _dir, departmentReference = "JOBS" };
            Assert.Null(RalreNia.GetCurrentCivilDrawings(ji));
            Assert.Null(RalreNia.GetCurrentStructuralDrawings(ji));
        }

        // The Area/Length column of a 100 x 50 unit polygon and polyline at 1:200 (0.0705556 m a unit), from the
        // vertices as the extractor scales them; its reading and RatioToScale are private to the window, which cannot
        // load here.
        [Fact]
        public void BluebeamPolygonAreaAndPolylineLengthAreInScaledUnits()
        {
            var outline = new List<Prompts.MarkupPoint> { new(0, 0), new(7.0556, 0), new(7.0556, 3.5278), new(0, 3.5278) };
            Assert.Equal(("24.8907", "17.6390", ""), (Prompts.MarkupRow.MeasureAreaLen("Polygon", outline),
                Prompts.MarkupRow.MeasureAreaLen("PolyLine", outline), Prompts.MarkupRow.MeasureAreaLen("Line", outline)));
        }

        // Chosen templates are copied into the job and their placeholders filled.
        [Fact]
        public void TemplatesAreCopiedIntoTheJobAndFilledWithoutTouchingTheTemplates()
        {
            string templates = Dir("Templates");
            string docx = Path.Combine(templates, "Letter.docx");
            using (var w = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                w.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Job {JobNumber} for {RecipientName}")))));
            string xlsx = Path.Combine(templates, "Fee.xlsx");
            using (var wb = new XLWorkbook()) { wb.AddWorksheet("Fee").Cell("A1").Value = "{JobNumber}"; wb.SaveAs(xlsx); }
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["JobNumber"] = "25509", ["RecipientName"] = "Ann" };
            string job = Path.Combine(_dir, "25509 Smith St", "Correspondence");

            var result = TemplateFiller.FillCopies(new[] { docx, xlsx }, job, fields);

            Assert.Equal((2, 3, 0), (result.FilesChanged, result.TotalReplacements, result.Errors.Count));
            using (var w = WordprocessingDocument.Open(Path.Combine(job, "Letter.docx"), false))
                Assert.Equal("Job 25509 for Ann", w.MainDocumentPart.Document.Body.InnerText);
            using (var wb = new XLWorkbook(Path.Combine(job, "Fee.xlsx"))) Assert.Equal("25509", wb.Worksheet(1).Cell("A1").GetString());
            using (var wb = new XLWorkbook(xlsx)) Assert.Equal("{JobNumber}", wb.Worksheet(1).Cell("A1").GetString());

            // A second run does not overwrite the filled copies.
            var again = TemplateFiller.FillCopies(new[] { xlsx }, job, new Dictionary<string, string> { ["JobNumber"] = "1" });
            Assert.Single(again.Errors);
            using (var wb = new XLWorkbook(Path.Combine(job, "Fee.xlsx"))) Assert.Equal("25509", wb.Worksheet(1).Cell("A1").GetString());
        }

        // Web fields and custom variables survive an edit and a save with '#' and '|' in values.
        [Theory]
        [InlineData("Zone", "R2", "Lot#1|Plan#SP1|Zone#R2")]
        [InlineData("Plan", "SP#2|B", "Lot#1|Plan#SP\\#2\\|B")]
        [InlineData("lot", "7", "lot#7|Plan#SP1")]
        public void WebFieldsUpsertInPlaceAndRoundTrip(string name, string value, string expected)
        {
            string stored = WebInfoDataHelper.Upsert("Lot#1|Plan#SP1", name, value);
            Assert.Equal(expected, stored);
            Assert.Equal(value, WebInfoDataHelper.Read(stored, name));
            Assert.Null(WebInfoDataHelper.Read(stored, "Council"));
        }

        // The preset custom variables fill only the names the job lacks; the first of a name wins.
        [Fact]
        public void CustomVariablesAreSeededFromThePresets()
        {
            var saved = App._UserPreferences;
            try
            {
                App._UserPreferences = new UserPreferences { CustomVarDefinitions = {
                    new CustomVarDefinition { Name = "Lot", DefaultValue = "1" }, new CustomVarDefinition { Name = "Engineer", DefaultValue = "Bo" },
                    new CustomVarDefinition { Name = "engineer", DefaultValue = "X" }, new CustomVarDefinition { Name = " ", DefaultValue = "Y" } } };
                var ji = new jobInfo { CustomVarData = "Lot#12" };
                RalreNia.SeedCustomVarData(ji);
                Assert.Equal(new[] { ("Lot", "12"), ("Engineer", "Bo") }, WebInfoDataHelper.Decode(ji.CustomVarData));
            }
            finally { App._UserPreferences = saved; }
        }

        // The job's data is saved in <main>/Little Helper/<job>_JobInfo.json and read back from there.
        [Fact]
        public void JobInfoIsSavedInTheJobFolderAndItsQaFolderReadBack()
        {
            RalreNia.SaveProjectJobInfo(new jobInfo { mainFolderPath = _dir, jobNumber = "25509", QAFolderPath = " Q:\\QA ", SubTasks = { new Prompts.SubTaskInfo { DueDate = DateTime.Today } } });
            Assert.Equal("Q:\\QA", RalreNia.TryReadProjectQaFolderPath(_dir, "25509"));
            Assert.Equal("", RalreNia.TryReadProjectQaFolderPath(_dir, "25510"));
            File.WriteAllText(Path.Combine(_dir, "Little Helper", "25510_JobInfo.json"), "{");
            Assert.Equal("", RalreNia.TryReadProjectQaFolderPath(_dir, "25510"));
        }

        // A job found through the folder index gets back what was saved in its folder, and a
        // later save keeps it. getJobInfoFromJobCode itself touches TimeSheetPrompt (a WPF window, which cannot load
        // here), so the test takes the job as StartUpAsync leaves it and reads it back as the lookup then does.
        [Fact]
        public async System.Threading.Tasks.Task JobFoundByTheIndexReadsItsSavedDataBack()
        {
            Dir("root", "2024", "25509 Smith St");
            var cache = new JobFolderCache(new JobFolderCache.Options { Roots = { Path.Combine(_dir, "root") }, MaxDepth = 2, CacheFilePath = Path.Combine(_dir, "cache.json") });
            cache.BuildContainersOnly();
            jobInfo LookUp()
            {
                var ji = new jobInfo { jobNumber = "25509", mainFolderPath = cache.FindOrDedupe("25509"), Valid = true };
                RalreNia.ReadProjectJobInfo(ji);
                return ji;
            }

            var first = LookUp();
            first.WebInfoData = "Lot#12";
            first.jobClient = "Bo Homes";
            first.WhoCategories.Add(new Prompts.WhoCategory { CategoryName = "Builder", Contacts = { new Prompts.WhoContact { DisplayName = "Ann" } } });
            RalreNia.SaveProjectJobInfo(first);
            await DataManager.Default.SaveAsync(Path.Combine(first.mainFolderPath, "Little Helper", "25509_DeltekInfo.json"),
                new Prompts.StructuredProjectPayload { project = { name = "Smith St units" }, client = { name = "Bo Homes Pty" } });

            var again = LookUp();
            Assert.Equal(("Lot#12", "Bo Homes", "Ann"), (again.WebInfoData, again.jobClient, again.WhoCategories.Single().Contacts.Single().DisplayName));
            Assert.Equal(("Smith St units", "Bo Homes Pty"), (again.Project.Name, again.Client.Name));
            again.CustomVarData = "Engineer#Bo";
            RalreNia.SaveProjectJobInfo(again);
            var last = LookUp();
            Assert.Equal(("Lot#12", "Engineer#Bo", 1), (last.WebInfoData, last.CustomVarData, last.WhoCategories.Count));
        }

        // The placeholders and branded HTML the Outlook step receives.
        [Fact]
        public void EmailPlaceholdersFillBothBracketStylesAndJobFieldsWinOverWebFields()
        {
            var ji = new jobInfo { jobNumber = "25509", jobAddress = "1 Smith St", WebInfoData = "JobNumber#WRONG|Lot#12", CustomVarData = "Lot#99|Engineer#Bo" };
            var tokens = PlaceholderBuilder.FromJob(ji, includeUserInfo: false);

            Assert.Equal("25509 at 1 Smith St, lot 12 by Bo {Nope}",
                PlaceholderBuilder.ApplyPlaceholders("{JobNumber} at [JobAddress], lot {Lot} by {Engineer} {Nope}", tokens));

            string html = RalreNia.BuildBrandedEmailShell("A & B", null, "<b>body</b>", showFooter: false);
            Assert.Contains("A &amp; B", html);
            Assert.Contains("<b>body</b>", html);
            Assert.DoesNotContain("generated by Little Helper", html);
            Assert.Contains("generated by Little Helper", RalreNia.BuildBrandedEmailShell("t", "s", ""));
        }
    }
}

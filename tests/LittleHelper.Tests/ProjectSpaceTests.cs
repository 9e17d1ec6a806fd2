/*
 * Tests the geographic lookups of QLDGlobeHandler, the folder-wide placeholder filling of
 * TemplateFiller, the job cost figures and the commit of an incoming-drawings catalogue. Most
 * lookup tests give the handler an HttpClient over FakeHandler. Each call then gets a fixed JSON
 * body, and the test can read back the query it sent. The folder tests build real Word, Excel and
 * PDF files in temporary directories, the PDF through the Pdf helper, and reopen them to check the
 * written values. The catalogue test saves and loads through DataManager.Default before it plans
 * and executes the commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LittleHelper.Scripts;
using Xunit;

namespace LittleHelper.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another, so classes in "App state" don't
    /// race on statics such as App._UserPreferences, which the folder test swaps.
    /// </summary>
    [Collection("App state")]
    public class ProjectSpaceTests
    {
        /// <summary>Answers every request with the given status and body and keeps the asked address.</summary>
        private sealed class FakeHandler : HttpMessageHandler
        {
            /// <summary>
            /// The status and body are fixed at construction and returned for every request,
            /// whatever its address.
            /// </summary>
            private readonly HttpStatusCode _status; private readonly string _body;
            /// <summary>
            /// Stored unescaped so assertions can match the where clause as plain text, with its
            /// spaces, quotes and percent signs decoded.
            /// </summary>
            public string LastUrl;
            public FakeHandler(string body, HttpStatusCode status = HttpStatusCode.OK) { _body = body; _status = status; }
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                LastUrl = Uri.UnescapeDataString(request.RequestUri.ToString());
                return Task.FromResult(new HttpResponseMessage(_status) { Content = new StringContent(_body) });
            }
        }

        /// <summary>
        /// Builds a handler over a fresh FakeHandler and hands that fake back through h, so a test
        /// can inspect LastUrl after the call.
        /// </summary>
        private static QLDGlobeHandler Geo(string body, out FakeHandler h, HttpStatusCode status = HttpStatusCode.OK)
            => new QLDGlobeHandler(new HttpClient(h = new FakeHandler(body, status)));

        [Fact]
        public async Task LookupReadsCouncilLotPlanAndPostcodeAnswers()
        {
            // The numeric lga_code 3100 comes back as the string "3100" in CouncilCode.
            var council = await Geo("{\"features\":[{\"attributes\":{\"lga\":\"Brisbane City\",\"lga_code\":3100}}]}", out _).GetCouncilFromPointAsync(-27.47, 153.02);
            Assert.Equal(("Brisbane City", "3100"), (council.Council, council.CouncilCode));
            // With lotplan null, the combined value is built from lot and plan: "21" and "SP12345"
            // give "21/SP12345".
            var lot = await Geo("{\"features\":[{\"attributes\":{\"lot\":\"21\",\"plan\":\"SP12345\",\"lotplan\":null}}]}", out _).GetLotPlanFromPointAsync(-27.47, 153.02);
            Assert.Equal(("21/SP12345", "21", "SP12345"), (lot.LotPlan, lot.Lot, lot.Plan));
            // Only the leading four digits of pc_pid are kept, so "4000 Brisbane" gives "4000";
            // without them the lookup fails, as PostcodeWithoutFourDigitsFails shows.
            var pc = await Geo("{\"features\":[{\"attributes\":{\"pc_pid\":\"4000 Brisbane\"}}]}", out _).GetPostcodeFromPointAsync(-27.47, 153.02);
            Assert.Equal("4000", pc.Postcode);
        }

        /// <summary>
        /// An empty features array and a body with no features key give the same error; a feature
        /// whose lga is empty gives a different one.
        /// </summary>
        [Theory]
        [InlineData("{\"features\":[]}", "No council boundary found for this location.")]
        [InlineData("{}", "No council boundary found for this location.")]
        [InlineData("{\"features\":[{\"attributes\":{\"lga\":\"\"}}]}", "Council lookup returned no LGA name.")]
        public async Task CouncilLookupFailsWithoutAName(string body, string error)
        {
            var r = await Geo(body, out _).GetCouncilFromPointAsync(-27, 153);
            Assert.False(r.Success);
            Assert.Equal(error, r.Error);
        }

        [Fact]
        public async Task PostcodeWithoutFourDigitsFails()
        {
            var r = await Geo("{\"features\":[{\"attributes\":{\"pc_pid\":\"Brisbane\"}}]}", out _).GetPostcodeFromPointAsync(-27, 153);
            Assert.Equal("Unexpected pc_pid format: Brisbane", r.Error);
        }

        /// <summary>
        /// A full street address is split into number, name, type and locality: "St" is asked as
        /// 'STREET', and name and locality are upper-cased. Text that can't be split that way falls
        /// back to a LIKE over the whole address, with the comma dropped, letters upper-cased and
        /// the apostrophe doubled to O''NEIL for the SQL literal.
        /// </summary>
        [Theory]
        [InlineData("12 Smith St, Brisbane City, QLD 4000", "street_number = '12' AND UPPER(street_name) = 'SMITH' AND UPPER(street_type) = 'STREET' AND UPPER(locality) = 'BRISBANE CITY'")]
        [InlineData("O'Neil Park, Brisbane", "UPPER(address) LIKE '%O''NEIL PARK BRISBANE%'")]
        public async Task AddressLookupAsksByPartsOrByLikeAndReadsCoordinates(string address, string where)
        {
            var r = await Geo("{\"features\":[{\"attributes\":{\"latitude\":-27.5,\"longitude\":153.1,\"lotplan\":\"3RP1\",\"address\":\"12 SMITH STREET\"}}]}", out var h)
                .GetCoordinatesFromAddressAsync(address);
            Assert.Contains(where, h.LastUrl);
            Assert.Equal((-27.5, 153.1, "3RP1"), (r.Latitude, r.Longitude, r.LotPlan));
        }

        [Fact]
        public async Task LookupAgainstTheStandInFindsTheDataFilesParcelOnly()
        {
            // The value is read only for its side effect, before the default-constructed handler
            // makes any request.
            _ = StartTests.StandIn.Value;
            var geo = new QLDGlobeHandler();
            var a = await geo.GetCoordinatesFromAddressAsync("5 Bluegum Ct, Toowong, QLD 4066");
            var council = await geo.GetCouncilFromPointAsync(a.Latitude, a.Longitude);
            var lot = await geo.GetLotPlanFromPointAsync(a.Latitude, a.Longitude);
            var pc = await geo.GetPostcodeFromPointAsync(a.Latitude, a.Longitude);
            Assert.Equal(("Brisbane City", "5RP900205", "4066"), (council.Council, lot.LotPlan, pc.Postcode));
            // Another number in the same street matches nothing, so only the parcel at number 5 is
            // found.
            var none = await geo.GetCoordinatesFromAddressAsync("7 Bluegum Ct, Toowong, QLD 4066");
            Assert.Equal("No address match found in QLD address layer.", none.Error);
        }

        [Fact]
        public async Task ServiceErrorThrows()
        {
            // An empty body with status 500 throws HttpRequestException instead of returning a
            // failed result.
            await Assert.ThrowsAsync<HttpRequestException>(() => Geo("", out _, HttpStatusCode.InternalServerError).GetLotPlanFromPointAsync(-27, 153));
        }

        /// <summary>
        /// The text must start with two comma-separated numbers: a third value is ignored, a single
        /// number fails, and street text or an empty string fails.
        /// </summary>
        [Theory]
        [InlineData("-27.47, 153.02", true, -27.47, 153.02)]
        [InlineData("-27.47,153.02,9", true, -27.47, 153.02)]
        [InlineData("-27.47", false, 0, 0)]
        [InlineData("12 Smith St, Brisbane", false, 0, 0)]
        [InlineData("", false, 0, 0)]
        public void TryParseLatLonTakesTwoInvariantNumbers(string input, bool ok, double lat, double lon)
        {
            Assert.Equal(ok, QLDGlobeHandler.TryParseLatLon(input, out var la, out var lo));
            if (ok) Assert.Equal((lat, lon), (la, lo));
        }

        // Set up the job folder: the job's and the user's values go into every Word, Excel and PDF file below it.
        [Fact]
        public void SetUpJobFolderFillsWordExcelAndPdfFilesBelowIt()
        {
            // The Word file sits at the top and the Excel and PDF files in a QA subfolder, so the
            // walk has to descend.
            var dir = Directory.CreateTempSubdirectory().FullName;
            var qa = Directory.CreateDirectory(Path.Combine(dir, "QA")).FullName;
            string docx = Path.Combine(dir, "a.docx"), xlsx = Path.Combine(qa, "b.xlsx"), pdf = Path.Combine(qa, "c.pdf");
            using (var d = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                (d.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Job {JobNumber} by {MyName} {Unknown}")))))).Save();
            using (var wb = new XLWorkbook()) { wb.AddWorksheet("S").Cell(1, 1).Value = "{JobNumber} {JobName}"; wb.SaveAs(xlsx); }
            File.WriteAllBytes(pdf, Pdf("/Type /Annot /Subtype /FreeText /Rect [0 0 100 20] /Contents ({JobNumber})"));
            // A lock file named like a Word document but holding plain text; Errors staying at
            // zero shows it isn't treated as a document to fill.
            File.WriteAllText(Path.Combine(dir, "~$a.docx"), "Word's lock file");
            // App._UserPreferences is shared by tests; finally puts the saved value back even when
            // an assertion fails.
            var saved = App._UserPreferences;
            try
            {
                App._UserPreferences = new UserPreferences { ContactNameFull = "Kim Lee" };
                var r = TemplateFiller.ProcessFolder(new jobInfo { mainFolderPath = dir, jobNumber = "J123", jobName = "Shed" });
                // Five replacements across three changed files: JobNumber and MyName in the Word
                // file ({Unknown} stays), JobNumber and JobName in the cell, and JobNumber in the
                // PDF annotation.
                Assert.Equal((3, 5, 0), (r.FilesChanged, r.TotalReplacements, r.Errors.Count));
            }
            finally { App._UserPreferences = saved; }
            using (var d = WordprocessingDocument.Open(docx, false)) Assert.Equal("Job J123 by Kim Lee {Unknown}", d.MainDocumentPart.Document.Body.InnerText);
            using (var wb = new XLWorkbook(xlsx)) Assert.Equal("J123 Shed", wb.Worksheet(1).Cell(1, 1).GetString());
            Assert.Contains("(J123)", Encoding.Latin1.GetString(File.ReadAllBytes(pdf)));
            Assert.True(File.Exists(docx + ".bak"));
        }

        [Fact]
        public void ProcessFolderRefusesNoJobOrAMissingFolder()
        {
            // A null job throws ArgumentNullException; a job whose folder doesn't exist throws
            // DirectoryNotFoundException.
            Assert.Throws<ArgumentNullException>(() => TemplateFiller.ProcessFolder(null));
            Assert.Throws<DirectoryNotFoundException>(() => TemplateFiller.ProcessFolder(new jobInfo { mainFolderPath = "/no/such/folder" }));
        }

        /// <summary>A one-page PDF whose page carries one annotation with the given dictionary body.</summary>
        private static byte[] Pdf(string annot)
        {
            // Objects are numbered from 1 in array order, so "2 0 R" is the Pages node, "3 0 R"
            // the page and "4 0 R" the annotation.
            var objs = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots [4 0 R] >>", "<< " + annot + " >>" };
            var sb = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            // Each offset is sb.Length taken before the object is appended. This equals its byte
            // offset because every character is written as one Latin1 byte.
            for (int i = 0; i < objs.Length; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
            int xref = sb.Length;
            // The table starts at object 0, the free-list head, so it has objs.Length + 1 entries;
            // each entry is ten digits, a space, five digits, a space, a type letter and a
            // two-character end, 20 bytes.
            sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
            // startxref gives the byte offset of the xref keyword, taken before the table was
            // appended, and /Size matches the entry count.
            sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.Latin1.GetBytes(sb.ToString());
        }

        [Fact]
        public void CostOfBookedTimeUsesEachResourcesRateAgainstTheForecastFee()
        {
            // Hours: 10 + 2 + 3 = 15, counting the 3 hours of "gone", which has no resource
            // record. Cost: 10 × 100 + 2 × 50 = 1100, so hours without a rate add nothing to cost.
            // The fee of 1500 comes from one allocation of 2 days at 100 an hour.
            var log = new[] { new TimesheetLogRecord { ResourceId = "a", TotalHours = 10 }, new TimesheetLogRecord { ResourceId = "b", TotalHours = 2 },
                              new TimesheetLogRecord { ResourceId = "gone", TotalHours = 3 } };
            var res = new[] { new ResourceRecord { Id = "a", HourlyRate = 100 }, new ResourceRecord { Id = "b", HourlyRate = 50 } };
            var fc = new ForecastData();
            fc.Phases.Add(new ForecastPhase { SubPhases = { new ForecastSubPhase { Allocations = { new ForecastAllocation { Days = 2, HourlyRate = 100 } } } } });

            Assert.Equal((15.0, 1100.0, 1500.0), Prompts.JobCost.Figures(log, res, fc));
            // Without a forecast the fee is zero, not an exception.
            Assert.Equal(0.0, Prompts.JobCost.Figures(log, res, null).ForecastFee);
        }

        // TimeSheetPrompt's catalogue load and save are a Window's statics that can't load here; they keep the
        // catalogue with DataManager.Default at <main>/Little Helper/<job>_IncomingCatalog.json, as below.
        [Fact]
        public async Task SavedCatalogueCommitsItsCurrentFilesIntoTagFolders()
        {
            // The dated issue folder holds the new files; Current holds an old top-level file and
            // a Keep subfolder with its own file.
            var root = Directory.CreateTempSubdirectory().FullName;
            var dated = Path.Combine(root, "Architectural", "240105 Issue A");
            Directory.CreateDirectory(dated);
            File.WriteAllText(Path.Combine(dated, "A101.pdf"), "a");
            File.WriteAllText(Path.Combine(dated, "A102.pdf"), "b");
            Directory.CreateDirectory(Path.Combine(root, "Current", "Keep"));
            File.WriteAllText(Path.Combine(root, "Current", "Old.pdf"), "old");
            File.WriteAllText(Path.Combine(root, "Current", "Keep", "Sub.pdf"), "sub");
            // A101 has no tag and goes to Current; A102 is tagged Rev and goes to a "Current Rev"
            // folder beside it.
            var cat = new LittleHelper.Data.IncomingCatalog { JobNumber = "J1", Categories = { new LittleHelper.Data.IncomingCategory {
                CategoryName = "Arch", SourceFolderPath = root, Tags = { "Rev" }, CurrentFiles = {
                    new LittleHelper.Data.CurrentFileEntry { SourceFilePath = Path.Combine(dated, "A101.pdf") },
                    new LittleHelper.Data.CurrentFileEntry { SourceFilePath = Path.Combine(dated, "A102.pdf"), Tag = "Rev" } } } } };
            var path = Path.Combine(root, "Little Helper", "J1_IncomingCatalog.json");
            await DataManager.Default.SaveAsync(path, cat);
            var loaded = (await DataManager.Default.LoadAsync<LittleHelper.Data.IncomingCatalog>(path)).Categories[0];
            // Matching CategoryId shows the id survives the JSON round trip.
            Assert.Equal(cat.Categories[0].CategoryId, loaded.CategoryId);

            var plan = Prompts.IncomingCommit.BuildCommitPlan(loaded, out var warnings);
            Assert.Empty(warnings);
            // Entries are sorted by whether they start with 'C', which puts the delete first, and
            // then by text, so the plan's own order doesn't matter.
            Assert.Equal(new[] { "Delete Old.pdf", "Copy A101.pdf", "Copy A102.pdf" },
                plan.ConvertAll(a => a.ActionType + " " + Path.GetFileName(a.DestFilePath)).OrderBy(x => x[0] == 'C').ThenBy(x => x));
            // A null second argument is accepted, and no failures come back.
            Assert.Empty(Prompts.IncomingCommit.ExecuteCommitPlan(plan, null));
            Assert.True(File.Exists(Path.Combine(root, "Current", "A101.pdf")) && File.Exists(Path.Combine(root, "Current Rev", "A102.pdf")));
            Assert.False(File.Exists(Path.Combine(root, "Current", "Old.pdf")));
            // Only top-level files of Current are removed; files in its subfolders stay.
            Assert.True(File.Exists(Path.Combine(root, "Current", "Keep", "Sub.pdf")));
            // Once the files are in place a fresh plan is empty, so a second commit does nothing.
            Assert.Empty(Prompts.IncomingCommit.BuildCommitPlan(loaded, out _));
        }

        [Fact]
        public void CommitPlanWarnsWithoutARootAndExecuteReportsFailures()
        {
            // A missing source folder yields no actions and one warning.
            Assert.Empty(Prompts.IncomingCommit.BuildCommitPlan(new LittleHelper.Data.IncomingCategory { SourceFolderPath = "/no/such" }, out var warnings));
            Assert.Single(warnings);
            var dir = Directory.CreateTempSubdirectory().FullName;
            // Copying from a missing source reports one failure led by the file name; deleting a
            // file that isn't there adds none.
            var failures = Prompts.IncomingCommit.ExecuteCommitPlan(new List<Prompts.CommitAction> {
                new Prompts.CommitAction { ActionType = Prompts.CommitActionType.Copy, SourceFilePath = Path.Combine(dir, "gone.pdf"), DestFilePath = Path.Combine(dir, "Current", "gone.pdf") },
                new Prompts.CommitAction { ActionType = Prompts.CommitActionType.Delete, DestFilePath = Path.Combine(dir, "never.pdf") } }, null);
            Assert.StartsWith("gone.pdf: ", Assert.Single(failures));
        }
    }
}

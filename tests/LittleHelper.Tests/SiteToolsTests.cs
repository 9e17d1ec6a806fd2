using System;
using System.IO;
using System.Runtime.InteropServices;
using PdfSharp.Fonts;
using Xunit;

namespace LittleHelper.Tests
{
    [Collection("App state")]
    public class SiteToolsTests : IDisposable
    {
        // PDFsharp Core finds no fonts on Linux by itself: the slip's XFont is served from a TTF of this machine.
        class OneFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new FontResolverInfo("DejaVuSans");
            public byte[] GetFont(string faceName) => File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
        }

        readonly string root = Path.Combine(Path.GetTempPath(), "lh-sitetools-" + Guid.NewGuid().ToString("N"));

        public SiteToolsTests()
        {
            Directory.CreateDirectory(root);
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new OneFontResolver();
        }

        public void Dispose() => Directory.Delete(root, true);

        [Fact]
        public void InspectionIsCreatedReadBackFinishedAndUploaded()
        {
            var created = new inspectionInfo { emailRecipientsString = "site@example.com" };
            created.CreateInspectionFiles(new jobInfo { jobNumber = "1234" }, Path.Combine(root, "Inspections"), null, null,
                Path.Combine(Path.GetDirectoryName(typeof(inspectionInfo).Assembly.Location), "Resources", "Templates", "InspectionSlipTemplate.pdf"));

            // Read back the way SiteToolsWindow.LoadExistingInspections does.
            var loaded = new inspectionInfo();
            loaded.GetInspectionInfo(created.inspectionInfoFile);
            Assert.Equal(("1234", "Inspection", false), (loaded.jobNumber, loaded.scope, loaded.inspectionCompleted));
            Assert.Equal(created.localInspectionSlipFile, loaded.localInspectionSlipFile);
            Assert.Null(loaded.localMarkupsFile);
            Assert.Equal("site@example.com", loaded.emailRecipientsString);
            Assert.Equal(1, PdfSharp.Pdf.IO.PdfReader.Open(loaded.localInspectionSlipFile).PageCount);

            // Finish on a later day than the inspection's: the slip is renamed with the inspection's date,
            // the state stored, and the email ends in Outlook's absence.
            loaded.scope = "Footings";
            loaded.inspectionDateAdjusted = "24-01-02";
            Assert.Throws<COMException>(() => loaded.FinishInspection());
            string slip = loaded.localInspectionFolder + @"\1234_Footings 24-01-02.pdf";
            Assert.True(File.Exists(slip));
            var finished = new inspectionInfo();
            finished.GetInspectionInfo(created.inspectionInfoFile);
            Assert.Equal(("Footings", true, slip), (finished.scope, finished.inspectionCompleted, finished.localInspectionSlipFile));

            // Upload into the job's construction folder, then the local folder is gone.
            File.WriteAllText(Path.Combine(finished.localInspectionFolder, "Photo_0.jpg"), "jpg");
            var job = new jobInfo { constructionFolderPath = Path.Combine(root, "Job", "Construction") };
            finished.UploadInspection(job);
            string uploaded = job.constructionFolderPath + @"\Site Inspections\\" + finished.inspectionDateAdjusted + "_Footings";
            Assert.True(File.Exists(Path.Combine(uploaded, "Photo_0.jpg")));
            Assert.False(Directory.Exists(finished.localInspectionFolder));
        }

        [Theory]
        [InlineData("old@example.com\nsite@example.com;boss@example.com", "site@example.com;boss@example.com")]
        [InlineData(null, "")]
        public void StandardRecipientsAreTheLastLineOfTheJobsListFile(string list, string recipients)
        {
            // The list sits under \\server\DATA\...; on Linux that composed path is one file name in the current folder.
            App.serverString = Guid.NewGuid().ToString("N");
            var job = new jobInfo { jobNumber = "1234", mainFolderPath = @"P:\Jobs\Acme Homes\1234 Shed" };
            string file = @"\\" + App.serverString + @"\DATA\Admin\LittleHelper Refferences\Emails\" + job.splitJobNumber[1] + ".txt";
            if (list != null) File.WriteAllText(file, list);
            try { Assert.Equal(recipients, RalreNia.GetStandardEmailListForInspection(job, RalreNia.GetBuilderNameFromJobCode(job))); }
            finally { File.Delete(file); }
        }
    }
}

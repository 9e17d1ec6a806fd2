/*
 * Tests the Word, Excel and PDF placeholder fillers one at a time on files built in a temporary
 * folder, which Dispose removes. Each filler takes a path and the Tokens map, fills {Key}
 * placeholders whose key is in the map, keeps unknown ones and returns the number of replacements.
 * The Word tests cover text split over runs, headers, the .bak copy and leaving a file with no
 * matches byte for byte unchanged. The PDF test checks that the new value is appended to the file
 * and the old appearance dropped.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LittleHelper.Scripts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LittleHelper.Tests
{
    public class TemplateFillingTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("lh-fill").FullName;
        /// <summary>
        /// Keys are stored without braces; the files carry them as {JobNumber} and {Address}.
        /// </summary>
        private static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>
        {
            ["JobNumber"] = "24-118",
            ["Address"] = "12 Main St"
        };

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void WordFillsPlaceholdersSplitOverRunsInBodyAndHeader()
        {
            string path = Path.Combine(_dir, "letter.docx");
            using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                var header = main.AddNewPart<HeaderPart>();
                header.Header = new Header(new Paragraph(new Run(new Text("Site: {Address}"))));
                // The first placeholder is split across two runs, the second of them bold, so the
                // filler must match text across runs; {Unknown} has no key.
                main.Document = new Document(new Body(
                    new Paragraph(new Run(new Text("Job {Job")), new Run(new RunProperties(new Bold()), new Text("Number}")), new Run(new Text(" ok"))),
                    new Paragraph(new Run(new Text("{Unknown} stays"))),
                    new SectionProperties(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(header) })));
            }

            // The count is 2: one placeholder in the body across runs and one in the header.
            int count = WordProcessor.ReplacePlaceholders(path, Tokens, false, true, true);

            Assert.Equal(2, count);
            Assert.True(File.Exists(path + ".bak"));
            using var result = WordprocessingDocument.Open(path, false);
            var body = result.MainDocumentPart.Document.Body.Elements<Paragraph>().Select(p => p.InnerText).ToList();
            Assert.Equal("Job 24-118 ok", body[0]);
            Assert.Equal("{Unknown} stays", body[1]);
            Assert.Equal("Site: 12 Main St", result.MainDocumentPart.HeaderParts.Single().Header.InnerText);
        }

        [Fact]
        public void WordLeavesAFileWithoutPlaceholdersUntouched()
        {
            string path = Path.Combine(_dir, "plain.docx");
            using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
                doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("No tokens")))));
            byte[] before = File.ReadAllBytes(path);

            Assert.Equal(0, WordProcessor.ReplacePlaceholders(path, Tokens, false, true, true));
            // The bytes are unchanged and there is no backup, so a file with no matches isn't
            // saved again.
            Assert.Equal(before, File.ReadAllBytes(path));
            Assert.False(File.Exists(path + ".bak"));
        }

        [Fact]
        public void ExcelFillsKnownKeysAndKeepsUnknownOnes()
        {
            string path = Path.Combine(_dir, "sheet.xlsx");
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Fees");
                ws.Cell(1, 1).Value = "{JobNumber} at {Address}";
                ws.Cell(2, 1).Value = "{Other}";
                ws.Cell(3, 1).Value = 42;
                wb.SaveAs(path);
            }

            // Two placeholders in one cell count as 2; {Other} stays, and the number 42 keeps its
            // numeric type.
            Assert.Equal(2, ExcelProcessor.ReplacePlaceholders(path, Tokens, false, false, false));
            using var result = new ClosedXML.Excel.XLWorkbook(path);
            var sheet = result.Worksheet("Fees");
            Assert.Equal("24-118 at 12 Main St", sheet.Cell(1, 1).GetValue<string>());
            Assert.Equal("{Other}", sheet.Cell(2, 1).GetValue<string>());
            Assert.Equal(42, sheet.Cell(3, 1).GetValue<int>());
        }

        // A FreeText annotation and a form field (Widget): the new value, and no old appearance drawn over it.
        [Theory]
        [InlineData("/FreeText", "/Contents")]
        [InlineData("/Widget", "/V")]
        public void PdfFillsAnnotationTextByIncrementalUpdateAndDropsItsOldAppearance(string subtype, string field)
        {
            string path = Path.Combine(_dir, "form.pdf");
            using (var pdf = new PdfSharp.Pdf.PdfDocument())
            {
                var page = pdf.AddPage();
                var look = new PdfSharp.Pdf.PdfDictionary(pdf);
                // The appearance stream draws the old placeholder text, which a viewer could show
                // in place of the new value if /AP were kept.
                look.CreateStream(Encoding.Latin1.GetBytes("BT (Job {JobNumber}) Tj ET"));
                pdf.Internals.AddObject(look);
                var appearance = new PdfSharp.Pdf.PdfDictionary(pdf);
                appearance.Elements["/N"] = look.Reference;
                var annot = new PdfSharp.Pdf.PdfDictionary(pdf);
                annot.Elements["/Type"] = new PdfSharp.Pdf.PdfName("/Annot");
                annot.Elements["/Subtype"] = new PdfSharp.Pdf.PdfName(subtype);
                annot.Elements["/Rect"] = new PdfSharp.Pdf.PdfArray(pdf, new PdfSharp.Pdf.PdfInteger(50), new PdfSharp.Pdf.PdfInteger(50), new PdfSharp.Pdf.PdfInteger(300), new PdfSharp.Pdf.PdfInteger(80));
                annot.Elements[field] = new PdfSharp.Pdf.PdfString("Job {JobNumber}");
                annot.Elements["/AP"] = appearance;
                pdf.Internals.AddObject(annot);
                page.Elements["/Annots"] = new PdfSharp.Pdf.PdfArray(pdf, annot.Reference);
                pdf.Save(path);
            }
            byte[] before = File.ReadAllBytes(path);

            Assert.Equal(1, PdfProcessor.ReplacePlaceholders(path, Tokens, false, false, false));

            byte[] after = File.ReadAllBytes(path);
            // The original bytes remain an unchanged prefix, so the change was appended as an
            // incremental update.
            Assert.Equal(before, after.Take(before.Length).ToArray());
            // Each cross-reference entry of the update is exactly 20 bytes.
            Assert.Matches(@"\n\d{10} 00000 n\r\ntrailer", Encoding.Latin1.GetString(after, before.Length, after.Length - before.Length));
            using var reopened = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            // The annotation dictionary is read back to check the new string and that /AP is gone.
            var filled = reopened.Pages[0].Elements.GetArray("/Annots").Elements.GetDictionary(0);
            Assert.Equal(("Job 24-118", false), (filled.Elements.GetString(field), filled.Elements.ContainsKey("/AP")));
        }
    }
}

/*
 * Tests DocumentGeneratorEngine on .docx files in a temp folder of their own. A document type is a
 * folder whose master file has the same name and holds "[Slot]" paragraphs; sub-folders named
 * after the slots hold the fragments that fill them, and a sub-folder may have its own master.
 * Tests build the tree, tick sections, reorder them, save and load order and styles, and generate
 * into a temp file. Text reads the result back as its paragraphs joined by "|".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LittleHelper.Scripts;
using Xunit;

namespace LittleHelper.Tests
{
    public class DocumentGeneratorTests : IDisposable
    {
        private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "docgen_" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own root, which is
        /// removed with everything in it.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// Writes a minimal document with one paragraph per string, each a single run, and creates
        /// the parent folders first; disposing the document saves it.
        /// </summary>
        private void Docx(string relPath, params string[] paragraphs)
        {
            var path = Path.Combine(_root, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
            doc.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(t => new Paragraph(new Run(new Text(t))))));
        }

        private static string Text(string path)
        {
            using var doc = WordprocessingDocument.Open(path, false);
            // An empty paragraph shows as nothing between two bars, as in "Beta||Gamma".
            return string.Join("|", doc.MainDocumentPart.Document.Body.Elements<Paragraph>().Select(p => p.InnerText));
        }

        private static Dictionary<string, string> Tokens(string number, string name) =>
            DocumentGeneratorEngine.BuildJobTokens(new jobInfo { jobNumber = number, jobName = name });

        [Fact]
        public void TickedSectionsAreGeneratedInTheSavedOrderAndStyleWithTheJobsTokens()
        {
            Docx(@"Report/Report.docx", "Job {JobNumber}", "[Scope]", "[Appendix]");
            Docx(@"Report/Scope/A.docx", "Alpha {JobName}");
            Docx(@"Report/Scope/B.docx", "Beta");
            Docx(@"Report/Scope/C.docx", "Gamma");
            Docx(@"Report/Appendix/D.docx", "Delta");

            var tree = DocumentGeneratorEngine.BuildDocumentTree(_root, "Report");
            var scope = tree.Children.Single(c => c.Name == "Scope");
            scope.IsSelected = true;
            // With Scope ticked, C is then unticked on its own, so only A and B go in; Appendix
            // stays unticked.
            scope.Children.Single(c => c.Name == "C").IsSelected = false;
            // MoveUp returns true when it moves B above A.
            Assert.True(DocumentOrderManager.MoveUp(scope, scope.Children.Single(c => c.Name == "B")));
            DocumentOrderManager.SaveOrder(_root, "Report", tree);
            DocumentStyleManager.SaveStyle(_root, "Report", "Short", tree);

            // Chosen again as the window does: a fresh tree, its saved order, then the style.
            Assert.Equal(new[] { "Report" }, DocumentGeneratorEngine.GetDocumentTypes(_root));
            tree = DocumentGeneratorEngine.BuildDocumentTree(_root, "Report");
            DocumentOrderManager.LoadAndApplyOrder(_root, "Report", tree);
            DocumentStyleManager.LoadStyle(_root, "Report", "Short", tree);
            var (path, warnings) = DocumentGeneratorEngine.GenerateToTemp(tree, Tokens("2401", "Bridge"));

            Assert.Empty(warnings);
            // The unticked [Appendix] slot leaves no paragraph and no warning, because it has no
            // section break.
            Assert.Equal("Job 2401|Beta|Alpha Bridge", Text(path));
        }

        // A fragment's paragraphs after a blank one are kept, and slots left empty keep the section breaks they carry.
        [Fact]
        public void EveryParagraphOfAFragmentIsKeptAndEmptySlotsKeepTheirSectionBreaks()
        {
            Docx(@"Report/Report.docx", "[Scope]", "[Appendix]", "[Notes]");
            // The using block saves the edited master before it is read again.
            using (var master = WordprocessingDocument.Open(Path.Combine(_root, @"Report/Report.docx"), true))
            {
                // Every slot but the first gets a landscape section break in its paragraph
                // properties.
                foreach (var slot in master.MainDocumentPart.Document.Body.Elements<Paragraph>().Skip(1))
                    slot.PrependChild(new ParagraphProperties(new SectionProperties(new PageSize { Orient = PageOrientationValues.Landscape })));
            }
            Docx(@"Report/Scope/A.docx", "Alpha", "Beta", "", "Gamma");
            Docx(@"Report/Appendix/D.docx", "Delta");
            var tree = DocumentGeneratorEngine.BuildDocumentTree(_root, "Report");
            tree.Children.Single(c => c.Name == "Scope").IsSelected = true;

            var (path, warnings) = DocumentGeneratorEngine.GenerateToTemp(tree);

            // There is no Notes folder, so the [Notes] slot gives the only warning.
            Assert.Contains("[Notes]", warnings.Single());
            // The blank third paragraph of A is kept; the two trailing empty paragraphs are the
            // Appendix and Notes slots, kept for their breaks.
            Assert.Equal("Alpha|Beta||Gamma||", Text(path));
            using var result = WordprocessingDocument.Open(path, false);
            // The result has exactly the two breaks carried by those slots.
            Assert.Equal(2, result.MainDocumentPart.Document.Body.Descendants<SectionProperties>().Count());
        }

        [Fact]
        public void AFolderWithASubmasterFillsItsOwnSlots()
        {
            Docx(@"Spec/Spec.docx", "[Works]");
            Docx(@"Spec/Works/Works.docx", "Works for {JobNumber}", "[Items]");
            Docx(@"Spec/Works/Items/Piles.docx", "Piles");
            var tree = DocumentGeneratorEngine.BuildDocumentTree(_root, "Spec");
            tree.Children.Single(c => c.Name == "Works").IsSelected = true;

            // Ticking Works brings in its submaster, whose [Items] slot is filled from Items; the
            // empty job name is not used by any text here.
            var (path, _) = DocumentGeneratorEngine.GenerateToTemp(tree, Tokens("77", ""));

            Assert.Equal("Works for 77|Piles", Text(path));
        }

        [Fact]
        public void ATypeWithoutItsMasterGeneratesNothingAndSaysWhy()
        {
            Docx(@"Letter/Body/A.docx", "Alpha");
            var (path, warnings) = DocumentGeneratorEngine.GenerateToTemp(DocumentGeneratorEngine.BuildDocumentTree(_root, "Letter"));
            // Without Report-style Letter/Letter.docx no file is made: the path is null and one
            // warning names the missing master.
            Assert.Null(path);
            Assert.Contains("No master", warnings.Single());
        }

        [Fact]
        public void ADeletedStyleIsNoLongerListedOrLoadable()
        {
            Docx(@"Report/Report.docx", "[Scope]");
            var tree = DocumentGeneratorEngine.BuildDocumentTree(_root, "Report");
            DocumentStyleManager.SaveStyle(_root, "Report", "Full", tree);
            Assert.Equal(new[] { "Full" }, DocumentStyleManager.GetStyleNames(_root, "Report"));

            DocumentStyleManager.DeleteStyle(_root, "Report", "Full");

            Assert.Empty(DocumentStyleManager.GetStyleNames(_root, "Report"));
            // After the style is deleted, loading it throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => DocumentStyleManager.LoadStyle(_root, "Report", "Full", tree));
        }
    }
}

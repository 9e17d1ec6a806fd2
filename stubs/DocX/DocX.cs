// Replacement for the DocX package (Xceed.Words.NET, Xceed.Document.NET), which the registry does not serve.
// Works over DocumentFormat.OpenXml: the .docx is edited in memory and written back on Save/SaveAs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
namespace Xceed.Document.NET
{
    /// <summary>
    /// Only SubsetMatch is defined, while Xceed's MatchFormattingOptions also has ExactMatch, and
    /// ReplaceText here never reads FormattingToMatchOptions, so the setting has no effect.
    /// </summary>
    public enum MatchFormattingOptions { SubsetMatch }
    public class StringReplaceTextOptions { public string SearchValue { get; set; } public string NewValue { get; set; } public RegexOptions RegExOptions { get; set; } public MatchFormattingOptions FormattingToMatchOptions { get; set; } }

    public class Paragraph
    {
        private readonly W.Paragraph _p;
        internal Paragraph(W.Paragraph p) { _p = p; }

        internal static IList<Paragraph> ListOf(OpenXmlElement root) =>
            root == null ? new List<Paragraph>() : root.Descendants<W.Paragraph>().Select(p => new Paragraph(p)).ToList();

        // The w:t elements of this paragraph itself (not of paragraphs nested in text boxes).
        private List<W.Text> Texts() =>
            _p.Descendants<W.Text>().Where(t => t.Ancestors<W.Paragraph>().FirstOrDefault() == _p).ToList();

        public string Text => string.Concat(Texts().Select(t => t.Text));

        // Replaces every match, also where Word split it over several runs: the new text goes into the
        // first w:t the match touches, and the matched characters are cut from the other w:t elements.
        public bool ReplaceText(StringReplaceTextOptions options)
        {
            if (options == null || string.IsNullOrEmpty(options.SearchValue)) return false;
            var texts = Texts();
            var parts = texts.Select(t => t.Text ?? "").ToArray();
            var starts = new int[parts.Length];
            for (int i = 1; i < parts.Length; i++) starts[i] = starts[i - 1] + parts[i - 1].Length;
            var ends = parts.Select((s, i) => starts[i] + s.Length).ToArray();
            var matches = Regex.Matches(string.Concat(parts), options.SearchValue, options.RegExOptions)
                .Where(m => m.Length > 0).ToList();
            if (matches.Count == 0) return false;

            var touched = new HashSet<int>();
            // Back to front, so the offsets of earlier matches stay valid.
            for (int k = matches.Count - 1; k >= 0; k--)
            {
                int ms = matches[k].Index, me = ms + matches[k].Length;
                bool first = true;
                for (int i = 0; i < parts.Length; i++)
                {
                    if (starts[i] >= me || ends[i] <= ms) continue;
                    int from = Math.Max(ms, starts[i]) - starts[i], to = Math.Min(me, ends[i]) - starts[i];
                    parts[i] = parts[i].Substring(0, from) + (first ? options.NewValue ?? "" : "") + parts[i].Substring(to);
                    first = false;
                    touched.Add(i);
                }
            }
            foreach (int i in touched)
            {
                texts[i].Text = parts[i];
                texts[i].Space = SpaceProcessingModeValues.Preserve;
            }
            return true;
        }
    }

    public class Header { internal Header(OpenXmlElement root) { Paragraphs = Paragraph.ListOf(root); } public IList<Paragraph> Paragraphs { get; } }
    public class Footer { internal Footer(OpenXmlElement root) { Paragraphs = Paragraph.ListOf(root); } public IList<Paragraph> Paragraphs { get; } }
    public class Headers { public Header Odd { get; set; } public Header Even { get; set; } public Header First { get; set; } }
    public class Footers { public Footer Odd { get; set; } public Footer Even { get; set; } public Footer First { get; set; } }
}
namespace Xceed.Words.NET
{
    using Xceed.Document.NET;
    public class DocX : IDisposable
    {
        private readonly string _path;
        private readonly MemoryStream _stream;
        private readonly WordprocessingDocument _doc;

        private DocX(string path)
        {
            _path = path;
            _stream = new MemoryStream();   // expandable, and the file is not kept open
            var bytes = File.ReadAllBytes(path);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Position = 0;
            _doc = WordprocessingDocument.Open(_stream, true);
            var main = _doc.MainDocumentPart;
            var body = main?.Document?.Body;
            Paragraphs = Paragraph.ListOf(body);

            // Header/footer references of the document's (last) section.
            var sect = body?.Elements<W.SectionProperties>().LastOrDefault()
                       ?? body?.Descendants<W.SectionProperties>().LastOrDefault();
            Headers = new Headers();
            Footers = new Footers();
            if (sect == null) return;
            OpenXmlElement Part<TRef>(W.HeaderFooterValues type) where TRef : W.HeaderFooterReferenceType
            {
                var r = sect.Elements<TRef>().FirstOrDefault(x => (x.Type?.Value ?? W.HeaderFooterValues.Default) == type);
                if (r?.Id?.Value == null || !main.TryGetPartById(r.Id.Value, out var part)) return null;
                return (part as HeaderPart)?.Header ?? (OpenXmlElement)(part as FooterPart)?.Footer;
            }
            Header H(W.HeaderFooterValues t) { var e = Part<W.HeaderReference>(t); return e == null ? null : new Header(e); }
            Footer F(W.HeaderFooterValues t) { var e = Part<W.FooterReference>(t); return e == null ? null : new Footer(e); }
            Headers.Odd = H(W.HeaderFooterValues.Default); Headers.Even = H(W.HeaderFooterValues.Even); Headers.First = H(W.HeaderFooterValues.First);
            Footers.Odd = F(W.HeaderFooterValues.Default); Footers.Even = F(W.HeaderFooterValues.Even); Footers.First = F(W.HeaderFooterValues.First);
        }

        public static DocX Load(string filename) => new DocX(filename);
        public IList<Paragraph> Paragraphs { get; }
        public Headers Headers { get; }
        public Footers Footers { get; }
        public void Save() => SaveAs(_path);
        public void SaveAs(string filename)
        {
            // Clone writes the edited parts into a new package, which is then written out whole.
            using var copy = new MemoryStream();
            using (_doc.Clone(copy)) { }
            File.WriteAllBytes(filename, copy.ToArray());
        }
        public void Dispose() { _doc.Dispose(); _stream.Dispose(); }
    }
}

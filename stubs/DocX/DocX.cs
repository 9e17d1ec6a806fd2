// Replacement for the DocX package (Xceed.Words.NET, Xceed.Document.NET), which the registry does not serve.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace Xceed.Document.NET
{
    public enum MatchFormattingOptions { ExactMatch, SubsetMatch }
    public class StringReplaceTextOptions { public string SearchValue { get; set; } public string NewValue { get; set; } public RegexOptions RegExOptions { get; set; } public MatchFormattingOptions FormattingToMatchOptions { get; set; } }
    public class Paragraph { public string Text => null; public bool ReplaceText(StringReplaceTextOptions options) => false; }
    public class Header { public IList<Paragraph> Paragraphs => null; }
    public class Footer { public IList<Paragraph> Paragraphs => null; }
    public class Headers { public Header Odd { get; set; } public Header Even { get; set; } public Header First { get; set; } }
    public class Footers { public Footer Odd { get; set; } public Footer Even { get; set; } public Footer First { get; set; } }
}
namespace Xceed.Words.NET
{
    using Xceed.Document.NET;
    public class DocX : IDisposable
    {
        public static DocX Load(string filename) => throw new NotSupportedException();
        public IList<Paragraph> Paragraphs => null;
        public Headers Headers => null;
        public Footers Footers => null;
        public void Save() { }
        public void SaveAs(string filename) { }
        public void Dispose() { }
    }
}

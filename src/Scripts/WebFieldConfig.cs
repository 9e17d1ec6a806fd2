/*
 * Holds per-site field mappings and the results of reading or writing those fields, plus a helper
 * that packs name/value pairs into one string. A SiteProfile lists FieldDefinitions, each with a
 * selector, a SelectorType of CSS or XPath and an optional separate selector for sending.
 * WebInfoDataHelper stores pairs as name#value joined by bars, escaping those two characters in
 * values with a backslash; Read and Upsert both decode the whole string first and match names
 * without regard to case.
 */
using System;
using System.Collections.Generic;

namespace LittleHelper.Scripts
{
    public class WebFieldConfig
    {
        public List<SiteProfile> Sites { get; set; } = new List<SiteProfile>();
    }

    public class SiteProfile
    {
        public string SiteName { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public List<FieldDefinition> Fields { get; set; } = new List<FieldDefinition>();

        /// <summary>
        /// A blank SiteName shows BaseUrl alone; otherwise SiteName "Portal" with BaseUrl "B" gives
        /// "Portal  (B)".
        /// </summary>
        public string DisplayLabel => string.IsNullOrWhiteSpace(SiteName) ? BaseUrl : SiteName + "  (" + BaseUrl + ")";
    }

    public class FieldDefinition
    {
        public string FieldName { get; set; } = "";
        public string Selector { get; set; } = "";
        /// <summary>
        /// SelectorType defaults to Css, the enum's first value, when not set.
        /// </summary>
        public SelectorType SelectorType { get; set; }
        public string SendSelector { get; set; } = "";
        public SelectorType SendSelectorType { get; set; }
        public string LastValue { get; set; } = "";
        public DateTime? LastTestedAt { get; set; }

        public bool HasSendSelector => !string.IsNullOrWhiteSpace(SendSelector);
        /// <summary>
        /// A blank SendSelector shows "(uses grab selector)" in place of text.
        /// </summary>
        public string SendSelectorDisplay => HasSendSelector ? SendSelector : "(uses grab selector)";
    }

    public class GrabCandidate
    {
        public string Selector { get; set; } = "";
        public SelectorType SelectorType { get; set; }
        public string ActualText { get; set; } = "";
        public string ElementDescription { get; set; } = "";
        public int Depth { get; set; }

        public string DisplayHeader => ElementDescription + "   " + Selector;
        /// <summary>
        /// Non-blank text is wrapped in quotes, so Hello shows as "Hello".
        /// </summary>
        public string DisplayValue => string.IsNullOrWhiteSpace(ActualText) ? "(empty)" : "\"" + ActualText + "\"";
    }

    public class GrabResult
    {
        public bool Found { get; set; }
        public int MatchCount { get; set; }
        public List<GrabCandidate> Candidates { get; set; } = new List<GrabCandidate>();
        public string Error { get; set; } = "";
    }

    public class TestResult
    {
        public bool Success { get; set; }
        public string FieldName { get; set; } = "";
        public string Selector { get; set; } = "";
        public string Value { get; set; } = "";
        public string Error { get; set; } = "";
    }

    public class FieldPushResult
    {
        public string FieldName { get; set; } = "";
        public string Value { get; set; } = "";
        public bool WasMapped { get; set; }
        public string MappedTo { get; set; } = "";
    }

    public class WriteResult
    {
        public bool Success { get; set; }
        public string Error { get; set; } = "";
    }

    public static class WebInfoDataHelper
    {
        public const char EntrySep = '|';
        public const char FieldSep = '#';

        public static List<(string Key, string Value)> Decode(string raw)
        {
            var pairs = new List<(string, string)>();
            // Null, empty or whitespace input decodes to an empty list.
            if (string.IsNullOrWhiteSpace(raw)) return pairs;

            // Only bars not escaped by Encode separate entries.
            foreach (var part in System.Text.RegularExpressions.Regex.Split(raw, @"(?<!\\)\|"))
            {
                // Trimming the entry removes spaces at the start of the name and at the end of the
                // value.
                var entry = part.Trim();
                if (string.IsNullOrWhiteSpace(entry)) continue;

                // Only the first # splits name from value, so later ones stay in the value and are
                // unescaped below; entries with no # are skipped.
                int sepIndex = entry.IndexOf(FieldSep);
                if (sepIndex < 0) continue;

                var name = entry.Substring(0, sepIndex).Trim();
                // Encode writes the value A#1|B as A\#1\|B; the split above skips the escaped bar
                // and this step restores A#1|B.
                var value = entry.Substring(sepIndex + 1).Replace("\\#", "#").Replace("\\|", "|");
                if (!string.IsNullOrWhiteSpace(name))
                    pairs.Add((name, value));
            }
            return pairs;
        }

        public static string Encode(IEnumerable<(string, string)> pairs)
        {
            var entries = new List<string>();
            foreach (var (name, value) in pairs)
            {
                // Blank names are dropped, so upserting a blank name adds nothing to the result.
                if (string.IsNullOrWhiteSpace(name)) continue;

                var escaped = (value ?? "").Replace("#", "\\#").Replace("|", "\\|");
                entries.Add($"{name.Trim()}{FieldSep}{escaped}");
            }
            // Pairs join with a bare bar, so ("Job","7") and ("Site","B") give "Job#7|Site#B".
            return string.Join(EntrySep.ToString(), entries);
        }

        public static string Read(string raw, string name)
        {
            if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(name)) return null;

            foreach (var (entryName, entryValue) in Decode(raw))
            {
                // The first name matching without regard to case wins; null means no match or
                // blank input.
                if (entryName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return entryValue;
            }
            return null;
        }

        public static string Upsert(string existing, string name, string value)
        {
            var pairs = Decode(existing);
            bool found = false;
            for (int i = 0; i < pairs.Count; i++)
            {
                // Only the first match without regard to case is replaced, and its name takes the
                // casing passed in; without a match the pair is appended at the end.
                if (pairs[i].Item1.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    pairs[i] = (name, value);
                    found = true;
                    break;
                }
            }
            if (!found)
                pairs.Add((name, value));

            return Encode(pairs);
        }
    }

    public enum SelectorType
    {
        Css,
        XPath
    }
}

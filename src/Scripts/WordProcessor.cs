using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xceed.Document.NET;
using Xceed.Words.NET;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Fills {Key} placeholders in body, headers and footers of a .docx and returns how many were
    /// found; the file is written only when that count is above zero.
    /// </summary>
    internal static class WordProcessor
    {
        /// <summary>
        /// Replaces {Token} placeholders in a .docx file.
        /// </summary>
        /// <param name="path">Path to the .docx file.</param>
        /// <param name="tokens">Token name → replacement value (without braces).</param>
        /// <param name="ignoreCase">Case-insensitive matching when true.</param>
        /// <param name="createBackupOnChange">
        ///   Write a .bak copy before saving when true.
        /// </param>
        /// <param name="overwriteBackup">
        ///   Overwrite an existing .bak when true.
        /// </param>
        public static int ReplacePlaceholders(
            string path,
            IDictionary<string, string> tokens,
            bool ignoreCase,
            bool createBackupOnChange,
            bool overwriteBackup)
        {
            int totalReplacements = 0;

            using (var doc = DocX.Load(path))
            {
                // ── Body paragraphs ──────────────────────────────────────────
                foreach (var kvp in tokens)
                {
                    // Keys are given without braces, so the braces are added here; a key "Address"
                    // matches only the literal text "{Address}".
                    string search = "{" + kvp.Key + "}";   // e.g. "{Address}"
                    // A null value is written as an empty string, so the placeholder is removed
                    // rather than left behind.
                    string replace = kvp.Value ?? string.Empty; // empty string is always allowed

                    totalReplacements += ReplaceInParagraphs(
                        doc.Paragraphs, search, replace, ignoreCase);
                }

                // ── Header / footer paragraphs ───────────────────────────────
                foreach (var header in new[] { doc.Headers?.Odd, doc.Headers?.Even, doc.Headers?.First }
                         .Where(h => h != null))
                {
                    foreach (var kvp in tokens)
                    {
                        string search = "{" + kvp.Key + "}";
                        string replace = kvp.Value ?? string.Empty;

                        totalReplacements += ReplaceInParagraphs(
                            header.Paragraphs, search, replace, ignoreCase);
                    }
                }

                foreach (var footer in new[] { doc.Footers?.Odd, doc.Footers?.Even, doc.Footers?.First }
                         .Where(f => f != null))
                {
                    foreach (var kvp in tokens)
                    {
                        string search = "{" + kvp.Key + "}";
                        string replace = kvp.Value ?? string.Empty;

                        totalReplacements += ReplaceInParagraphs(
                            footer.Paragraphs, search, replace, ignoreCase);
                    }
                }

                // ── Save only when at least one token was found ──────────────
                if (totalReplacements > 0)
                {
                    // Backup only when something actually changed
                    if (createBackupOnChange)
                    {
                        // The backup sits next to the source as "name.docx.bak". With
                        // overwriteBackup false an existing backup makes File.Copy throw, and then
                        // nothing is saved.
                        string bak = path + ".bak";
                        // This copies the file still on disk, which is the untouched original,
                        // because the edits only exist in memory until Save below.
                        File.Copy(path, bak, overwriteBackup);
                    }

                    doc.Save();
                }
            }

            return totalReplacements;
        }

        /// <summary>
        /// Replaces every occurrence of <paramref name="search"/> across all runs
        /// in a paragraph collection.
        /// </summary>
        private static int ReplaceInParagraphs(
            IEnumerable<Paragraph> paragraphs,
            string search,
            string replace,
            bool ignoreCase)
        {
            int count = 0;
            // The same options go to the match count and to ReplaceText, so the count agrees with
            // what is replaced.
            var options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            // The search is escaped so braces and any regex characters in a key are matched
            // literally.
            var regex = new Regex(Regex.Escape(search), options);

            foreach (var para in paragraphs)
            {
                // Paragraph text joins all of its runs, so a placeholder split across formatting
                // runs is still counted.
                string text = para?.Text;
                if (string.IsNullOrEmpty(text)) continue;

                // The count is taken before replacing because ReplaceText gives no count of its
                // own.
                int matches = regex.Matches(text).Count;
                if (matches == 0) continue;

                count += matches;

                para.ReplaceText(new StringReplaceTextOptions
                {
                    SearchValue = search,
                    NewValue = replace,
                    RegExOptions = options,
                    FormattingToMatchOptions = MatchFormattingOptions.SubsetMatch
                });
            }

            return count;
        }
    }
}

/*
 * Replaces {key} placeholders in the used cells of every worksheet in a workbook opened with
 * ClosedXML, and returns how many placeholders were replaced. One alternation regex built from all
 * token keys finds candidates. A match callback looks up the captured key, counts it and returns
 * its value. The workbook is written back only when the count is positive, after an optional .bak
 * copy of the file as it still stands on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace LittleHelper.Scripts
{
    internal static class ExcelProcessor
    {
        /// <summary>
        /// A return value of zero means the file was neither copied to .bak nor saved.
        /// </summary>
        public static int ReplacePlaceholders(
            string path,
            IDictionary<string, string> tokens,
            bool ignoreCase,
            bool createBackupOnChange,
            bool overwriteBackup)
        {
            int total = 0;
            var regex = BuildRegex(tokens.Keys, ignoreCase);

            using (var wb = new XLWorkbook(path))
            {
                foreach (var ws in wb.Worksheets)
                {
                    var cells = ws.CellsUsed();
                    foreach (var cell in cells)
                    {
                        var str = cell.GetValue<string>();
                        if (string.IsNullOrEmpty(str)) continue;

                        bool changed = false;
                        var newStr = regex.Replace(str, m =>
                        {
                            var key = m.Groups[1].Value;
                            // A lookup miss returns m.Value, so that text stays as it was and
                            // total does not change.
                            if (tokens.TryGetValue(key, out var value))
                            {
                                total++;
                                changed = true;
                                return value ?? "";
                            }
                            return m.Value;
                        });

                        // Only cells with at least one replacement are assigned, so every other
                        // cell keeps its original value.
                        if (changed)
                            cell.Value = newStr;
                    }
                }

                if (total > 0)
                {
                    if (createBackupOnChange)
                    {
                        string bak = path + ".bak";
                        // File.Copy throws when the .bak already exists and overwriteBackup is
                        // false; the exception then leaves before Save, so the workbook is not
                        // written.
                        File.Copy(path, bak, overwriteBackup);
                    }

                    var ext = Path.GetExtension(path).ToLowerInvariant();
                    // .xlsm files are saved through SaveAs with validation and formula evaluation
                    // turned off; every other extension uses plain Save.
                    if (ext == ".xlsm")
                        wb.SaveAs(path, validate: false, evaluateFormulae: false);
                    else
                        wb.Save();
                }

                return total;
            }
        }

        private static Regex BuildRegex(IEnumerable<string> keys, bool ignoreCase)
        {
            var escaped = keys.Select(Regex.Escape);
            // For keys Name and Date the pattern is \{(Name|Date)\}. Regex.Escape makes key
            // characters match literally, and group 1 holds the key as it appears in the cell.
            var pattern = @"\{(" + string.Join("|", escaped) + @")\}";
            var opts = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            return new Regex(pattern, opts | RegexOptions.Compiled);
        }
    }
}

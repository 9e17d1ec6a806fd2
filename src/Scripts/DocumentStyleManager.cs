using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Holds one style as written to and read from disk; CreatedUtc is kept as the round-trip "o"
    /// string.
    /// </summary>
    public class DocumentStyle
    {
        public string StyleName   { get; set; }
        public string DocumentType { get; set; }
        public string CreatedUtc  { get; set; }

        /// <summary>
        /// Dictionary of node path → is-selected state.
        /// Key is the full node path e.g. "Client information/Firm details/Firm name".
        /// </summary>
        public Dictionary<string, bool> Selections { get; set; }
            = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    public static class DocumentStyleManager
    {
        // ── Path helpers ──────────────────────────────────────────────────────

        private static string StylesFolder(string rootPath, string documentType) =>
            Path.Combine(rootPath, "styles", SanitiseFolderName(documentType));

        /// <summary>
        /// Style name and document type both pass through SanitiseFolderName, so names differing
        /// only in invalid characters resolve to one file.
        /// </summary>
        private static string StyleFile(string rootPath, string documentType, string styleName) =>
            Path.Combine(StylesFolder(rootPath, documentType),
                         SanitiseFolderName(styleName) + ".json");

        private static string SanitiseFolderName(string name)
        {
            // Each invalid file-name character becomes an underscore, e.g. "A/B" becomes "A_B";
            // name must not be null.
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        // ── List styles ───────────────────────────────────────────────────────

        public static List<string> GetStyleNames(string rootPath, string documentType)
        {
            var folder = StylesFolder(rootPath, documentType);
            if (!Directory.Exists(folder)) return new List<string>();

            // Returns the sanitised names taken from the file names, sorted by full path; passing
            // one back to LoadStyle or DeleteStyle finds the same file, since sanitising it again
            // changes nothing.
            return Directory.GetFiles(folder, "*.json")
                .OrderBy(f => f)
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .ToList();
        }

        // ── Save style ────────────────────────────────────────────────────────

        /// <summary>
        /// Walks the entire tree and saves the current selection state
        /// of every non-master node to disk for the selected document type.
        /// </summary>
        public static void SaveStyle(string rootPath, string documentType,
            string styleName, GeneratorNode treeRoot)
        {
            var style = new DocumentStyle
            {
                StyleName    = styleName,
                DocumentType = documentType,
                CreatedUtc   = DateTime.UtcNow.ToString("o")
            };

            CollectSelections(treeRoot, "", style.Selections);

            // Creates the styles folder if needed; a style with the same sanitised name is
            // overwritten.
            Directory.CreateDirectory(StylesFolder(rootPath, documentType));
            File.WriteAllText(StyleFile(rootPath, documentType, styleName),
                SerialiseStyle(style), Encoding.UTF8);
        }

        // ── Load style ────────────────────────────────────────────────────────

        /// <summary>
        /// Applies a saved style to the tree. Folder nodes are set with
        /// SetSelectedWithoutCascade; document (leaf) nodes are set through IsSelected.
        /// Nodes without a saved state are left at their current state.
        /// </summary>
        public static void LoadStyle(string rootPath, string documentType,
            string styleName, GeneratorNode treeRoot)
        {
            var file = StyleFile(rootPath, documentType, styleName);
            // A missing style file is raised to the caller as FileNotFoundException rather than
            // ignored.
            if (!File.Exists(file))
                throw new FileNotFoundException($"Style '{styleName}' not found.", file);

            // Saved entries that match no node are unused, and nodes without a saved entry keep
            // their current state.
            var style = DeserialiseStyle(File.ReadAllText(file, Encoding.UTF8));

            // Apply selections — folders first, then leaves
            ApplySelections(treeRoot, "", style.Selections);
        }

        // ── Delete style ──────────────────────────────────────────────────────

        public static void DeleteStyle(string rootPath, string documentType, string styleName)
        {
            var file = StyleFile(rootPath, documentType, styleName);
            if (File.Exists(file)) File.Delete(file);
        }

        // ── Walk helpers ──────────────────────────────────────────────────────

        private static void CollectSelections(GeneratorNode node, string prefix,
            Dictionary<string, bool> dict)
        {
            foreach (var child in node.Children)
            {
                var key = string.IsNullOrEmpty(prefix)
                    ? child.Name
                    : prefix + "/" + child.Name;

                // Master nodes are skipped, top masters included, but folders among them are still
                // walked below.
                if (!child.IsMaster)
                    dict[key] = child.IsSelected;

                // Non-master folder nodes record their own state here, as well as their
                // children's.
                if (child.IsFolder)
                    CollectSelections(child, key, dict);
            }
        }

        private static void ApplySelections(GeneratorNode node, string prefix,
            Dictionary<string, bool> dict)
        {
            // Two passes:
            // Pass 1: apply folder states without cascade
            // Pass 2: apply leaf states through IsSelected

            ApplyFolders(node, prefix, dict);
            // Runs only after every folder state has been set, so each leaf's IsSelected setter is
            // the last write for that leaf.
            ApplyLeaves(node, prefix, dict);
        }

        private static void ApplyFolders(GeneratorNode node, string prefix,
            Dictionary<string, bool> dict)
        {
            foreach (var child in node.Children)
            {
                var key = string.IsNullOrEmpty(prefix)
                    ? child.Name
                    : prefix + "/" + child.Name;

                // Only folders are matched here; master folders normally have no saved entry,
                // because CollectSelections skips masters.
                if (child.IsFolder)
                {
                    if (dict.TryGetValue(key, out bool state))
                        child.SetSelectedWithoutCascade(state);

                    // Recurses into every folder whether or not it had an entry, so nested folders
                    // are still reached.
                    ApplyFolders(child, key, dict);
                }
            }
        }

        private static void ApplyLeaves(GeneratorNode node, string prefix,
            Dictionary<string, bool> dict)
        {
            foreach (var child in node.Children)
            {
                var key = string.IsNullOrEmpty(prefix)
                    ? child.Name
                    : prefix + "/" + child.Name;

                // Folder and master nodes are skipped here; masters keep their current selection.
                if (!child.IsFolder && !child.IsMaster)
                {
                    if (dict.TryGetValue(key, out bool state))
                        child.IsSelected = state;
                }

                if (child.IsFolder)
                    ApplyLeaves(child, key, dict);
            }
        }

        // ── JSON serialisation ────────────────────────────────────────────────

        private static string SerialiseStyle(DocumentStyle s)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine($"  \"StyleName\": {JsonString(s.StyleName)},");
            sb.AppendLine($"  \"DocumentType\": {JsonString(s.DocumentType)},");
            sb.AppendLine($"  \"CreatedUtc\": {JsonString(s.CreatedUtc)},");
            sb.AppendLine("  \"Selections\": {");

            var list = s.Selections.ToList();
            // Writes one selection per line, with a comma on every line but the last, e.g.
            // "Intro/Cover": true.
            for (int i = 0; i < list.Count; i++)
            {
                var comma = i < list.Count - 1 ? "," : "";
                sb.AppendLine($"    {JsonString(list[i].Key)}: " +
                              $"{(list[i].Value ? "true" : "false")}{comma}");
            }

            sb.AppendLine("  }");
            sb.Append("}");
            return sb.ToString();
        }

        private static string JsonString(string value) =>
            "\"" + (value ?? "")
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"") + "\"";

        private static DocumentStyle DeserialiseStyle(string json)
        {
            // Simple line-by-line parser.
            // Format: top-level string fields as "Key": "Value",
            // then nested selection entries as "node/path": true/false.
            var s = new DocumentStyle();
            bool inSelections = false;

            foreach (var line in json.Split('\n'))
            {
                var t = line.Trim().TrimEnd(',');
                // Trailing commas are removed first, and bare braces, including the close of the
                // Selections block, are skipped.
                if (string.IsNullOrEmpty(t) || t == "{" || t == "}") continue;

                if (t.StartsWith("\"Selections\""))
                {
                    inSelections = true;
                    continue;
                }

                if (!inSelections)
                {
                    // Top-level string fields: "Key": "Value"
                    if (!TryParseKvString(t, out var key, out var value)) continue;
                    // Top-level lines split at the first colon, so a value containing colons, such
                    // as the CreatedUtc time, stays whole; unknown keys are ignored.
                    switch (key)
                    {
                        case "StyleName":    s.StyleName    = value; break;
                        case "DocumentType": s.DocumentType = value; break;
                        case "CreatedUtc":   s.CreatedUtc   = value; break;
                    }
                }
                else
                {
                    // Selection entries: "key/path": true/false  (value after last colon)
                    var colonIdx = t.LastIndexOf(':');
                    // Lines with no colon cannot hold a selection and are skipped.
                    if (colonIdx < 0) continue;

                    // Splitting at the last colon lets node names contain colons; for
                    // "Intro/Cover": true, the key is Intro/Cover and the value is true.
                    var nodeKey       = t.Substring(0, colonIdx).Trim().Trim('"');
                    var boolStr       = t.Substring(colonIdx + 1).Trim();
                    // Lines whose value is neither true nor false are dropped rather than given a
                    // default.
                    if (bool.TryParse(boolStr, out var isSelected))
                        s.Selections[nodeKey] = isSelected;
                }
            }

            return s;
        }

        private static bool TryParseKvString(string line, out string key, out string value)
        {
            // Both outputs start as null, so a false return leaves nothing usable.
            key = value = null;
            var colon = line.IndexOf(':');
            if (colon < 0) return false;
            // Trim('"') strips every leading and trailing quote, and escape sequences are left as
            // written.
            key   = line.Substring(0, colon).Trim().Trim('"');
            value = line.Substring(colon + 1).Trim().Trim('"');
            return true;
        }
    }
}

/*
 * Persists and restores the displayed order and expanded state of a GeneratorNode tree in an
 * order.json file under rootPath/documentType. Keys are slash-joined node names from the root,
 * built the same way by the save and apply walks, so a node keeps its entry only while its own
 * name and its ancestors' names stay the same. Loading writes SortOrder and IsExpanded onto
 * matching nodes and then re-sorts every level. MoveUp and MoveDown shift a node by one and
 * renumber SortOrder so the level runs contiguously from zero. The JSON is hand-written with one
 * node per line, and the line-based reader depends on that layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LittleHelper.Scripts
{
    public static class DocumentOrderManager
    {
        // ── File path ─────────────────────────────────────────────────────────
        // Stored at the document type root level
        // e.g. Documents/ProposalDocument/order.json

        private static string OrderFile(string rootPath, string documentType) =>
            Path.Combine(rootPath, documentType, "order.json");

        // ── Save ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Walks the tree and saves the current order + expanded state for
        /// every non-master node (and every top master node).
        /// </summary>
        public static void SaveOrder(string rootPath, string documentType,
            GeneratorNode treeRoot)
        {
            // Keys are case-insensitive, so sibling names differing only in case share one entry
            // and the later sibling wins.
            var entries = new Dictionary<string, NodeOrderEntry>(
                StringComparer.OrdinalIgnoreCase);

            CollectEntries(treeRoot, "", entries);

            var json = SerialiseOrder(documentType, entries);
            // WriteAllText does not create directories, so rootPath/documentType must already
            // exist; an existing order file is replaced.
            File.WriteAllText(OrderFile(rootPath, documentType), json, Encoding.UTF8);
        }

        // ── Load & apply ──────────────────────────────────────────────────────

        /// <summary>
        /// Loads saved order and applies it to the tree, then sorts every level
        /// by saved order and name. If no order file exists, the tree is left as is.
        /// </summary>
        public static void LoadAndApplyOrder(string rootPath, string documentType,
            GeneratorNode treeRoot)
        {
            var orderFile = OrderFile(rootPath, documentType);
            // With no file, nodes keep whatever SortOrder and expansion they already have, and no
            // sort happens.
            if (!File.Exists(orderFile)) return;

            // Any read, parse or apply exception leaves the method without being raised to the
            // caller.
            try
            {
                var entries = DeserialiseOrder(File.ReadAllText(orderFile, Encoding.UTF8));
                ApplyEntries(treeRoot, "", entries);
                // Sorting runs only after all entries are applied, so nodes without an entry sort
                // by their existing SortOrder and then by name.
                SortChildren(treeRoot);
            }
            catch { }
        }

        // ── Move up / down ────────────────────────────────────────────────────

        public static bool MoveUp(GeneratorNode parent, GeneratorNode node)
        {
            var idx = parent.Children.IndexOf(node);
            // idx is -1 when node is not a child of parent and 0 when it is already first; both
            // cases return false without changing anything.
            if (idx <= 0) return false;

            parent.Children.Move(idx, idx - 1);
            // Renumbers the whole level: for children A, B, C, moving C up gives A, C, B with
            // SortOrder 0, 1, 2, so a later SortChildren keeps this order.
            RenumberChildren(parent);
            return true;
        }

        public static bool MoveDown(GeneratorNode parent, GeneratorNode node)
        {
            var idx = parent.Children.IndexOf(node);
            // Rejects a node that is not in parent, and also the last child at index Count-1.
            if (idx < 0 || idx >= parent.Children.Count - 1) return false;

            parent.Children.Move(idx, idx + 1);
            RenumberChildren(parent);
            return true;
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static void CollectEntries(GeneratorNode node, string prefix,
            Dictionary<string, NodeOrderEntry> dict)
        {
            // The saved Order is the list index i, not SortOrder, so the save records the current
            // list position.
            for (int i = 0; i < node.Children.Count; i++)
            {
                var child = node.Children[i];
                // For example, top-level "Intro" gets the key "Intro", and its child "Cover" gets
                // "Intro/Cover".
                var key   = string.IsNullOrEmpty(prefix)
                    ? child.Name
                    : prefix + "/" + child.Name;

                // Master nodes are skipped unless they are top masters; folders among them are
                // still walked below.
                if (!child.IsMaster || child.IsTopMaster)
                    dict[key] = new NodeOrderEntry
                    {
                        Order    = i,
                        Expanded = child.IsExpanded
                    };

                // Only folders are recursed into, so children of non-folder nodes are never
                // recorded.
                if (child.IsFolder) CollectEntries(child, key, dict);
            }
        }

        private static void ApplyEntries(GeneratorNode node, string prefix,
            Dictionary<string, NodeOrderEntry> dict)
        {
            foreach (var child in node.Children)
            {
                var key = string.IsNullOrEmpty(prefix)
                    ? child.Name
                    : prefix + "/" + child.Name;

                // Nodes with no saved key keep their current SortOrder and IsExpanded.
                if (dict.TryGetValue(key, out var entry))
                {
                    child.SortOrder  = entry.Order;
                    child.IsExpanded = entry.Expanded;
                }

                if (child.IsFolder) ApplyEntries(child, key, dict);
            }
        }

        private static void SortChildren(GeneratorNode node)
        {
            // OrderBy is stable, and ties on SortOrder fall back to Name; for example, two new
            // nodes both at 0 sort alphabetically.
            var sorted = node.Children
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToList();

            // Rebuilds the same collection in place, so anything holding the Children reference
            // sees the new order.
            node.Children.Clear();
            foreach (var c in sorted) node.Children.Add(c);

            // Recursion happens after this level is rebuilt, so the whole tree is sorted
            // depth-first.
            foreach (var child in node.Children.Where(c => c.IsFolder))
                SortChildren(child);
        }

        private static void RenumberChildren(GeneratorNode parent)
        {
            for (int i = 0; i < parent.Children.Count; i++)
                parent.Children[i].SortOrder = i;
        }

        private class NodeOrderEntry
        {
            public int  Order    { get; set; }
            public bool Expanded { get; set; }
        }

        // ── JSON serialisation ────────────────────────────────────────────────

        private static string SerialiseOrder(string documentType,
            Dictionary<string, NodeOrderEntry> entries)
        {
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine($"  \"DocumentType\": {JsonString(documentType)},");
            // SavedUtc is written in round-trip "o" format, but DeserialiseOrder skips it.
            sb.AppendLine($"  \"SavedUtc\": {JsonString(DateTime.UtcNow.ToString("o"))},");
            sb.AppendLine("  \"Nodes\": {");

            // Each entry goes on its own line, with a comma on every line but the last, e.g.
            // "Intro/Cover": { "Order": 2, "Expanded": false }.
            var list = entries.ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var comma = i < list.Count - 1 ? "," : "";
                sb.AppendLine($"    {JsonString(list[i].Key)}: " +
                    $"{{ \"Order\": {list[i].Value.Order}, " +
                    $"\"Expanded\": {(list[i].Value.Expanded ? "true" : "false")} }}" + comma);
            }

            sb.AppendLine("  }");
            sb.Append("}");
            return sb.ToString();
        }

        private static Dictionary<string, NodeOrderEntry> DeserialiseOrder(string json)
        {
            var result    = new Dictionary<string, NodeOrderEntry>(
                StringComparer.OrdinalIgnoreCase);
            bool inNodes  = false;

            foreach (var line in json.Split('\n'))
            {
                // Trailing commas are removed so that a node line ends with "}", and the bare "{"
                // and "}" lines are skipped.
                var t = line.Trim().TrimEnd(',');
                if (string.IsNullOrEmpty(t) || t == "{" || t == "}") continue;

                // Lines before "Nodes", such as DocumentType and SavedUtc, are ignored.
                if (t.StartsWith("\"Nodes\"")) { inNodes = true; continue; }
                if (!inNodes) continue;

                // Parse: "key": { "Order": 0, "Expanded": true }
                var keyStart = t.IndexOf('"');
                if (keyStart < 0) continue;
                var keyEnd = t.IndexOf('"', keyStart + 1);
                if (keyEnd < 0) continue;
                // The key is the text between the first two double quotes on the line, with no
                // unescaping.
                var key = t.Substring(keyStart + 1, keyEnd - keyStart - 1);

                var orderIdx = t.IndexOf("\"Order\":", keyEnd);
                if (orderIdx < 0) continue;
                // 8 is the length of "Order":, so afterOrder starts at the number; for the example
                // line, afterOrder is 2, "Expanded": false } and orderStr becomes "2".
                var afterOrder  = t.Substring(orderIdx + 8).TrimStart();
                var orderEnd    = afterOrder.IndexOfAny(new[] { ',', '}' });
                var orderStr    = orderEnd >= 0
                    ? afterOrder.Substring(0, orderEnd).Trim() : afterOrder.Trim();
                // An unparseable Order leaves order at 0.
                int.TryParse(orderStr, out var order);

                var expandedIdx = t.IndexOf("\"Expanded\":", keyEnd);
                // A missing Expanded field defaults to expanded; a present but unparseable one
                // becomes false, because TryParse sets its out value to false on failure.
                bool expanded   = true;
                if (expandedIdx >= 0)
                {
                    // 11 is the length of "Expanded":; for false } the space ends the token,
                    // giving "false".
                    var afterExp  = t.Substring(expandedIdx + 11).TrimStart();
                    var expEnd    = afterExp.IndexOfAny(new[] { ',', '}', ' ' });
                    var expStr    = expEnd >= 0
                        ? afterExp.Substring(0, expEnd).Trim() : afterExp.Trim();
                    bool.TryParse(expStr, out expanded);
                }

                // Duplicate keys, compared case-insensitively, keep the last line read.
                result[key] = new NodeOrderEntry
                    { Order = order, Expanded = expanded };
            }

            return result;
        }

        /// <summary>
        /// Escapes backslashes and double quotes, and writes null as an empty quoted string.
        /// </summary>
        private static string JsonString(string value) =>
            "\"" + (value ?? "")
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"") + "\"";
    }
}

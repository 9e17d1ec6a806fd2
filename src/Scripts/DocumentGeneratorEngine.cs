/*
 * Builds a tree of nodes from a folder of .docx fragments and merges the selected fragments into a
 * copy of a master document. GetDocumentTypes lists the type folders, and BuildDocumentTree turns
 * one of them into folder and file nodes, marking the masters found along the way. GenerateToTemp
 * copies the top master to the temp folder and resolves each top-level subfolder through
 * MergeFolder. MergeFolder recurses and, where a folder has a hidden submaster, merges into a
 * temporary copy of that submaster first. The resolved content replaces the "[Name]" placeholder
 * paragraphs in the body, and "{token}" text is then replaced throughout. Each fragment element
 * carries its source image bytes, so the shared ImageCache can add the images to the target and
 * drop duplicates, and table rows from consecutive fragments are coalesced into single tables.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LittleHelper.Scripts
{
    // ─────────────────────────────────────────────────────────────
    //  DOCUMENT TREE BUILDER — scans a PER_DOCUMENT folder and
    //  returns GeneratorNode list covering its document type folders
    //
    //  Folder structure expected:
    //    PER_DOCUMENT\
    //      Document Type A\
    //        Document Type A.docx          ← master (inside folder)
    //        SubFolder\
    //          SubFolder.docx              ← hidden submaster
    //          Document Segment.docx
    // ─────────────────────────────────────────────────────────────

    public static class DocumentGeneratorEngine
    {
        // ─────────────────────────────────────────────────────────
        // TREE SCANNING
        // ─────────────────────────────────────────────────────────

        /// <summary>List top-level folders in rootPath as document types.</summary>
        public static List<string> GetDocumentTypes(string rootPath)
        {
            // A missing root gives an empty list rather than an exception, so callers can show an
            // empty choice.
            if (!Directory.Exists(rootPath)) return new List<string>();
            // The folders are sorted by full path before the names are taken, and a folder named
            // "styles" in any letter case is left out.
            return Directory.GetDirectories(rootPath)
                .OrderBy(d => d)
                .Select(Path.GetFileName)
                .Where(n => !string.Equals(n, "styles", System.StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Build a GeneratorNode tree for a document type folder.
        /// </summary>
        public static GeneratorNode BuildDocumentTree(string rootPath, string documentType)
        {
            // Unlike GetDocumentTypes, a missing type folder here is an error rather than an empty
            // result.
            var typeFolder = Path.Combine(rootPath, documentType);
            if (!Directory.Exists(typeFolder))
                throw new DirectoryNotFoundException($"Document type folder not found: {typeFolder}");

            // Depth 0 marks the type folder itself, so that its own master becomes the visible top
            // master and not a hidden submaster.
            return BuildFolderNode(typeFolder, depth: 0);
        }

        // ─────────────────────────────────────────────────────────
        // TREE BUILDING — recursive
        // ─────────────────────────────────────────────────────────

        private static GeneratorNode BuildFolderNode(string folderPath, int depth)
        {
            // The folder name serves as the node name and also names the master file,
            // "{folderName}.docx", looked for in the same folder.
            var folderName = Path.GetFileName(folderPath);

            // The folder node collects children in a fixed order: the top master if there is one,
            // then subfolders, then loose .docx files, each group sorted by path.
            var node = new GeneratorNode
            {
                Name = folderName,
                FullPath = folderPath,
                IsFolder = true
            };

            // ── Master: {folderName}.docx at any depth ────────────
            var masterPath = Path.Combine(folderPath, folderName + ".docx");
            // Every depth is checked the same way. For example, "Type A\Type A.docx" at depth 0
            // becomes a visible child, while "Type A\SubFolder\SubFolder.docx" at depth 1 is
            // stored as HiddenSubMaster and never appears among Children.
            if (File.Exists(masterPath))
            {
                // IsTopMaster is what GenerateToTemp later looks for, so only the master of the
                // folder passed to BuildDocumentTree can start a merge.
                bool isTop = (depth == 0);
                var master = new GeneratorNode
                {
                    Name = folderName,
                    FullPath = masterPath,
                    IsFolder = false,
                    IsMaster = true,
                    IsTopMaster = isTop
                };
                // Top-level master is displayed inline; deeper masters are hidden submasters
                if (isTop)
                    node.Children.Add(master);
                else
                    node.HiddenSubMaster = master;
            }

            // ── Sub-folders ───────────────────────────────────────
            foreach (var subFolder in Directory.GetDirectories(folderPath).OrderBy(d => d))
                node.Children.Add(BuildFolderNode(subFolder, depth + 1));

            // ── .docx files (not the master) ──────────────────────
            foreach (var file in Directory.GetFiles(folderPath, "*.docx").OrderBy(f => f))
            {
                // The name without its extension becomes the node name, and this name is also the
                // key that placeholders in a hidden submaster are matched against.
                var name = Path.GetFileNameWithoutExtension(file);
                // The master is skipped by a case-insensitive name match, so a file whose name
                // equals the folder name in any case never becomes a normal fragment.
                if (string.Equals(name, folderName, System.StringComparison.OrdinalIgnoreCase)) continue;

                // A plain fragment node. Its selection and sort order are left at whatever
                // GeneratorNode sets by default.
                node.Children.Add(new GeneratorNode
                {
                    Name = name,
                    FullPath = file,
                    IsFolder = false,
                    IsMaster = false,
                    IsTopMaster = false
                });
            }

            // The whole subtree is built eagerly, so the file system is read only once for each
            // BuildDocumentTree call.
            return node;
        }
        // ─────────────────────────────────────────────────────────
        // MERGE ENGINE
        // ─────────────────────────────────────────────────────────

        /// <summary>
        /// Generate a merged .docx into the system temp folder.
        /// Returns the full path to the generated file.
        /// The caller is responsible for opening and deleting it.
        /// </summary>
        public static (string tempPath, List<string> warnings) GenerateToTemp(
            GeneratorNode documentNode,
            Dictionary<string, string> jobTokens = null)
        {
            // A null node is a programming error and throws. A missing master, by contrast, is
            // reported as a warning further down.
            if (documentNode == null)
                throw new System.ArgumentNullException(nameof(documentNode));
            // Only a folder node can have the top master among its children that the merge starts
            // from.
            if (!documentNode.IsFolder)
                throw new System.InvalidOperationException("Must be called on a folder node.");

            // Problems met anywhere in the recursive merge, such as missing files, unreadable
            // fragments or unmatched placeholders, are collected here rather than thrown.
            var warnings = new List<string>();

            // Only a node built at depth 0 has a child with IsTopMaster set. Calling this method
            // on a deeper folder therefore ends in the warning below.
            var masterNode = documentNode.Children.FirstOrDefault(c => c.IsMaster && c.IsTopMaster);

            if (masterNode == null)
            {
                // When there is no master, the result is a null path and no temp file is created.
                warnings.Add($"No master document found for '{documentNode.Name}'.");
                return (null, warnings);
            }

            // The name joins the node name with the local time to the second. Two runs for the
            // same type within one second get the same path, and the second copy overwrites the
            // first.
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                $"{documentNode.Name}_{System.DateTime.Now:yyyyMMdd_HHmmss}.docx");

            // All edits go to this copy, so the master on disk is never changed.
            File.Copy(masterNode.FullPath, tempPath, overwrite: true);

            // The copy is opened for writing. Everything up to Save works on this one package.
            using (var doc = WordprocessingDocument.Open(tempPath, true))
            {
                // The cache is bound to the copy's main part, so every image brought in from a
                // fragment becomes an image part of the output document.
                var imageCache = new ImageCache(doc.MainDocumentPart);
                // Keys compare case-insensitively, so a placeholder "[scope]" still matches a
                // folder named "Scope".
                var resolved = new Dictionary<string, List<DocElement>>(
                    StringComparer.OrdinalIgnoreCase);

                // Merge top-level subfolders only.
                // Loose .docx files directly at the document type root are
                // reference/kit files — never merged into the document body.
                foreach (var subFolder in documentNode.Children.Where(c => c.IsFolder))
                    resolved[subFolder.Name] = MergeFolder(subFolder, warnings, jobTokens);

                // Only direct body paragraphs are searched for placeholders. Placeholders in
                // headers, footers or table cells stay as plain text.
                ApplyResolved(doc.MainDocumentPart.Document.Body, resolved, imageCache, warnings);

                // Fragment text has already had its tokens replaced in ReadDocElements, so this
                // pass covers the master's own body text and its headers and footers.
                if (jobTokens != null && jobTokens.Count > 0)
                    ApplyJobTokens(doc, jobTokens);

                // The main document is saved before the package is disposed. Header and footer
                // parts changed by the token pass are saved inside ApplyJobTokens.
                doc.MainDocumentPart.Document.Save();
            }

            // The caller owns the temp file and must delete it.
            return (tempPath, warnings);
        }
        // ─────────────────────────────────────────────────────────
        // JOB TOKENS
        // ─────────────────────────────────────────────────────────

        public static Dictionary<string, string> BuildJobTokens(jobInfo job)
        {
            // Each flat key is wrapped in braces, so a key "JobNumber" becomes the token
            // "{JobNumber}", and a null value becomes an empty string. Because the dictionary
            // ignores case, keys that differ only in case collapse into one entry, and the later
            // one wins.
            var flat = PlaceholderBuilder.FromJob(job, true);
            var bracketed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in flat)
                bracketed["{" + kv.Key + "}"] = kv.Value ?? "";
            return bracketed;
        }

        private static void ApplyJobTokens(
            WordprocessingDocument doc,
            Dictionary<string, string> tokens)
        {
            // Tokens are replaced in the main body and in every header and footer part. Footnotes
            // and other parts are not searched.
            var mainPart = doc.MainDocumentPart;

            var allParts = new List<OpenXmlPart> { mainPart };
            allParts.AddRange(mainPart.HeaderParts.Cast<OpenXmlPart>());
            allParts.AddRange(mainPart.FooterParts.Cast<OpenXmlPart>());

            foreach (var part in allParts)
            {
                bool changed = false;

                // Each kind of part keeps its content under a different root element, so the root
                // is chosen by part type. The cast to FooterPart relies on the list holding only
                // these three kinds of part.
                OpenXmlElement root = part is MainDocumentPart mdp ? mdp.Document.Body
                    : part is HeaderPart hp ? (OpenXmlElement)hp.Header
                    : ((FooterPart)part).Footer;

                // The paragraphs are snapshot with ToList before any Text element is changed.
                // Paragraphs nested in tables are included because Descendants is used.
                foreach (var para in root.Descendants<Paragraph>().ToList())
                {
                    var runs = para.Descendants<Run>().ToList();
                    if (runs.Count == 0) continue;

                    // The text of all runs is joined because Word often splits one token across
                    // several runs. For example, "{Job" in one run and "Number}" in the next still
                    // match "{JobNumber}".
                    var texts = runs.SelectMany(r => r.Elements<Text>()).ToList();
                    if (texts.Count == 0) continue;

                    var merged = string.Concat(texts.Select(t => t.Text));
                    var replaced = ApplyTokenDict(merged, tokens);

                    if (replaced != merged)
                    {
                        // The whole replaced paragraph text goes into the first Text element and
                        // the others are emptied. As a result, a changed paragraph takes on the
                        // formatting of its first run throughout.
                        texts[0].Text = replaced;
                        // Preserve keeps leading and trailing spaces in the merged text from being
                        // dropped by Word.
                        texts[0].Space = SpaceProcessingModeValues.Preserve;
                        for (int i = 1; i < texts.Count; i++)
                            texts[i].Text = "";
                        changed = true;
                    }
                }

                // A part is saved only if at least one paragraph in it was changed.
                if (changed)
                {
                    if (part is MainDocumentPart mdp2) mdp2.Document.Save();
                    else if (part is HeaderPart hp2) hp2.Header.Save();
                    else if (part is FooterPart fp2) fp2.Footer.Save();
                }
            }
        }

        /// <summary>
        /// Each token is replaced in turn, in dictionary order, with an ordinal, case-sensitive
        /// string.Replace. For example, "{A}-{B}" with {A}→"x" and {B}→"y" becomes "x-y". A value
        /// that contains another token may be replaced again by a later entry.
        /// </summary>
        private static string ApplyTokenDict(string input, Dictionary<string, string> tokens)
        {
            foreach (var kv in tokens)
                input = input.Replace(kv.Key, kv.Value);
            return input;
        }

        /// <summary>
        /// This is the same join-and-replace logic as ApplyJobTokens, but applied to a detached
        /// Body clone with no part to save. ReadDocElements uses it on fragments that are opened
        /// read-only.
        /// </summary>
        private static void ApplyJobTokensToBody(
            Body body, Dictionary<string, string> tokens)
        {
            foreach (var para in body.Descendants<Paragraph>().ToList())
            {
                var texts = para.Descendants<Run>().SelectMany(r => r.Elements<Text>()).ToList();
                if (texts.Count == 0) continue;

                var merged = string.Concat(texts.Select(t => t.Text));
                var replaced = ApplyTokenDict(merged, tokens);

                if (replaced == merged) continue;

                texts[0].Text = replaced;
                texts[0].Space = SpaceProcessingModeValues.Preserve;
                for (int i = 1; i < texts.Count; i++) texts[i].Text = "";
            }
        }

        // ─────────────────────────────────────────────────────────
        // MERGE INTO BODY
        // ─────────────────────────────────────────────────────────

        private static void ApplyResolved(
            Body body,
            Dictionary<string, List<DocElement>> resolved,
            ImageCache imageCache,
            List<string> warnings)
        {
            // The placeholders are collected first, because the body is changed around them while
            // they are being processed.
            var paras = new List<(Paragraph para, string key)>();
            foreach (var para in body.Elements<Paragraph>().ToList())
            {
                // The trimmed paragraph text must be exactly one bracketed name. For example, "
                // [Scope] " gives the key "Scope", while "See [Scope]" does not match. The match
                // is greedy, so "[A] [B]" gives the single key "A] [B".
                var match = System.Text.RegularExpressions.Regex.Match(
                    GetParaText(para).Trim(), @"^\[(.+)\]$");
                if (match.Success)
                    paras.Add((para, match.Groups[1].Value));
            }

            // Several placeholders with the same key each receive their own clone of the same
            // resolved elements.
            foreach (var (para, key) in paras)
            {
                // Any section break is detached before insertion, so it can be moved to wherever
                // the section should now end.
                var sectPr = ExtractSectPrFromParagraph(para);

                // A key that is present with an empty list, such as an unselected folder, gives no
                // warning and simply removes the placeholder. Only a key that is absent from the
                // map is reported.
                if (!resolved.TryGetValue(key, out var elems))
                {
                    warnings.Add($"Placeholder [{key}] has no matching folder.");
                    // A placeholder that ends a section cannot just be removed, or its page layout
                    // would merge into the next section. It is emptied and keeps the break
                    // instead.
                    if (sectPr != null)
                    {
                        ReattachSectPr(sectPr, para);
                        KeepOnlyParagraphProperties(para);
                    }
                    else
                    {
                        para.Remove();
                    }
                    continue;
                }

                // The elements go in before the placeholder paragraph, in list order. The last one
                // returned is where the section break belongs.
                var lastInserted = InsertElements(elems, para, imageCache);

                // The section break is moved onto the last inserted element so the section still
                // ends at the same point in the flow; if nothing was inserted it goes back on the
                // placeholder, which is emptied and kept so the section survives.
                if (sectPr != null)
                {
                    if (lastInserted != null)
                    {
                        ReattachSectPr(sectPr, lastInserted);
                        para.Remove();
                    }
                    else
                    {
                        ReattachSectPr(sectPr, para);
                        KeepOnlyParagraphProperties(para);
                    }
                }
                else
                {
                    para.Remove();
                }
            }
        }

        /// <summary>
        /// Empties a placeholder paragraph that carries a section break, keeping only its
        /// properties so the section and its page layout survive.
        /// </summary>
        private static void KeepOnlyParagraphProperties(Paragraph para)
        {
            // Runs and every other child except the properties are removed, so the placeholder
            // text disappears while any section break stored in the properties stays.
            foreach (var child in para.ChildElements.Where(c => !(c is ParagraphProperties)).ToList())
            {
                child.Remove();
            }
        }

        /// <summary>
        /// Only the first paragraph properties element and its first section properties are looked
        /// at. The break is removed from the paragraph here, so the caller becomes responsible for
        /// reattaching it.
        /// </summary>
        private static SectionProperties ExtractSectPrFromParagraph(Paragraph para)
        {
            var pProps = para.Elements<ParagraphProperties>().FirstOrDefault();
            if (pProps == null) return null;
            var sectPr = pProps.Elements<SectionProperties>().FirstOrDefault();
            if (sectPr == null) return null;
            sectPr.Remove();
            return sectPr;
        }

        private static void ReattachSectPr(SectionProperties sectPr, OpenXmlElement target)
        {
            // A paragraph can carry the break in its own properties, so no extra element is needed
            // in that case.
            if (target is Paragraph prevPara)
            {
                var pProps = prevPara.Elements<ParagraphProperties>().FirstOrDefault();
                if (pProps == null)
                {
                    pProps = new ParagraphProperties();
                    // The properties element is prepended because it must be the first child of a
                    // paragraph.
                    prevPara.PrependChild(pProps);
                }

                // Any existing section break on the target is dropped, so that it holds exactly
                // one, the one being moved.
                pProps.Elements<SectionProperties>().ToList().ForEach(s => s.Remove());
                pProps.AppendChild(sectPr);
            }
            else
            {
                // Target is a table (or other non-paragraph) — insert a carrier paragraph after it
                var carrier = new Paragraph(
                    new ParagraphProperties(sectPr));
                // A table cannot hold section properties, so a new empty paragraph after it
                // carries the break.
                target.InsertAfterSelf(carrier);
            }
        }

        // ─────────────────────────────────────────────────────────
        // FOLDER MERGING — resolves downward through the hierarchy
        // ─────────────────────────────────────────────────────────

        private static List<DocElement> MergeFolder(GeneratorNode folderNode, List<string> warnings, Dictionary<string, string> jobTokens = null)
        {
            // An unselected folder contributes nothing, and neither do any of its subfolders,
            // whatever their own selection.
            if (!folderNode.IsSelected)
                return new List<DocElement>();

            // A folder with a hidden submaster is merged into that submaster's layout rather than
            // being laid out flat.
            if (folderNode.HiddenSubMaster != null)
                return ResolveThroughSubMaster(folderNode, warnings, jobTokens);

            var result = new List<DocElement>();

            // Top-level master is displayed inline as a child (IsMaster && IsTopMaster) — skip it here.
            // Only non-master children contribute merged content.
            foreach (var child in folderNode.Children.OrderBy(c => c.SortOrder))
            {
                if (child.IsFolder)
                {
                    // Nested folder content is flattened into this list. That content has already
                    // been coalesced at its own level.
                    result.AddRange(MergeFolder(child, warnings, jobTokens));
                }
                else if (!child.IsMaster && child.IsSelected)
                {
                    // Masters are never read as content here. Each file is read with its tokens
                    // applied.
                    result.AddRange(ReadDocElements(child.FullPath, warnings, jobTokens));
                }
            }
            // Rows and tables from neighbouring fragments at this level are joined before the list
            // is returned to the parent.
            return CoalesceTableRows(result);
        }

        /// <summary>
        /// This folder has a hidden submaster. Resolve each child recursively,
        /// then feed the results into the submaster's own [placeholder] slots.
        /// </summary>
        private static List<DocElement> ResolveThroughSubMaster(
            GeneratorNode folderNode,
            List<string> warnings,
            Dictionary<string, string> jobTokens = null)
        {
            // Resolve all children into a map by name
            var resolved = new Dictionary<string, List<DocElement>>(StringComparer.OrdinalIgnoreCase);

            // First pass: recurse into child folders
            foreach (var child in folderNode.Children.Where(c => c.IsFolder).OrderBy(c => c.SortOrder))
                resolved[child.Name] = MergeFolder(child, warnings, jobTokens);

            // Second pass: selected loose files in this folder.
            foreach (var child in folderNode.Children
                .Where(c => !c.IsFolder && !c.IsMaster && c.IsSelected)
                .OrderBy(c => c.SortOrder))
            {
                // A loose file whose name equals a subfolder name is appended to that folder's
                // content under one key. For example, folder "Scope" and "Scope.docx" both fill
                // "[Scope]". Unselected files get no key, so their placeholders are reported as
                // unmatched.
                if (!resolved.TryGetValue(child.Name, out var list))
                    resolved[child.Name] = ReadDocElements(child.FullPath, warnings, jobTokens);
                else
                    list.AddRange(ReadDocElements(child.FullPath, warnings, jobTokens));
            }

            // Coalesce table rows at the flat-children level for each group
            // independently, preserving structural boundaries between child clauses.
            foreach (var key in resolved.Keys.ToList())
                resolved[key] = CoalesceTableRows(resolved[key]);

            // Load the hidden submaster into a working copy
            var tempBase = Path.GetTempFileName();
            // GetTempFileName creates an empty file at tempBase, and the copy is written to a
            // separate path with ".docx" added. Both are deleted in the finally block.
            var tempPath = tempBase + ".docx";
            try
            {
                // The submaster is copied so that the placeholder merge never changes the file on
                // disk.
                File.Copy(folderNode.HiddenSubMaster.FullPath, tempPath, overwrite: true);

                // This copy is a separate package, so it needs its own ImageCache. Images from the
                // children become parts of this copy and are read back out by ReadDocElements.
                using (var doc = WordprocessingDocument.Open(tempPath, true))
                {
                    // Images added here get relationship ids in the copy, and BuildImageMap then
                    // reads them back under those ids.
                    var imgCache = new ImageCache(doc.MainDocumentPart);

                    // Apply resolved content into the submaster's placeholders
                    ApplyResolved(doc.MainDocumentPart.Document.Body, resolved, imgCache, warnings);

                    // Apply job tokens if present
                    if (jobTokens != null && jobTokens.Count > 0)
                        ApplyJobTokens(doc, jobTokens);

                    // The copy must be saved and closed before ReadDocElements can open it again.
                    doc.MainDocumentPart.Document.Save();
                }

                // Read the fully merged submaster result back
                // (jobTokens already applied inside ApplyJobTokens above)
                return ReadDocElements(tempPath, warnings);
            }
            finally
            {
                // This runs even when merging or reading throws, so no temporary file is left
                // behind on either path.
                if (File.Exists(tempPath)) File.Delete(tempPath);
                if (File.Exists(tempBase)) File.Delete(tempBase);
            }
        }

        /// <summary>
        /// Returns the style id from tblPr/tblStyle, or null when the table has no properties or no
        /// style. CoalesceTableRows treats a null style as "never merge".
        /// </summary>
        private static string GetTableStyle(Table tbl)
        {
            var tblProps = tbl.Elements<TableProperties>().FirstOrDefault();
            if (tblProps == null) return null;
            return tblProps.Elements<TableStyle>().FirstOrDefault()?.Val?.Value;
        }

        // ─────────────────────────────────────────────────────────
        // TABLE ROW COALESCING
        // Rows from consecutive loose files sharing the same table
        // style are merged into one continuous table element.
        // Header entries (file-content paragraphs before a table)
        // are emitted as-is, ahead of their table.
        // ─────────────────────────────────────────────────────────

        // ─── Paragraph helpers ──────────────────────────────────────────────

        private static bool IsEmptyParagraph(Paragraph p)
        {
            // A paragraph counts as empty when no Text has characters and it holds no DrawingML or
            // VML picture. A paragraph holding only spaces counts as non-empty.
            if (p.Descendants<Text>().Any(t => !string.IsNullOrEmpty(t.Text))) return false;
            if (p.Descendants<Drawing>().Any()) return false;
            if (p.Descendants<Picture>().Any()) return false;
            return true;
        }

        // ─── Unified group→entry model ──────────────────────────────────────

        private class TableEntry
        {
            /// <summary>
            /// For a standalone entry this holds the element itself, which may be a paragraph or an
            /// element of another type.
            /// </summary>
            public DocElement Table { get; set; }                               // null = standalone paragraph(s) only
            public List<DocElement> Headers { get; } = new List<DocElement>();  // file-content paragraphs before the table
            /// <summary>
            /// Row-only status comes from the table element. An entry without one is never
            /// row-only.
            /// </summary>
            public bool IsRowOnly => Table?.IsRowOnly ?? false;
        }

        /// <summary>
        /// Convert a flat DocElement list into ordered table entries.
        /// Each entry owns the file-content paragraphs that appear before a table element.
        /// Empty paragraphs between a file-content group and the following table are
        /// treated as blank-line spacing and discarded.
        /// Consecutive file-content paragraph elements with no table between them
        /// each get their own entry (table = null).
        /// </summary>
        private static List<TableEntry> GroupIntoEntries(List<DocElement> input)
        {
            // Example: [P"Intro", P"", Table T, P"", P"Note"] gives one entry with Headers [Intro]
            // and Table T, where both blanks are dropped, followed by a standalone entry for
            // "Note". Each pass of the outer loop moves i forward by at least one.
            var entries = new List<TableEntry>();
            int i = 0;
            while (i < input.Count)
            {
                // ── Collect non-empty paragraph file-content headers ──────────
                var group = new List<DocElement>();
                // The non-empty paragraphs are collected up to the first empty paragraph or
                // non-paragraph element.
                while (i < input.Count)
                {
                    var p = input[i].Element as Paragraph;
                    if (p == null || IsEmptyParagraph(p)) break;
                    group.Add(input[i++]);
                }

                // ── Count and skip empty (blank-spacing) paragraphs ───────────
                int savedI = i;
                while (i < input.Count)
                {
                    var p = input[i].Element as Paragraph;
                    if (p == null || !IsEmptyParagraph(p)) break;
                    i++;
                }

                // A bare row-only element counts as a table here, just like a Table.
                bool hasTable = i < input.Count
                    && (input[i].Element is Table || input[i].IsRowOnly);

                // Headers become tied to the table that follows them. CoalesceTableRows then never
                // merges that table with its neighbours.
                if (group.Count > 0 && hasTable)
                {
                    // File-content headers followed by a table → one entry
                    var entry = new TableEntry { Table = input[i++] };
                    foreach (var g in group) entry.Headers.Add(g);
                    entries.Add(entry);
                    // Skip any trailing empty paragraphs after the table element
                    while (i < input.Count)
                    {
                        var pe = input[i].Element as Paragraph;
                        if (pe == null || !IsEmptyParagraph(pe)) break;
                        i++;
                    }
                }
                else if (group.Count == 0 && hasTable)
                {
                    // Bare table — no paragraph context
                    entries.Add(new TableEntry { Table = input[i++] });
                    // Skip trailing empty paragraphs after the table element
                    while (i < input.Count)
                    {
                        var pe = input[i].Element as Paragraph;
                        if (pe == null || !IsEmptyParagraph(pe)) break;
                        i++;
                    }
                }
                else
                {
                    // No table after: emit each paragraph as its own standalone entry
                    i = savedI - group.Count;
                    foreach (var g in group)
                    {
                        var entry = new TableEntry();
                        entry.Headers.Add(g);
                        entries.Add(entry);
                        i++;
                    }
                    // Non-paragraph leftover (e.g. unknown element type)
                    if (group.Count == 0 && i < input.Count)
                        entries.Add(new TableEntry { Table = input[i++] });
                }
            }
            return entries;
        }

        // ─── Main coalesce ───────────────────────────────────────────────────

        private static List<DocElement> CoalesceTableRows(List<DocElement> input)
        {
            // An empty input is returned as the same list instance.
            if (input.Count == 0) return input;

            // Entries with headers always pass through unchanged, so they break any run of rows or
            // same-style tables.
            var entries = GroupIntoEntries(input);
            var output = new List<DocElement>();
            int i = 0;

            while (i < entries.Count)
            {
                var entry = entries[i];

                // ── Headers (with their table, if any) → emit as-is ───────────
                if (entry.Headers.Count > 0)
                {
                    // Headers are emitted first, then their table. That table is not merged with
                    // neighbours and is not separated by a blank paragraph.
                    foreach (var h in entry.Headers) output.Add(h);
                    if (entry.Table != null) output.Add(entry.Table);
                    i++;
                    continue;
                }

                if (entry.Table == null) { i++; continue; }

                // ── Row-only DocElement ────────────────────────────────────
                if (entry.IsRowOnly)
                {
                    // Consecutive header-less row-only entries are joined into one table, even
                    // when there is only one row. For example, three one-row fragments become a
                    // single three-row table.
                    var rowGroup = new List<DocElement> { entry.Table };
                    i++;
                    while (i < entries.Count
                           && entries[i].Headers.Count == 0
                           && entries[i].IsRowOnly)
                        rowGroup.Add(entries[i++].Table);

                    // The merged table takes its properties from the first row element, or a
                    // default grid if that element has none.
                    output.Add(BuildMergedTableDocElement(rowGroup, isRowOnly: true));
                    continue;
                }

                // ── DocElement containing a Table ─────────────────────────
                if (!(entry.Table.Element is Table cTbl1))
                {
                    // Blank paragraphs and other non-table standalone elements pass through in
                    // their place.
                    output.Add(entry.Table);
                    i++;
                    continue;
                }

                // An unstyled table is never merged with anything.
                string curStyle = GetTableStyle(cTbl1);
                if (curStyle == null)
                {
                    // Separate current table from the previous one with a blank paragraph
                    if (output.Count > 0 && output[output.Count - 1].Element is Table)
                        output.Add(new DocElement
                        {
                            Element = new Paragraph(),
                            ImageParts = new Dictionary<string, ImageEntry>()
                        });
                    output.Add(entry.Table);
                    i++;
                    continue;
                }

                // Following header-less tables with the same style id, compared exactly, join the
                // group. For example, GridA, GridA, GridB gives one merged GridA table, and then
                // GridB starts a new group.
                var mergeGroup = new List<DocElement> { entry.Table };
                i++;
                while (i < entries.Count && entries[i].Headers.Count == 0)
                {
                    // A row-only entry, a header entry or a non-table ends the group.
                    if (!(entries[i].Table?.Element is Table cTbl2)) break;
                    if (GetTableStyle(cTbl2) != curStyle) break;
                    mergeGroup.Add(entries[i++].Table);
                }

                // Separate the merged table group from the previous single table
                if (output.Count > 0 && output[output.Count - 1].Element is Table)
                    output.Add(new DocElement
                    {
                        Element = new Paragraph(),
                        ImageParts = new Dictionary<string, ImageEntry>()
                    });

                // A lone table is emitted unchanged. Only two or more tables are rebuilt.
                output.Add(mergeGroup.Count == 1
                    ? entry.Table
                    : BuildMergedTableDocElement(mergeGroup, isRowOnly: false));
            }

            return output;
        }

        // ─────────────────────────────────────────────────────────
        // TABLE COALESCE HELPER
        // Build one merged DocElement from a uniform group of
        // table rows (IsRowOnly=true) or table elements.
        // Image rIds prefixed 0:/1:… to prevent collisions.
        // ─────────────────────────────────────────────────────────

        private static DocElement BuildMergedTableDocElement(
            List<DocElement> group, bool isRowOnly)
        {
            // Each member's image keys get a prefix from its position, so "rId1" from member 0 and
            // "rId1" from member 1 become "0:rId1" and "1:rId1" and do not collide. Prefixes stack
            // when merging repeats at a parent level, and ids and keys stay in step.
            var mergedImages = new Dictionary<string, ImageEntry>(StringComparer.OrdinalIgnoreCase);
            Table mergedTable = null;

            for (int gi = 0; gi < group.Count; gi++)
            {
                var prefix = gi.ToString() + ":";

                if (isRowOnly)
                {
                    // Elements that are not rows are skipped in row mode, but their images are
                    // still added to the map below.
                    if (!(group[gi].Element is TableRow row)) continue;
                    var cloned = (TableRow)row.CloneNode(true);
                    PrefixBlipIds(cloned, prefix);

                    if (mergedTable == null)
                    {
                        mergedTable = new Table();
                        // The table properties come from the first row element only. Later rows
                        // take on that table's style and width.
                        var tp = group[gi].TableProperties;
                        mergedTable.AppendChild(tp != null
                            ? (TableProperties)tp.CloneNode(true)
                            : DefaultTableProperties());
                    }
                    mergedTable.AppendChild(cloned);
                }
                else
                {
                    if (!(group[gi].Element is Table tbl)) continue;
                    var cloned = (Table)tbl.CloneNode(true);
                    PrefixBlipIds(cloned, prefix);

                    // The first table's clone keeps its own properties and grid, and later tables
                    // contribute only their rows.
                    if (mergedTable == null)
                        mergedTable = cloned;
                    else
                        foreach (var r in cloned.Elements<TableRow>())
                            mergedTable.AppendChild(r.CloneNode(true));
                }

                // Image keys are prefixed in the same way as the blip ids were, so RemapImages can
                // still find each image.
                foreach (var kv in group[gi].ImageParts)
                    mergedImages[prefix + kv.Key] = kv.Value;
            }

            return new DocElement
            {
                Element = mergedTable ?? new Table(),
                ImageParts = mergedImages
            };
        }

        private static void PrefixBlipIds(OpenXmlElement elem, string prefix)
        {
            // DrawingML picture references are rewritten with the same prefix as the image map
            // keys.
            foreach (var blip in elem.Descendants<DocumentFormat.OpenXml.Drawing.Blip>())
                if (!string.IsNullOrEmpty(blip.Embed?.Value))
                    blip.Embed = new StringValue(prefix + blip.Embed.Value);

            const string rNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            // Legacy VML imagedata elements hold their image in an r:id attribute, which is
            // prefixed in the same way.
            foreach (var d in elem.Descendants())
            {
                if (d.NamespaceUri != "urn:schemas-microsoft-com:vml") continue;
                if (d.LocalName != "imagedata") continue;
                var rId = d.GetAttribute("id", rNs).Value;
                if (!string.IsNullOrEmpty(rId))
                    d.SetAttribute(new OpenXmlAttribute("r", "id", rNs, prefix + rId));
            }
        }

        /// <summary>
        /// These are the fallback properties for row-only fragments whose body had no table
        /// properties: the "TableGrid" style id and automatic width.
        /// </summary>
        private static TableProperties DefaultTableProperties() =>
            new TableProperties(
                new TableStyle { Val = "TableGrid" },
                new TableWidth { Width = "0", Type = TableWidthUnitValues.Auto });

        // ─────────────────────────────────────────────────────────
        // READ fragment elements + their embedded images
        // ─────────────────────────────────────────────────────────

        private static OpenXmlElement InsertElements(
            List<DocElement> elems,
            OpenXmlElement anchor,
            ImageCache imageCache)
        {
            // The elements are cloned, so the same resolved list can fill several placeholders and
            // stay unchanged.
            OpenXmlElement last = null;

            foreach (var de in elems)
            {
                var cloned = de.Element.CloneNode(true);

                // Images are remapped on the clone, so the relationship ids point at image parts
                // in the target document.
                if (imageCache != null && de.ImageParts.Count > 0)
                    RemapImages(cloned, de.ImageParts, imageCache);

                // Table sharers need a blank paragraph between them —
                // Word keeps an empty paragraph between consecutive tables.
                if (last is Table && cloned is Table)
                    anchor.InsertBeforeSelf(new Paragraph());

                // Each element is inserted before the anchor, so the original order is kept ahead
                // of the placeholder.
                anchor.InsertBeforeSelf(cloned);
                last = cloned;
            }

            // This is null when the list was empty. ApplyResolved uses that to keep the section
            // break on the placeholder.
            return last;
        }

        private static List<DocElement> ReadDocElements(
            string path,
            List<string> warnings,
            Dictionary<string, string> jobTokens = null)
        {
            var result = new List<DocElement>();

            // A missing file gives a warning and no content, rather than stopping the whole merge.
            if (!File.Exists(path))
            {
                warnings.Add($"File not found: {path}");
                return result;
            }

            try
            {
                // The fragment is opened read-only and is never changed.
                using (var doc = WordprocessingDocument.Open(path, false))
                {
                    var srcPart = doc.MainDocumentPart;
                    var body = srcPart.Document.Body;

                    Body workingBody = body;
                    if (jobTokens != null && jobTokens.Count > 0)
                    {
                        // Tokens are replaced on a clone, which can be changed even though the
                        // package itself is read-only.
                        workingBody = (Body)body.CloneNode(true);
                        ApplyJobTokensToBody(workingBody, jobTokens);
                    }

                    // All elements from this file share one image map, keyed by the source
                    // relationship ids.
                    var srcImageMap = BuildImageMap(srcPart);

                    // The body-level section properties are dropped, so fragment page layout never
                    // enters the target.
                    var contentElems = workingBody
                        .Elements()
                        .Where(e => !(e is SectionProperties))
                        .ToList();

                    // ── Row-level splitting ───────────────────────────────────────
                    // If the body holds nothing but bare table rows, each row becomes
                    // an IsRowOnly element carrying the body's TableProperties.
                    bool isTopLevelTableFile =
                        contentElems.Count > 0
                        && contentElems.All(e => e is TableRow);

                    TableProperties topTableProperties = null;
                    if (isTopLevelTableFile)
                    {
                        // Table properties placed directly in the body are shared by every row
                        // element of this file.
                        topTableProperties = workingBody
                            .Elements<TableProperties>()
                            .FirstOrDefault();
                    }

                    foreach (var e in contentElems)
                    {
                        if (isTopLevelTableFile && e is TableRow row)
                        {
                            var rowClone = (TableRow)row.CloneNode(true);
                            // Each row is cloned out of the source body, so it survives after the
                            // package is closed.
                            StripLeafSectionProperties(rowClone);
                            result.Add(new DocElement
                            {
                                Element = rowClone,
                                ImageParts = srcImageMap,
                                IsRowOnly = true,
                                TableProperties = topTableProperties
                            });
                        }
                        else
                        {
                            var elemClone = e.CloneNode(true);
                            StripLeafSectionProperties(elemClone);
                            result.Add(new DocElement
                            {
                                Element = elemClone,
                                ImageParts = srcImageMap,
                                IsRowOnly = false
                            });
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure while opening or reading becomes a warning. Elements already added
                // stay in the returned list.
                warnings.Add($"Could not read '{Path.GetFileName(path)}': {ex.Message}");
            }

            return result;
        }

        private static void StripLeafSectionProperties(OpenXmlElement elem)
        {
            // Header and footer references point by relationship id at the source file's parts,
            // which are never copied. They are therefore removed from every nested section, while
            // the other section settings are kept.
            var sectPrs = elem.Descendants<SectionProperties>().ToList();
            foreach (var sectPr in sectPrs)
            {
                var childrenToRemove = sectPr.ChildElements
                    .Where(c => c.LocalName == "headerReference" || c.LocalName == "footerReference")
                    .ToList();

                foreach (var child in childrenToRemove)
                {
                    child.Remove();
                }
            }
        }

        // ─────────────────────────────────────────────────────────
        // IMAGE HELPERS
        // ─────────────────────────────────────────────────────────

        private class DocElement
        {
            /// <summary>
            /// An element cloned out of a fragment, kept separate from its source document.
            /// </summary>
            public OpenXmlElement Element { get; set; }
            /// <summary>
            /// Maps the source relationship ids, possibly prefixed, to image bytes and types.
            /// Elements from one file share this map.
            /// </summary>
            public Dictionary<string, ImageEntry> ImageParts { get; set; }
            /// <summary>
            /// True for a bare row, which CoalesceTableRows must wrap in a table before it can be
            /// inserted.
            /// </summary>
            public bool IsRowOnly { get; set; }
            /// <summary>
            /// This is set only for row-only elements, taken from the source body.
            /// </summary>
            public TableProperties TableProperties { get; set; }
        }

        private class ImageEntry
        {
            /// <summary>
            /// This is used both as the content type of the new image part and as part of the
            /// deduplication key.
            /// </summary>
            public string ContentType { get; set; }
            public byte[] Bytes { get; set; }
        }

        private class ImageCache
        {
            /// <summary>
            /// The main part of the document being written, which is the owner of the new image
            /// parts.
            /// </summary>
            private readonly MainDocumentPart _targetPart;
            /// <summary>
            /// Keys have the form "contentType:hash" and values are relationship ids in the target,
            /// so identical image bytes are added only once.
            /// </summary>
            private readonly Dictionary<string, string> _hashToRelId;
            private readonly System.Security.Cryptography.MD5 _md5;

            public ImageCache(MainDocumentPart targetPart)
            {
                _targetPart = targetPart;
                _hashToRelId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _md5 = System.Security.Cryptography.MD5.Create();
            }

            public string GetOrAdd(ImageEntry entry)
            {
                // BitConverter gives a hex string such as "9E-10-…", which only needs to be equal
                // for equal bytes.
                var hash = System.BitConverter.ToString(_md5.ComputeHash(entry.Bytes));
                var key = entry.ContentType + ":" + hash;

                if (_hashToRelId.TryGetValue(key, out var existingRelId))
                    return existingRelId;

                // A new image part is added only the first time a given content type and byte hash
                // are seen.
                var newPart = _targetPart.AddImagePart(entry.ContentType);
                using (var ms = new MemoryStream(entry.Bytes))
                    newPart.FeedData(ms);

                // The id is read back from the target part, and RemapImages writes it into the
                // element.
                var newRelId = _targetPart.GetIdOfPart(newPart);
                _hashToRelId[key] = newRelId;
                return newRelId;
            }
        }

        private static Dictionary<string, ImageEntry> BuildImageMap(MainDocumentPart srcPart)
        {
            var map = new Dictionary<string, ImageEntry>(StringComparer.OrdinalIgnoreCase);
            // Only image parts directly related to the main part are collected. Images used only
            // in headers or footers are not included.
            foreach (var pair in srcPart.Parts)
            {
                if (pair.OpenXmlPart is ImagePart imgPart)
                {
                    var relId = srcPart.GetIdOfPart(imgPart);
                    byte[] bytes;
                    using (var s = imgPart.GetStream())
                    {
                        // Read may return fewer bytes than asked for, so the loop keeps reading
                        // until the buffer is full.
                        bytes = new byte[s.Length];
                        int pos = 0;
                        while (pos < bytes.Length)
                            pos += s.Read(bytes, pos, bytes.Length - pos);
                    }
                    map[relId] = new ImageEntry { ContentType = imgPart.ContentType, Bytes = bytes };
                }
            }
            return map;
        }

        private static void RemapImages(
            OpenXmlElement elem,
            Dictionary<string, ImageEntry> sourceMap,
            ImageCache cache)
        {
            // An id with no entry in the source map is left unchanged.
            foreach (var blip in elem.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().ToList())
            {
                var oldRelId = blip.Embed?.Value;
                if (string.IsNullOrEmpty(oldRelId)) continue;
                if (!sourceMap.TryGetValue(oldRelId, out var entry)) continue;
                blip.Embed = new StringValue(cache.GetOrAdd(entry));
            }

            const string rNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            // VML imagedata r:id attributes are remapped in the same way as the blips.
            foreach (var d in elem.Descendants().ToList())
            {
                if (d.NamespaceUri != "urn:schemas-microsoft-com:vml") continue;
                if (d.LocalName != "imagedata") continue;
                var oldRelId = d.GetAttribute("id", rNs).Value;
                if (string.IsNullOrEmpty(oldRelId)) continue;
                if (!sourceMap.TryGetValue(oldRelId, out var entry)) continue;
                d.SetAttribute(new OpenXmlAttribute(
                    "r", "id", rNs, cache.GetOrAdd(entry)));
            }
        }

        /// <summary>
        /// Joins every Text in the paragraph, including text nested deeper, with no separators.
        /// </summary>
        private static string GetParaText(Paragraph para) =>
            string.Concat(para.Descendants<Text>().Select(t => t.Text));
    }
}

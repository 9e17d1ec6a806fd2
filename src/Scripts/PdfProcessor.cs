/*
 * Replaces placeholders in PDF FreeText and Widget annotation dictionaries by rewriting the
 * changed objects and appending them to the file. The bytes are read once as Latin-1, so each byte
 * becomes one char and string indices equal byte offsets. A FreeText pass and then a Widget pass
 * collect rewritten objects in changedObjects, keyed by object number; the Widget pass skips
 * numbers already present. Only when the counted total is positive is the backup made and
 * AppendIncrementalUpdate called. That method measures offsets for the new objects and writes an
 * xref table and a trailer whose /Prev points at the old startxref.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Replaces {Token} placeholders inside a PDF's annotation fields
    /// (FreeText /Contents and /RC, Widget /V and /DV) via an incremental update.
    ///
    /// Approach:
    ///   1. Read the raw PDF bytes as Latin-1 (byte-value = char-code, safe round-trip).
    ///   2. Walk every "N 0 obj … endobj" dictionary that is not followed by a stream.
    ///   3. Replace tokens in the literal or hex string values of those fields.
    ///   4. Drop the /AP entry on modified FreeText and Widget annotations.
    ///   5. Append a PDF incremental-update section (new objects + new xref + trailer),
    ///      leaving the original bytes untouched.
    /// </summary>
    internal static class PdfProcessor
    {
        /// <summary>
        /// Returns the number of placeholders counted in /Contents and /V values. /RC and /DV
        /// replacements are made but not counted, so a change found only there leaves total at zero
        /// and the file untouched.
        /// </summary>
        public static int ReplacePlaceholders(
            string path,
            IDictionary<string, string> tokens,
            bool ignoreCase,
            bool createBackupOnChange,
            bool overwriteBackup)
        {
            byte[] origBytes = File.ReadAllBytes(path);
            // Code page 28591 is ISO-8859-1: each byte becomes the char with the same code. The
            // later GetBytes with the same encoding therefore reproduces the original bytes, and
            // char indices match file offsets.
            string origText = Encoding.GetEncoding(28591).GetString(origBytes);

            var changedObjects = new Dictionary<int, string>();
            int total = 0;

            foreach (var (objNum, objText) in LatestAnnotationDicts(origText))
            {
                // Contains is a plain substring test on the whole dictionary text, so any
                // occurrence of /FreeText anywhere in it qualifies the object.
                if (objText.Contains("/FreeText"))
                {
                    string newText = objText;
                    bool dirty = false;

                    // Only the first /Contents in the dictionary is examined. Its literal-string
                    // form is tried first, and the hex form is used only when no "(" follows that
                    // name.
                    if (ContainsParenField(newText, "/Contents"))
                        newText = ReplaceParenField(newText, "/Contents", tokens, ignoreCase, ref dirty, ref total);
                    else if (ContainsHexField(newText, "/Contents"))
                        newText = ReplaceHexField(newText, "/Contents", tokens, ignoreCase, ref dirty, ref total);

                    // /RC goes through the overload without counting, so its replacements can mark
                    // the object dirty but never add to total.
                    if (ContainsParenField(newText, "/RC"))
                        newText = ReplaceParenField(newText, "/RC", tokens, ignoreCase, ref dirty, false);

                    if (dirty)
                    {
                        if (newText.Contains("/AP"))
                            newText = RemoveApEntry(newText);

                        // The stored text runs from << through the closing >>. The object is
                        // rebuilt with generation 0 and a newline before endobj.
                        changedObjects[objNum] =
                            $"{objNum} 0 obj{newText}\nendobj";
                    }
                }
            }

            // ── Widget annotations ────────────────────────────────────────────
            foreach (var (objNum, objText) in LatestAnnotationDicts(origText))
            {
                // Objects already rewritten by the FreeText pass are skipped, so each object
                // number is changed by at most one pass.
                if (!changedObjects.ContainsKey(objNum) &&
                    objText.Contains("/Widget") && objText.Contains("/V"))
                {
                    string newText = objText;
                    bool dirty = false;

                    if (ContainsParenField(newText, "/V"))
                        newText = ReplaceParenField(newText, "/V", tokens, ignoreCase, ref dirty, ref total);
                    else if (ContainsHexField(newText, "/V"))
                        newText = ReplaceHexField(newText, "/V", tokens, ignoreCase, ref dirty, ref total);

                    if (dirty)
                    {
                        // When /V changes, the default value /DV gets the same
                        // replacements (not counted).
                        if (ContainsParenField(newText, "/DV"))
                        {
                            // Local flag and counter variables absorb the /DV results, so /DV
                            // replacements never add to total; the object is already dirty because
                            // /V changed.
                            bool dvDirty = false; int dvCount = 0;
                            newText = ReplaceParenField(newText, "/DV", tokens, ignoreCase, ref dvDirty, ref dvCount);
                        }
                        else if (ContainsHexField(newText, "/DV"))
                        {
                            bool dvDirty = false; int dvCount = 0;
                            newText = ReplaceHexField(newText, "/DV", tokens, ignoreCase, ref dvDirty, ref dvCount);
                        }

                        // The stored appearance would still show the old value, so /AP is dropped
                        // here too.
                        if (newText.Contains("/AP"))
                            newText = RemoveApEntry(newText);

                        changedObjects[objNum] =
                            $"{objNum} 0 obj{newText}\nendobj";
                    }
                }
            }

            // With nothing counted, no backup is made and the file is not modified at all.
            if (total == 0) return 0;

            // The copy is taken before anything is appended, so the .bak holds the pre-update
            // bytes. File.Copy throws if the .bak exists and overwriteBackup is false, and then
            // nothing is appended.
            if (createBackupOnChange)
                File.Copy(path, path + ".bak", overwriteBackup);

            AppendIncrementalUpdate(path, origBytes, origText, changedObjects);

            return total;
        }

        /// <summary>
        /// True if <paramref name="dict"/> contains <paramref name="fieldName"/> followed
        /// (after optional spaces) by a <c>(</c> — a PDF literal string.
        /// </summary>
        private static bool ContainsParenField(string dict, string fieldName)
        {
            // Only the first occurrence of the name is examined, and only space characters (not
            // tabs or line breaks) are skipped before the value.
            int nameIdx = dict.IndexOf(fieldName, StringComparison.Ordinal);
            if (nameIdx < 0) return false;
            int i = nameIdx + fieldName.Length;
            while (i < dict.Length && dict[i] == ' ') i++;
            return i < dict.Length && dict[i] == '(';
        }

        /// <summary>
        /// True if <paramref name="dict"/> contains <paramref name="fieldName"/> followed
        /// (after optional spaces) by a single <c>&lt;</c> — a PDF hex string value.
        /// A double <c>&lt;&lt;</c> is a nested dict, not a hex string.
        /// </summary>
        private static bool ContainsHexField(string dict, string fieldName)
        {
            int nameIdx = dict.IndexOf(fieldName, StringComparison.Ordinal);
            if (nameIdx < 0) return false;
            int i = nameIdx + fieldName.Length;
            while (i < dict.Length && dict[i] == ' ') i++;
            // The extra check needs a character after "<", so a lone "<" as the last character of
            // the text returns false.
            return i < dict.Length && dict[i] == '<' && i + 1 < dict.Length && dict[i + 1] != '<';
        }

        /// <summary>
        /// Decodes the first hex string value after fieldName and applies the tokens to it. On any
        /// change the value is rewritten as BOM-prefixed UTF-16 BE hex, whatever its original
        /// encoding. The dictionary is returned unchanged when the name, the opening "&lt;", a
        /// closing "&gt;" or valid hex is missing.
        /// </summary>
        private static string ReplaceHexField(
            string dict, string fieldName, IDictionary<string, string> tokens,
            bool ignoreCase, ref bool dirty, ref int total)
        {
            int nameIdx = dict.IndexOf(fieldName, StringComparison.Ordinal);
            if (nameIdx < 0) return dict;

            int i = nameIdx + fieldName.Length;
            while (i < dict.Length && dict[i] == ' ') i++;

            if (i >= dict.Length || dict[i] != '<') return dict;

            int start = i + 1;
            int end = start;
            while (end < dict.Length && dict[end] != '>') end++;
            if (end >= dict.Length) return dict;

            // Hex strings may contain whitespace between digits. Spaces, CR and LF are removed
            // first, so "FE FF 00 41" becomes FEFF0041.
            string rawHex = dict.Substring(start, end - start).Replace(" ", "").Replace("\r", "").Replace("\n", "");
            string decodedText = DecodeHexString(rawHex);
            if (decodedText == null) return dict;

            string modified = ApplyTokens(decodedText, tokens, ignoreCase);
            // The field is counted only when ApplyTokens actually changed the text. Tokens with
            // null or empty values are never applied by it, so they leave a field unchanged.
            if (modified == decodedText) return dict;

            // Re-encode the replaced value as UTF-16 BE
            total += CountReplacements(decodedText, tokens, ignoreCase);
            dirty = true;
            return dict.Substring(0, i) + "<" + EncodeUtf16BeHex(modified) + ">" + dict.Substring(end + 1);
        }

        /// <summary>
        /// Decodes a PDF hex string. UTF-16 BE fields carry a <c>FEFF</c> BOM prefix
        /// (big-endian Unicode) and are decoded as such; otherwise the bytes are
        /// interpreted as Latin-1.
        /// Returns null when <paramref name="hex"/> is not valid hex.
        /// </summary>
        private static string DecodeHexString(string hex)
        {
            // An odd digit count gets a trailing 0, as PDF defines for hex strings, so ABC decodes
            // as the bytes AB C0.
            if (hex.Length % 2 != 0) hex += "0";
            try
            {
                var bytes = new byte[hex.Length / 2];
                for (int k = 0; k < bytes.Length; k++)
                    bytes[k] = Convert.ToByte(hex.Substring(k * 2, 2), 16);

                if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
                    return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);

                return Encoding.GetEncoding(28591).GetString(bytes);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Produces lowercase hex for the FE FF marker followed by the UTF-16 BE bytes of the text.
        /// For example, "A" gives feff0041.
        /// </summary>
        private static string EncodeUtf16BeHex(string text)
        {
            var bom = new byte[] { 0xFE, 0xFF };
            var body = Encoding.BigEndianUnicode.GetBytes(text);
            var all = new byte[bom.Length + body.Length];
            Buffer.BlockCopy(bom, 0, all, 0, bom.Length);
            Buffer.BlockCopy(body, 0, all, bom.Length, body.Length);

            var sb = new StringBuilder(all.Length * 2);
            foreach (byte b in all) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Scans for "N G obj" headers in file order and yields (N, dictionary text) for each
        /// object whose body starts with &lt;&lt; and is not followed by the stream keyword. The
        /// generation number is matched but not returned. The yielded text runs from &lt;&lt;
        /// through its matching &gt;&gt;.
        /// </summary>
        private static IEnumerable<(int objNum, string objText)> EnumerateAnnotationDicts(string text)
        {
            int pos = 0;
            var objHeader = new Regex(@"(\d+)\s+\d+\s+obj", RegexOptions.None);

            while (pos < text.Length)
            {
                var m = objHeader.Match(text, pos);
                if (!m.Success) break;

                int objNum = int.Parse(m.Groups[1].Value);
                int afterKeyword = m.Index + m.Length;

                int dictStart = afterKeyword;
                while (dictStart < text.Length &&
                       (text[dictStart] == ' ' || text[dictStart] == '\r' || text[dictStart] == '\n'))
                    dictStart++;

                // Objects whose body is not a dictionary, such as a number or an array, are passed
                // over by resuming the search right after the obj keyword.
                if (dictStart >= text.Length - 1 || text[dictStart] != '<' || text[dictStart + 1] != '<')
                {
                    pos = afterKeyword;
                    continue;
                }

                int dictEnd = FindMatchingDictEnd(text, dictStart);
                // A dictionary that never closes is also passed over from just after the obj
                // keyword.
                if (dictEnd < 0) { pos = afterKeyword; continue; }

                string objText = text.Substring(dictStart, dictEnd - dictStart);

                int afterDict = dictEnd;
                while (afterDict < text.Length &&
                       (text[afterDict] == ' ' || text[afterDict] == '\r' || text[afterDict] == '\n'))
                    afterDict++;

                // Dictionaries followed by "stream" are not yielded, so stream objects are never
                // rewritten here.
                bool hasStream = afterDict + 6 <= text.Length &&
                                 text.Substring(afterDict, 6) == "stream";
                if (!hasStream)
                    yield return (objNum, objText);

                // The scan resumes after the next endobj, skipping the rest of this object's body.
                // If no endobj follows, the loop ends.
                int endObj = text.IndexOf("endobj", dictEnd, StringComparison.Ordinal);
                pos = endObj >= 0 ? endObj + 6 : text.Length;
            }
        }

        /// <summary>
        /// Later definitions overwrite earlier ones in the dictionary, so each object number yields
        /// only the text of its last definition in the file. The output order follows the
        /// Dictionary's enumeration, not the file.
        /// </summary>
        private static IEnumerable<(int objNum, string objText)> LatestAnnotationDicts(string text)
        {
            var latest = new Dictionary<int, string>();
            foreach (var (objNum, objText) in EnumerateAnnotationDicts(text))
                latest[objNum] = objText;
            return latest.Select(kv => (kv.Key, kv.Value));
        }

        /// <summary>
        /// Returns the index just past the &gt;&gt; that closes the &lt;&lt; at start, or -1 if the
        /// text ends first. Literal strings (honouring backslash escapes) and single "&lt;" hex
        /// strings are skipped, so delimiters inside them do not move the depth. For "&lt;&lt; /A
        /// &lt;&lt;/B 1&gt;&gt; &gt;&gt;" the depth goes 1, 2, 1, 0, and the index after the last
        /// &gt;&gt; is returned.
        /// </summary>
        private static int FindMatchingDictEnd(string text, int start)
        {
            int depth = 0;
            int i = start;
            while (i < text.Length - 1)
            {
                if (text[i] == '<' && text[i + 1] == '<') { depth++; i += 2; continue; }
                if (text[i] == '>' && text[i + 1] == '>')
                {
                    depth--; i += 2;
                    if (depth == 0) return i;
                    continue;
                }
                if (text[i] == '(')
                {
                    i++;
                    while (i < text.Length)
                    {
                        if (text[i] == '\\') { i += 2; continue; }
                        if (text[i] == ')') { i++; break; }
                        i++;
                    }
                    continue;
                }
                if (text[i] == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    i = close < 0 ? text.Length : close + 1;
                    continue;
                }
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Counting overload: runs the core with counting on. It sets the caller's flag only when
        /// this field changed, so a true value from an earlier field is never reset to false.
        /// </summary>
        private static string ReplaceParenField(
            string dict, string fieldName,
            IDictionary<string, string> tokens, bool ignoreCase,
            ref bool dirty, ref int total)
        {
            bool wasDirty = false;
            string result = ReplaceParenFieldCore(dict, fieldName, tokens, ignoreCase,
                                                  ref wasDirty, true, ref total);
            if (wasDirty) dirty = true;
            return result;
        }

        /// <summary>
        /// Non-counting overload used for /RC; any count is written into a local that is discarded.
        /// </summary>
        private static string ReplaceParenField(
            string dict, string fieldName,
            IDictionary<string, string> tokens, bool ignoreCase,
            ref bool dirty, bool count)
        {
            int ignored = 0;
            return ReplaceParenFieldCore(dict, fieldName, tokens, ignoreCase,
                                         ref dirty, false, ref ignored);
        }

        /// <summary>
        /// Finds the first fieldName, takes the balanced literal string after the next "(", and
        /// applies the tokens with values escaped for literal-string syntax. When some value
        /// contains chars above U+00FF, the field is replaced by a UTF-16 BE hex string instead,
        /// built from the decoded original.
        /// </summary>
        private static string ReplaceParenFieldCore(
            string dict, string fieldName,
            IDictionary<string, string> tokens, bool ignoreCase,
            ref bool dirty, bool countReplacements, ref int total)
        {
            int nameIdx = dict.IndexOf(fieldName,
                              ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            if (nameIdx < 0) return dict;

            int parenOpen = dict.IndexOf('(', nameIdx + fieldName.Length);
            if (parenOpen < 0) return dict;

            // Depth tracks unescaped nested parentheses, which PDF allows inside a literal string,
            // and a backslash skips the next char. For (a(b)c) the loop ends with i one past the
            // final ")", so closeParen points at it.
            int depth = 1;
            int i = parenOpen + 1;
            while (i < dict.Length && depth > 0)
            {
                if (dict[i] == '\\') { i += 2; continue; }
                if (dict[i] == '(') depth++;
                else if (dict[i] == ')') depth--;
                i++;
            }
            int closeParen = i - 1;

            string original = dict.Substring(parenOpen + 1, closeParen - parenOpen - 1);

            // For example, a value a(b) is inserted as a\(b\), so its parentheses cannot end the
            // literal string early or unbalance it.
            var escaped = tokens.ToDictionary(t => t.Key,
                t => t.Value?.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)"));
            string modified = ApplyTokens(original, escaped, ignoreCase);
            if (modified == original) return dict;

            dirty = true;
            // The count comes from the raw literal text and the unescaped token map; both maps
            // have the same keys, so only the values differ.
            if (countReplacements)
                total += CountReplacements(original, tokens, ignoreCase);

            // Values with characters beyond Latin-1 turn the field into a UTF-16 BE hex string.
            if (modified.Any(c => c > '\u00FF'))
                return dict.Substring(0, parenOpen) + "<" +
                       EncodeUtf16BeHex(ApplyTokens(DecodeLiteralString(original), tokens, ignoreCase)) +
                       ">" + dict.Substring(closeParen + 1);

            // Replacement values are escaped before being inserted into the literal string.
            return dict.Substring(0, parenOpen + 1) + modified + dict.Substring(closeParen);
        }

        /// <summary>
        /// Decodes literal-string escapes: \n, \r, \t, \b, \f, one to three octal digits, a
        /// backslash before a line break (dropped together with the break), and any other escaped
        /// char as itself. For example, A\101\) gives AA). A result starting with the chars FE FF
        /// is then read as UTF-16 BE.
        /// </summary>
        private static string DecodeLiteralString(string raw)
        {
            var sb = new StringBuilder();
            for (int k = 0; k < raw.Length; k++)
            {
                if (raw[k] != '\\' || k + 1 >= raw.Length) { sb.Append(raw[k]); continue; }
                char n = raw[++k];
                int oct = "01234567".IndexOf(n);
                if (oct >= 0)
                {
                    for (int d = 0; d < 2 && k + 1 < raw.Length && "01234567".IndexOf(raw[k + 1]) >= 0; d++)
                        oct = oct * 8 + (raw[++k] - '0');
                    // The & 0xFF mask keeps a three-digit octal value above 255, such as \777,
                    // within one byte.
                    sb.Append((char)(oct & 0xFF));
                }
                else if (n == '\r' || n == '\n')
                {
                    if (n == '\r' && k + 1 < raw.Length && raw[k + 1] == '\n') k++;
                }
                else
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n == 'b' ? '\b' : n == 'f' ? '\f' : n);
            }
            string s = sb.ToString();
            if (s.StartsWith("\u00FE\u00FF"))
                return Encoding.BigEndianUnicode.GetString(Encoding.GetEncoding(28591).GetBytes(s.Substring(2)));
            return s;
        }

        /// <summary>
        /// Removes the /AP key and its value, which is taken as the dictionary from the first
        /// &lt;&lt; after the key through its matching &gt;&gt;. For "/AP &lt;&lt;/N 5 0 R&gt;&gt;
        /// /F 4" only " /F 4" follows the cut.
        /// </summary>
        private static string RemoveApEntry(string dict)
        {
            int apIdx = dict.IndexOf("/AP");
            if (apIdx < 0) return dict;

            int dictOpen = dict.IndexOf("<<", apIdx);
            if (dictOpen < 0) return dict;

            int depth = 0;
            int pos = dictOpen;
            while (pos < dict.Length)
            {
                if (pos + 1 < dict.Length && dict[pos] == '<' && dict[pos + 1] == '<')
                { depth++; pos += 2; continue; }
                if (pos + 1 < dict.Length && dict[pos] == '>' && dict[pos + 1] == '>')
                { depth--; pos += 2; if (depth == 0) break; continue; }
                pos++;
            }

            return dict.Substring(0, apIdx) + dict.Substring(pos);
        }

        /// <summary>
        /// Adds the new object bodies, an xref section and a trailer after the existing bytes. Each
        /// offset is the original length plus the Latin-1 byte count of what has been built so far,
        /// so each xref entry points at its object's "N 0 obj" header. Objects are written in
        /// ascending number, and consecutive numbers share a subsection: objects 4, 5 and 9 give
        /// subsections "4 2" and "9 1".
        /// </summary>
        private static void AppendIncrementalUpdate(
            string path,
            byte[] originalBytes,
            string originalText,
            Dictionary<int, string> changedObjects)
        {
            int prevStartXref = FindStartXref(originalText);
            string trailerDict = FindTrailerDict(originalText);

            var sb = new StringBuilder();
            var offsets = new Dictionary<int, long>();
            long appendStart = originalBytes.Length;

            foreach (var kvp in changedObjects.OrderBy(k => k.Key))
            {
                offsets[kvp.Key] = appendStart +
                    Encoding.GetEncoding(28591).GetByteCount(sb.ToString());
                sb.Append(kvp.Value);
                sb.Append("\n");
            }

            long xrefOffset = appendStart +
                Encoding.GetEncoding(28591).GetByteCount(sb.ToString());

            var sortedKeys = changedObjects.Keys.OrderBy(k => k).ToList();
            var groups = GroupContiguous(sortedKeys);

            sb.AppendLine("xref");
            foreach (var group in groups)
            {
                sb.AppendLine($"{group[0]} {group.Count}");
                foreach (int num in group)
                    sb.Append($"{offsets[num]:D10} 00000 n\r\n");
            }

            string trailerInner = StripOuterBraces(trailerDict);
            // Any /Prev or /XRefStm copied from the old trailer is removed, so the new trailer
            // carries only the /Prev written below.
            trailerInner = Regex.Replace(trailerInner, @"/Prev\s+\d+", "");
            trailerInner = Regex.Replace(trailerInner, @"/XRefStm\s+\d+", "");

            sb.AppendLine("trailer");
            sb.AppendLine("<<" + trailerInner.Trim());
            // /Prev links this section to the previous cross-reference data, where readers still
            // find every object that was not rewritten.
            sb.AppendLine($"/Prev {prevStartXref}");
            sb.AppendLine(">>");
            sb.AppendLine("startxref");
            // startxref gives the offset of the xref keyword written above, measured the same way
            // as the object offsets.
            sb.AppendLine(xrefOffset.ToString());
            sb.Append("%%EOF");

            byte[] appendedBytes = Encoding.GetEncoding(28591).GetBytes(sb.ToString());
            // FileMode.Append writes after the existing content, so the original bytes stay in
            // place.
            using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write))
                fs.Write(appendedBytes, 0, appendedBytes.Length);
        }

        /// <summary>
        /// Reads the number after the last startxref, skipping line breaks before it. Returns 0
        /// when the keyword is absent or the number does not parse.
        /// </summary>
        private static int FindStartXref(string text)
        {
            int idx = text.LastIndexOf("startxref");
            if (idx < 0) return 0;
            int i = idx + "startxref".Length;
            while (i < text.Length && (text[i] == '\r' || text[i] == '\n')) i++;
            int end = i;
            while (end < text.Length && text[end] != '\r' && text[end] != '\n') end++;
            int.TryParse(text.Substring(i, end - i).Trim(), out int result);
            return result;
        }

        private static string FindTrailerDict(string text)
        {
            // Uses the last "trailer" keyword in the text.
            int trIdx = text.LastIndexOf("trailer");
            // Files with no classic trailer take their trailer entries from the cross-reference
            // stream dictionary.
            if (trIdx < 0) return XRefStreamTrailer(text);
            int dictStart = text.IndexOf("<<", trIdx);
            // Without a << after the keyword, an empty "<< >>" is used.
            if (dictStart < 0) return "<< >>";
            int depth = 0, i = dictStart;
            while (i < text.Length - 1)
            {
                if (text[i] == '<' && text[i + 1] == '<') { depth++; i += 2; continue; }
                if (text[i] == '>' && text[i + 1] == '>')
                {
                    depth--; i += 2;
                    if (depth == 0) break;
                    continue;
                }
                i++;
            }
            return text.Substring(dictStart, i - dictStart);
        }

        /// <summary>
        /// Takes the dictionary found at the last startxref offset (a char index, which equals the
        /// byte offset here). It keeps only /Root, /Info and /Encrypt references, /Size and /ID.
        /// For "/Type /XRef /Size 12 /Root 1 0 R /W [1 2 1]" it returns "&lt;&lt; /Size 12 /Root 1
        /// 0 R &gt;&gt;".
        /// </summary>
        private static string XRefStreamTrailer(string text)
        {
            int sx = FindStartXref(text);
            // An offset of 0, or one at or past the end of the text, gives no dictionary, and the
            // result is "<< >>".
            int dictStart = sx > 0 && sx < text.Length ? text.IndexOf("<<", sx, StringComparison.Ordinal) : -1;
            int dictEnd = dictStart >= 0 ? FindMatchingDictEnd(text, dictStart) : -1;
            if (dictEnd < 0) return "<< >>";
            var entries = Regex.Matches(text.Substring(dictStart, dictEnd - dictStart),
                @"/(?:Root|Info|Encrypt)\s+\d+\s+\d+\s+R|/Size\s+\d+|/ID\s*\[[^\]]*\]");
            return "<< " + string.Join(" ", entries.Cast<Match>().Select(m => m.Value)) + " >>";
        }

        /// <summary>
        /// Trims, then removes one leading &lt;&lt; and one trailing &gt;&gt;, so "&lt;&lt; /Size 9
        /// &gt;&gt;" becomes " /Size 9 ".
        /// </summary>
        private static string StripOuterBraces(string dict)
        {
            dict = dict.Trim();
            if (dict.StartsWith("<<")) dict = dict.Substring(2);
            if (dict.EndsWith(">>")) dict = dict.Substring(0, dict.Length - 2);
            return dict;
        }

        /// <summary>
        /// Splits an ascending list into runs of consecutive numbers: 3, 4, 5, 8 gives [3, 4, 5]
        /// and [8]. An empty list gives no groups.
        /// </summary>
        private static List<List<int>> GroupContiguous(List<int> sorted)
        {
            var groups = new List<List<int>>();
            if (sorted.Count == 0) return groups;
            var current = new List<int> { sorted[0] };
            for (int k = 1; k < sorted.Count; k++)
            {
                if (sorted[k] == sorted[k - 1] + 1)
                    current.Add(sorted[k]);
                else
                {
                    groups.Add(current);
                    current = new List<int> { sorted[k] };
                }
            }
            groups.Add(current);
            return groups;
        }

        /// <summary>
        /// Replaces each {key} left to right and resumes after the inserted value, so a value that
        /// contains its own placeholder is not replaced again. Tokens are applied in dictionary
        /// order, so a later token can still replace its placeholder inside an earlier token's
        /// value. Tokens with null or empty values are skipped.
        /// </summary>
        private static string ApplyTokens(
            string input, IDictionary<string, string> tokens, bool ignoreCase)
        {
            if (string.IsNullOrEmpty(input)) return input;
            var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (var kvp in tokens)
            {
                string search = "{" + kvp.Key + "}";
                if (string.IsNullOrEmpty(kvp.Value)) continue;
                int idx = 0;
                while ((idx = input.IndexOf(search, idx, cmp)) >= 0)
                {
                    input = input.Remove(idx, search.Length).Insert(idx, kvp.Value);
                    idx += kvp.Value.Length;
                }
            }
            return input;
        }

        /// <summary>
        /// Counts non-overlapping occurrences of each {key} in the text before any value is
        /// inserted, so placeholders that come from inserted values are not counted.
        /// </summary>
        private static int CountReplacements(
            string original, IDictionary<string, string> tokens, bool ignoreCase)
        {
            var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            int count = 0;
            foreach (var kvp in tokens)
            {
                string search = "{" + kvp.Key + "}";
                int idx = 0;
                while ((idx = original.IndexOf(search, idx, cmp)) >= 0)
                { count++; idx += search.Length; }
            }
            return count;
        }
    }
}

using System;

namespace LittleHelper
{
    /// <summary>
    /// Normalize string the user pastes in/types into a path box.
    /// Apps often copy a path WITH surrounding double-quotes, e.g. "C:\\Users\\me\\Desktop"
    /// (with quotes); checking such a string against the file system would fail because of
    /// the literal quote characters.
    /// </summary>
    public static class PathHelper
    {
        public static string CleanPastedPath(string raw)
        {
            // Null, empty or whitespace-only input yields an empty string, never null.
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string p = raw.Trim();
            // Strip surrounding double-quotes (and any inner spacing just outside them).
            if (p.Length >= 2 && p[0] == '"' && p[p.Length - 1] == '"')
                p = p.Substring(1, p.Length - 2).Trim();
            // file:///c:/Users/me -> c:/Users/me
            if (p.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                p = p.Substring(8).Trim();
            // Normalize forward slashes to backslashes.
            p = p.Replace('/', '\\');
            return p;
        }
    }
}

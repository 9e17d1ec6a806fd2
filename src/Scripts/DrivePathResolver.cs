/*
 * Turns a drive-letter path on a network drive into its UNC form by asking Windows, via
 * QueryDosDevice, which device the drive letter maps to. Local drives, paths without a drive
 * letter and failed lookups come back as the full path with no mapping.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LittleHelper.Scripts
{
    public static class DrivePathResolver
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern uint QueryDosDevice(string lpDeviceName,
            System.Text.StringBuilder lpTargetPath, int ucchMax);

        public static string ResolveToUNC(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;

            path = Path.GetFullPath(path);

            // Paths without "X:" at the start, such as UNC paths, need no mapping.
            if (path.Length < 2 || path[1] != ':') return path;

            string driveLetter = path.Substring(0, 2).ToUpperInvariant();

            var sb = new System.Text.StringBuilder(512);
            // The buffer holds 512 characters; a result of 0 means the call failed.
            uint result = QueryDosDevice(driveLetter, sb, sb.Capacity);

            if (result == 0) return path;

            string dosDevice = sb.ToString();

            // Mapped drive: \Device\LanmanRedirector\;X:<session>\server\share
            const string lanmanPrefix = @"\Device\LanmanRedirector\;";
            if (dosDevice.StartsWith(lanmanPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Everything up to the first backslash after the prefix (drive letter and session)
                // is dropped: Z:<session>\srv\share gives \\srv\share, so Z:\docs\a.txt becomes
                // \\srv\share\docs\a.txt.
                var remainder = dosDevice.Substring(lanmanPrefix.Length);
                var slashIdx  = remainder.IndexOf('\\');
                if (slashIdx >= 0)
                {
                    var uncBase = @"\\" + remainder.Substring(slashIdx + 1);
                    // Keeps the path after the drive letter, including its leading backslash.
                    var trailing = path.Substring(2);
                    return uncBase + trailing;
                }
            }

            // Network drive via MUP: \Device\Mup\server\share
            const string mupPrefix = @"\Device\Mup\";
            if (dosDevice.StartsWith(mupPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // MUP targets need only the prefix removed, e.g. \Device\Mup\srv\share gives
                // \\srv\share.
                var uncBase  = @"\\" + dosDevice.Substring(mupPrefix.Length);
                var trailing = path.Substring(2);
                return uncBase + trailing;
            }

            return path;
        }
    }
}

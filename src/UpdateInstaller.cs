/*
 * Downloads an installer to a fixed file under the temp folder, optionally checks its SHA256, and
 * starts it through the shell. The path returned by DownloadInstallerAsync is the one
 * RunInstallerAndExit expects. RunInstallerAndExit only starts the process and leaves shutting
 * down to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace LittleHelper
{
    public static class UpdateInstaller
    {
        /// <summary>
        /// Downloads the installer to %TEMP% and verifies its SHA256 when one is given. Returns the path.
        /// </summary>
        public static async Task<string> DownloadInstallerAsync(string downloadUrl, string expectedSha256, IProgress<int> progress)
        {
            if (string.IsNullOrWhiteSpace(downloadUrl))
                throw new Exception("Download URL is empty.");

            // The |= adds TLS 1.2 to the process-wide protocol set without removing ones already
            // enabled, so it affects every later connection in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            string tempDir = Path.Combine(Path.GetTempPath(), "LittleHelperUpdate");
            Directory.CreateDirectory(tempDir);

            // Because the file name is fixed, each download overwrites the previous installer at
            // the same path.
            string fileName = "LH-Setup.exe";
            string destPath = Path.Combine(tempDir, fileName);

            using (var wc = new WebClient())
            {
                // The event-based download is bridged to a Task: the completed handler ends tcs
                // with the error, cancellation or success. Awaiting inside the using keeps the
                // client alive until the download ends, and an error is rethrown at the await.
                var tcs = new TaskCompletionSource<bool>();
                wc.DownloadProgressChanged += (s, e) =>
                {
                    progress?.Report(e.ProgressPercentage);
                };
                wc.DownloadFileCompleted += (s, e) =>
                {
                    if (e.Error != null) tcs.TrySetException(e.Error);
                    else if (e.Cancelled) tcs.TrySetCanceled();
                    else tcs.TrySetResult(true);
                };
                wc.DownloadFileAsync(new Uri(downloadUrl), destPath);
                await tcs.Task;
            }

            // A blank expected hash skips verification, and the file is returned as downloaded.
            if (!string.IsNullOrWhiteSpace(expectedSha256))
            {
                string actual = ComputeSha256(destPath);
                // The expected value is trimmed and compared ignoring case. On a mismatch the
                // downloaded file is left on disk.
                if (!actual.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Downloaded file failed SHA256 validation.\n\nActual:   " + actual);
            }

            return destPath;
        }

        /// <summary>
        /// Launches the installer. Caller must shut down the application.
        /// </summary>
        public static void RunInstallerAndExit(string installerPath)
        {
            if (!File.Exists(installerPath))
                throw new FileNotFoundException("Installer file not found.", installerPath);

            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            };
            // Process.Start returns as soon as the installer is launched and does not wait for it.
            Process.Start(psi);
        }

        private static string ComputeSha256(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(filePath))
            {
                var hash = sha.ComputeHash(fs);
                // BitConverter gives "AB-12-…", and removing dashes and lowering the case gives 64
                // lowercase hex characters for the 32-byte hash.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}

/*
 * Fills placeholders in Word, Excel and PDF files, either across a job's whole folder tree or in
 * fresh copies of templates. Both entry points hand each file to FillFile, which chooses a
 * processor by extension and adds that processor's replacement count into a shared FillResult. A
 * failure in one file is recorded as a FillError and processing moves on to the next file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LittleHelper.Scripts;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Automatically fills placeholders in all Word, Excel, and PDF files within a job folder.
    /// </summary>
    public static class TemplateFiller
    {
        public sealed class FillResult
        {
            public int FilesChanged { get; set; }
            public int TotalReplacements { get; set; }
            /// <summary>
            /// Get-only list that FillFile and FillCopies append to; it is never replaced.
            /// </summary>
            public List<FillError> Errors { get; } = new List<FillError>();

            public override string ToString()
            {
                return $"Files changed: {FilesChanged}, Replacements: {TotalReplacements}, Errors: {Errors.Count}";
            }
        }

        public sealed class FillError
        {
            public string File { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Recursively fills placeholders in all Word, Excel, and PDF files within a job folder.
        /// </summary>
        /// <param name="job">Job information containing placeholder values</param>
        /// <param name="createBackupOnChange">Create .bak file before modifying files</param>
        /// <param name="overwriteBackup">Overwrite existing backup files</param>
        /// <param name="ignoreCase">Case-insensitive placeholder matching</param>
        public static FillResult ProcessFolder(jobInfo job,
            bool createBackupOnChange = true,
            bool overwriteBackup = true,
            bool ignoreCase = false)
        {
            // Both checks throw before any file is opened, so a missing folder yields an exception
            // rather than a FillResult.
            if (job == null) throw new ArgumentNullException(nameof(job));
            if (string.IsNullOrWhiteSpace(job.mainFolderPath) || !Directory.Exists(job.mainFolderPath))
                throw new DirectoryNotFoundException("Folder not found: " + job?.mainFolderPath);

            // Values are built once per call, including user details, and shared by every file in
            // the tree.
            var placeholders = PlaceholderBuilder.FromJob(job, includeUserInfo: true);
            var result = new FillResult();

            // Enumeration covers all subdirectories. Extensions are compared in lower case so
            // ".DOCX" matches, and names starting with "~$" are skipped; files such as .bak
            // backups are not matched by the extension list.
            foreach (var file in Directory
                .EnumerateFiles(job.mainFolderPath, "*.*", SearchOption.AllDirectories)
                .Where(p => !Path.GetFileName(p).StartsWith("~$")) // Skip Word temp files
                .Where(p => new[] { ".docx", ".xlsx", ".xlsm", ".pdf" }
                    .Contains(Path.GetExtension(p).ToLowerInvariant())))
            {
                FillFile(file, placeholders, ignoreCase, createBackupOnChange, overwriteBackup, result);
            }

            return result;
        }

        /// <summary>
        /// Copies each template into destFolder (an existing file of the same name is an error and
        /// stays as it is) and fills the copy's placeholders from fields.
        /// </summary>
        public static FillResult FillCopies(IEnumerable<string> templatePaths, string destFolder, IDictionary<string, string> fields)
        {
            var result = new FillResult();
            // Succeeds without change when destFolder already exists.
            Directory.CreateDirectory(destFolder);
            foreach (var template in templatePaths)
            {
                // Only the file name is kept, so two templates with the same name from different
                // folders collide, and the second copy fails into Errors.
                string file = Path.Combine(destFolder, Path.GetFileName(template));
                // File.Copy without overwrite throws when the target exists, which leaves that
                // file untouched and skips filling it.
                try { File.Copy(template, file); }
                catch (Exception ex)
                {
                    result.Errors.Add(new FillError { File = file, Message = ex.Message });
                    continue;
                }
                // Copies are matched ignoring case and get no backup, since they are new files.
                FillFile(file, fields, true, false, false, result);
            }
            return result;
        }

        private static void FillFile(string file, IDictionary<string, string> placeholders, bool ignoreCase, bool createBackupOnChange, bool overwriteBackup, FillResult result)
        {
            try
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                // Other extensions keep 0 and are neither counted nor reported as errors.
                int replaced = 0;

                if (ext == ".docx")
                {
                    replaced = WordProcessor.ReplacePlaceholders(
                        file, placeholders, ignoreCase, createBackupOnChange, overwriteBackup);
                }
                else if (ext == ".xlsx" || ext == ".xlsm")
                {
                    replaced = ExcelProcessor.ReplacePlaceholders(
                        file, placeholders, ignoreCase, createBackupOnChange, overwriteBackup);
                }
                else if (ext == ".pdf")
                {
                    replaced = PdfProcessor.ReplacePlaceholders(
                        file, placeholders, ignoreCase, createBackupOnChange, overwriteBackup);
                }

                // FilesChanged counts only files with at least one replacement.
                if (replaced > 0)
                {
                    result.FilesChanged++;
                    result.TotalReplacements += replaced;
                }
            }
            catch (Exception ex)
            {
                result.Errors.Add(new FillError { File = file, Message = ex.Message });
            }
        }
    }
}

/*
 * Plans and then carries out the disk changes that bring the Current folders under a category's
 * root folder into line with its list of Current files. BuildCommitPlan only reads the disk. For
 * each tag folder it adds a Delete for every existing file whose name isn't among that tag's
 * files, and a Copy for every file whose destination is missing or differs. Problems are collected
 * as warnings rather than thrown. The returned CommitAction list can be shown to the user first
 * and then passed to ExecuteCommitPlan. That method runs the actions in list order and reports
 * each failure as a string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LittleHelper.Data;

namespace LittleHelper.Prompts
{
    /// <summary>
    /// One planned step. A Delete fills only DestFilePath. A Copy fills SourceFilePath and
    /// DestFilePath, and WillOverwrite records whether the destination existed when the plan was
    /// built.
    /// </summary>
    public class CommitAction
    {
        public string DocumentDisplayName { get; set; }
        public CommitActionType ActionType { get; set; }
        public string SourceFilePath { get; set; }
        public string DestFilePath { get; set; }
        public bool WillOverwrite { get; set; }
    }

    /// <summary>
    /// The two kinds of step a plan can hold; ExecuteCommitPlan treats any action that isn't Delete
    /// as a Copy.
    /// </summary>
    public enum CommitActionType
    {
        Copy,
        Delete
    }

    /// <summary>
    /// The plan and the disk work of OrganiseIncomingWindow's Commit to Current.
    /// </summary>
    public static class IncomingCommit
    {
        /// <summary>
        /// Plans every change Commit to Current needs, ahead of showing the preview dialog or
        /// actually touching anything:
        /// - one Copy per Current file (possibly overwriting whatever's already there),
        /// - one Delete per pre-existing file in a tag folder that isn't among that tag's
        ///   Current files — so removed files disappear on disk too.
        /// Unchanged files (same size + last-write timestamp) are skipped.
        /// </summary>
        public static List<CommitAction> BuildCommitPlan(IncomingCategory category, out List<string> warnings)
        {
            var actions = new List<CommitAction>();
            warnings = new List<string>();

            // Without an existing root there is nowhere to build destination paths, so the plan
            // comes back empty with a single warning.
            if (string.IsNullOrWhiteSpace(category.SourceFolderPath) || !Directory.Exists(category.SourceFolderPath))
            {
                warnings.Add("Root folder isn't set or doesn't exist — can't determine where to put Current.");
                return actions;
            }

            // One folder per tag (every defined tag plus any tag in use), plus the plain
            // (untagged) "Current" folder.
            var distinctTags = new HashSet<string>(category.Tags, StringComparer.OrdinalIgnoreCase) { "" };
            // Tags used by files are added even when they are missing from category.Tags, and
            // blank or whitespace tags fold into the empty key. The set ignores case, so "Site"
            // and "site" share one folder, named with whichever spelling entered the set first.
            foreach (var f in category.CurrentFiles)
                distinctTags.Add(string.IsNullOrWhiteSpace(f.Tag) ? "" : f.Tag);

            foreach (var tag in distinctTags)
            {
                // Example: tag "" gives <root>\Current, and tag "Structural" gives <root>\Current
                // Structural.
                var folderName = string.IsNullOrWhiteSpace(tag) ? "Current" : "Current " + tag;
                var destFolder = Path.Combine(category.SourceFolderPath, folderName);
                var filesForThisTag = category.CurrentFiles
                    .Where(f => string.Equals(string.IsNullOrWhiteSpace(f.Tag) ? "" : f.Tag, tag, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Matching uses the bare file name and ignores case. A file already in the folder
                // is kept whenever any Current file of this tag has that name, wherever its source
                // lives.
                var keepFileNames = new HashSet<string>(filesForThisTag.Select(f => Path.GetFileName(f.SourceFilePath)), StringComparer.OrdinalIgnoreCase);

                // A folder that doesn't exist yet has nothing to delete; the first Copy into it
                // creates it during execution.
                if (Directory.Exists(destFolder))
                {
                    List<string> existingFiles;
                    // Directory.GetFiles without a search option lists only files directly in the
                    // folder, so subfolders and their contents are never planned for deletion.
                    try { existingFiles = Directory.GetFiles(destFolder).ToList(); }
                    catch (Exception ex)
                    {
                        // A read failure means no deletions are planned for this folder, but
                        // copies into it are still planned below.
                        warnings.Add($"{folderName}: couldn't read existing contents ({ex.Message})");
                        existingFiles = new List<string>();
                    }

                    foreach (var existing in existingFiles)
                    {
                        if (keepFileNames.Contains(Path.GetFileName(existing)))
                            continue;
                        actions.Add(new CommitAction { DocumentDisplayName = category.CategoryName, ActionType = CommitActionType.Delete, DestFilePath = existing });
                    }
                }

                // Within each folder, the Deletes were added before these Copies, and
                // ExecuteCommitPlan keeps that order.
                foreach (var f in filesForThisTag)
                {
                    var destPath = Path.Combine(destFolder, Path.GetFileName(f.SourceFilePath));
                    // Skipped when the destination already has the same length and UTC last-write
                    // time as the source.
                    if (IsAlreadyUpToDate(f.SourceFilePath, destPath))
                        continue;
                    // WillOverwrite is a snapshot taken at planning time. The copy itself always
                    // overwrites, whatever this flag says.
                    actions.Add(new CommitAction
                    {
                        DocumentDisplayName = category.CategoryName,
                        ActionType = CommitActionType.Copy,
                        SourceFilePath = f.SourceFilePath,
                        DestFilePath = destPath,
                        WillOverwrite = File.Exists(destPath)
                    });
                }
            }

            return actions;
        }

        public static List<string> ExecuteCommitPlan(List<CommitAction> actions, IProgress<string> progress)
        {
            var failures = new List<string>();
            foreach (var action in actions)
            {
                try
                {
                    if (action.ActionType == CommitActionType.Delete)
                    {
                        progress?.Report("Removing from Current: " + Path.GetFileName(action.DestFilePath));
                        // A file that is already gone counts as done rather than as a failure.
                        if (File.Exists(action.DestFilePath))
                            File.Delete(action.DestFilePath);
                    }
                    else
                    {
                        progress?.Report("Copying to Current: " + Path.GetFileName(action.DestFilePath));
                        Directory.CreateDirectory(Path.GetDirectoryName(action.DestFilePath)); // no-op if it exists
                        File.Copy(action.SourceFilePath, action.DestFilePath, overwrite: true);
                    }
                }
                catch (Exception ex)
                {
                    failures.Add($"{Path.GetFileName(action.DestFilePath)}: {ex.Message}");
                }
            }
            return failures;
        }

        /// <summary>
        /// Same size + last-write timestamp means there's nothing to do for that file.
        /// </summary>
        private static bool IsAlreadyUpToDate(string sourcePath, string destPath)
        {
            // A missing destination always needs a copy.
            if (!File.Exists(destPath)) return false;
            try
            {
                var src = new FileInfo(sourcePath);
                var dest = new FileInfo(destPath);
                return src.Length == dest.Length && src.LastWriteTimeUtc == dest.LastWriteTimeUtc;
            }
            catch
            {
                // Any error here counts as out of date, so a Copy is still planned. For example, a
                // missing source makes FileInfo.Length throw, and that problem then surfaces as a
                // failure during execution.
                return false;
            }
        }
    }
}

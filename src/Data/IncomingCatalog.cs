/*
 * Plain data shapes for a job's catalog of incoming material: a catalog holds categories, and each
 * category keeps its source folder, its tag and hidden-folder lists, a record of dated folders
 * with a processed or unprocessed status, and the current file entries taken from dated folders.
 */
using System;
using System.Collections.Generic;

namespace LittleHelper.Data
{
    public class IncomingCatalog
    {
        public string JobNumber { get; set; }
        public List<IncomingCategory> Categories { get; set; } = new();
    }

    public class IncomingCategory
    {
        /// <summary>
        /// Each new category gets a fresh random identifier when it is constructed, so newly
        /// created categories differ unless one is assigned explicitly.
        /// </summary>
        public Guid CategoryId { get; set; } = Guid.NewGuid();
        public string CategoryName { get; set; }
        public string SourceFolderPath { get; set; }
        public List<string> Tags { get; set; } = new();
        public List<string> HiddenTypeFolders { get; set; } = new();
        public List<ProcessedFolderRecord> ProcessedFolders { get; set; } = new();
        public List<CurrentFileEntry> CurrentFiles { get; set; } = new();
    }

    public class ProcessedFolderRecord
    {
        public string FolderPath { get; set; }
        public DateTime FolderDate { get; set; }
        public FolderProcessStatus Status { get; set; }
        public DateTime ProcessedAtUtc { get; set; }
    }

    public class CurrentFileEntry
    {
        public string SourceFilePath { get; set; }
        public string FileName { get; set; }
        public DateTime SourceFolderDate { get; set; }
        public string SourceDatedFolderPath { get; set; }
        public DateTime AddedAtUtc { get; set; }
        public string Tag { get; set; } = "";
    }

    public enum FolderProcessStatus
    {
        Unprocessed,
        Processed
    }
}

/*
 * Stores the metadata for one issued drawing, with a generated identifier and a computed display
 * label that Newtonsoft serialization leaves out.
 */
using System;
using Newtonsoft.Json;



namespace LittleHelper.Scripts
    {
    /// <summary>
    /// Metadata record for a single issued drawing file, one per issue.
    /// </summary>
    public class IssuedDrawingRecord
        {
        /// <summary>
        /// The attribute is Newtonsoft's, so System.Text.Json serialization does not honour it.
        /// </summary>
        [JsonIgnore]
        public string DisplayLabel
            {
            get
                {
                // Example: FileName "S-101.pdf" with Revision "B" gives "S-101.pdf  (Rev B)", with
                // two spaces before the parenthesis.
                if (!string.IsNullOrWhiteSpace(Revision))
                    return $"{FileName}  (Rev {Revision})";
                return FileName;
                }
            }

        /// <summary>
        /// Each new instance gets 32 hex digits without hyphens; deserialization replaces this when
        /// the stored data has an Id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ProjectId { get; set; } = "";
        public string JobNumber { get; set; } = "";
        public string PhaseId { get; set; } = "";
        public string PhaseName { get; set; } = "";
        public string Discipline { get; set; } = "";
        public string FileName { get; set; } = "";
        public string RelativePath { get; set; } = "";
        public string SourcePath { get; set; } = "";
        /// <summary>
        /// Kept as a string, so no date format is enforced here.
        /// </summary>
        public string IssueDate { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Revision { get; set; } = "";             // revision label e.g. "A", "1", "P2"
        public string IssuedByResourceId { get; set; } = "";
        public string IssuedByName { get; set; } = "";
        }
    }

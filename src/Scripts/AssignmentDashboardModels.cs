#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Google.Cloud.Firestore;
using Newtonsoft.Json;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// In-memory representation of one cell in one block of the resourcing sheet.
    /// Either a freeform Label, or a preset (Label pointing to a MasterStatus).
    /// </summary>
    public class ResourcingCell
    {
        public string Label { get; set; } = "";
        public bool IsPreset { get; set; }
        public string MasterStatusId { get; set; } = "";   // only when IsPreset
        public string JobNumber { get; set; } = "";
        /// <summary>
        /// A cell counts as empty by its label alone, even if JobNumber or MasterStatusId is set.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Label);
    }

    /// <summary>
    /// One team member's data for one week.
    /// </summary>
    public class MemberResourcingData
    {
        /// <summary>
        /// Marker display name for the general row; it is compared as an exact string.
        /// </summary>
        public const string GENERAL_DISPLAY_NAME = "__general__";
        public const int GENERAL_ROW_COUNT = 6;

        public string ResourceId { get; set; } = "";
        public string TeamId { get; set; } = "";
        public string TeamName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Role { get; set; } = "";

        // One entry per day of the week.
        public string[] LocationByDay { get; set; } = new string[] { "", "", "", "", "", "", "" };

        // blocks[blockRow][day] - defaults to 4 blocks
        public ResourcingCell[][] Blocks { get; set; } = CreateEmptyBlocks();

        /// <summary>
        /// Returns blockCount rows of 7 days, and each cell is a separate instance, never shared.
        /// </summary>
        public static ResourcingCell[][] CreateEmptyBlocks(int blockCount = 4)
        {
            var b = new ResourcingCell[blockCount][];
            for (int i = 0; i < blockCount; i++)
            {
                b[i] = new ResourcingCell[7];
                for (int d = 0; d < 7; d++) b[i][d] = new ResourcingCell();
            }
            return b;
        }

        /// <summary>
        /// Same shape as CreateEmptyBlocks, but with GENERAL_ROW_COUNT (6) rows.
        /// </summary>
        public static ResourcingCell[][] CreateEmptyGeneralBlocks()
        {
            var b = new ResourcingCell[GENERAL_ROW_COUNT][];
            for (int i = 0; i < GENERAL_ROW_COUNT; i++)
            {
                b[i] = new ResourcingCell[7];
                for (int d = 0; d < 7; d++) b[i][d] = new ResourcingCell();
            }
            return b;
        }
    }

    /// <summary>
    /// The top-level in-memory model for one team's sheet for one week.
    /// </summary>
    public class ResourcingWeekData
    {
        // First day of the displayed week
        public DateTime WeekStart { get; set; }
        /// <summary>
        /// Inclusive last day: a week starting on a Monday ends on the Sunday six days later.
        /// </summary>
        public DateTime WeekEnd => WeekStart.AddDays(6);

        public List<MemberResourcingData> Members { get; set; } = new List<MemberResourcingData>();

        /// <summary>
        /// Defaults to the time of construction, not the time of the last save.
        /// </summary>
        public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;
    }
}

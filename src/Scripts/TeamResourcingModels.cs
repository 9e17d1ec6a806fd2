#nullable disable
using Google.Cloud.Firestore;
using Newtonsoft.Json;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Header record in database.ResourcingWeeks.
    /// One record per team per displayed week.
    /// </summary>
    public class ResourcingWeekRecord
    {
        public string TeamId { get; set; } = "";
        /// <summary>
        /// Stored as text, so yyyy-MM-dd values sort and compare the same way as dates.
        /// </summary>
        public string WeekStart { get; set; } = "";  // yyyy-MM-dd
        public string LastModifiedUtc { get; set; } = "";
    }

    /// <summary>
    /// Grid cell in database.ResourcingCells.
    /// </summary>
    public class ResourcingCellRecord
    {
        public string TeamId { get; set; } = "";
        public string WeekStart { get; set; } = "";
        /// <summary>
        /// BlockRow and DayIndex give the cell's position in Blocks[blockRow][day]; DayIndex runs 0
        /// to 6.
        /// </summary>
        public string RowKey { get; set; } = "";

        public int BlockRow { get; set; }

        public int DayIndex { get; set; }

        public string Label { get; set; } = "";

        public bool IsPreset { get; set; }

        /// <summary>Null/empty when IsPreset is false.</summary>
        public string MasterStatusId { get; set; } = "";

        public string JobNumber { get; set; } = "";

        /// <summary>
        /// Emptiness is derived from the label and is never written out.
        /// </summary>
        [JsonIgnore] public bool IsEmpty => string.IsNullOrWhiteSpace(Label);
    }

    /// <summary>
    /// Location of one member on one day of a week.
    /// </summary>
    public class ResourcingLocationRecord
    {
        public string TeamId { get; set; } = "";
        public string WeekStart { get; set; } = "";
        public string ResourceId { get; set; } = "";
        public int DayIndex { get; set; }
        public string Location { get; set; } = "";
    }

    public class AssignmentLinkRecord
    {
        public string AssignmentId { get; set; } = "";
        /// <summary>
        /// Defaults to "Request" unless set.
        /// </summary>
        public string LinkKind { get; set; } = "Request";  // "Request" or "OutlookEmail"
        public string Label { get; set; } = "";
        public string Path { get; set; } = "";
    }
}

using System;

namespace LittleHelper
{
    /// <summary>
    /// One recorded usage event with its time and project.
    /// A single tracked JobViewer usage event, as returned by RalreNia.GetUsageEvents.
    /// </summary>
    public class UsageEventInfo
    {
        /// <summary>
        /// This is the SQLite row id, narrowed from INTEGER.
        /// </summary>
        public int Id { get; set; }
        public string EventKey { get; set; }
        /// <summary>
        /// This is held in UTC.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public string ProjectId { get; set; }
    }
}

using System;

namespace LittleHelper
{
    /// <summary>
    /// One recorded usage event with its time and project.
    /// </summary>
    public class UsageEventInfo
    {
        public int Id { get; set; }
        public string EventKey { get; set; }
        public DateTime Timestamp { get; set; }
        public string ProjectId { get; set; }
    }
}

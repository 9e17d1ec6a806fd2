#nullable disable
using System;
using Google.Cloud.Firestore;
using Newtonsoft.Json;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// A record in database.Teams. Holds the team ID, the human-readable name
    /// and sheet shape (BlockCount for grid sizing).
    /// </summary>
    public class TeamRecord
    {
        /// <summary>
        /// A new 32-character hex ID is made for each instance unless deserialisation overwrites
        /// it.
        /// </summary>
        public string TeamId { get; set; } = Guid.NewGuid().ToString("N");
        public string TeamName { get; set; } = "";
        /// <summary>
        /// Sets how many block rows the grid gets, and matches the default of CreateEmptyBlocks.
        /// </summary>
        public int BlockCount { get; set; } = 4;
        public string LastModifiedUtc { get; set; } = "";

        /// <summary>
        /// Falls back to a placeholder, so lists never show a blank entry.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(TeamName) ? "(unnamed team)" : TeamName;
    }

    /// <summary>
    /// A record in database.TeamMembers. One record per member-per-team, so role can
    /// differ per team.
    /// </summary>
    public class TeamMemberRecord
    {
        public string TeamId { get; set; } = "";
        public string ResourceId { get; set; } = "";
        public string Role { get; set; } = "";   // "Leader", "Member", or "" 

        // Not serialized; populated client-side when loading, for display only
        [JsonIgnore] public string ResourceName { get; set; } = "";
        [JsonIgnore] public string ResourceEmail { get; set; } = "";

        /// <summary>
        /// Shows the resource ID when the display name has not been filled in.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(ResourceName) ? ResourceId : ResourceName;
    }

    /// <summary>
    /// A record in database.TeamMasterStatuses. Scoped per team since different teams
    /// may use different preset vocabularies.
    /// </summary>
    public class TeamMasterStatusRecord
    {
        /// <summary>
        /// Uses only the first 8 hex characters of a GUID, so IDs are shorter and less unique than
        /// a full GUID.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        public string TeamId { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>
        /// ARGB hex string with alpha first; the default is opaque light grey.
        /// </summary>
        public string ColorHex { get; set; } = "#FFD3D3D3";
        public int SortOrder { get; set; }

        public override string ToString() => string.IsNullOrWhiteSpace(Label) ? "(unnamed status)" : Label;
    }

    /// <summary>
    /// Maps a member's local status index to a team master status.
    /// </summary>
    public class TeamStatusMappingRecord
    {
        public string TeamId { get; set; } = "";
        public string ResourceId { get; set; } = "";
        public int LocalStatusIndex { get; set; }
        public string MasterStatusId { get; set; } = "";
    }
}

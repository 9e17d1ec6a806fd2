/*
 * Plain data, with no change notification or logic, for bookings of rooms or equipment and for the
 * bookable items themselves. A booking names its item by BookableResourceId and its booker by
 * BookedByResourceId.
 */
namespace LittleHelper.Scripts
{
    /// <summary>
    /// A single room booking.
    /// </summary>
    public class ResourceBookingRecord
    {
        /// <summary>
        /// The default GUID text keeps hyphens, unlike the 32-digit "N" form used by the other
        /// records.
        /// </summary>
        public string Id                { get; set; } = System.Guid.NewGuid().ToString();
        public string BookableResourceId{ get; set; } = "";
        public string Title             { get; set; } = "";
        public string Notes             { get; set; } = "";
        /// <summary>
        /// Times are kept as text; nothing here parses them or checks that the start precedes the
        /// end.
        /// </summary>
        public string StartUtc          { get; set; } = "";
        public string EndUtc            { get; set; } = "";
        public string BookedByResourceId{ get; set; } = "";
        public string BookedByName      { get; set; } = "";
        public string OutlookEntryId    { get; set; } = "";
        /// <summary>
        /// New bookings start as Draft.
        /// </summary>
        public string Status            { get; set; } = "Draft";
        public string CreatedAt         { get; set; } = "";
    }

    /// <summary>
    /// A bookable room / equipment that PMs can assign to events.
    /// </summary>
    public class BookableResourceRecord
    {
        public string Id           { get; set; } = System.Guid.NewGuid().ToString();
        public string Name         { get; set; } = "";
        public string ResourceType { get; set; } = ""; // "Room", "Equipment", etc.
        public string OutlookEmail { get; set; } = "";
        public string Location      { get; set; } = "";
        public int    Capacity      { get; set; }    // Max people (rooms ONLY)
        public string Notes         { get; set; } = "";
        public bool   IsActive      { get; set; } = true;
    }
}

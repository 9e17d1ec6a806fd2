/*
 * Holds one device record for display; LastSeenDisplay turns the stored UTC timestamp into local
 * time text.
 */
using System;
using System.Security.Cryptography;
using System.Windows;
using Google.Cloud.Firestore;

namespace LittleHelper.Prompts
{
    public class DeviceInfoView
    {
        public string Id { get; set; }          // document id
        public string Name { get; set; }          // e.g. PC name
        public string WindowsUser { get; set; }
        public string WindowsDomain { get; set; }
        public DateTime? LastSeenUtc { get; set; }

        public string LastSeenDisplay
        {
            get
            {
                // A missing timestamp shows as an empty string rather than a placeholder date.
                if (!LastSeenUtc.HasValue) return "";
                return LastSeenUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
        }
    }
}

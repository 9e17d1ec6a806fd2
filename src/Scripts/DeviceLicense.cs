/*
 * Calls three HTTP licensing endpoints: validate this device, list registered devices, and remove
 * one. Each call builds its own HttpClient with a 15-second timeout and a bearer token and passes
 * its URL constant through CloudEndpoints.Url. Each reads the body before checking the status, so
 * a failed call throws an Exception carrying the server's text. Validate and list parse the JSON
 * reply with Newtonsoft into result objects, filling defaults for missing keys, and both hand each
 * device entry to ParseDevice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;

namespace LittleHelper.Scripts
{
    public class DeviceInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string WindowsUser { get; set; }
        public string WindowsDomain { get; set; }
        /// <summary>
        /// Null when the server omits the timestamp or sends one that cannot be parsed.
        /// </summary>
        public DateTime? FirstSeenUtc { get; set; }
        public DateTime? LastSeenUtc { get; set; }
    }

    public class DevicesResponse
    {
        /// <summary>
        /// Filled by ListDevicesAsync, with the limit defaulting to 1 and the count to 0 when the
        /// reply omits them.
        /// </summary>
        public int DeviceLimit { get; set; }
        public int DeviceCount { get; set; }
        public List<DeviceInfo> Devices { get; set; } = new List<DeviceInfo>();
    }

    public class DeviceValidationResult
    {
        /// <summary>
        /// False when the reply has no "allowed" key, so a missing answer counts as not allowed.
        /// </summary>
        public bool Allowed { get; set; }
        public string Reason { get; set; }
        public int DeviceLimit { get; set; }
        public int DeviceCount { get; set; }
        public List<DeviceInfo> Devices { get; set; } = new List<DeviceInfo>();
    }

    public static class DeviceLicenseClient
    {
        private const string ValidateDeviceUrl = "https://validatedevice.licensing.example";
        private const string ListDevicesUrl    = "https://listdevices.licensing.example";
        private const string RemoveDeviceUrl   = "https://removedevice.licensing.example";

        // Throws if the call itself fails; returns Allowed=false if
        // the user is over their device limit.
        public static async System.Threading.Tasks.Task<DeviceValidationResult> ValidateDeviceAsync(
            string idToken,
            string deviceId,
            string deviceName,
            string windowsUser,
            string windowsDomain)
        {
            using (var http = new HttpClient())
            {
                // A call that exceeds this timeout throws TaskCanceledException instead of
                // returning a result.
                http.Timeout = TimeSpan.FromSeconds(15);
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                var payload = new JObject
                {
                    ["deviceId"] = deviceId,
                    ["deviceName"] = deviceName,
                    ["windowsUser"] = windowsUser,
                    ["windowsDomain"] = windowsDomain
                };

                var resp = await http.PostAsync(CloudEndpoints.Url(ValidateDeviceUrl),
                    new StringContent(payload.ToString(), Encoding.UTF8, "application/json"));

                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    throw new Exception("Device validation failed:\n\n" + body);

                // A body that is not a JSON object makes JObject.Parse throw, so a success status
                // with unexpected content still ends in an exception.
                var root = JObject.Parse(body);
                var result = new DeviceValidationResult
                {
                    Allowed = root.Value<bool?>("allowed") ?? false,
                    Reason = root.Value<string>("reason"),
                    DeviceLimit = root.Value<int?>("deviceLimit") ?? 1,
                    DeviceCount = root.Value<int?>("deviceCount") ?? 0
                };

                // The type pattern skips a missing or non-array "devices" value and leaves the
                // list empty.
                if (root["devices"] is JArray arr)
                {
                    foreach (var d in arr)
                        result.Devices.Add(ParseDevice(d));
                }

                return result;
            }
        }

        public static async System.Threading.Tasks.Task<DevicesResponse> ListDevicesAsync(string idToken)
        {
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(15);
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                var resp = await http.GetAsync(CloudEndpoints.Url(ListDevicesUrl));
                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    throw new Exception("Failed to load devices:\n\n" + body);

                var root = JObject.Parse(body);
                var result = new DevicesResponse
                {
                    DeviceLimit = root.Value<int?>("deviceLimit") ?? 1,
                    DeviceCount = root.Value<int?>("deviceCount") ?? 0
                };

                if (root["devices"] is JArray arr)
                {
                    foreach (var d in arr)
                        result.Devices.Add(ParseDevice(d));
                }

                return result;
            }
        }

        /// <summary>
        /// Returns nothing; success is shown only by the absence of an exception.
        /// </summary>
        public static async System.Threading.Tasks.Task RemoveDeviceAsync(string idToken, string deviceId)
        {
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(15);
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                var payload = new JObject { ["deviceId"] = deviceId };
                var resp = await http.PostAsync(CloudEndpoints.Url(RemoveDeviceUrl),
                    new StringContent(payload.ToString(), Encoding.UTF8, "application/json"));

                var body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    throw new Exception("Failed to remove device:\n\n" + body);
            }
        }

        /// <summary>
        /// Missing keys become null strings, and bad timestamps become null instead of throwing.
        /// </summary>
        private static DeviceInfo ParseDevice(JToken d)
        {
            DateTime? ParseIso(string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return null;
                // A string without an offset is taken as UTC, and one with an offset is converted;
                // for example, a time ending in +02:00 comes back two hours earlier. SpecifyKind
                // marks the result as UTC.
                return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)
                    ? DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                    : (DateTime?)null;
            }

            return new DeviceInfo
            {
                Id = d.Value<string>("id"),
                Name = d.Value<string>("name"),
                WindowsUser = d.Value<string>("windowsUser"),
                WindowsDomain = d.Value<string>("windowsDomain"),
                FirstSeenUtc = ParseIso(d.Value<string>("firstSeen")),
                LastSeenUtc = ParseIso(d.Value<string>("lastSeen"))
            };
        }
    }
}

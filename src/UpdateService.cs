/*
 * Fetches one Firestore document over HTTPS, maps its string fields into an UpdateInfo, and
 * compares dotted version strings. GetUpdateInfoAsync throws on a non-success HTTP status or a
 * timeout. It returns null when the body is not JSON, has no fields object, or lacks
 * latestVersion. IsUpdateAvailable and IsForcedUpdate compare such version strings with a current
 * version.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace LittleHelper
{
    /// <summary>
    /// Reads Firestore <c>AppUpdates/Current</c> via plain HTTPS (no Firebase Auth).
    /// </summary>
    public static class UpdateService
    {
        private const string FirestoreManifestUrl =
            "https://firestore.googleapis.com/v1/projects/your-project-id/databases/(default)/documents/AppUpdates/Current";

        public static async Task<UpdateInfo> GetUpdateInfoAsync()
        {
            using (var http = new HttpClient())
            {
                // A response slower than five seconds makes GetAsync throw instead of returning.
                http.Timeout = TimeSpan.FromSeconds(5);
                HttpResponseMessage resp = await http.GetAsync(Scripts.CloudEndpoints.Url(FirestoreManifestUrl));
                string body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                    throw new Exception($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");

                JObject root;
                try
                {
                    root = JObject.Parse(body);
                }
                catch
                {
                    return null;
                }

                var fields = root["fields"];
                if (fields == null)
                    return null; // empty document, no manifest yet

                // Firestore REST wraps each field in a typed object, for example
                // {"latestVersion":{"stringValue":"1.4.0"}}. The null-conditional operators turn a
                // missing field or a non-string type into null.
                string Str(string name) => fields[name]?["stringValue"]?.ToString();

                var info = new UpdateInfo
                {
                    LatestVersion = Str("latestVersion"),
                    MinSupportedVersion = Str("minSupportedVersion"),
                    DownloadUrl = Str("downloadUrl"),
                    ReleaseNotes = Str("releaseNotes"),
                    Sha256 = Str("sha256")
                };

                // latestVersion is the only required field; the other fields may stay null.
                if (string.IsNullOrWhiteSpace(info.LatestVersion))
                    return null;

                return info;
            }
        }

        public static bool IsUpdateAvailable(string currentVersion, string latestVersion)
        {
            // If either string fails to parse, no update is reported. Version compares parts
            // numerically, so "1.10.0" is newer than "1.9.0", and a single part such as "2" does
            // not parse.
            if (!Version.TryParse(currentVersion, out var current)) return false;
            if (!Version.TryParse(latestVersion, out var latest)) return false;
            return latest > current;
        }

        public static bool IsForcedUpdate(string currentVersion, string minVersion)
        {
            // A missing minimum never forces an update. Otherwise, for example, current 1.2.0 with
            // minimum 1.3.0 is forced because 1.2.0 < 1.3.0.
            if (string.IsNullOrWhiteSpace(minVersion)) return false;
            if (!Version.TryParse(currentVersion, out var current)) return false;
            if (!Version.TryParse(minVersion, out var min)) return false;
            return current < min;
        }
    }
}

/*
 * Reads and writes a per-user licence document through Firestore's REST API, under
 * LittleHelperLicenses/{uid}, and sends the caller's ID token as a Bearer header.
 * CheckLicenseAsync is the sign-in entry point. It GETs the document; on success it refreshes the
 * contact and LastAccess fields, and on 404 it creates a default document with no access.
 * GetAccountInfoAsync and GetAgreementStatusAsync read the same document into typed values, and
 * RecordAgreementAcceptanceAsync patches only the agreement fields. Each public method builds and
 * disposes its own HttpClient with a ten-second timeout, and the private helpers reuse the
 * caller's client and its auth header.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace LittleHelper
{
    public static class FirestoreLicenseService
    {
        /// <summary>
        /// Project segment of every document URL. BaseUrl reads it on each access, so a change
        /// takes effect on the next request.
        /// </summary>
        public static string ProjectId = "your-firebase-project-id";

        /// <summary>
        /// Recomputed on every access and passed through Scripts.CloudEndpoints.Url. Every document
        /// URL below is this value plus the collection name and the uid.
        /// </summary>
        private static string BaseUrl =>
            Scripts.CloudEndpoints.Url($"https://firestore.googleapis.com/v1/projects/{ProjectId}/databases/(default)/documents");

        /// <summary>
        /// Allowed is true only when the stored AccessLevel is above zero: 0 gives false and 2
        /// gives true. A missing document produces a new one and CreatedNew = true with no access.
        /// Any other non-success status throws with the HTTP code and body, and a timeout or
        /// network failure surfaces as the HttpClient exception.
        /// </summary>
        public static async Task<LicenseCheckResult> CheckLicenseAsync(
            string uid,
            string idToken,
            string email,
            string displayName,
            string company,
            string windowsUser,
            string windowsDomain)
        {
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(10);
                // The helpers called below send through this same client, so their PATCH requests
                // carry this token as well.
                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", idToken);

                string docUrl = $"{BaseUrl}/LittleHelperLicenses/{uid}";

                var resp = await http.GetAsync(docUrl);
                // The body is read before the status check so that the failure message further
                // down can include it.
                var body = await resp.Content.ReadAsStringAsync();

                if (resp.IsSuccessStatusCode)
                {
                    int accessLevel = ParseIntField(body, "AccessLevel");
                    // Only an existing document gets its LastAccess and contact fields refreshed.
                    // This call does not check the outcome, so the result below is returned even
                    // if that PATCH is rejected.
                    await UpdateLastAccessAsync(http, docUrl, email, windowsUser, windowsDomain);

                    return new LicenseCheckResult
                    {
                        Allowed = accessLevel > 0,
                        AccessLevel = accessLevel,
                        CreatedNew = false
                    };
                }

                // Firestore answers 404 for a document that doesn't exist yet, and that case is
                // treated as a first-time user.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    await CreateLicenseDocAsync(http, docUrl, email, displayName, company, windowsUser, windowsDomain);

                    return new LicenseCheckResult
                    {
                        Allowed = false,
                        AccessLevel = 0,
                        CreatedNew = true
                    };
                }

                throw new Exception($"Firestore license check failed:\n\nHTTP {(int)resp.StatusCode}\n\n{body}");
            }
        }

        // ─── Create a new license doc for a first-time user ───

        private static async Task CreateLicenseDocAsync(
            HttpClient http,
            string docUrl,
            string email,
            string displayName,
            string company,
            string windowsUser,
            string windowsDomain)
        {
            // Firestore's REST format wraps each value in a typed object, and integerValue is sent
            // as a string because the API carries 64-bit integers that way. Null strings become
            // empty so every field is present. A new user starts with AccessLevel 0, DeviceLimit 1
            // and every agreement flag false.
            var fields = new JObject
            {
                ["Email"] = new JObject { ["stringValue"] = email ?? "" },
                ["DisplayName"] = new JObject { ["stringValue"] = displayName ?? "" },
                ["Company"] = new JObject { ["stringValue"] = company ?? "" },
                ["WindowsUser"] = new JObject { ["stringValue"] = windowsUser ?? "" },
                ["WindowsDomain"] = new JObject { ["stringValue"] = windowsDomain ?? "" },
                ["AccessLevel"] = new JObject { ["integerValue"] = "0" },
                ["DeviceLimit"] = new JObject { ["integerValue"] = "1" },
                ["SubscriptionStatus"] = new JObject { ["stringValue"] = "none" },
                ["CancelAtPeriodEnd"] = new JObject { ["booleanValue"] = false },
                ["HasUsedTrial"] = new JObject { ["booleanValue"] = false },
                ["HasAcceptedToS"] = new JObject { ["booleanValue"] = false },
                ["HasAcceptedLicense"] = new JObject { ["booleanValue"] = false },
                ["ToSAcceptedAt"] = new JObject { ["stringValue"] = "" },
                ["LicenseAcceptedAt"] = new JObject { ["stringValue"] = "" },
                ["CreatedAt"] = new JObject { ["timestampValue"] = DateTime.UtcNow.ToString("o") },
                ["LastAccess"] = new JObject { ["timestampValue"] = DateTime.UtcNow.ToString("o") }
            };

            var docBody = new JObject { ["fields"] = fields };
            var content = new StringContent(docBody.ToString(), Encoding.UTF8, "application/json");

            // This precondition makes the PATCH create-only. If a document already exists under
            // this uid, Firestore rejects the write instead of overwriting it, and this method
            // then throws.
            var createUrl = docUrl + "?currentDocument.exists=false";
            var request = new HttpRequestMessage(new HttpMethod("PATCH"), createUrl)
            {
                Content = content
            };
            var resp = await http.SendAsync(request);
            var respBody = await resp.Content.ReadAsStringAsync();

            if (!resp.IsSuccessStatusCode)
            {
                throw new Exception($"Failed to create license doc:\n\n{respBody}");
            }
        }

        // ─── Update LastAccess and other fields on existing license ───

        private static async Task UpdateLastAccessAsync(
            HttpClient http,
            string docUrl,
            string email,
            string windowsUser,
            string windowsDomain)
        {
            // Each updateMask.fieldPaths entry limits the PATCH to the named field, so AccessLevel
            // and the subscription and agreement fields keep their stored values.
            var updateUrl = docUrl +
                "?updateMask.fieldPaths=LastAccess" +
                "&updateMask.fieldPaths=WindowsUser" +
                "&updateMask.fieldPaths=WindowsDomain" +
                "&updateMask.fieldPaths=Email";

            var updatedDoc = new JObject
            {
                ["fields"] = new JObject
                {
                    ["LastAccess"] = new JObject { ["timestampValue"] = DateTime.UtcNow.ToString("o") },
                    ["WindowsUser"] = new JObject { ["stringValue"] = windowsUser ?? "" },
                    ["WindowsDomain"] = new JObject { ["stringValue"] = windowsDomain ?? "" },
                    ["Email"] = new JObject { ["stringValue"] = email ?? "" }
                }
            };

            var content = new StringContent(updatedDoc.ToString(), Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(new HttpMethod("PATCH"), updateUrl)
            {
                Content = content
            };
            // The response is neither read nor checked here.
            await http.SendAsync(request);
        }

        /// <summary>
        /// Returns fields.{fieldName}.integerValue as an int. It returns 0 when the document has no
        /// fields object, the field is absent, or the text doesn't parse. For example, a fields
        /// object holding AccessLevel with integerValue "3" gives 3. Text that isn't JSON makes
        /// JObject.Parse throw.
        /// </summary>
        private static int ParseIntField(string firestoreDocJson, string fieldName)
        {
            var doc = JObject.Parse(firestoreDocJson);
            var fields = doc["fields"];
            if (fields == null) return 0;

            var val = fields[fieldName]?["integerValue"]?.ToString();
            if (int.TryParse(val, out int result)) return result;
            return 0;
        }

        // ─── Fetch account/license info ───

        public static async Task<Scripts.AccountInfo> GetAccountInfoAsync(string uid, string idToken)
        {
            // Any non-success status, 404 included, throws below. Unlike CheckLicenseAsync, this
            // method never creates the document.
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(10);
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                var url = $"{BaseUrl}/LittleHelperLicenses/{uid}";
                var resp = await http.GetAsync(url);
                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to load account info:\n\n{body}");
                }

                var doc = JObject.Parse(body);
                var fields = doc["fields"];

                // These local readers all tolerate a missing fields object or field: strings come
                // back null, ints 0, bools false and times null.
                string GetString(string name) => fields?[name]?["stringValue"]?.ToString();
                int GetInt(string name)
                {
                    var val = fields?[name]?["integerValue"]?.ToString();
                    return int.TryParse(val, out int n) ? n : 0;
                }
                bool GetBool(string name)
                {
                    var val = fields?[name]?["booleanValue"]?.ToString();
                    return bool.TryParse(val, out bool b) && b;
                }
                // DateTime.TryParse reads the timestamp text, and SpecifyKind then labels the
                // result as UTC without shifting its clock value. An absent or unparseable value
                // gives null.
                DateTime? GetTime(string name)
                {
                    var val = fields?[name]?["timestampValue"]?.ToString();
                    if (DateTime.TryParse(val, out DateTime t))
                        return DateTime.SpecifyKind(t, DateTimeKind.Utc);
                    return null;
                }

                // An absent Plan reads as Pro and an absent SubscriptionStatus as unknown.
                // CreateLicenseDocAsync writes no Plan or PaidUntil, so a fresh document reads as
                // plan Pro with no paid-until time.
                return new Scripts.AccountInfo
                {
                    Uid = uid,
                    // While LITTLEHELPER_CLOUD points the program at another server, its licence reads as no access.
                    AccessLevel = string.IsNullOrWhiteSpace(Scripts.CloudEndpoints.BaseAddress) ? GetInt("AccessLevel") : 0,
                    Email = GetString("Email"),
                    Plan = GetString("Plan") ?? "Pro",
                    Status = GetString("SubscriptionStatus") ?? "unknown",
                    PaidUntilUtc = GetTime("PaidUntil"),
                    CancelAtPeriodEnd = GetBool("CancelAtPeriodEnd"),
                };
            }
        }

        // ─── Read user agreement acceptance flags ───

        public static async Task<(bool acceptedToS, bool acceptedLicense)> GetAgreementStatusAsync(string uid, string idToken)
        {
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(10);
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                var url = $"{BaseUrl}/LittleHelperLicenses/{uid}";
                var resp = await http.GetAsync(url);

                // A missing document means nothing has been accepted yet, so (false, false) is
                // returned without reading the body. Other failures throw below.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    // Doc doesn't exist yet — first-time user
                    return (false, false);
                }

                var body = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to read agreement status:\n\nHTTP {(int)resp.StatusCode}\n\n{body}");
                }

                var doc = JObject.Parse(body);
                var fields = doc["fields"];

                // A flag counts as accepted only when it is stored as booleanValue true. Absent or
                // non-boolean values read as false.
                bool GetBool(string name)
                {
                    var val = fields?[name]?["booleanValue"]?.ToString();
                    return bool.TryParse(val, out bool b) && b;
                }

                return (GetBool("HasAcceptedToS"), GetBool("HasAcceptedLicense"));
            }
        }

        // ─── Record that the user accepted ToS and/or License ───

        public static async Task RecordAgreementAcceptanceAsync(string uid, string idToken, bool acceptedToS, bool acceptedLicense)
        {
            // With neither flag set there is nothing to record, so no request is sent.
            if (!acceptedToS && !acceptedLicense)
                return;

            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromSeconds(10);
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

                var fields = new JObject();
                // The update mask is appended to this URL as each flag is handled. The first mask
                // parameter must open the query with ?, and later ones join with &.
                string baseUrl = $"{BaseUrl}/LittleHelperLicenses/{uid}";

                if (acceptedToS)
                {
                    fields["HasAcceptedToS"] = new JObject { ["booleanValue"] = true };
                    fields["ToSAcceptedAt"] = new JObject { ["timestampValue"] = DateTime.UtcNow.ToString("o") };
                    baseUrl += "?updateMask.fieldPaths=HasAcceptedToS&updateMask.fieldPaths=ToSAcceptedAt";
                }
                if (acceptedLicense)
                {
                    // With both flags set, the URL ends
                    // ?…HasAcceptedToS&…ToSAcceptedAt&…HasAcceptedLicense&…LicenseAcceptedAt. With
                    // only the licence flag set, the licence pair opens the query with ?.
                    string paramStart = acceptedToS ? "&" : "?";
                    fields["HasAcceptedLicense"] = new JObject { ["booleanValue"] = true };
                    fields["LicenseAcceptedAt"] = new JObject { ["timestampValue"] = DateTime.UtcNow.ToString("o") };
                    baseUrl += $"{paramStart}updateMask.fieldPaths=HasAcceptedLicense&updateMask.fieldPaths=LicenseAcceptedAt";
                }

                var docBody = new JObject { ["fields"] = fields };
                var content = new StringContent(docBody.ToString(), Encoding.UTF8, "application/json");

                // The fields JSON and the mask name the same fields, so only those are written. A
                // flag passed as false leaves its stored value as it was.
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), baseUrl)
                {
                    Content = content
                };
                var resp = await http.SendAsync(request);
                var respBody = await resp.Content.ReadAsStringAsync();

                if (!resp.IsSuccessStatusCode)
                {
                    throw new Exception($"Failed to record agreement acceptance:\n\nHTTP {(int)resp.StatusCode}\n\n{respBody}");
                }
            }
        }
    }
}

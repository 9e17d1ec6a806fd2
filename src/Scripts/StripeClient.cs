/*
 * Calls two payment endpoints with the caller's bearer token: one creates a checkout session and
 * opens its returned URL, the other asks for the subscription to cancel at period end. Each call
 * posts an empty JSON object through its own short-lived HttpClient with a 20-second timeout, and
 * a non-success status throws with the response body as message.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Google.Cloud.Firestore;
using Newtonsoft.Json.Linq;

namespace LittleHelper.Scripts
{
    public static class StripeCheckoutClient
    {
        private const string CreateCheckoutSessionUrl =
            "https://createcheckoutsession.payments.example";

        public static async Task OpenCheckoutAsync(string firebaseIdToken)
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(20);

            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", firebaseIdToken);

            var content = new StringContent("{}", Encoding.UTF8, "application/json");
            var resp = await http.PostAsync(CloudEndpoints.Url(CreateCheckoutSessionUrl), content);

            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new Exception(body);

            var json = JObject.Parse(body);
            // A missing or blank url field throws, so nothing is opened.
            string url = json["url"]?.ToString();
            if (string.IsNullOrWhiteSpace(url))
                throw new Exception("Stripe checkout URL not returned.");

            // UseShellExecute lets the operating system open the URL with its default handler
            // instead of treating it as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
    }

    public static class StripeSubscriptionClient
    {
        private const string CancelSubscriptionUrl =
            "https://cancelsubscription.payments.example";

        public static async Task CancelAtPeriodEndAsync(string firebaseIdToken)
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(20);

            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", firebaseIdToken);

            var content = new StringContent("{}", Encoding.UTF8, "application/json");
            var resp = await http.PostAsync(CloudEndpoints.Url(CancelSubscriptionUrl), content);

            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new Exception(body);
        }
    }
}

/*
 * Posts sign-up, password sign-in, password-reset and token-refresh requests to the Firebase Auth
 * REST endpoints, whose base addresses go through CloudEndpoints.Url so they can be redirected.
 * Every call passes through SendAsync, which parses the reply as JSON and throws with the
 * service's message on a non-success status. Sign-in and sign-up share one JSON request builder,
 * while the refresh sends a form body and maps the snake_case reply by hand. One shared HttpClient
 * with a 15-second timeout serves every call.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Client of the Firebase Auth REST API: sign-up, sign-in with a password, the password-reset email and
    /// the secure-token refresh. A refused call throws with the service's error message.
    /// </summary>
    public static class FirebaseAuthService
    {
        /// <summary>
        /// The key is appended as the key query parameter on every request.
        /// </summary>
        public static string ApiKey = "your-firebase-web-api-key";

        /// <summary>
        /// These properties are evaluated on each use, so a BaseAddress set after start still
        /// applies.
        /// </summary>
        private static string IdentityUrl => CloudEndpoints.Url("https://identitytoolkit.googleapis.com/v1");
        private static string TokenUrl => CloudEndpoints.Url("https://securetoken.googleapis.com/v1");

        /// <summary>
        /// A request that runs past the timeout surfaces as a TaskCanceledException rather than the
        /// service's error message.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public static Task<FirebaseAuthResult> SignInWithEmailPasswordAsync(string email, string password)
            => PostAccountAsync("accounts:signInWithPassword", email, password);

        public static Task<FirebaseAuthResult> CreateUserAsync(string email, string password)
            => PostAccountAsync("accounts:signUp", email, password);

        public static async Task SendPasswordResetEmailAsync(string email)
        {
            var body = new JObject { ["requestType"] = "PASSWORD_RESET", ["email"] = email };
            // The reply body is discarded; only a failure status matters here.
            await SendAsync($"{IdentityUrl}/accounts:sendOobCode?key={ApiKey}",
                new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// The token endpoint answers in snake_case (id_token, refresh_token, expires_in, user_id).
        /// </summary>
        public static async Task<FirebaseAuthResult> RefreshIdTokenAsync(string refreshToken)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            });
            var json = await SendAsync($"{TokenUrl}/token?key={ApiKey}", form);
            return new FirebaseAuthResult
            {
                IdToken = (string)json["id_token"],
                RefreshToken = (string)json["refresh_token"],
                ExpiresIn = (string)json["expires_in"],
                LocalId = (string)json["user_id"]
            };
        }

        private static async Task<FirebaseAuthResult> PostAccountAsync(string action, string email, string password)
        {
            var body = new JObject { ["email"] = email, ["password"] = password, ["returnSecureToken"] = true };
            var json = await SendAsync($"{IdentityUrl}/{action}?key={ApiKey}",
                new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
            // Newtonsoft matches the camelCase reply names to the result's properties
            // case-insensitively.
            return json.ToObject<FirebaseAuthResult>();
        }

        private static async Task<JObject> SendAsync(string url, HttpContent content)
        {
            var resp = await Http.PostAsync(url, content);
            var text = await resp.Content.ReadAsStringAsync();
            JObject json;
            // A body that is not JSON becomes an empty object, so the error path still has a
            // message: an HTML 502 page throws "HTTP 502".
            try { json = JObject.Parse(text); }
            catch { json = new JObject(); }

            if (!resp.IsSuccessStatusCode)
                throw new Exception((string)json["error"]?["message"] ?? $"HTTP {(int)resp.StatusCode}");
            return json;
        }
    }
}

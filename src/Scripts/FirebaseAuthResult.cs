using Newtonsoft.Json;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// Response from the Firebase Auth REST API.
    /// </summary>
    public class FirebaseAuthResult
    {
        [JsonProperty("idToken")]
        public string IdToken { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// The REST API sends the lifetime as a string of seconds, e.g. "3600", so it must be
        /// parsed before use.
        /// </summary>
        [JsonProperty("expiresIn")]   // seconds from now
        public string ExpiresIn { get; set; }

        [JsonProperty("localId")]
        public string LocalId { get; set; }
    }
}

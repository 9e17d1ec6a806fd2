using System;

namespace LittleHelper.Scripts
{
    /// <summary>
    /// The one base address of the cloud calls (sign-in, Firestore, updates, devices, billing). Empty: the addresses
    /// as written. Set at start from the LITTLEHELPER_CLOUD environment variable, e.g. http://127.0.0.1:8085 for
    /// stubs/CloudStandIn; an address as written then follows it, as in
    /// http://127.0.0.1:8085/identitytoolkit.googleapis.com/v1/accounts:signUp.
    /// </summary>
    public static class CloudEndpoints
    {
        public static string BaseAddress = Environment.GetEnvironmentVariable("LITTLEHELPER_CLOUD");

        public static string Url(string written) => string.IsNullOrWhiteSpace(BaseAddress)
            ? written
            : BaseAddress.TrimEnd('/') + "/" + written.Substring(written.IndexOf("://") + 3);
    }
}

/*
 * Holds one update manifest: version strings, download location, release notes and expected
 * SHA256.
 */
namespace LittleHelper
{
    public class UpdateInfo
    {
        public string LatestVersion { get; set; }
        public string MinSupportedVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string ReleaseNotes { get; set; }
        public string Sha256 { get; set; }
    }
}

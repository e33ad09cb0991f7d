namespace TalreVik.Models
{
    // Game version and download addresses from the GitHub update manifest.
    public sealed class GitHubUpdateInfo
    {
        /// <summary>
        /// Every member is nullable, so a key missing from the manifest leaves it null.
        /// </summary>
        public string? Version { get; set; }
        public string? FullZipUrl { get; set; }
        public string? UpdateZipUrl { get; set; }
    }
}

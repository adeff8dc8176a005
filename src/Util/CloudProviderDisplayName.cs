/*
 * Maps the three known provider ids to display text. Any other id passes through unchanged, and
 * null becomes an empty string.
 */
namespace obleTor.Util
{
    /// <summary>Human-readable Cloud Sync provider names.</summary>
    public static class CloudProviderDisplayName
    {
        public static string For(string provider) => provider switch
        {
            "OneDrive" => "OneDrive",
            "GoogleDrive" => "Google Drive",
            "Dropbox" => "Dropbox",
            _ => provider ?? ""
        };
    }
}

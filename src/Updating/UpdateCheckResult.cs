/*
 * What an update check reports: install status, both versions, whether to update, and the
 * manifest's news.
 */
namespace DraroVik.NoblesLauncher.Updating
{
    public sealed class UpdateCheckResult
    {
        public bool isInstalled;
        public string installedVersion;
        public string latestVersion;
        public bool updateAvailable;
        public string news;
    }
}

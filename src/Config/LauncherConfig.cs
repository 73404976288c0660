/*
 * Holds launcher settings as public fields with defaults and turns the free-text channel and
 * updateMode strings into enums. Both parsers trim and lowercase their input and fall back to a
 * default for null, empty or unknown values, so a misspelled setting selects Wix or CustomZip
 * rather than failing.
 */
using System;

namespace DraroVik.NoblesLauncher.Config
{
    [Serializable]
    public sealed class LauncherConfig
    {
        public string companyName = "DraroVik";
        public string gameDisplayName = "Nobles";
        public string gameId = "com.drarovik.nobles";
        public string launcherId = "com.drarovik.nobles.launcher";
        public string launcherVersion = "1.0.0";

        /// <summary>
        /// GetChannel and GetUpdateMode trim and lowercase these two values, so casing and
        /// surrounding spaces do not change the result.
        /// </summary>
        public string channel = "wix";
        public string updateMode = "customZip";

        public string gameImageEndpoint = "";

        public string manifestUrl = "";
        public bool allowCustomInstallPath = true;

        public string wixActivationUrl = "";
        public string wixRefreshUrl = "";
        public string wixSessionCreateUrl = "";

        public string steamAppId = "";
        public string itchGameId = "";

        // External executable (used when updateMode is "external")
        public string externalExecutablePath = "";   // Optional explicit override
        public string externalExecutableName = "";   // e.g. "Nobles.exe" or "Nobles.app"

        /// <summary>
        /// Maps channel to a LauncherChannel; for example " Steam " becomes "steam" and yields
        /// Steam, while null, empty or any unrecognized text yields Wix.
        /// </summary>
        public LauncherChannel GetChannel()
        {
            switch (string.IsNullOrEmpty(channel) ? "wix" : channel.Trim().ToLowerInvariant())
            {
                case "steam":
                    return LauncherChannel.Steam;

                case "itch":
                    return LauncherChannel.Itch;

                case "wix":
                default:
                    return LauncherChannel.Wix;
            }
        }

        /// <summary>
        /// Only "external" after trimming and lowercasing gives External; every other value,
        /// including the listed zip aliases, gives CustomZip. The field default "customZip" becomes
        /// "customzip" here and matches the first alias.
        /// </summary>
        public LauncherUpdateMode GetUpdateMode()
        {
            switch (string.IsNullOrEmpty(updateMode) ? "customZip" : updateMode.Trim().ToLowerInvariant())
            {
                case "external":
                    return LauncherUpdateMode.External;

                case "customzip":
                case "custom_zip":
                case "zip":
                default:
                    return LauncherUpdateMode.CustomZip;
            }
        }
    }

    public enum LauncherChannel
    {
        Wix,
        Steam,
        Itch
    }

    public enum LauncherUpdateMode
    {
        CustomZip,
        External
    }
}

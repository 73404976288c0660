/*
 * Reports the platform the launcher treats as current and the matching key sent in the platform
 * field of server requests.
 */
using UnityEngine;

namespace DraroVik.NoblesLauncher.Core
{
    public static class PlatformUtil
    {
        /// <summary>
        /// Fixed to MacOS, so CurrentManifestKey always yields "macos" and every platform check in
        /// the launching code takes its macOS branch.
        /// </summary>
        public static LauncherPlatform Current
        {
            get
            {
                return LauncherPlatform.MacOS;
            }
        }

        public static string CurrentManifestKey
        {
            get
            {
                switch (Current)
                {
                    case LauncherPlatform.Windows:
                        return "windows";

                    case LauncherPlatform.MacOS:
                        return "macos";

                    case LauncherPlatform.Linux:
                        return "linux";

                    default:
                        return "unsupported";
                }
            }
        }
    }
}

/*
 * Finds the game program to start when updates are handled externally: a configured path is used
 * if it exists, otherwise a named executable is sought in the launcher's own build folder. Both
 * checks accept a file or a folder, so a macOS .app bundle qualifies, and a miss throws
 * FileNotFoundException carrying the path tried.
 */
using System.IO;
using DraroVik.NoblesLauncher.Config;
using DraroVik.NoblesLauncher.Core;
using UnityEngine;

namespace DraroVik.NoblesLauncher.Launching
{
    public static class ExternalExecutableResolver
    {
        public static string Resolve(LauncherConfig config)
        {
            // Explicit path from config wins; otherwise look next to the launcher itself.
            string explicitPath = GetExplicitPath(config);

            if (!string.IsNullOrEmpty(explicitPath))
            {
                // A configured path that does not exist throws instead of falling back to the
                // sibling lookup.
                if (File.Exists(explicitPath) || Directory.Exists(explicitPath))
                {
                    return explicitPath;
                }
                throw new FileNotFoundException(
                    "External executable path was configured but not found.",
                    explicitPath);
            }

            string launcherFolder = GetLauncherRootFolder();  // launcher's build folder
            string executableName = GetExecutableName(config);
            string siblingPath = Path.Combine(launcherFolder, executableName);

            if (File.Exists(siblingPath) || Directory.Exists(siblingPath))
            {
                return siblingPath;
            }

            throw new FileNotFoundException(
                "External game executable was not found.",
                siblingPath);
        }

        private static string GetExplicitPath(LauncherConfig config)
        {
            if (config == null) { return ""; }
            if (!string.IsNullOrEmpty(config.externalExecutablePath))
            {
                return config.externalExecutablePath.Trim();
            }
            return "";
        }

        private static string GetExecutableName(LauncherConfig config)
        {
            if (config != null && !string.IsNullOrEmpty(config.externalExecutableName))
            {
                return config.externalExecutableName.Trim();
            }
            // Used when no name is configured, in the macOS bundle form.
            return "Nobles.app";
        }

        private static string GetLauncherRootFolder()
        {
            // On macOS dataPath is the launcher's .app/Contents, so its build folder is one level further up.
            DirectoryInfo folder = Directory.GetParent(Application.dataPath);
            // On other platforms the parent of dataPath is returned directly. Example: a launcher
            // at Builds/Launcher.app gives Builds, where Nobles.app is then sought.
            return PlatformUtil.Current == LauncherPlatform.MacOS ? folder.Parent.FullName : folder.FullName;
        }
    }
}

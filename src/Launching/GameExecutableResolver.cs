/*
 * Turns the manifest's executable name into a full path under the install folder and confirms it
 * exists, throwing when the build entry or its name is missing or the target is absent.
 */
using System.IO;
using DraroVik.NoblesLauncher.Core;
using DraroVik.NoblesLauncher.Updating;

namespace DraroVik.NoblesLauncher.Launching
{
    public static class GameExecutableResolver
    {
        public static string ResolveExecutablePath(string installPath, PlatformBuild build)
        {
            if (build == null)
            {
                throw new System.InvalidOperationException("Platform build is null.");
            }

            if (string.IsNullOrWhiteSpace(build.executable))
            {
                throw new System.InvalidOperationException("Executable name is empty in manifest.");
            }

            string executablePath = Path.Combine(installPath, build.executable);

            // On macOS an existing folder ending in .app is accepted as the executable; any other
            // path must be an existing file.
            if (PlatformUtil.Current == LauncherPlatform.MacOS &&
                Directory.Exists(executablePath) &&
                executablePath.EndsWith(".app", System.StringComparison.OrdinalIgnoreCase))
            {
                return executablePath;
            }

            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException(
                    "Game executable was not found.",
                    executablePath);
            }

            return executablePath;
        }
    }
}

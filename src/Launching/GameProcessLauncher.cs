/*
 * Starts the game as a separate process and releases the Process handle at once, without waiting
 * for the game or tracking it.
 */
using System.Diagnostics;
using System.IO;
using DraroVik.NoblesLauncher.Core;

namespace DraroVik.NoblesLauncher.Launching
{
    public sealed class GameProcessLauncher
    {
        public void Launch(string executablePath, string arguments = "")
        {
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                throw new System.InvalidOperationException("Executable path is empty.");
            }

            ProcessStartInfo startInfo;
            // On macOS a .app bundle is started with open -n, which launches a new instance even
            // if one is running, and the text after --args goes to the game; the bundle path is
            // quoted with inner quotes escaped.
            if (PlatformUtil.Current == LauncherPlatform.MacOS &&
                executablePath.EndsWith(".app", System.StringComparison.OrdinalIgnoreCase))
            {
                startInfo = new ProcessStartInfo
                {
                    FileName = "open",
                    Arguments = "-n \"" + executablePath.Replace("\"", "\\\"") + "\" --args " + arguments,
                    UseShellExecute = false
                };
            }
            else
            {
                // Null arguments become empty, and the working folder is the executable's own, so
                // relative file paths in the game resolve there.
                startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    Arguments = arguments ?? string.Empty,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(executablePath)
                };
            }

            Process.Start(startInfo)?.Dispose();
        }
    }
}

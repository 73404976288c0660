/*
 * Creates the folder if needed and shows it with the macOS open command, quoting the path and
 * escaping embedded double quotes; null or empty paths are ignored.
 */
using System.Diagnostics;
using System.IO;

namespace DraroVik.NoblesLauncher.Core
{
    public static class FolderOpener
    {
        public static void OpenFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            Directory.CreateDirectory(path);
            Process.Start("open", "\"" + path.Replace("\"", "\\\"") + "\"");
        }
    }
}

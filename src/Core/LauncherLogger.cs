/*
 * Writes timestamped log lines both to the Unity console and to a file in the persistent data
 * folder.
 */
using System;
using System.IO;
using UnityEngine;

namespace DraroVik.NoblesLauncher.Core
{
    public static class LauncherLogger
    {
        private const string LogFileName = "nobles_launcher.log";

        public static string LogPath
        {
            get
            {
                return Path.Combine(Application.persistentDataPath, LogFileName);
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warning(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            // Lines look like "<UTC round-trip timestamp> [WARN] message"; the "O" format keeps
            // fractional seconds and the Z marker.
            string line = DateTime.UtcNow.ToString("O") + " [" + level + "] " + message;

            // Console output comes first, so a line still reaches the Unity log when the file
            // append fails.
            Debug.Log(line);

            try
            {
                // The directory is ensured on each write, so logging keeps working if the folder
                // was removed in the meantime.
                string directory = Path.GetDirectoryName(LogPath);

                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch
            {
                // Do not crash the launcher because logging failed.
            }
        }
    }
}

/*
 * Builds the launcher's file and folder locations from Unity's persistent data path, except the
 * default install location, which sits under Library/Application Support in the home folder. Some
 * getters create their folder as a side effect: reading LauncherDataRoot or TempRoot, or any path
 * built on them, ensures that folder exists. The leaf paths, such as the zip file, the extract
 * folder and the backup folder, are only returned, not created.
 */
using System.IO;
using UnityEngine;

namespace DraroVik.NoblesLauncher.Core
{
    public static class LauncherPaths
    {
        public static string LauncherDataRoot
        {
            get
            {
                // Created on every read, so callers can write into it without checking first.
                string root = Path.Combine(Application.persistentDataPath, "Launcher");
                Directory.CreateDirectory(root);
                return root;
            }
        }

public static string SettingsPath
    {
        get
        {
            return Path.Combine(
                LauncherDataRoot,
                "launcher_settings.json");
        }
    }

    public static string InstallStatePath
    {
        get
        {
            return Path.Combine(
                LauncherDataRoot,
                "install_state.json");
        }
    }

        public static string TempRoot
        {
            get
            {
                string path = Path.Combine(LauncherDataRoot, "Temp");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string TempZipPath
        {
            get
            {
                return Path.Combine(TempRoot, "download.zip");
            }
        }

        public static string TempExtractPath
        {
            get
            {
                return Path.Combine(TempRoot, "Extracted");
            }
        }

        public static string BackupInstallPath
        {
            get
            {
                return Path.Combine(TempRoot, "InstallBackup");
            }
        }

public static string DefaultInstallPath
{
    get
    {
        return Path.Combine(
            DefaultInstallRoot,
            "InstalledGame");
    }
}
/// <summary>
/// Uses the Personal special folder as home; nothing here creates this folder or the install folder
/// below it.
/// </summary>
public static string DefaultInstallRoot
{
    get
    {
        string home = System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.Personal);

        return Path.Combine(
            home,
            "Library",
            "Application Support",
            "DraroVik",
            "Nobles");
    }
}
    }
}

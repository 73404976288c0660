/*
 * Compares the downloaded game manifest with the recorded install, and installs or updates this
 * platform's build. CheckForUpdatesAsync downloads the manifest, picks the build for the current
 * platform key, keeps both in fields, then compares the manifest's latest version with the saved
 * install state. InstallOrUpdateAsync uses that kept manifest, and runs a check first if none has
 * succeeded yet. It downloads the zip to a temporary file, extracts it to a temporary folder,
 * swaps that folder into the install path with a backup, and saves the new install state last. An
 * install therefore uses whatever the latest successful check saw.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Config;
using DraroVik.NoblesLauncher.Core;

namespace DraroVik.NoblesLauncher.Updating
{
    public sealed class GameUpdateService
    {
        private readonly LauncherConfig _config;
        private GameManifest _manifest;

        public GameUpdateService(LauncherConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// This platform's build from the manifest of the latest check; null before any check.
        /// </summary>
        public PlatformBuild CurrentPlatformBuild { get; private set; }

        public async Task<UpdateCheckResult> CheckForUpdatesAsync()
        {
            if (string.IsNullOrEmpty(_config.manifestUrl))
            {
                throw new InvalidOperationException("Launcher configuration is missing the manifest URL.");
            }

            GameManifest manifest = await WebRequestUtil.GetJsonAsync<GameManifest>(_config.manifestUrl, "Game manifest");
            PlatformBuild build = FindPlatformBuild(manifest);

            // The manifest and build are stored only after FindPlatformBuild succeeds, so a
            // manifest without this platform keeps the previous check's values.
            _manifest = manifest;
            CurrentPlatformBuild = build;

            InstallState state = await JsonFileUtil.ReadAsync(LauncherPaths.InstallStatePath, new InstallState());

            // Installed means a version is recorded and the folder it went to is still there.
            bool isInstalled = !string.IsNullOrEmpty(state.installedVersion) &&
                               !string.IsNullOrEmpty(state.installPath) &&
                               Directory.Exists(state.installPath);

            // For example, with "1.2" installed and "1.3" latest, updateAvailable is true; with
            // nothing installed, installedVersion is empty and updateAvailable is false, though
            // latestVersion is still set.
            return new UpdateCheckResult
            {
                isInstalled = isInstalled,
                installedVersion = isInstalled ? state.installedVersion : "",
                latestVersion = manifest.latestVersion,
                updateAvailable = isInstalled && state.installedVersion != manifest.latestVersion,
                news = manifest.news
            };
        }

        /// <summary>
        /// Downloads this platform's build and puts it in installPath. An existing install is kept
        /// as a backup until the new files are in place, and put back if moving them fails.
        /// </summary>
        public async Task InstallOrUpdateAsync(string installPath, Action<float> progress)
        {
            // Without a check there is no build URL; this check also throws if the manifest has no
            // build for this platform.
            if (_manifest == null)
            {
                await CheckForUpdatesAsync();
            }

            byte[] zip = await WebRequestUtil.GetAsync(CurrentPlatformBuild.url, "Game build", progress);
            File.WriteAllBytes(LauncherPaths.TempZipPath, zip);

            string extractPath = LauncherPaths.TempExtractPath;
            // Files left from an earlier extraction would make ExtractToDirectory throw, so the
            // folder is cleared first.
            DeleteDirectoryIfExists(extractPath);
            ZipFile.ExtractToDirectory(LauncherPaths.TempZipPath, extractPath);

            string backupPath = LauncherPaths.BackupInstallPath;
            // Directory.Move fails when the destination exists, so a stale backup must go before
            // the current install moves onto its path.
            DeleteDirectoryIfExists(backupPath);

            bool hadInstall = Directory.Exists(installPath);

            if (hadInstall)
            {
                Directory.Move(installPath, backupPath);
            }

            try
            {
                // Directory.Move needs the destination's parent to exist and the destination
                // itself not to; for an existing install, the backup move above has freed the
                // path.
                string parent = Path.GetDirectoryName(Path.GetFullPath(installPath));

                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                Directory.Move(extractPath, installPath);
            }
            catch (Exception exception)
            {
                LauncherLogger.Error("Moving the new build into place failed: " + exception.Message);

                // Rollback removes whatever part of the new build reached installPath, then moves
                // the backup back; with no earlier install, nothing is restored.
                if (hadInstall)
                {
                    DeleteDirectoryIfExists(installPath);
                    Directory.Move(backupPath, installPath);
                }

                // The original exception reaches the caller, and no install state is written.
                throw;
            }

            // The backup and zip are removed only after the move succeeded; the extract folder
            // needs no cleanup because it became the install.
            DeleteDirectoryIfExists(backupPath);
            File.Delete(LauncherPaths.TempZipPath);

            // The state is saved last, so a failure at any earlier step leaves the previous record
            // in place.
            await JsonFileUtil.WriteAsync(
                LauncherPaths.InstallStatePath,
                new InstallState
                {
                    installedVersion = _manifest.latestVersion,
                    installPath = installPath
                });

            LauncherLogger.Info("Installed Nobles " + _manifest.latestVersion + " to " + installPath);
        }

        /// <summary>
        /// Returns the first build whose platform equals the current manifest key; null entries are
        /// skipped, and no match throws.
        /// </summary>
        private static PlatformBuild FindPlatformBuild(GameManifest manifest)
        {
            string platform = PlatformUtil.CurrentManifestKey;

            if (manifest.builds != null)
            {
                foreach (PlatformBuild build in manifest.builds)
                {
                    if (build != null && build.platform == platform)
                    {
                        return build;
                    }
                }
            }

            throw new InvalidOperationException("The game manifest has no build for " + platform + ".");
        }

        private static void DeleteDirectoryIfExists(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }
}

/*
 * Checks installing, updating, failure handling and game launch on the updating and launching
 * classes directly, with no scene or licence check in the way. Publish writes a manifest and a zip
 * holding a small shell script into the server's folder. GameUpdateService reads that manifest
 * through the manifest URL and installs the macOS build into a folder under the test root. xUnit
 * builds a new instance for each test, so each test gets its own folders and server, which Dispose
 * removes. The launch test runs the installed script and reads back the arguments it wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Config;
using DraroVik.NoblesLauncher.Core;
using DraroVik.NoblesLauncher.Launching;
using DraroVik.NoblesLauncher.Updating;
using UnityEngine;
using Xunit;

namespace DraroVik.NoblesLauncher.Tests
{
    /// <summary>
    /// Install, update, repair and play on their own classes: the licence check in front of them
    /// stays in force, and the stand-in licence server grants nothing.
    /// </summary>
    public sealed class UpdatingTests : IDisposable
    {
        // The game: a script that writes the arguments it was started with, one a line.
        private const string GameScript =
            "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.tmp\" && mv \"$(dirname \"$0\")/args.tmp\" \"$(dirname \"$0\")/args.txt\"\n";

        /// <summary>
        /// Created with the instance, so Application.persistentDataPath and the install state file
        /// are fresh for every test.
        /// </summary>
        private readonly TestEnvironment _environment = new TestEnvironment();
        private readonly LauncherConfig _config;
        private readonly string _installPath;

        public UpdatingTests()
        {
            _environment.StartServer();
            // Only the manifest URL is set; the updating tests need nothing else from the config.
            _config = new LauncherConfig { manifestUrl = _environment.Url("manifest.json") };
            _installPath = Path.Combine(_environment.Root, "Games", "Nobles");
        }

        public void Dispose()
        {
            _environment.Dispose();
        }

        [Fact]
        public async Task CheckBeforeInstallReportsTheManifest()
        {
            // Publishing alone installs nothing. The check then reports the manifest's version and
            // news with an empty installed version, and it offers no update while nothing is
            // installed.
            Publish("1.0.0", "nobles-1.0.0.zip");

            UpdateCheckResult result = await new GameUpdateService(_config).CheckForUpdatesAsync();

            Assert.False(result.isInstalled);
            Assert.False(result.updateAvailable);
            Assert.Equal("", result.installedVersion);
            Assert.Equal("1.0.0", result.latestVersion);
            Assert.Equal("News for 1.0.0", result.news);
        }

        [Fact]
        public async Task InstallPutsTheBuildInPlaceAndRecordsIt()
        {
            // Progress callbacks end at 1, and the downloaded zip at TempZipPath is gone after
            // extraction.
            List<float> progress = await InstallAsync("1.0.0");

            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(_installPath, "version.txt")));
            Assert.Equal(1f, progress[progress.Count - 1]);
            Assert.False(File.Exists(LauncherPaths.TempZipPath));

            // The install state records both the version and the folder it went to; a later check
            // reads it back as installed.
            InstallState state = await JsonFileUtil.ReadAsync(LauncherPaths.InstallStatePath, new InstallState());
            Assert.Equal("1.0.0", state.installedVersion);
            Assert.Equal(_installPath, state.installPath);

            UpdateCheckResult result = await new GameUpdateService(_config).CheckForUpdatesAsync();
            Assert.True(result.isInstalled);
            Assert.False(result.updateAvailable);
            Assert.Equal("1.0.0", result.installedVersion);
        }

        [Fact]
        public async Task NewerManifestOffersAnUpdateThatReplacesTheOldFiles()
        {
            await InstallAsync("1.0.0");
            Publish("1.1.0", "nobles-1.1.0.zip");
            GameUpdateService service = new GameUpdateService(_config);

            UpdateCheckResult result = await service.CheckForUpdatesAsync();
            Assert.True(result.updateAvailable);
            Assert.Equal("1.0.0", result.installedVersion);

            // An update replaces the folder's contents. only-in-1.0.0.txt disappears, so the old
            // files are not merely overwritten, and a new check finds nothing newer.
            await service.InstallOrUpdateAsync(_installPath, _ => { });

            Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(_installPath, "version.txt")));
            Assert.False(File.Exists(Path.Combine(_installPath, "only-in-1.0.0.txt")));
            Assert.False((await service.CheckForUpdatesAsync()).updateAvailable);
        }

        [Fact]
        public async Task FailedDownloadKeepsTheOldInstall()
        {
            await InstallAsync("1.0.0");
            // The manifest names a zip Publish never creates, so the download gets a 404. The
            // message carries it, and both the files and the recorded version stay at 1.0.0.
            Publish("1.1.0", "missing.zip");

            InvalidOperationException failure = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new GameUpdateService(_config).InstallOrUpdateAsync(_installPath, _ => { }));

            Assert.Contains("404", failure.Message);
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(_installPath, "version.txt")));
            Assert.Equal("1.0.0", (await new GameUpdateService(_config).CheckForUpdatesAsync()).installedVersion);
        }

        [Fact]
        public async Task ManifestProblemsEndInPlainErrors()
        {
            InvalidOperationException failure = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new GameUpdateService(new LauncherConfig()).CheckForUpdatesAsync());
            Assert.Equal("Launcher configuration is missing the manifest URL.", failure.Message);

            // The constructor publishes nothing, so manifest.json does not exist yet and the
            // server answers 404.
            failure = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new GameUpdateService(_config).CheckForUpdatesAsync());
            Assert.StartsWith("Game manifest download failed: HTTP/1.1 404", failure.Message);

            File.WriteAllText(Path.Combine(_environment.Www, "manifest.json"), "{ \"latestVersion\": ");
            failure = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new GameUpdateService(_config).CheckForUpdatesAsync());
            Assert.StartsWith("Could not parse game manifest: ", failure.Message);

            // A manifest with only a windows build leaves nothing for this platform, which is
            // macOS here, and the install refuses before downloading.
            File.WriteAllText(
                Path.Combine(_environment.Www, "manifest.json"),
                "{ \"latestVersion\": \"1.0.0\", \"builds\": [ { \"platform\": \"windows\", \"url\": \"\", \"executable\": \"Nobles.exe\" } ] }");
            failure = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new GameUpdateService(_config).InstallOrUpdateAsync(_installPath, _ => { }));
            Assert.Equal("The game manifest has no build for macos.", failure.Message);
        }

        [Fact]
        public async Task PlayStartsTheInstalledExecutableWithTheSessionArguments()
        {
            await InstallAsync("1.0.0");
            GameUpdateService service = new GameUpdateService(_config);
            // CurrentPlatformBuild is read only after a check has loaded the manifest.
            await service.CheckForUpdatesAsync();

            // The build's executable, Nobles.sh, is found in the install folder. The test root has
            // no install, so the same lookup there throws FileNotFoundException.
            string executable = GameExecutableResolver.ResolveExecutablePath(_installPath, service.CurrentPlatformBuild);
            Assert.Throws<FileNotFoundException>(
                () => GameExecutableResolver.ResolveExecutablePath(_environment.Root, service.CurrentPlatformBuild));

            // Joined as LaunchGameAsync joins a session's values.
            new GameProcessLauncher().Launch(
                executable,
                "--launched-by-nobles-launcher " +
                "--nobles-session-token \"token with spaces\" " +
                "--nobles-session-id \"s-1\" " +
                "--nobles-session-expires \"2030-01-01T00:00:00Z\"");

            // The script writes args.tmp and then renames it, so args.txt appears only once
            // complete. The loop polls every 50 ms for up to 10 seconds.
            string written = Path.Combine(_installPath, "args.txt");
            Stopwatch clock = Stopwatch.StartNew();

            while (!File.Exists(written) && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }

            // The quoted "token with spaces" arrives as one argument, so quoting in the joined
            // argument string is kept through the launch.
            Assert.Equal(
                new[]
                {
                    "--launched-by-nobles-launcher", "--nobles-session-token", "token with spaces",
                    "--nobles-session-id", "s-1", "--nobles-session-expires", "2030-01-01T00:00:00Z"
                },
                File.ReadAllLines(written));

            // A configured external path is returned when the file exists and throws
            // FileNotFoundException when it does not.
            Assert.Equal(executable, ExternalExecutableResolver.Resolve(new LauncherConfig { externalExecutablePath = executable }));
            Assert.Throws<FileNotFoundException>(
                () => ExternalExecutableResolver.Resolve(new LauncherConfig { externalExecutablePath = executable + ".missing" }));

            // With no path configured, the game app is looked for beside the launcher's .app bundle.
            Application.dataPath = Path.Combine(_environment.Root, "Nobles Launcher.app", "Contents");
            // With dataPath at "Nobles Launcher.app/Contents", the resolver finds the Nobles.app
            // folder beside the bundle in the test root.
            string sibling = Directory.CreateDirectory(Path.Combine(_environment.Root, "Nobles.app")).FullName;
            Assert.Equal(sibling, ExternalExecutableResolver.Resolve(new LauncherConfig()));
        }

        /// <summary>
        /// Installs the given version from scratch and returns every progress value reported, in
        /// order.
        /// </summary>
        private async Task<List<float>> InstallAsync(string version)
        {
            Publish(version, "nobles-" + version + ".zip");
            List<float> progress = new List<float>();
            await new GameUpdateService(_config).InstallOrUpdateAsync(_installPath, progress.Add);
            return progress;
        }

        /// <summary>Serves a manifest whose macOS build is the given zip, and makes that zip.</summary>
        private void Publish(string version, string zipName)
        {
            File.WriteAllText(
                Path.Combine(_environment.Www, "manifest.json"),
                "{ \"latestVersion\": \"" + version + "\", \"news\": \"News for " + version + "\", \"builds\": [" +
                " { \"platform\": \"windows\", \"url\": \"" + _environment.Url("windows.zip") + "\", \"executable\": \"Nobles.exe\" }," +
                " { \"platform\": \"macos\", \"url\": \"" + _environment.Url(zipName) + "\", \"executable\": \"Nobles.sh\" } ] }");

            // For "missing.zip" the manifest still names the zip, but no file is made, so
            // downloading it fails.
            if (zipName == "missing.zip")
            {
                return;
            }

            using (ZipArchive zip = ZipFile.Open(Path.Combine(_environment.Www, zipName), ZipArchiveMode.Create))
            {
                AddEntry(zip, "Nobles.sh", GameScript);
                AddEntry(zip, "version.txt", version);
                AddEntry(zip, "only-in-" + version + ".txt", version);
            }
        }

        private static void AddEntry(ZipArchive zip, string name, string content)
        {
            ZipArchiveEntry entry = zip.CreateEntry(name);
            // Convert.ToInt32("755", 8) is 493, and shifting it 16 bits gives 32309248, placing
            // the Unix mode in the high half of the external attributes.
            entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16; // rwxr-xr-x, restored on extraction.

            using (StreamWriter writer = new StreamWriter(entry.Open()))
            {
                writer.Write(content);
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Config;
using DraroVik.NoblesLauncher.Core;
using DraroVik.NoblesLauncher.Entitlement;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DraroVik.NoblesLauncher.Tests
{
    /// <summary>
    /// The launcher as the start program joins it, against the stand-in server on a free port.
    /// </summary>
    public sealed class LauncherStartTests
    {
        /// <summary>
        /// The status text shown whenever no activation is stored. It is checked both after startup
        /// and after leaving the settings panel.
        /// </summary>
        private const string ActivationRequired = "Activation required. Please enter your Nobles license key.";

        [Fact]
        public void StartupShowsChannelArtworkAndTheActivationPrompt()
        {
            using (TestEnvironment environment = new TestEnvironment())
            using (SceneRun run = StartShippedSite(environment))
            {
                // These values come from the shipped config, served with its port rewritten to
                // this test server's port.
                Assert.Equal("Channel: wix | Updates: customZip", run.Scene.Text("channelText"));
                Assert.Equal("wix", RuntimeConfig.Current.channel);

                Sprite artwork = run.Scene.Field<Image>("gameImage").sprite;
                Assert.Equal(16, artwork.texture.width);
                Assert.Equal(9, artwork.texture.height);

                Assert.Equal(ActivationRequired, run.Scene.Text("statusText"));
            }
        }

        [Fact]
        public void ActivationAsksForAKeyAndShowsTheServersRefusal()
        {
            using (TestEnvironment environment = new TestEnvironment())
            using (SceneRun run = StartShippedSite(environment))
            {
                // With the key field still empty, the click only prompts for a key; the asserted
                // text appears at once, with no frames run.
                run.Scene.Execute("click activateLicenseButton");
                Assert.Equal("Please enter your license key.", run.Scene.Text("activationStatusText"));

                run.Scene.Execute("type licenseKeyInput NOBLES-1234");
                // Execute only reports the click; the activation request finishes frames later.
                // RunUntil therefore waits until the status has left "Activating Nobles..." and
                // the button can be pressed again before the refusal is checked.
                Assert.Equal("Clicked activateLicenseButton.", run.Scene.Execute("click activateLicenseButton"));
                run.RunUntil(() => run.Scene.Text("activationStatusText") != "Activating Nobles..." &&
                                   run.Scene.Field<Button>("activateLicenseButton").interactable);

                Assert.Equal(
                    "This licence server is a stand-in: it refuses every key, token and session.",
                    run.Scene.Text("activationStatusText"));
                // After a refusal, play stays disabled, the deactivate button rejects the click
                // with a message instead of acting, and no activation state file has been written.
                Assert.False(run.Scene.Field<Button>("primaryButton").interactable);
                Assert.Equal("deactivateButton is not interactable.", run.Scene.Execute("click deactivateButton"));
                Assert.False(File.Exists(Path.Combine(LauncherPaths.LauncherDataRoot, "activation_state.json")));
            }
        }

        [Fact]
        public void SettingsSaveThePathOrTheDefaultAndBackRechecksActivation()
        {
            using (TestEnvironment environment = new TestEnvironment())
            using (SceneRun run = StartShippedSite(environment))
            {
                run.Scene.Execute("click settingsButton");
                // The panel appears after a fade, so frames are run until it is active and has a
                // selected object.
                run.RunUntilShown("settingsPanel");

                string chosen = Path.Combine(environment.Root, "My Games", "Nobles");
                run.Scene.Execute("type installPathInput " + chosen);
                run.Scene.Execute("click saveSettingsButton");
                Assert.Equal(chosen, SavedInstallPath());
                Assert.Equal("Settings saved.", run.Scene.Text("statusText"));

                // "type" with no value clears the field. Saving an empty path then stores
                // DefaultInstallPath and writes it back into the field.
                run.Scene.Execute("type installPathInput");
                run.Scene.Execute("click saveSettingsButton");
                Assert.Equal(LauncherPaths.DefaultInstallPath, SavedInstallPath());
                Assert.Equal(LauncherPaths.DefaultInstallPath, run.Scene.Text("installPathInput"));

                // Returning from settings goes through the activation check again, which ends on
                // the activation panel with the same prompt as at startup.
                run.Scene.Execute("click backFromSettingsButton");
                run.RunUntilShown("activationPanel");
                Assert.Equal(ActivationRequired, run.Scene.Text("statusText"));
            }
        }

        [Fact]
        public void UnreachableConfigShowsStartupFailureOnTheActivationPanel()
        {
            using (TestEnvironment environment = new TestEnvironment())
            {
                // The site's config points at a freshly released port with no listener, so the
                // config download fails. The scene still ends on the activation panel, showing the
                // failure in its status.
                environment.UseShippedSite(TestEnvironment.FreePort()); // Nothing listens there.

                using (SceneRun run = new SceneRun())
                {
                    run.RunUntilShown("activationPanel");
                    Assert.StartsWith("Launcher startup failed: Launcher config download failed: ", run.Scene.Text("statusText"));
                }
            }
        }

        [Fact]
        public async Task StartupConfigProblemsEndInPlainErrors()
        {
            using (TestEnvironment environment = new TestEnvironment())
            {
                // The data path points at the temporary root, which has no StreamingAssets
                // bootstrap file, so loading throws FileNotFoundException.
                Application.dataPath = environment.Root;
                Exception failure = Assert.Throws<FileNotFoundException>(() => BootstrapConfigLoader.Load());
                Assert.StartsWith("Launcher bootstrap config was not found: ", failure.Message);

                failure = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => new LauncherConfigService().DownloadAsync(new BootstrapConfig()));
                Assert.Equal("Launcher bootstrap config is missing the launcher config URL.", failure.Message);

                environment.StartServer();
                // The server answers this file with an empty body, which is refused with its own
                // message rather than a parse error.
                File.WriteAllText(Path.Combine(environment.Www, "empty.json"), "");
                failure = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => new LauncherConfigService().DownloadAsync(new BootstrapConfig { launcherConfigUrl = environment.Url("empty.json") }));
                Assert.Equal("Launcher config server returned an empty response.", failure.Message);
            }
        }

        [Fact]
        public async Task WixProviderRefusesWithoutActivationOrEndpoint()
        {
            using (TestEnvironment environment = new TestEnvironment())
            {
                // FreePort releases the port it finds, so nothing listens here and every endpoint
                // built on it fails to connect.
                string closed = "http://127.0.0.1:" + TestEnvironment.FreePort() + "/_functions/";
                LauncherConfig config = new LauncherConfig
                {
                    wixActivationUrl = closed + "licenseActivate",
                    wixRefreshUrl = closed + "licenseRefresh",
                    wixSessionCreateUrl = closed + "sessionCreate"
                };

                // Deactivating with nothing stored still succeeds in clearing and asks for
                // activation again.
                EntitlementResult deactivated = await new WixEntitlementProvider(config).DeactivateAsync();
                Assert.True(deactivated.requiresActivation);
                Assert.Equal("Activation cleared.", deactivated.message);

                // The fresh persistentDataPath holds no activation token, so session creation is
                // refused with the token message.
                SessionCreateResponse session = await new WixSessionService(config).CreateSessionAsync();
                Assert.False(session.success);
                Assert.Equal("Activation token is missing. Please activate Nobles.", session.message);

                // An empty LauncherConfig has no activation URL, which is reported as a
                // configuration problem rather than a request failure.
                EntitlementResult noEndpoint = await new WixEntitlementProvider(new LauncherConfig()).ActivateAsync("NOBLES-1234");
                Assert.False(noEndpoint.success);
                Assert.Equal("Launcher configuration is missing the activation endpoint.", noEndpoint.message);

                // With a URL on the closed port, the connection error is wrapped in the
                // "Activation request failed: " message.
                EntitlementResult serverDown = await new WixEntitlementProvider(config).ActivateAsync("NOBLES-1234");
                Assert.False(serverDown.success);
                Assert.StartsWith("Activation request failed: ", serverDown.message);
            }
        }

        [Fact]
        public void StartProgramOpensTheLogsFolderThroughTheOpenStandIn()
        {
            using (TestEnvironment environment = new TestEnvironment())
            {
                // Input and output are redirected so the test can type commands and read what the
                // host prints; shell execution must be off for redirection.
                ProcessStartInfo start = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LauncherHost.dll"));
                // The host gets the test's persistentDataPath, so "open" is expected to print that
                // same folder.
                start.ArgumentList.Add(Application.persistentDataPath);
                // Putting stubs/bin first on PATH (":"-separated, as on Unix) makes its open
                // command, which prints "open: " and the path, shadow the system one.
                start.Environment["PATH"] = Path.Combine(TestEnvironment.RepoRoot(), "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");

                ConcurrentQueue<string> output = new ConcurrentQueue<string>();

                using (Process host = Process.Start(start))
                {
                    // Lines arrive on a worker thread, so they go into a ConcurrentQueue.
                    host.OutputDataReceived += (sender, line) => output.Enqueue(line.Data);
                    host.BeginOutputReadLine();

                    // Startup ends on the activation panel, reached or not; until then the host is busy.
                    Stopwatch clock = Stopwatch.StartNew();

                    // Sends "show" every 200 ms until the host reports the activation panel, for
                    // up to 20 seconds. A timeout here does not fail the test by itself; the
                    // assertions below do.
                    while (!output.Contains("Active panel: activationPanel") && clock.Elapsed < TimeSpan.FromSeconds(20))
                    {
                        host.StandardInput.WriteLine("show");
                        Thread.Sleep(200);
                    }

                    host.StandardInput.WriteLine("click openLogsFolderButton");
                    host.StandardInput.WriteLine("show");
                    // Closing standard input ends the host's command stream, after which it is
                    // expected to exit.
                    host.StandardInput.Close();
                    Assert.True(host.WaitForExit(20000), "The start program did not quit at the end of input.");
                    // The parameterless WaitForExit also waits for the redirected output handlers
                    // to finish, so every line is in the queue before the asserts.
                    host.WaitForExit();
                }

                // The bootstrap is found in src/StreamingAssets, whether or not its server is up.
                Assert.DoesNotContain(output, line => line != null && line.Contains("bootstrap config was not found"));
                Assert.Contains("open: " + Application.persistentDataPath, output);
                Assert.Contains("statusText: Opened launcher data folder.", output);
            }
        }

        private static SceneRun StartShippedSite(TestEnvironment environment)
        {
            environment.StartServer();
            environment.UseShippedSite(environment.Port);
            SceneRun run = new SceneRun();

            // Startup must reach the activation panel before the caller's using statement owns the
            // run, so a failure here has to dispose it.
            try
            {
                run.RunUntilShown("activationPanel");
            }
            catch
            {
                run.Dispose(); // Gives this thread back its own context before the failure goes on.
                throw;
            }

            return run;
        }

        private static string SavedInstallPath()
        {
            // Reads the settings file from disk, so the test checks what was saved, not just what
            // the scene shows.
            return JsonUtility.FromJson<LauncherSettings>(File.ReadAllText(LauncherPaths.SettingsPath)).installPath;
        }
    }
}

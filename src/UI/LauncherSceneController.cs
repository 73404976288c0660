/*
 * Drives the launcher's single scene. Startup downloads the remote configuration, loads the saved
 * settings, builds the entitlement, update, session and process services, and then asks
 * RefreshStatusAsync to pick a primary action and a panel. Button clicks go through RunTask into
 * async handlers; most of them are guarded by the _busy flag, and SetBusy turns button
 * interactability on and off. Panels change through an Animator "Fade" bool, and each change waits
 * for the panel's CanvasGroup alpha to settle. _activePanel records the panel that finished fading
 * in, and the keyboard and gamepad navigation links are rebuilt from it and from _activated.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Config;
using DraroVik.NoblesLauncher.Core;
using DraroVik.NoblesLauncher.Entitlement;
using DraroVik.NoblesLauncher.Launching;
using DraroVik.NoblesLauncher.Updating;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace DraroVik.NoblesLauncher.UI
{
    /// <summary>
    /// Placed on a scene object and fed through serialized fields. Most UI references are
    /// null-checked and may be left empty. eventSystem, the three panels and the buttons passed to
    /// the fade methods are used directly, so they must be assigned.
    /// </summary>
    public sealed class LauncherSceneController : MonoBehaviour
    {
        /// <summary>
        /// Sets what the primary button does and the label it shows. None leaves the button
        /// non-interactable and labels it "Unavailable".
        /// </summary>
        private enum PrimaryAction
        {
            None,
            Install,
            Update,
            Play
        }
        
        /// <summary>
        /// None holds only until the first panel finishes fading in. The panel methods use it to
        /// choose between a plain fade-in and a cross-fade.
        /// </summary>
        private enum ActivePanel
        {
            None,
            Main,
            Activation,
            Settings
        }
        
        /// <summary>
        /// Written only by SetPrimaryAction. It is read by the primary click handler, by
        /// InstallOrUpdateAsync to choose its status wording, and by SetBusy.
        /// </summary>
        private PrimaryAction _primaryAction = PrimaryAction.None;
        /// <summary>
        /// Assigned only after the incoming panel reaches full alpha, so during a fade it still
        /// names the outgoing panel.
        /// </summary>
        private ActivePanel _activePanel = ActivePanel.None;
        
        /// <summary>
        /// Replaced by the downloaded sprite when the artwork loads. On any failure it keeps its
        /// Inspector sprite.
        /// </summary>
        [Header("Game Image")]
        [SerializeField] private Image gameImage;

        /// <summary>
        /// Each panel needs an Animator with a "Fade" bool and a CanvasGroup whose alpha ends
        /// exactly at 0 or 1, because the fade waits compare alpha with ==. An AudioSource on the
        /// panel is optional and plays on each fade.
        /// </summary>
        [Header("Panels")]
        [SerializeField] private GameObject mainPanel;
        [SerializeField] private GameObject activationPanel;
        [SerializeField] private GameObject settingsPanel;

        [Header("Main Text")]
        [SerializeField] private TMP_Text newsText;
        [SerializeField] private TMP_Text versionText;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private TMP_Text channelText;
        
        [Header("Main Buttons")]
        [SerializeField] private Button primaryButton;
        [SerializeField] private TMP_Text primaryButtonText;
        [SerializeField] private Button settingsButton;
        [SerializeField] private Button activationButton;
        
        [Header("Settings UI")]
        [SerializeField] private TMP_InputField installPathInput;
        [SerializeField] private Button saveSettingsButton;
        [SerializeField] private Button repairButton;
        [SerializeField] private Button backFromSettingsButton;
        
        [Header("Other Buttons")]
        [SerializeField] private Button openLogsFolderButton;
        [SerializeField] private Button deactivateButton;
        
        /// <summary>
        /// progressBarImage is the container that is shown or hidden. The fill image's fillAmount
        /// carries the 0–1 progress.
        /// </summary>
        [Header("Progress")]
        [SerializeField] private Image progressBarImage;
        [SerializeField] private Image progressBarFillImage;
        
        [Header("Activation UI")]
        [SerializeField] private TMP_InputField licenseKeyInput;
        [SerializeField] private Button activateLicenseButton;
        [SerializeField] private Button backFromActivationButton;
        [SerializeField] private TMP_Text activationStatusText;
        
        /// <summary>
        /// Its Animator's "Fade" bool is set to false just before the application quits.
        /// </summary>
        [Space(10f)]
        [SerializeField] private Image transitionImage;
        
        [Header("Behavior")]
        [SerializeField] private bool quitLauncherAfterStartingGame = false;

        [Space(10f)]
        
        [Tooltip("Set in Inspector!")]
        [SerializeField] private EventSystem eventSystem;

        /// <summary>
        /// These services stay null until StartAsync reaches the point that creates them.
        /// RefreshStatusAsync returns early while the config or the entitlement provider is
        /// missing.
        /// </summary>
        private LauncherConfig _config;
        private LauncherSettings _settings;
        private LauncherSettingsStore _settingsStore;
        private IEntitlementProvider _entitlementProvider;
        private WixSessionService _sessionService;
        private GameUpdateService _updateService;
        private GameProcessLauncher _processLauncher;

        /// <summary>
        /// Holds the result of the most recent update check, which supplies the news, version and
        /// action choices.
        /// </summary>
        private UpdateCheckResult _lastUpdateCheck;
        /// <summary>
        /// Set only through SetBusy. The click handlers check it first and return without doing
        /// anything while another operation is running.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Mirrors the last entitlement outcome. It is updated by status refresh, launch,
        /// activation and deactivation. It gates the primary, repair and deactivate buttons and
        /// changes the navigation links.
        /// </summary>
        private bool _activated = false;
        /// <summary>
        /// True while a cross-fade is running. A new cross-fade waits until it clears, so two
        /// transitions never animate at once.
        /// </summary>
        private bool _crossFading;

        /// <summary>
        /// Hooks up the listeners and hides the progress bar before Start runs, so the bar appears
        /// only during an install or update.
        /// </summary>
        private void Awake()
        {
            WireButtons();
            SetProgressVisible(false);
        }

        /// <summary>
        /// Start is async void because Unity invokes it. StartAsync catches its own exceptions.
        /// </summary>
        private async void Start()
        {
            await StartAsync();
        }

        /// <summary>
        /// Each listener starts its handler at once and hands the running task to RunTask. The
        /// handler executes synchronously up to its first await. Unassigned buttons get no
        /// listener.
        /// </summary>
        private void WireButtons()
        {
            if (primaryButton != null)
            {
                primaryButton.onClick.AddListener(() => RunTask(OnPrimaryButtonClickedAsync()));
            }

            if (settingsButton != null)
            {
                settingsButton.onClick.AddListener(() => RunTask(SettingsPanel()));
            }
            
            if (activationButton != null)
            {
                activationButton.onClick.AddListener(() => RunTask(ActivationPanel()));
            }

            if (activateLicenseButton != null)
            {
                activateLicenseButton.onClick.AddListener(() => RunTask(OnActivateClickedAsync()));
            }
            
            if (backFromActivationButton != null)
            {
                // Going back re-runs the whole status check rather than just switching panels. The
                // check lands on Activation again when entitlement still fails, and on Main
                // otherwise.
                backFromActivationButton.onClick.AddListener(() => RunTask(RefreshStatusAsync()));
            }

            if (saveSettingsButton != null)
            {
                saveSettingsButton.onClick.AddListener(() => RunTask(SaveSettingsAsync()));
            }

            if (repairButton != null)
            {
                repairButton.onClick.AddListener(() => RunTask(RepairInstallAsync()));
            }
            
            if (backFromSettingsButton != null)
            {
                // Like the activation back button, this re-validates entitlement and updates
                // before choosing the panel to show.
                backFromSettingsButton.onClick.AddListener(() => RunTask(RefreshStatusAsync()));
            }

            if (openLogsFolderButton != null)
            {
                openLogsFolderButton.onClick.AddListener(OpenLogsFolder);
            }
            
            if (deactivateButton != null)
            {
                deactivateButton.onClick.AddListener(() => RunTask(OnDeactivateClickedAsync()));
            }
        }

        /// <summary>
        /// Order matters here. The config comes first because the artwork URL, the channel text and
        /// every service depend on it. The settings follow, then the services, and only then the
        /// status check. Any exception along the way skips the remaining steps, shows the
        /// activation panel and leaves the unbuilt services null.
        /// </summary>
        private async Task StartAsync()
        {
            try
            {
                // Called before entitlement is known, while _activated is still false, so the
                // primary button starts disabled.
                SetBusy(true);
                SetStatus("Starting Nobles Launcher...");
                var bootstrap = BootstrapConfigLoader.Load();
                _config = await new LauncherConfigService().DownloadAsync(bootstrap);
                // The artwork download is awaited before the config goes into RuntimeConfig.
                // Download failures are only logged; exceptions escape to the catch below.
                await TryLoadGameImageAsync();
                RuntimeConfig.Set(_config);

                if (channelText != null)
                {
                    channelText.text = $"Channel: {_config.channel} | Updates: {_config.updateMode}";
                }

                _settingsStore = new LauncherSettingsStore();
                _settings = await _settingsStore.LoadAsync();

                // A missing or empty saved path falls back to the default install location, and
                // the input field then shows that default.
                if (string.IsNullOrEmpty(_settings.installPath))
                {
                    _settings.installPath = LauncherPaths.DefaultInstallPath;
                }

                if (installPathInput != null)
                {
                    installPathInput.text = _settings.installPath;
                }

                _entitlementProvider = EntitlementProviderFactory.Create(_config);
                _sessionService = new WixSessionService(_config);
                _updateService = new GameUpdateService(_config);
                _processLauncher = new GameProcessLauncher();

                // RefreshStatusAsync sets and clears the busy state itself; the finally below
                // clears it once more.
                await RefreshStatusAsync();
            }
            catch (Exception ex)
            {
                SetStatus($"Launcher startup failed: {ex.Message}");
                LauncherLogger.Error($"Launcher startup failed: {ex.Message}");
                Debug.LogException(ex);
                
                // Any startup failure ends on the activation panel, whatever the cause was.
                await ActivationPanel();
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Loads the launcher artwork from the configured endpoint. It returns quietly when the
        /// image slot is empty, when the config or URL is missing, or when the URL is not absolute.
        /// Network or HTTP errors and an undecodable texture are logged as warnings, and the image
        /// is left unchanged.
        /// </summary>
        private async Task TryLoadGameImageAsync()
        {
            if (gameImage == null || _config == null || string.IsNullOrWhiteSpace(_config.gameImageEndpoint))
            {
                return;
            }

            if (!Uri.TryCreate(_config.gameImageEndpoint, UriKind.Absolute, out _))
            {
                LauncherLogger.Warning("Launcher artwork URL is invalid.");
                return;
            }

            // The using declaration disposes the request when the method returns. The texture is
            // read out before that.
            using var request = UnityWebRequestTexture.GetTexture(_config.gameImageEndpoint);
            var operation = request.SendWebRequest();

            // Polls the operation with Task.Yield until Unity reports it done. The caller's await
            // does not resume until the download has finished or failed.
            while (!operation.isDone)
            {
                await Task.Yield();
            }
    
            if (request.isNetworkError || request.isHttpError)
            {
                LauncherLogger.Warning("Unable to download launcher artwork: " + request.error);
                return;
            }

            Texture2D texture = DownloadHandlerTexture.GetContent(request);
    
            if (texture == null)
            {
                LauncherLogger.Warning("Downloaded launcher artwork is invalid.");
                return;
            }

            // The sprite covers the whole texture with a centred pivot. A 512×256 texture, for
            // example, gives Rect(0,0,512,256) and pivot (0.5,0.5).
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f)
            );

            gameImage.sprite = sprite;

            LauncherLogger.Info("Launcher artwork downloaded successfully.");
        }
        
        /// <summary>
        /// Decides the launcher state. A failed entitlement gives action None and the activation
        /// panel. If updates are not custom-zip, the action is Play with fixed texts. Otherwise the
        /// update check picks Install when nothing is installed, Update when a newer build exists,
        /// and Play otherwise, and the main panel is shown.
        /// </summary>
        private async Task RefreshStatusAsync()
        {
            // Before startup has created the config and the provider, this returns without
            // changing anything on screen.
            if (_config == null || _entitlementProvider == null)
            {
                return;
            }

            SetBusy(true);

            try
            {
                SetStatus("Checking activation...");
                var entitlement = await _entitlementProvider.ValidateAsync();

                // Stored before the branches so that SetPrimaryAction below uses the new value.
                // Because _busy is true at this point, the primary button stays disabled until the
                // finally's SetBusy(false) recomputes it.
                _activated = entitlement.success;

                if (!entitlement.success)
                {
                    SetPrimaryAction(PrimaryAction.None);
                    SetStatus(entitlement.message);
                    await ActivationPanel();
                    return;
                }
                
                // In external update mode no version check runs, and Play is always offered once
                // entitlement passes.
                if (!UsesCustomZipUpdates())
                {
                    SetStatus("Entitlement valid. Ready to play.");
                    SetPrimaryAction(PrimaryAction.Play);

                    if (newsText != null)
                    {
                        newsText.text = "Updates are managed by this launcher.";
                    }

                    if (versionText != null)
                    {
                        versionText.text = "Update mode: External";
                    }
                    
                    await MainPanel();
                    return;
                }
                
                SetStatus("Checking for updates...");
                _lastUpdateCheck = await _updateService.CheckForUpdatesAsync();

                if (newsText != null)
                {
                    newsText.text = _lastUpdateCheck.news ?? "";
                }

                if (versionText != null)
                {
                    // An empty installed version is shown as "Not installed". With installed empty
                    // and latest V, the text reads "Installed: Not installed | Latest: V".
                    var installed = string.IsNullOrEmpty(_lastUpdateCheck.installedVersion)
                        ? "Not installed"
                        : _lastUpdateCheck.installedVersion;

                    versionText.text = $"Installed: {installed} | Latest: {_lastUpdateCheck.latestVersion}";
                }

                // Installation is tested before updateAvailable, so a missing install always
                // offers Install even when an update is also flagged.
                if (!_lastUpdateCheck.isInstalled)
                {
                    SetStatus("Nobles is activated and ready to install.");
                    SetPrimaryAction(PrimaryAction.Install);
                }
                else if (_lastUpdateCheck.updateAvailable)
                {
                    SetStatus("Nobles is activated. Update available.");
                    SetPrimaryAction(PrimaryAction.Update);
                }
                else
                {
                    SetStatus("Ready to play.");
                    SetPrimaryAction(PrimaryAction.Play);
                }
                
                await MainPanel();
            }
            catch (Exception ex)
            {
                SetStatus($"Status check failed: {ex.Message}");
                LauncherLogger.Error($"Status check failed: {ex.Message}");
                Debug.LogException(ex);
                await MainPanel();
            }
            finally
            {
                SetBusy(false);
            }
        }
        
        /// <summary>
        /// True only in the mode where this launcher downloads and installs the game itself. A
        /// missing config counts as false.
        /// </summary>
        private bool UsesCustomZipUpdates()
        {
            return _config != null && _config.GetUpdateMode() == LauncherUpdateMode.CustomZip;
        }

        /// <summary>
        /// Guards run in order: busy, then activation, then update mode. Only after all three pass
        /// is the busy state set and the stored action dispatched. Errors from install, update or
        /// launch are shown as status, logged, and end with the busy state cleared.
        /// </summary>
        private async Task OnPrimaryButtonClickedAsync()
        {
            if (_busy)
            {
                return;
            }
            
            if (!_activated)
            {
                SetStatus("Activation required before installing, updating, or playing.");
                // This cross-fades directly. While no panel has been shown yet,
                // FadeOutActivePanelToFadeInPanel returns at once and no panel changes.
                await FadeOutActivePanelToFadeInPanel(activationPanel, activateLicenseButton, ActivePanel.Activation);
                return;
            }
            
            // Install and Update only run in custom-zip mode. In any other mode the click only
            // sets a status message.
            if (_primaryAction == PrimaryAction.Install || _primaryAction == PrimaryAction.Update)
            {
                if (!UsesCustomZipUpdates())
                {
                    SetStatus("Install and updates are managed by this launcher.");
                    return;
                }
            }
            
            try
            {
                SetBusy(true);

                switch (_primaryAction)
                {
                    case PrimaryAction.Install:
                    case PrimaryAction.Update:
                        await InstallOrUpdateAsync();
                        break;

                    case PrimaryAction.Play:
                        await LaunchGameAsync();
                        break;

                    default:
                        SetStatus("No action available.");
                        break;
                }
            }
            catch (Exception ex)
            {
                SetStatus($"Action failed: {ex.Message}");
                LauncherLogger.Error($"Primary action failed: {ex.Message}");
                Debug.LogException(ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Saves the settings first, so the install path comes from the input field. The status
        /// wording follows _primaryAction, which is why a repair shows "Updating". The status
        /// refresh at the end re-checks versions, so a finished install normally switches the
        /// action to Play.
        /// </summary>
        private async Task InstallOrUpdateAsync()
        {
            await SaveSettingsAsync();

            SetStatus(_primaryAction == PrimaryAction.Install
                ? "Installing Nobles..."
                : "Updating Nobles...");

            SetProgressVisible(true);
            SetProgress(0);

            // The update service reports progress through this callback. SetProgress clamps each
            // value into 0–1 before filling the bar.
            await _updateService.InstallOrUpdateAsync(
                _settings.installPath,
                progress => SetProgress(progress));

            // Forced to full after the service returns, whatever value was reported last.
            SetProgress(1);
            SetStatus("Install complete.");

            await RefreshStatusAsync();
        }

        /// <summary>
        /// Entitlement is validated again right before launching, even when _activated is already
        /// true. A failure clears activation and shows the activation panel. One channel adds
        /// session arguments. The executable path comes from the install folder in custom-zip mode
        /// and from the config otherwise, and the process is then started.
        /// </summary>
        private async Task LaunchGameAsync()
        {
            SetStatus("Preparing to launch Nobles...");
            LauncherLogger.Info("Preparing to launch Nobles.");

            var entitlement = await _entitlementProvider.ValidateAsync();

            if (!entitlement.success)
            {
                _activated = false;
                SetPrimaryAction(PrimaryAction.None);

                SetStatus(entitlement.message);
                LauncherLogger.Warning($"Entitlement validation failed before launch: {entitlement.message}");

                await ActivationPanel();
                return;
            }
            
            var sessionArguments = "";
            // Only the Wix channel creates a session, through WixSessionService. Other channels
            // launch with an empty argument string.
            if (_config.GetChannel() == LauncherChannel.Wix)
            {
                SetStatus("Creating secure game session...");
                LauncherLogger.Info("Creating Nobles game session.");

                var session = await _sessionService.CreateSessionAsync();

                if (session == null || !session.success)
                {
                    // A null session gets a generic message. A failed session reports its own
                    // message, and the launch stops without starting the process.
                    string message = session != null ? session.message : "Could not create game session.";
                    SetStatus(message);
                    LauncherLogger.Warning($"Session creation failed: {message}");
                    return;
                }

                LauncherLogger.Info($"Game session created. Session ID: {session.sessionId}");
                // Produces a marker flag followed by three name/value pairs, with each value
                // wrapped in double quotes and the parts separated by single spaces.
                sessionArguments =
                    $"--launched-by-nobles-launcher " +
                    $"--nobles-session-token \"{session.sessionToken}\" " +
                    $"--nobles-session-id \"{session.sessionId}\" " +
                    $"--nobles-session-expires \"{session.expiresUtc}\"";
            }
            
            string executablePath;

            if (UsesCustomZipUpdates())
            {
                // The current build is missing when this service instance has not run a check yet,
                // such as in a session where no refresh reached the update step. Running a check
                // fills it in before the path is resolved.
                if (_updateService.CurrentPlatformBuild == null)
                {
                    await _updateService.CheckForUpdatesAsync();
                }

                executablePath = GameExecutableResolver.ResolveExecutablePath(
                    _settings.installPath,
                    _updateService.CurrentPlatformBuild);
            }
            else
            {
                executablePath = ExternalExecutableResolver.Resolve(_config);
            }
            
            LauncherLogger.Info($"Launching executable: {executablePath}");
            _processLauncher.Launch(executablePath, sessionArguments);
            SetStatus("Nobles launched.");
            LauncherLogger.Info("Nobles launched.");

            if (quitLauncherAfterStartingGame)
            {
                // Runs as a coroutine, so the fade and the delay run on Unity's frame loop after
                // this method returns.
                StartCoroutine(QuitApplicationCoroutine());
            }
        }
        
        /// <summary>
        /// Starts the transition image fade, then waits two seconds of unscaled real time so that a
        /// zero timeScale cannot stall it, and quits. Application.Quit has no effect inside the
        /// editor.
        /// </summary>
        private IEnumerator QuitApplicationCoroutine()
        {
            if (transitionImage != null)
            {
                transitionImage.GetComponent<Animator>().SetBool("Fade", false);
            }
            yield return new WaitForSecondsRealtime(2);
            Application.Quit();
        }

        /// <summary>
        /// An empty key gives a prompt without touching the busy state. A failed activation clears
        /// _activated and stays on the current panel. A successful one clears the key field, shows
        /// the provider's message on both texts and re-runs the status check, which picks the next
        /// panel.
        /// </summary>
        private async Task OnActivateClickedAsync()
        {
            if (_busy)
            {
                return;
            }

            // A missing input field is treated as an empty key.
            var key = licenseKeyInput != null ? licenseKeyInput.text : "";

            if (string.IsNullOrEmpty(key))
            {
                SetActivationStatus("Please enter your license key.");
                return;
            }

            try
            {
                SetBusy(true);

                SetActivationStatus("Activating Nobles...");

                var result = await _entitlementProvider.ActivateAsync(key);

                if (!result.success)
                {
                    _activated = false;
                    SetActivationStatus(result.message);
                    SetStatus(result.message);
                    return;
                }

                _activated = true;

                if (licenseKeyInput != null)
                {
                    licenseKeyInput.text = "";
                }

                SetActivationStatus(result.message);
                SetStatus(result.message);

                await RefreshStatusAsync();
            }
            catch (Exception ex)
            {
                SetActivationStatus($"Activation failed: {ex.Message}");
                SetStatus($"Activation failed: {ex.Message}");
                LauncherLogger.Error($"Activation failed: {ex.Message}");
                Debug.LogException(ex);
            }
            finally
            {
                SetBusy(false);
            }
        }
        
        /// <summary>
        /// Opens Application.persistentDataPath without checking the busy state, so it stays usable
        /// whenever its button is interactable.
        /// </summary>
        private void OpenLogsFolder()
        {
            FolderOpener.OpenFolder(Application.persistentDataPath);
            SetStatus("Opened launcher data folder.");
        }

        /// <summary>
        /// Clears _activated and the primary action whatever the provider's result reports, shows
        /// its message and moves to the activation panel. Only an exception leaves the activation
        /// state as it was.
        /// </summary>
        private async Task OnDeactivateClickedAsync()
        {
            if (_busy)
            {
                return;
            }

            try
            {
                SetBusy(true);

                SetStatus("Deactivating this device...");
                var result = await _entitlementProvider.DeactivateAsync();

                _activated = false;

                SetPrimaryAction(PrimaryAction.None);
                SetStatus(result.message);

                await ActivationPanel();
            }
            catch (Exception ex)
            {
                SetStatus($"Deactivation failed: {ex.Message}");
                LauncherLogger.Error($"Deactivation failed: {ex.Message}");
                Debug.LogException(ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Used both by the Save button and before every install. It creates settings and their store
        /// if none were loaded, so a startup failure does not cause a null reference here.
        /// </summary>
        private async Task SaveSettingsAsync()
        {
            if (_settings == null)
            {
                _settings = new LauncherSettings();
            }

            if (installPathInput != null)
            {
                // The field's current text overrides the loaded path. An empty field then falls
                // back to the default just below.
                _settings.installPath = installPathInput.text;
            }

            if (string.IsNullOrEmpty(_settings.installPath))
            {
                _settings.installPath = LauncherPaths.DefaultInstallPath;
            }

            if (_settingsStore == null)
            {
                _settingsStore = new LauncherSettingsStore();
            }

            await _settingsStore.SaveAsync(_settings);

            // Written back so the field shows the default path when the user had cleared it.
            if (installPathInput != null)
            {
                installPathInput.text = _settings.installPath;
            }

            SetStatus("Settings saved.");
        }

        /// <summary>
        /// A repair is a forced update. It needs activation and custom-zip mode, sets the action to
        /// Update and runs the normal install path. The refresh at the end of that path chooses the
        /// action that follows.
        /// </summary>
        private async Task RepairInstallAsync()
        {
            if (_busy)
            {
                return;
            }
            
            if (!_activated)
            {
                SetStatus("Activation required before repairing Nobles.");
                await ActivationPanel();
                return;
            }

            if (!UsesCustomZipUpdates())
            {
                SetStatus("Repair is managed by this marketplace.");
                return;
            }
            
            try
            {
                SetBusy(true);
                SetStatus("Repairing Nobles...");

                SetPrimaryAction(PrimaryAction.Update);

                await InstallOrUpdateAsync();
            }
            catch (Exception ex)
            {
                SetStatus($"Repair failed: {ex.Message}");
                LauncherLogger.Error($"Repair failed: {ex.Message}");
                Debug.LogException(ex);
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// The first panel ever shown fades in from nothing. Every later call cross-fades from the
        /// current panel, even when the current panel is Main itself, which fades out and back in.
        /// </summary>
        private async Task MainPanel()
        {
            if (IsActivePanelNone() == true)
            {
                await FadeInPanel(mainPanel, primaryButton, ActivePanel.Main);
            }
            else
            {
                await FadeOutActivePanelToFadeInPanel(mainPanel, primaryButton, ActivePanel.Main);
            }
        }
        
        private async Task SettingsPanel()
        {
            if (IsActivePanelNone() == true)
            {
                await FadeInPanel(settingsPanel, saveSettingsButton, ActivePanel.Settings);
            }
            else
            {
                await FadeOutActivePanelToFadeInPanel(settingsPanel, saveSettingsButton, ActivePanel.Settings);
            }
            
            // Refilled only after the fade finishes, replacing any unsaved text with the last
            // saved path.
            if (installPathInput != null && _settings != null)
            {
                installPathInput.text = _settings.installPath;
            }
        }

        private async Task ActivationPanel()
        {
            if (IsActivePanelNone() == true)
            {
                await FadeInPanel(activationPanel, activateLicenseButton, ActivePanel.Activation);
            }
            else
            {
                await FadeOutActivePanelToFadeInPanel(activationPanel, activateLicenseButton, ActivePanel.Activation);
            }
        }

        private bool IsActivePanelNone()
        {
            if (_activePanel == ActivePanel.None)
            {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Used only while no panel is active. It waits a fixed two seconds, starts the fade-in and
        /// its sound, and waits for alpha to reach exactly 1. It then selects the given button,
        /// records the panel and rebuilds navigation. The button must be non-null because its
        /// gameObject is read.
        /// </summary>
        private async Task FadeInPanel(GameObject panel, Button button,
        ActivePanel activePanel)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            PanelSetAnimatorBoolFade(panel, true);
            PlayPanelAudioSource(panel);

            await WaitUntil(() => panel.GetComponent<CanvasGroup>().alpha == 1f);
            
            SetSelectedButton(button.gameObject);
            _activePanel = activePanel;

            UpdatePrimaryButtonNavigationOnMainPanel();
            UpdateOpenLogsAndDeactivateButtonNavigation();
        }

        private async Task FadeOutActivePanelToFadeInPanel(GameObject inPanel, Button button,
        ActivePanel activePanel)
        {
            // Returns at once when no panel has been shown yet, so the requested panel does not
            // appear through this path.
            if (IsActivePanelNone() == true) return;
            
            // A cross-fade already running finishes first, so this one starts from the panel it shows.
            await WaitUntil(() => !_crossFading);
            _crossFading = true;
            // Read after the wait, so it is whatever panel the previous cross-fade left active.
            GameObject outPanel = GetActiveGamePanel();
            // The finally clears the flag even when a fade throws. Otherwise every later
            // cross-fade would wait on it forever.
            try
            {
                await FadeOutPanelToFadeInPanel(outPanel, inPanel, button, activePanel);
            }
            finally
            {
                _crossFading = false;
            }
        }
        
        /// <summary>
        /// Maps the recorded panel to its object. None maps to null, which the cross-fade never
        /// receives because it returns early for None.
        /// </summary>
        private GameObject GetActiveGamePanel()
        {
            return _activePanel switch
            {
                ActivePanel.Main => mainPanel,
                ActivePanel.Activation => activationPanel,
                ActivePanel.Settings => settingsPanel,
                _ => null
            };
        }

        /// <summary>
        /// Clears the selection so no button is highlighted or submitted during the transition. It
        /// fades the old panel fully out before the new one starts fading in. When both panels are
        /// the same object, that panel goes to 0 and back to 1.
        /// </summary>
        private async Task FadeOutPanelToFadeInPanel(GameObject outPanel, GameObject inPanel, Button button,
        ActivePanel activePanel)
        {
            SetSelectedButton(null);
            
            PanelSetAnimatorBoolFade(outPanel, false);
            PlayPanelAudioSource(outPanel);
            
            await WaitUntil(() => outPanel.GetComponent<CanvasGroup>().alpha == 0f);
            
            PanelSetAnimatorBoolFade(inPanel, true);
            PlayPanelAudioSource(inPanel);

            await WaitUntil(() => inPanel.GetComponent<CanvasGroup>().alpha == 1f);
            
            SetSelectedButton(button.gameObject);
            _activePanel = activePanel;
            
            UpdatePrimaryButtonNavigationOnMainPanel();
            UpdateOpenLogsAndDeactivateButtonNavigation();
        }

        /// <summary>
        /// True drives the panel toward alpha 1 and false toward 0, as the alpha waits that follow
        /// each call expect.
        /// </summary>
        private void PanelSetAnimatorBoolFade(GameObject panel, bool fade)
        {
            panel.GetComponent<Animator>().SetBool("Fade", fade);
        }
        
        /// <summary>
        /// Checks the condition once per yield and has no timeout, so a condition that never
        /// becomes true keeps the caller waiting indefinitely.
        /// </summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            while (!condition())
            {
                await Task.Yield();
            }
        }
        
        /// <summary>
        /// Passing null clears the current selection.
        /// </summary>
        public void SetSelectedButton(GameObject gameObject)
        {
            eventSystem.SetSelectedGameObject(gameObject);
        }

        public void PlayPanelAudioSource(GameObject gameObject)
        {
            AudioSource audioSource = gameObject.GetComponent<AudioSource>();

            if (audioSource != null)
            {
                audioSource.Play();
            }
        }

        /// <summary>
        /// The primary button's links are rewired only while the main panel is active.
        /// </summary>
        public void UpdatePrimaryButtonNavigationOnMainPanel()
        {
            if (_activePanel != ActivePanel.Main) return;
            
            UpdatePrimaryButtonNavigation();
        }

        /// <summary>
        /// Up leads to the deactivate button when activated and to the open-logs button otherwise.
        /// Down always leads to settings, and left and right are cleared.
        /// </summary>
        public void UpdatePrimaryButtonNavigation()
        {
            if (_activated == true)
            {
                UpdateButtonNavigation(primaryButton, deactivateButton, settingsButton, null, null);
            }
            else
            {
                UpdateButtonNavigation(primaryButton, openLogsFolderButton, settingsButton, null, null);
            }
        }

        /// <summary>
        /// On each panel, open-logs and deactivate point up to that panel's back or activation
        /// button and down to its first control. When activated, the two point left and right at
        /// each other. When not activated, deactivate loses every link and open-logs has no side
        /// links.
        /// </summary>
        public void UpdateOpenLogsAndDeactivateButtonNavigation()
        {
            if (_activated == true)
            {
                switch (_activePanel)
                {
                    case ActivePanel.Main:
                        UpdateButtonNavigation(openLogsFolderButton, activationButton, primaryButton, deactivateButton, deactivateButton);
                        UpdateButtonNavigation(deactivateButton, activationButton, primaryButton, openLogsFolderButton, openLogsFolderButton);
                        break;
                    case ActivePanel.Settings:
                        UpdateButtonNavigation(openLogsFolderButton, backFromSettingsButton, installPathInput, deactivateButton, deactivateButton);
                        UpdateButtonNavigation(deactivateButton, backFromSettingsButton, installPathInput, openLogsFolderButton, openLogsFolderButton);
                        break;
                    case ActivePanel.Activation:
                        UpdateButtonNavigation(openLogsFolderButton, backFromActivationButton, licenseKeyInput, deactivateButton, deactivateButton);
                        UpdateButtonNavigation(deactivateButton, backFromActivationButton, licenseKeyInput, openLogsFolderButton, openLogsFolderButton);
                        break;
                }
            }
            else
            {
                switch (_activePanel)
                {
                    case ActivePanel.Main:
                        UpdateButtonNavigation(openLogsFolderButton, activationButton, primaryButton, null, null);
                        UpdateButtonNavigation(deactivateButton, null, null, null, null);
                        break;
                    case ActivePanel.Settings:
                        UpdateButtonNavigation(openLogsFolderButton, backFromSettingsButton, installPathInput, null, null);
                        UpdateButtonNavigation(deactivateButton, null, null, null, null);
                        break;
                    case ActivePanel.Activation:
                        UpdateButtonNavigation(openLogsFolderButton, backFromActivationButton, licenseKeyInput, null, null);
                        UpdateButtonNavigation(deactivateButton, null, null, null, null);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Navigation is a struct, so it is copied, edited and assigned back; changing the copy
        /// alone would not affect the button. A null argument clears that direction. Unity follows
        /// these links only when the button's navigation mode is Explicit.
        /// </summary>
        public void UpdateButtonNavigation(Button button, Selectable upButton, Selectable downButton, Selectable leftButton, Selectable rightButton)
        {
            Navigation nav = button.navigation;
            nav.selectOnUp = upButton;
            nav.selectOnDown = downButton;
            nav.selectOnLeft = leftButton;
            nav.selectOnRight = rightButton;
            button.navigation = nav;
        }

        /// <summary>
        /// Stores the action and updates the label. Interactability uses the current _busy and
        /// _activated values, so a call made while busy leaves the button disabled until
        /// SetBusy(false) recomputes it from the stored action.
        /// </summary>
        private void SetPrimaryAction(PrimaryAction action)
        {
            _primaryAction = action;

            var label = "Unavailable";

            label = GetPrimaryActionLabel(action, label);

            if (primaryButton != null)
            {
                primaryButton.interactable = !_busy && _activated && action != PrimaryAction.None;
            }

            if (primaryButtonText != null)
            {
                primaryButtonText.text = label;
            }
        }

        /// <summary>
        /// Install, Update and Play map to their own labels. None and any other value map to
        /// "Unavailable".
        /// </summary>
        private string GetPrimaryActionLabel(PrimaryAction action, string label)
        {
            switch (action)
            {
                case PrimaryAction.Install:
                    label = "Install";
                    break;
                case PrimaryAction.Update:
                    label = "Update";
                    break;
                case PrimaryAction.Play:
                    label = "Play";
                    break;
                case PrimaryAction.None:
                default:
                    label = "Unavailable";
                    break;
            }

            return label;
        }

        /// <summary>
        /// Busy disables every button. When not busy, the primary button also needs activation and
        /// an action other than None, while repair and deactivate need activation. For example, not
        /// busy with activated true and action Play enables everything; with activated false,
        /// primary, repair and deactivate stay disabled and the rest are enabled.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;

            if (primaryButton != null)
            {
                primaryButton.interactable = !busy && _activated && _primaryAction != PrimaryAction.None;
            }

            if (settingsButton != null)
            {
                settingsButton.interactable = !busy;
            }
            
            if (activationButton != null)
            {
                activationButton.interactable = !busy;
            }

            if (activateLicenseButton != null)
            {
                activateLicenseButton.interactable = !busy;
            }
            
            if (backFromActivationButton != null)
            {
                backFromActivationButton.interactable = !busy;
            }

            if (saveSettingsButton != null)
            {
                saveSettingsButton.interactable = !busy;
            }

            if (repairButton != null)
            {
                repairButton.interactable = !busy && _activated;
            }
            
            if (deactivateButton != null)
            {
                deactivateButton.interactable = !busy && _activated;
            }
            
            if (openLogsFolderButton != null)
            {
                openLogsFolderButton.interactable = !busy;
            }
            
            if (backFromSettingsButton != null)
            {
                backFromSettingsButton.interactable = !busy;
            }
        }

        /// <summary>
        /// Every status line is also logged at info level, so failures appear in the log both as
        /// info and as the separate error entry.
        /// </summary>
        private void SetStatus(string message)
        {
            if (statusText != null)
            {
                statusText.text = message;
            }

            LauncherLogger.Info(message);
        }

        private void SetActivationStatus(string message)
        {
            if (activationStatusText != null)
            {
                activationStatusText.text = message;
            }

            LauncherLogger.Info(message);
        }

        private void SetProgressVisible(bool visible)
        {
            if (progressBarImage != null)
            {
                progressBarImage.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Clamp01 keeps the fill in range. A reported 1.3 fills fully, and −0.2 shows empty.
        /// </summary>
        private void SetProgress(float value)
        {
            if (progressBarFillImage != null)
            {
                progressBarFillImage.fillAmount = Mathf.Clamp01(value);
            }
        }

        /// <summary>
        /// Bridges the UnityEvent listeners to async handlers. It catches exceptions the handlers
        /// don't handle themselves, such as a failing save or panel switch, reports them and clears
        /// the busy state so the buttons become usable again.
        /// </summary>
        private async void RunTask(Task task)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                SetStatus($"Operation failed: {ex.Message}");
                LauncherLogger.Error($"Operation failed: {ex.Message}");
                Debug.LogException(ex);
                SetBusy(false);
            }
        }
    }
}

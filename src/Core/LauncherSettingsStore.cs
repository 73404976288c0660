/*
 * Loads and saves LauncherSettings as JSON at the settings path, filling in the default install
 * folder whenever that setting is missing.
 */
using System.Threading.Tasks;

namespace DraroVik.NoblesLauncher.Core
{
    public sealed class LauncherSettingsStore
    {
        public Task<LauncherSettings> LoadAsync()
        {
            return JsonFileUtil.ReadAsync(
                LauncherPaths.SettingsPath,
                CreateDefaultSettings());
        }

        /// <summary>
        /// Accepts null and an empty installPath, replacing them with defaults before writing, so
        /// the saved file always names an install folder; the caller's object is changed in place.
        /// </summary>
        public Task SaveAsync(LauncherSettings settings)
        {
            if (settings == null)
            {
                settings = CreateDefaultSettings();
            }

            if (string.IsNullOrEmpty(settings.installPath))
            {
                settings.installPath = LauncherPaths.DefaultInstallPath;
            }

            return JsonFileUtil.WriteAsync(
                LauncherPaths.SettingsPath,
                settings);
        }

        private LauncherSettings CreateDefaultSettings()
        {
            return new LauncherSettings
            {
                installPath = LauncherPaths.DefaultInstallPath
            };
        }
    }
}

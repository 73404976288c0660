/*
 * Placeholder provider for the Steam channel: every operation completes immediately with a failed
 * result and none sets requiresActivation, so validation through this channel does not succeed and
 * does not lead to the activation prompt.
 */
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Config;

namespace DraroVik.NoblesLauncher.Entitlement
{
    public sealed class SteamEntitlementProvider : IEntitlementProvider
    {
        private readonly LauncherConfig _config;

        public SteamEntitlementProvider(LauncherConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Uses its own message instead of NotImplemented, so only validation names the integration
        /// that must be confirmed.
        /// </summary>
        public Task<EntitlementResult> ValidateAsync()
        {
            return Task.FromResult(
                EntitlementResult.Failed(
                    "Steam entitlement is not implemented yet. Confirm Steamworks integration before release."));
        }

        public Task<EntitlementResult> ActivateAsync(string licenseKey)
        {
            return Task.FromResult(EntitlementResult.NotImplemented("Steam activation"));
        }

        public Task<EntitlementResult> RefreshAsync()
        {
            return Task.FromResult(EntitlementResult.NotImplemented("Steam refresh"));
        }

        public Task<EntitlementResult> DeactivateAsync()
        {
            return Task.FromResult(EntitlementResult.NotImplemented("Steam deactivation"));
        }
    }
}

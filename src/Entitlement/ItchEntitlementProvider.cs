/*
 * Placeholder provider for the itch channel: each operation finishes at once with a failed result
 * and never sets requiresActivation, so validation through this channel does not succeed and does
 * not lead to the activation prompt.
 */
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Config;

namespace DraroVik.NoblesLauncher.Entitlement
{
    public sealed class ItchEntitlementProvider : IEntitlementProvider
    {
        private readonly LauncherConfig _config;

        public ItchEntitlementProvider(LauncherConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Uses its own message instead of NotImplemented, so only validation names what must be
        /// confirmed.
        /// </summary>
        public Task<EntitlementResult> ValidateAsync()
        {
            return Task.FromResult(
                EntitlementResult.Failed(
                    "Itch entitlement is not implemented yet. Confirm itch.io integration before release."));
        }

        public Task<EntitlementResult> ActivateAsync(string licenseKey)
        {
            return Task.FromResult(EntitlementResult.NotImplemented("Itch activation"));
        }

        public Task<EntitlementResult> RefreshAsync()
        {
            return Task.FromResult(EntitlementResult.NotImplemented("Itch refresh"));
        }

        public Task<EntitlementResult> DeactivateAsync()
        {
            return Task.FromResult(EntitlementResult.NotImplemented("Itch deactivation"));
        }
    }
}

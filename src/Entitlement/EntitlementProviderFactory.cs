/*
 * Chooses the entitlement provider from the configured channel; Wix serves both the Wix channel
 * and the fallback, matching GetChannel's own default. A null config throws when GetChannel is
 * called on it.
 */
using DraroVik.NoblesLauncher.Config;

namespace DraroVik.NoblesLauncher.Entitlement
{
    public static class EntitlementProviderFactory
    {
        public static IEntitlementProvider Create(LauncherConfig config)
        {
            switch (config.GetChannel())
            {
                case LauncherChannel.Steam:
                    return new SteamEntitlementProvider(config);

                case LauncherChannel.Itch:
                    return new ItchEntitlementProvider(config);

                case LauncherChannel.Wix:
                default:
                    return new WixEntitlementProvider(config);
            }
        }
    }
}

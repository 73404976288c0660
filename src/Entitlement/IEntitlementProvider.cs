/*
 * Common contract for each storefront's license checks, so launcher code can validate, activate,
 * refresh and deactivate without knowing the channel.
 */
using System.Threading.Tasks;

namespace DraroVik.NoblesLauncher.Entitlement
{
    public interface IEntitlementProvider
    {
        Task<EntitlementResult> ValidateAsync();
        Task<EntitlementResult> ActivateAsync(string licenseKey);
        Task<EntitlementResult> RefreshAsync();
        Task<EntitlementResult> DeactivateAsync();
    }
}

/*
 * Result type for entitlement operations, built through named factories so the two flags stay in
 * consistent pairs: success alone, failure alone, or failure that asks the player to activate.
 */
namespace DraroVik.NoblesLauncher.Entitlement
{
    public sealed class EntitlementResult
    {
        public bool success;
        /// <summary>
        /// Set only by ActivationRequired; the Wix provider's RefreshAsync reads it to decide
        /// whether to delete the saved token.
        /// </summary>
        public bool requiresActivation;
        public string message;

        public static EntitlementResult Success(string message)
        {
            return new EntitlementResult
            {
                success = true,
                requiresActivation = false,
                message = message
            };
        }

        public static EntitlementResult Failed(string message)
        {
            return new EntitlementResult
            {
                success = false,
                requiresActivation = false,
                message = message
            };
        }

        public static EntitlementResult ActivationRequired(string message)
        {
            return new EntitlementResult
            {
                success = false,
                requiresActivation = true,
                message = message
            };
        }

        /// <summary>
        /// Returns a Failed result with a fixed suffix; for example "Steam refresh" gives "Steam
        /// refresh entitlement is not implemented yet."
        /// </summary>
        public static EntitlementResult NotImplemented(string providerName)
        {
            return Failed(providerName + " entitlement is not implemented yet.");
        }
    }
}

/*
 * Data shapes for license activation: the request body sent to the server, the reply it returns,
 * and the state saved locally after a successful reply.
 */
using System;

namespace DraroVik.NoblesLauncher.Entitlement
{
    [Serializable]
    public sealed class ActivationRequest
    {
        public string licenseKey;
        public string machineId;
        public string platform;
        public string gameId;
        public string launcherVersion;
    }

    [Serializable]
    public sealed class ActivationResponse
    {
        public bool success;
        public string message;

        public string activationToken;
        /// <summary>
        /// Kept as text; ActivationTokenStore later parses it with round-trip date handling.
        /// </summary>
        public string expiresUtc;
        public string entitlements;
    }

    [Serializable]
    public sealed class ActivationState
    {
        public string activationToken = "";
        public string expiresUtc = "";
        public string entitlements = "";
        public string activatedUtc = "";
        public string lastValidatedUtc = "";
    }
}

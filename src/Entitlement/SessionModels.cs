/*
 * Request and reply shapes for opening a play session; the request reuses the saved activation
 * token and the reply returns session credentials with an expiry as text.
 */
using System;

namespace DraroVik.NoblesLauncher.Entitlement
{
    [Serializable]
    public sealed class SessionCreateRequest
    {
        public string activationToken;
        public string machineId;
        public string platform;
        public string gameId;
        public string launcherVersion;
    }

    [Serializable]
    public sealed class SessionCreateResponse
    {
        public bool success;
        public string message;
        public string sessionToken;
        public string sessionId;
        public string expiresUtc;
    }
}

/*
 * Request body for telling the server to release this device's activation token.
 */
using System;

namespace DraroVik.NoblesLauncher.Entitlement
{
    [Serializable]
    public sealed class DeactivateRequest
    {
        public string activationToken;
        public string machineId;
        public string platform;
        public string gameId;
        public string launcherVersion;
    }
}

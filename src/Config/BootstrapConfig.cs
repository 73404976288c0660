using System;

namespace DraroVik.NoblesLauncher.Config
{
    /// <summary>
    /// The config bundled with the launcher: where to download the launcher config from.
    /// </summary>
    [Serializable]
    public sealed class BootstrapConfig
    {
        public string launcherConfigUrl = "";
    }
}

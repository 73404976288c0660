/*
 * The installed version and folder that the update service saves after installing.
 */
using System;

namespace DraroVik.NoblesLauncher.Updating
{
    [Serializable]
    public sealed class InstallState
    {
        public string installedVersion = "";
        public string installPath = "";
    }
}

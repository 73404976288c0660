/*
 * Downloads the launcher config from the URL in the bootstrap config. A null bootstrap or empty
 * URL throws at once, before any request; download and parse failures come out of the returned
 * task.
 */
using System;
using System.Threading.Tasks;
using DraroVik.NoblesLauncher.Core;

namespace DraroVik.NoblesLauncher.Config
{
    public sealed class LauncherConfigService
    {
        public Task<LauncherConfig> DownloadAsync(BootstrapConfig bootstrap)
        {
            if (bootstrap == null || string.IsNullOrEmpty(bootstrap.launcherConfigUrl))
            {
                throw new InvalidOperationException("Launcher bootstrap config is missing the launcher config URL.");
            }

            return WebRequestUtil.GetJsonAsync<LauncherConfig>(bootstrap.launcherConfigUrl, "Launcher config");
        }
    }
}

/*
 * Persisted user settings, holding just the chosen game install folder.
 */
using System;

namespace DraroVik.NoblesLauncher.Core
{
    [Serializable]
    public sealed class LauncherSettings
    {
        public string installPath;
    }
}

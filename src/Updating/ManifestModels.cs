using System;

namespace DraroVik.NoblesLauncher.Updating
{
    [Serializable]
    public sealed class GameManifest
    {
        public string latestVersion = "";
        public string news = "";

        // JsonUtility reads no dictionaries, so the builds are a list keyed by platform.
        public PlatformBuild[] builds = new PlatformBuild[0];
    }

    [Serializable]
    public sealed class PlatformBuild
    {
        public string platform = "";   // "windows", "macos" or "linux"
        public string url = "";        // The build's zip
        public string executable = ""; // Path inside the install folder, e.g. "Nobles.app"
    }
}

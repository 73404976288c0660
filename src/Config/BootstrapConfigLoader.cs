/*
 * Reads the bootstrap config bundled in the StreamingAssets folder and parses it with JsonUtility;
 * a missing file throws FileNotFoundException instead of giving a default config.
 */
using System.IO;
using UnityEngine;

namespace DraroVik.NoblesLauncher.Config
{
    public static class BootstrapConfigLoader
    {
        private const string BootstrapFileName = "launcher_bootstrap.json";

        public static BootstrapConfig Load()
        {
            string path = Path.Combine(Application.streamingAssetsPath, BootstrapFileName);

            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Launcher bootstrap config was not found: " + path, path);
            }

            return JsonUtility.FromJson<BootstrapConfig>(File.ReadAllText(path));
        }
    }
}

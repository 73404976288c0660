namespace DraroVik.NoblesLauncher.Config
{
    /// <summary>
    /// The launcher config downloaded at startup, for code that has no reference to the scene.
    /// </summary>
    public static class RuntimeConfig
    {
        private static LauncherConfig _current;

        public static LauncherConfig Current
        {
            get
            {
                return _current;
            }
        }

        public static void Set(LauncherConfig config)
        {
            _current = config;
        }
    }
}

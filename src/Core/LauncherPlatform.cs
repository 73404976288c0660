/*
 * Lists the operating systems the launcher distinguishes, plus Unsupported for anything else.
 */
namespace DraroVik.NoblesLauncher.Core
{
    public enum LauncherPlatform
    {
        Windows,
        MacOS,
        Linux,
        Unsupported
    }
}

/*
 * Carries the command-line values from Program.ParseLaunchArgs; strings start empty, not null, and
 * IsTempMode starts false.
 */
namespace EvriLioUpdater
{
    public sealed class UpdaterLaunchInfo
    {
        public bool IsTempMode { get; set; }

        public string InstallDir { get; set; } = "";
        public string SetupUrl { get; set; } = "";
        public string Version { get; set; } = "";
        public string Title { get; set; } = "";
    }
}

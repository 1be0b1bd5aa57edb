/*
 * Holds theme and startup-mode strings, defaulting to "System" and "Normal".
 */
namespace EvriLioUpdater
{
    public sealed class UpdaterConfig
    {
        public string Theme { get; set; } = "System";
        public string StartupMode { get; set; } = "Normal";
    }
}

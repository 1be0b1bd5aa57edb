/*
 * Defines the settings tree that SettingsService writes as camel-case JSON: a root holding mode,
 * theme and startup choice, plus global, Basic-mode and Advanced-mode sections and the profile
 * list. When a key is missing from the file, the property initializers supply its value, so a
 * partial file still loads with sensible values.
 */
namespace EvriLio.Models;

public class PreloadSettings
{
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Basic or Advanced.
    /// </summary>
    public string AppMode { get; set; } = "Basic";

    public string Theme { get; set; } = "System";

    /// <summary>
    /// Normal or Admin.
    /// </summary>
    public string StartupMode { get; set; } = "Normal";

    /// <summary>
    /// An explicit JSON null here is replaced with a new object by SettingsService on load, and the
    /// same goes for the other sections and Profiles.
    /// </summary>
    public GlobalSettings GlobalSettings { get; set; } = new();

    public BasicSettings BasicSettings { get; set; } = new();

    public AdvancedSettings AdvancedSettings { get; set; } = new();

    public List<PreloadProfile> Profiles { get; set; } = new();
}

public class GlobalSettings
{
    public bool StartWithWindows { get; set; }

    public bool ShowNotificationWhenQueueFinishes { get; set; }

    public bool ShowDesktopAfterLaunch { get; set; }

    public bool ExitAfterQueueFinished { get; set; }

    public bool RunQueueOnAppStart { get; set; } = true;

    public bool DoNotLaunchIfAlreadyRunning { get; set; } = true;

    /// <summary>
    /// SettingsService turns a stored false back to true on every load, so a loaded object always
    /// carries true.
    /// </summary>
    public bool ContinueIfAppFails { get; set; } = true;

    public bool ShowNotificationOnlyOnFailure { get; set; } = true;

    public bool ShowAppOpeningStatus { get; set; } = true;

    public bool AutomaticallyCheckForUpdates { get; set; } = true;

    public DateTime LastUpdateCheckUtc { get; set; } = DateTime.MinValue;

    public DateTime UpdateSnoozeUntilUtc { get; set; } = DateTime.MinValue;

    public int ExitWaitMinutes { get; set; } = 1;

    public string CloseButtonAction { get; set; } = "MinimizeToTray";

    public bool StartMinimizedToTray { get; set; } = true;
}

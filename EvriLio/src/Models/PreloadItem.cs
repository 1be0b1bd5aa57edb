namespace EvriLio.Models;

/// <summary>
/// One saved launch entry of a profile. ItemType is "App", "Folder", "Website" or "StoreApp".
/// </summary>
public class PreloadItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public int Order { get; set; }

    public bool Enabled { get; set; } = true;

    public string Name { get; set; } = "";

    public string ItemType { get; set; } = "App";

    public string Path { get; set; } = "";

    public string ProcessName { get; set; } = "";

    public string Arguments { get; set; } = "";

    public string WorkingDirectory { get; set; } = "";

    /// <summary>
    /// Normal or Administrator.
    /// </summary>
    public string RunLevel { get; set; } = "Normal";

    /// <summary>
    /// Normal, Minimized or ForceMinimized.
    /// </summary>
    public string LaunchMode { get; set; } = "Normal";

    /// <summary>
    /// Default or Custom; websites only.
    /// </summary>
    public string BrowserMode { get; set; } = "Default";

    public string BrowserPath { get; set; } = "";

    public bool DoNotLaunchIfAlreadyRunning { get; set; }

    public int DelaySeconds { get; set; }

    public string IconPath { get; set; } = "";

    public string Notes { get; set; } = "";
}

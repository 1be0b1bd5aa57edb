namespace EvriLio.Models;

/// <summary>
/// A named list of items that the launch queue starts one after another.
/// </summary>
public class PreloadProfile
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public bool IsDefault { get; set; }

    public bool Enabled { get; set; } = true;

    public bool StartAfterWindowsLogin { get; set; } = true;

    public int StartDelaySeconds { get; set; }

    public List<PreloadItem> Items { get; set; } = new();
}

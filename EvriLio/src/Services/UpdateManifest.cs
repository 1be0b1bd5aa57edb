namespace EvriLio.Services;

public enum UpdateCheckStatus
{
    NoUpdate,
    UpdateAvailable,
    Failed
}

/// <summary>
/// The update server's manifest (paversion.json), read case-insensitively.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";

    public string SetupUrl { get; set; } = "";

    public List<UpdateChangelogItem>? Changelog { get; set; }
}

public sealed class UpdateChangelogItem
{
    public string? Title { get; set; }

    public string? Description { get; set; }
}

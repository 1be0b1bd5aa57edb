using System.Diagnostics;

namespace EvriLio.Services;

/// <summary>
/// One app that the Add App picker offers.
/// </summary>
public sealed class InstalledAppInfo
{
    public string Name { get; set; } = "";

    /// <summary>
    /// The shortcut's path for a desktop app; the AppID for a Store app.
    /// </summary>
    public string Path { get; set; } = "";

    public string IconPath { get; set; } = "";

    public bool IsStoreApp { get; set; }
}

/// <summary>
/// Lists the installed apps: Start Menu shortcuts (common and the user's) and the Store apps that
/// Get-StartApps reports, sorted by name.
/// </summary>
public static class InstalledAppsService
{
    public static List<InstalledAppInfo> GetInstalledApps()
    {
        var apps = new List<InstalledAppInfo>();

        foreach (var folder in new[]
                 {
                     Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                     Environment.GetFolderPath(Environment.SpecialFolder.Programs)
                 })
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                continue;

            foreach (var shortcut in Directory.EnumerateFiles(folder, "*.lnk", SearchOption.AllDirectories))
            {
                apps.Add(new InstalledAppInfo
                {
                    Name = Path.GetFileNameWithoutExtension(shortcut),
                    Path = shortcut
                });
            }
        }

        apps.AddRange(GetStoreApps());

        return apps.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Reads Get-StartApps' table (Name, then AppID as the last column); only AppIDs holding '!'
    /// are Store apps.
    /// </summary>
    private static IEnumerable<InstalledAppInfo> GetStoreApps()
    {
        string output;

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -Command Get-StartApps",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });

            if (process == null)
                return [];

            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }
        catch
        {
            return [];
        }

        var apps = new List<InstalledAppInfo>();

        foreach (var line in output.Split('\n'))
        {
            var text = line.Trim();
            var split = text.LastIndexOf(' ');

            if (split <= 0)
                continue;

            var appId = text.Substring(split + 1);

            if (!appId.Contains('!'))
                continue;

            apps.Add(new InstalledAppInfo
            {
                Name = text.Substring(0, split).Trim(),
                Path = appId,
                IsStoreApp = true
            });
        }

        return apps;
    }
}

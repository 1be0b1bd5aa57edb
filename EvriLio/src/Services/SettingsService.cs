/*
 * Loads and saves the single PreloadSettings object as indented camel-case JSON in a folder under
 * the user's local application data. A missing file or a null result is replaced with defaults and
 * written. A file that fails to read or parse is copied aside and then replaced. A parsed file is
 * patched by NormalizeLoadedSettings and saved only if something changed. Save creates the folder
 * itself, so it works without a prior load.
 */
using System.Text.Json;
using EvriLio.Models;

namespace EvriLio.Services;

public static class SettingsService
{
    /// <summary>
    /// Save and LoadOrCreate share these options, so names written in camelCase are read back under
    /// the same policy.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Both paths are recomputed on each access rather than cached.
    /// </summary>
    public static string AppDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvriLio");

    public static string SettingsFilePath =>
        Path.Combine(AppDataFolder, "evrilio_settings.json");

    public static PreloadSettings LoadOrCreate()
    {
        Directory.CreateDirectory(AppDataFolder);

        if (!File.Exists(SettingsFilePath))
        {
            var defaultSettings = CreateDefaultSettings();
            // The defaults are written at once so that the next start finds a file.
            Save(defaultSettings);
            return defaultSettings;
        }

        try
        {
            var json = File.ReadAllText(SettingsFilePath);
            var loaded = JsonSerializer.Deserialize<PreloadSettings>(json, JsonOptions);

            // Deserialize returns null when the whole file is the JSON literal null.
            if (loaded is null)
            {
                loaded = CreateDefaultSettings();
                Save(loaded);
                return loaded;
            }

            if (NormalizeLoadedSettings(loaded))
            {
                Save(loaded);
            }

            return loaded;
        }
        catch
        {
            // The unreadable file is kept under a timestamped name before it is overwritten, e.g.
            // evrilio_settings.json.broken_20240101_093000. A second failure within the same
            // second overwrites that copy.
            var backupPath = SettingsFilePath + ".broken_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // If this copy or the Save that follows throws, the exception leaves LoadOrCreate,
            // because nothing here catches it.
            File.Copy(SettingsFilePath, backupPath, true);

            var defaultSettings = CreateDefaultSettings();
            Save(defaultSettings);
            return defaultSettings;
        }
    }

    public static void Save(PreloadSettings settings)
    {
        Directory.CreateDirectory(AppDataFolder);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(SettingsFilePath, json);
    }

    /// <summary>
    /// Replaces sections that are null, which only an explicit null in the JSON can produce, with
    /// new objects. It returns true if anything was touched, so LoadOrCreate rewrites the file only
    /// when it has to.
    /// </summary>
    private static bool NormalizeLoadedSettings(PreloadSettings settings)
    {
        var changed = false;

        if (settings.GlobalSettings is null)
        {
            settings.GlobalSettings = new GlobalSettings();
            changed = true;
        }

        if (settings.BasicSettings is null)
        {
            settings.BasicSettings = new BasicSettings();
            changed = true;
        }

        if (settings.AdvancedSettings is null)
        {
            settings.AdvancedSettings = new AdvancedSettings();
            changed = true;
        }

        if (settings.Profiles is null)
        {
            settings.Profiles = new List<PreloadProfile>();
            changed = true;
        }

        // This runs after the null checks so that GlobalSettings is known to exist, and a stored
        // false is turned back to true with the file rewritten.
        if (!settings.GlobalSettings.ContinueIfAppFails)
        {
            settings.GlobalSettings.ContinueIfAppFails = true;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// Builds the first-run settings with one enabled profile and no items, whose id "default"
    /// matches both DefaultProfileId and LastSelectedProfileId.
    /// </summary>
    private static PreloadSettings CreateDefaultSettings()
    {
        return new PreloadSettings
        {
            SchemaVersion = 1,
            AppMode = "Basic",
            Theme = "System",
            StartupMode = "Normal",
            GlobalSettings = new GlobalSettings
            {
                StartWithWindows = false,
                RunQueueOnAppStart = true,
                DoNotLaunchIfAlreadyRunning = true,
                ContinueIfAppFails = true,
                ShowNotificationWhenQueueFinishes = false,
                ShowNotificationOnlyOnFailure = true,
                ShowAppOpeningStatus = true,
                ShowDesktopAfterLaunch = false,
                AutomaticallyCheckForUpdates = true,
                LastUpdateCheckUtc = DateTime.MinValue,
                UpdateSnoozeUntilUtc = DateTime.MinValue,
                ExitAfterQueueFinished = false,
                ExitWaitMinutes = 1,
                CloseButtonAction = "MinimizeToTray",
                StartMinimizedToTray = false
            },
            BasicSettings = new BasicSettings
            {
                DefaultProfileId = "default"
            },
            AdvancedSettings = new AdvancedSettings
            {
                LastSelectedProfileId = "default"
            },
            Profiles = new List<PreloadProfile>
            {
                new()
                {
                    Id = "default",
                    Name = "Default",
                    IsDefault = true,
                    Enabled = true,
                    StartAfterWindowsLogin = true,
                    StartDelaySeconds = 2,
                    Items = new List<PreloadItem>()
                }
            }
        };
    }
}

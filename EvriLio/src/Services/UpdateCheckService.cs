/*
 * Checks a remote JSON manifest for a newer release and formats its changelog for display.
 * CheckForUpdatesAsync fetches and validates the manifest, compares its version with the caller's,
 * and returns UpdateAvailable, NoUpdate or Failed in an UpdateCheckResult instead of throwing.
 * Problems found in the response are raised as one generic exception, so its wording becomes the
 * message. Network errors and timeouts pass their own exception message through.
 */
using System.Net.Http;
using System.Text.Json;

namespace EvriLio.Services;

/// <summary>
/// Manifest is set only for UpdateAvailable and NoUpdate, and it stays null on Failed.
/// </summary>
public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; set; }

    public string Message { get; set; } = "";

    public UpdateManifest? Manifest { get; set; }
}

public static class UpdateCheckService
{
    private const string ManifestUrl = "https://updates.example/paversion.json";

    public static async Task<UpdateCheckResult> CheckForUpdatesAsync(string currentVersion)
    {
        try
        {
            // The manifest is fetched before the current version is parsed, so an invalid current
            // version still costs a network request.
            var manifest = await FetchUpdateManifestAsync();

            if (!TryParseVersion(currentVersion, out var currentParsed))
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.Failed,
                    Message = "Could not check for updates right now.\n\nCurrent app version is invalid."
                };
            }

            if (!TryParseVersion(manifest.Version, out var latestParsed))
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.Failed,
                    Message = "Could not check for updates right now.\n\nUpdate version information is invalid."
                };
            }

            // Version compares component by component, so 1.10.0 is newer than 1.9.5. A missing
            // component counts lower, so 1.2 is older than 1.2.0.
            if (latestParsed > currentParsed)
            {
                return new UpdateCheckResult
                {
                    Status = UpdateCheckStatus.UpdateAvailable,
                    Manifest = manifest,
                    Message = "Update available."
                };
            }

            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.NoUpdate,
                Manifest = manifest,
                Message = "You already have the latest version."
            };
        }
        catch (Exception ex)
        {
            // Timeouts, connection errors and the generic validation exception all end up here,
            // and the exception's own message is shown.
            return new UpdateCheckResult
            {
                Status = UpdateCheckStatus.Failed,
                Message = ex.Message
            };
        }
    }

    /// <summary>
    /// Produces one bullet per changelog entry, with title and description on two lines or
    /// whichever one is present. Entries with neither are skipped, and if none remain a single
    /// placeholder line is returned.
    /// </summary>
    public static List<string> BuildChangelogLines(UpdateManifest manifest)
    {
        var lines = new List<string>();

        if (manifest.Changelog is null || manifest.Changelog.Count == 0)
        {
            lines.Add("Details for this update are not available.");
            return lines;
        }

        foreach (var item in manifest.Changelog)
        {
            var title = item.Title?.Trim() ?? "";
            var description = item.Description?.Trim() ?? "";

            if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(description))
            {
                lines.Add($"• {title}{Environment.NewLine}  {description}");
            }
            else if (!string.IsNullOrWhiteSpace(title))
            {
                lines.Add($"• {title}");
            }
            else if (!string.IsNullOrWhiteSpace(description))
            {
                lines.Add($"• {description}");
            }
        }

        if (lines.Count == 0)
        {
            lines.Add("Details for this update are not available.");
        }

        return lines;
    }

    private static async Task<UpdateManifest> FetchUpdateManifestAsync()
    {
        // A new client is created for each call with an 8-second timeout, and exceeding it throws,
        // which CheckForUpdatesAsync turns into Failed.
        using var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(8)
        };

        using var response = await client.GetAsync(ManifestUrl);
        var content = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw FriendlyUpdateCheckException();
        }

        if (string.IsNullOrWhiteSpace(content))
        {
            throw FriendlyUpdateCheckException();
        }

        var trimmedContent = content.TrimStart();

        // After leading whitespace is dropped, content that does not start with an object brace,
        // such as an HTML error page, is rejected before JSON parsing.
        if (!trimmedContent.StartsWith("{", StringComparison.Ordinal))
        {
            throw FriendlyUpdateCheckException();
        }

        UpdateManifest? manifest;

        try
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Case-insensitive matching accepts version, Version or VERSION alike.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(trimmedContent, options);
        }
        catch
        {
            throw FriendlyUpdateCheckException();
        }

        if (manifest is null)
        {
            throw FriendlyUpdateCheckException();
        }

        // Version and SetupUrl are required, but the URL's format is not checked here.
        if (string.IsNullOrWhiteSpace(manifest.Version))
        {
            throw FriendlyUpdateCheckException();
        }

        if (string.IsNullOrWhiteSpace(manifest.SetupUrl))
        {
            throw FriendlyUpdateCheckException();
        }

        return manifest;
    }

    private static bool TryParseVersion(string? value, out Version version)
    {
        version = new Version(0, 0, 0, 0);

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();

        if (text.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            text = text[1..];
        }

        return Version.TryParse(text, out version);
    }

    /// <summary>
    /// Every validation failure produces this same message.
    /// </summary>
    private static Exception FriendlyUpdateCheckException()
    {
        return new Exception("Could not check for updates right now.\n\nPlease try again later.");
    }
}

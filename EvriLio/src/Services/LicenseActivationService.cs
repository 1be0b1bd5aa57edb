/*
 * Activates a license by sending the normalized key and this machine's hardware id as query values
 * in a GET request and reading the JSON reply. The key and id are written through LicenseRegistry
 * only when the server answers with "valid" set to true. Input, network, timeout, parse and
 * storage failures each come back as a LicenseActivationResult rather than an exception.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EvriLio.Helpers;

namespace EvriLio.Services;

/// <summary>
/// ServerStatus and Hwid are filled only on success.
/// </summary>
public sealed class LicenseActivationResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = "";

    public string ServerStatus { get; set; } = "";

    public string Hwid { get; set; } = "";
}

public static class LicenseActivationService
{
    private const string ActivationUrl = "https://licensing.example/license.php";

    public static async Task<LicenseActivationResult> ActivateAsync(string licenseKey)
    {
        // Trimming and upper-casing come before the length check, so " abcd-1234 " becomes
        // "ABCD-1234", which at 9 characters is rejected as too short.
        licenseKey = (licenseKey ?? "").Trim().ToUpperInvariant();

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return new LicenseActivationResult
            {
                Success = false,
                Message = "Please enter your license key."
            };
        }

        if (licenseKey.Length < 10)
        {
            return new LicenseActivationResult
            {
                Success = false,
                Message = "License key looks too short. Please check and try again."
            };
        }

        string hwid;

        // A failure to read the hardware id does not stop activation; the request is sent with a
        // blank hwid value.
        try
        {
            hwid = HardwareId.GetHwId();
        }
        catch
        {
            hwid = "";
        }

        hwid = (hwid ?? "").Trim().ToUpperInvariant();

        // Both values are escaped, so characters such as '&' or spaces cannot break the query.
        var url = ActivationUrl
                  + "?key=" + Uri.EscapeDataString(licenseKey)
                  + "&hwid=" + Uri.EscapeDataString(hwid);

        try
        {
            // The 10-second timeout surfaces as TaskCanceledException, handled below with its own
            // message.
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };

            // GetStringAsync throws HttpRequestException on a non-success status code, so server
            // error pages get the connection message, not a parse error.
            var json = await http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // "valid" must be a JSON boolean; a missing value or a string such as "true" counts as
            // an invalid response.
            if (!root.TryGetProperty("valid", out var validEl) ||
                validEl.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            {
                return new LicenseActivationResult
                {
                    Success = false,
                    Message = "License server returned an invalid response. Please try again later."
                };
            }

            if (!validEl.GetBoolean())
            {
                var reason = "License activation failed.";

                if (root.TryGetProperty("error", out var errEl))
                {
                    // A non-string "error" value makes GetString throw, which ends in the generic
                    // failure message.
                    reason = errEl.GetString() ?? reason;
                }

                return new LicenseActivationResult
                {
                    Success = false,
                    Message = reason
                };
            }

            var status = "";

            if (root.TryGetProperty("status", out var statusEl))
            {
                status = statusEl.GetString() ?? "";
            }

            // The stored hwid is the same normalized value that was sent; if the write throws, the
            // generic catch reports failure even though the server accepted the key.
            LicenseRegistry.WriteActivatedLicense(licenseKey, hwid);

            return new LicenseActivationResult
            {
                Success = true,
                Message = "EvriLio has been successfully activated.",
                ServerStatus = status,
                Hwid = hwid
            };
        }
        catch (HttpRequestException)
        {
            return new LicenseActivationResult
            {
                Success = false,
                Message = "Unable to connect to the license server.\nPlease check your internet connection and try again."
            };
        }
        catch (TaskCanceledException)
        {
            return new LicenseActivationResult
            {
                Success = false,
                Message = "License server did not respond in time.\nPlease try again later."
            };
        }
        catch (JsonException)
        {
            return new LicenseActivationResult
            {
                Success = false,
                Message = "License server returned an invalid response. Please try again later."
            };
        }
        catch
        {
            return new LicenseActivationResult
            {
                Success = false,
                Message = "Activation failed. Please try again later."
            };
        }
    }
}

/*
 * Asks the license server, at most once per 30 days since the last recorded verification, whether
 * this machine's activation still holds. It starts from
 * LicenseRegistry.TryGetValidActivatedLicense and sends the stored key and hwid as query
 * parameters. It expects a JSON object with a boolean "valid" and an optional "error" string. Only
 * a true reply refreshes the verify date, and only a false reply carrying one of a fixed set of
 * error texts clears the local license. Network, timeout, parse and malformed replies all keep the
 * license, and the result's flags show which path ran.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvriLio.Services
{
    public static class LicenseRevalidationService
    {
        /// <summary>
        /// This is compared against whole days between UTC calendar dates.
        /// </summary>
        private const int RevalidateEveryDays = 30;

        private const string ValidationUrl = "https://license.example/pa_license.php";

        /// <summary>
        /// Any exception after the request starts becomes a result that keeps the local license, so
        /// the method does not throw for network or parse problems.
        /// </summary>
        public static async Task<LicenseRevalidationResult> RevalidateIfDueAsync()
        {
            // Without a valid local activation, the server is not contacted and LicenseStillValid
            // is false.
            if (!LicenseRegistry.TryGetValidActivatedLicense(out var licenseInfo))
            {
                return new LicenseRevalidationResult
                {
                    CheckedServer = false,
                    LicenseStillValid = false,
                    Message = "No valid local activated license."
                };
            }

            if (!IsRevalidationDue(licenseInfo))
            {
                return new LicenseRevalidationResult
                {
                    CheckedServer = false,
                    LicenseStillValid = true,
                    Message = "License revalidation is not due."
                };
            }

            // The values are normalised again so the query always carries trimmed, upper-case
            // text, whatever is stored.
            var key = (licenseInfo.LicenseKey ?? "").Trim().ToUpperInvariant();
            var hwid = (licenseInfo.Hwid ?? "").Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(hwid))
                return KeepLocalLicense("Local license information is incomplete.");

            // Escaping stops characters such as &, = or spaces in the values from breaking the
            // query string.
            var url =
                ValidationUrl +
                "?key=" + Uri.EscapeDataString(key) +
                "&hwid=" + Uri.EscapeDataString(hwid);

            try
            {
                // Each call creates a new client with a 10-second timeout; when that timeout is
                // hit, the call throws TaskCanceledException.
                using var http = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };

                // A non-success HTTP status throws HttpRequestException and lands in the first
                // catch below.
                var response = await http.GetStringAsync(url);

                using var doc = JsonDocument.Parse(response);
                var root = doc.RootElement;

                if (!root.TryGetProperty("valid", out var validProp)) // Missing or malformed valid field -> server response is not trusted. Keep local license.
                {
                    return new LicenseRevalidationResult
                    {
                        CheckedServer = true,
                        ServerReturnedValidResult = false,
                        LicenseStillValid = true,
                        LocalLicenseDeactivated = false,
                        Message = "License server returned an unexpected response."
                    };
                }

                // A "valid" given as a string such as "true", or as a number, counts as unexpected
                // and is not converted.
                if (validProp.ValueKind != JsonValueKind.True && validProp.ValueKind != JsonValueKind.False)
                {
                    return new LicenseRevalidationResult
                    {
                        CheckedServer = true,
                        ServerReturnedValidResult = false,
                        LicenseStillValid = true,
                        LocalLicenseDeactivated = false,
                        Message = "License server returned an unexpected response."
                    };
                }

                if (validProp.GetBoolean()) // The license server is actively confirming this local activation. Update LastVerify because the user is online and server validation succeeded.
                {
                    LicenseRegistry.WriteLastVerify(DateTime.UtcNow.Date);

                    return new LicenseRevalidationResult
                    {
                        CheckedServer = true,
                        ServerReturnedValidResult = true,
                        LicenseStillValid = true,
                        LocalLicenseDeactivated = false,
                        Message = "License revalidated successfully."
                    };
                }

                // The error stays empty when the property is absent. JSON null also gives empty,
                // while any other non-string kind makes GetString throw, and the final catch then
                // keeps the license.
                var error = "";

                if (root.TryGetProperty("error", out var errorProp))
                    error = errorProp.GetString() ?? "";

                // A false reply with an empty or unrecognised error keeps the license, and the
                // server's own error text, if present, becomes the message.
                if (!IsTrustedInvalidLicenseError(error))
                {
                    return new LicenseRevalidationResult
                    {
                        CheckedServer = true,
                        ServerReturnedValidResult = true,
                        LicenseStillValid = true,
                        LocalLicenseDeactivated = false,
                        Message = string.IsNullOrWhiteSpace(error)
                            ? "License server returned an untrusted invalid response."
                            : error
                    };
                }

                // This clears only the local registry values and is reached only for the
                // recognised error texts.
                LicenseRegistry.DeactivateLocalLicenseOnly();

                    return new LicenseRevalidationResult
                    {
                        CheckedServer = true,
                        ServerReturnedValidResult = true,
                        LicenseStillValid = false,
                        LocalLicenseDeactivated = true,
                        Message = string.IsNullOrWhiteSpace(error)
                            ? "Your license is no longer valid."
                            : error
                    };
                }
            
            catch (HttpRequestException)
            {
                return KeepLocalLicense("Could not reach license server.");
            }
            catch (TaskCanceledException)
            {
                // An HttpClient timeout also surfaces as this exception.
                return KeepLocalLicense("License server timed out.");
            }
            catch (JsonException)
            {
                return KeepLocalLicense("License server returned invalid data.");
            }
            catch
            {
                return KeepLocalLicense("License revalidation could not be completed.");
            }
        }

        /// <summary>
        /// A missing verify date counts as due. Example: 29 days since the last verify is not due,
        /// while 30 is due; a verify date in the future gives a negative count and is never due.
        /// </summary>
        private static bool IsRevalidationDue(LicenseRegistry.LicenseInfo licenseInfo)
        {
            if (!licenseInfo.LastVerifyUtcDate.HasValue)
                return true;

            var daysSinceLastVerify =
                (DateTime.UtcNow.Date - licenseInfo.LastVerifyUtcDate.Value.Date).Days;

            return daysSinceLastVerify >= RevalidateEveryDays;
        }

        /// <summary>
        /// Matching is whole-string after trimming, ignoring case. " license revoked " matches, but
        /// "License revoked." with a period does not.
        /// </summary>
        private static bool IsTrustedInvalidLicenseError(string? error)
        {
            if (string.IsNullOrWhiteSpace(error))
                return false;

            var e = error.Trim();

            return
                e.Equals("License is already used on another device", StringComparison.OrdinalIgnoreCase) ||
                e.Equals("Invalid or inactive license key", StringComparison.OrdinalIgnoreCase) ||
                e.Equals("License revoked", StringComparison.OrdinalIgnoreCase) ||
                e.Equals("License has been revoked", StringComparison.OrdinalIgnoreCase) ||
                e.Equals("License deactivated", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// CheckedServer is false here even when a request was sent but failed.
        /// </summary>
        private static LicenseRevalidationResult KeepLocalLicense(string message)
        {
            return new LicenseRevalidationResult
            {
                CheckedServer = false,
                ServerReturnedValidResult = false,
                LicenseStillValid = true,
                LocalLicenseDeactivated = false,
                Message = message
            };
        }
    }

    /// <summary>
    /// The outcomes map to these flags as follows. Not due: CheckedServer false and
    /// LicenseStillValid true. Confirmed: CheckedServer, ServerReturnedValidResult and
    /// LicenseStillValid all true. Deactivated: LicenseStillValid false and LocalLicenseDeactivated
    /// true.
    /// </summary>
    public sealed class LicenseRevalidationResult
    {
        public bool CheckedServer { get; set; }

        public bool ServerReturnedValidResult { get; set; }

        public bool LicenseStillValid { get; set; }

        public bool LocalLicenseDeactivated { get; set; }

        public string Message { get; set; } = "";
    }
}

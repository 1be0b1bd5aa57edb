/*
 * Keeps the activated-license record in the current user's registry and reports whether that
 * record is intact and bound to this machine. Activation writes the key, hardware id, dates and a
 * SHA-256 flag computed over key, hardware id and salt. ReadLicenseInfo recomputes that flag to
 * set IntegrityOk, and TryGetValidActivatedLicense adds a live hardware-id comparison. A second
 * key gets a copy of the same values on activation and on verify updates. A per-day attempt
 * counter lives in the same key; callers check CanAttemptActivationToday before calling
 * RecordActivationAttempt.
 */
using Microsoft.Win32;
using System;
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace EvriLio.Services
{
    public static class LicenseRegistry
    {
        /// <summary>
        /// Every read and write in this class uses this key, and ProductAccessService also stores
        /// its trial payload here under its own value name.
        /// </summary>
        private const string RealKey = @"Software\lorrovo";

        /// <summary>
        /// This class only writes to this key and never reads it back.
        /// </summary>
        private const string DummyKey = @"Software\EvriLio";

        /// <summary>
        /// These value names live inside RealKey; the copy under DummyKey uses a separate set of
        /// names written inline.
        /// </summary>
        private const string V_Status = "st";
        private const string V_LicenseKey = "lk";
        private const string V_Hwid = "hw";
        private const string V_LastActivated = "la";
        private const string V_LastVerify = "lvr";
        private const string V_LicFlag = "lf";

        // Activation attempt limit.
        // This limits how many times a user can try to activate per day.
        private const string ActivationAttemptDateValue = "aad";
	/// <summary>
	/// The counter belongs to the local calendar day stored under ActivationAttemptDateValue; when
	/// a different day is stored, the counter is treated as starting over.
	/// </summary>
	private const string ActivationAttemptCountValue = "aac";
	/// <summary>
	/// CanAttemptActivationToday allows an attempt while the counter is 0 to 4, so five recorded
	/// attempts in one day make it return false.
	/// </summary>
	private const int MaxActivationAttemptsPerDay = 5;

        /// <summary>
        /// This value is hashed into every flag, so changing it makes all stored flags mismatch and
        /// existing activations then read back with IntegrityOk false.
        /// </summary>
        private const string Salt = "LICENSE_FLAG_SALT_PLACEHOLDER";

        /// <summary>
        /// Starts from LicenseInfo defaults: status "trial", empty strings, null dates and
        /// IntegrityOk false.
        /// </summary>
        public static LicenseInfo ReadLicenseInfo()
        {
            var info = new LicenseInfo();

            try
            {
                // CreateSubKey opens the key for writing and creates it if it is missing, so even
                // a plain read leaves the key in place.
                using var key = Registry.CurrentUser.CreateSubKey(RealKey, true);
                // With no key, the defaults stand, including IntegrityOk false.
                if (key == null)
                    return info;

                // A value stored as a non-string kind fails the as cast and falls back exactly
                // like a missing value.
                info.Status = key.GetValue(V_Status) as string ?? "trial";
                info.LicenseKey = key.GetValue(V_LicenseKey) as string ?? "";
                info.Hwid = key.GetValue(V_Hwid) as string ?? "";
                // Any text not in exact yyyy-MM-dd form becomes null instead of throwing.
                info.LastActivatedUtcDate = TryParseDate(key.GetValue(V_LastActivated) as string);
                info.LastVerifyUtcDate = TryParseDate(key.GetValue(V_LastVerify) as string);

                var licFlag = key.GetValue(V_LicFlag) as string ?? "";

                // Only status "active", in any letter case, is checked against the flag. Any other
                // status, including unknown text, is reported as intact.
                if (info.Status.Equals("active", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(info.LicenseKey) || string.IsNullOrWhiteSpace(info.Hwid))
                    {
                        info.IntegrityOk = false;
                        return info;
                    }

                    // The flag is recomputed from the stored values, which WriteActivatedLicense
                    // upper-cased before hashing. Editing the key or hwid without also editing the
                    // flag makes this comparison fail. Ignoring case still accepts the upper-case
                    // hex that Convert.ToHexString produces.
                    var expected = ComputeLicenseFlag(info.LicenseKey, info.Hwid);
                    info.IntegrityOk = !string.IsNullOrWhiteSpace(licFlag)
                                      && licFlag.Equals(expected, StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    info.IntegrityOk = true;
                }
            }
            catch
            {
                // Fields read before the exception keep their values, but the record is marked not
                // intact.
                info.IntegrityOk = false;
            }

            return info;
        }

        /// <summary>
        /// Returns true only when status is active, the flag matches, and the stored hwid equals
        /// HardwareId.GetHwId() ignoring case. Even on false, info holds whatever record was read.
        /// </summary>
        public static bool TryGetValidActivatedLicense(out LicenseInfo info)
        {
            info = ReadLicenseInfo();

            if (!info.Status.Equals("active", StringComparison.OrdinalIgnoreCase))
                return false;

            if (!info.IntegrityOk)
                return false;

            string currentHwid;

            try
            {
                // If the hardware-id lookup throws, the method returns false instead of passing
                // the exception on.
                currentHwid = HardwareId.GetHwId();
            }
            catch
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(currentHwid))
                return false;

            return info.Hwid.Equals(currentHwid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Inputs are normalised before both storing and hashing (null becomes empty, then trimmed
        /// and upper-cased), so the written flag matches what ReadLicenseInfo recomputes; for
        /// example " abc-1 " is stored as "ABC-1". Unlike the other writers, this method has no
        /// catch, so registry errors reach the caller.
        /// </summary>
        public static void WriteActivatedLicense(string licenseKey, string hwid)
        {
            licenseKey = (licenseKey ?? "").Trim().ToUpperInvariant();
            hwid = (hwid ?? "").Trim().ToUpperInvariant();

            using var key = Registry.CurrentUser.CreateSubKey(RealKey, true);
            if (key == null)
                return;

            // Both dates use the UTC calendar day in the exact format TryParseDate accepts.
            var today = DateTime.UtcNow.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            key.SetValue(V_Status, "active", RegistryValueKind.String);
            key.SetValue(V_LicenseKey, licenseKey, RegistryValueKind.String);
            key.SetValue(V_Hwid, hwid, RegistryValueKind.String);
            key.SetValue(V_LastActivated, today, RegistryValueKind.String);

            // Activation counts as a verification, so the next revalidation is due 30 days from
            // today.
            key.SetValue(V_LastVerify, today, RegistryValueKind.String);

            // The flag is written after the key and hwid. If the writes stop before this line, the
            // stored flag no longer matches unless an earlier flag for the same key and hwid is
            // still present, and the next read reports IntegrityOk false.
            key.SetValue(V_LicFlag, ComputeLicenseFlag(licenseKey, hwid), RegistryValueKind.String);

            // WriteDummyMirror swallows its own errors, so a failed copy never undoes the writes
            // to the real key.
            WriteDummyMirror(licenseKey, hwid, today);
        }

        /// <summary>
        /// Keeps only the date part and updates both keys with it. LicenseRevalidationService calls
        /// this after the server confirms the license.
        /// </summary>
        public static void WriteLastVerify(DateTime utcDate)
        {
            try
            {
                var value = utcDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                using var key = Registry.CurrentUser.CreateSubKey(RealKey, true);
                key?.SetValue(V_LastVerify, value, RegistryValueKind.String);

                using var dummyKey = Registry.CurrentUser.CreateSubKey(DummyKey, true);
                dummyKey?.SetValue("palvr", value, RegistryValueKind.String);
            }
            catch
            {
                // Do not fail app startup because of registry issue.
            }
        }
       

        /// <summary>
        /// Deletes every license value and then writes status "trial". After this, ReadLicenseInfo
        /// reports trial with IntegrityOk true and TryGetValidActivatedLicense returns false. The
        /// attempt-counter values are left untouched.
        /// </summary>
        public static void DeactivateLocalLicenseOnly()
        {
            // This only deactivates the local registry license.
            // It does NOT release/deactivate the license on the license server.
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RealKey, true);
                if (key == null)
                    return;

                // Passing false means a value that is already missing is not treated as an error.
                key.DeleteValue(V_Status, false);
                key.DeleteValue(V_LicenseKey, false);
                key.DeleteValue(V_Hwid, false);
                key.DeleteValue(V_LastActivated, false);
                key.DeleteValue(V_LastVerify, false);
                key.DeleteValue(V_LicFlag, false);

                key.SetValue(V_Status, "trial", RegistryValueKind.String);
            }
            catch
            {
                // Do not crash the app just because registry cleanup failed.
            }
        }

        /// <summary>
        /// On a new local day, this resets the stored day and sets the counter to 0, then returns
        /// true. A null key or any exception also allows the attempt.
        /// </summary>
        public static bool CanAttemptActivationToday()
        {
            try
            {
                var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                using var key = Registry.CurrentUser.CreateSubKey(RealKey, true);
                if (key == null)
                    return true;

                var savedDay = key.GetValue(ActivationAttemptDateValue) as string ?? "";
                var attempts = ReadDwordOrInt(key, ActivationAttemptCountValue);

                if (!savedDay.Equals(today, StringComparison.Ordinal))
                {
                    key.SetValue(ActivationAttemptDateValue, today, RegistryValueKind.String);
                    key.SetValue(ActivationAttemptCountValue, 0, RegistryValueKind.DWord);
                    return true;
                }

                // Example: if the stored day is today and the counter is 5, this returns false;
                // with a counter of 4 it returns true.
                return attempts < MaxActivationAttemptsPerDay;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// On a new day the counter is written straight as 1, which matches a reset to 0 followed
        /// by one attempt.
        /// </summary>
        public static void RecordActivationAttempt()
        {
            try
            {
                var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                using var key = Registry.CurrentUser.CreateSubKey(RealKey, true);
                if (key == null)
                    return;

                var savedDay = key.GetValue(ActivationAttemptDateValue) as string ?? "";
                var attempts = ReadDwordOrInt(key, ActivationAttemptCountValue);

                if (!savedDay.Equals(today, StringComparison.Ordinal))
                {
                    key.SetValue(ActivationAttemptDateValue, today, RegistryValueKind.String);
                    key.SetValue(ActivationAttemptCountValue, 1, RegistryValueKind.DWord);
                    return;
                }

                // If the stored day is today, the counter goes up by one, for example from 2 to 3.
                key.SetValue(ActivationAttemptCountValue, attempts + 1, RegistryValueKind.DWord);
            }
            catch
            {
                // Do not block user because attempt counter failed.
            }
        }

        /// <summary>
        /// A DWORD value is returned as it is, and a string holding digits is parsed. A missing
        /// value or anything else counts as 0.
        /// </summary>
        private static int ReadDwordOrInt(RegistryKey key, string valueName)
        {
            var raw = key.GetValue(valueName);

            if (raw is int i)
                return i;

            if (raw != null && int.TryParse(raw.ToString(), out var parsed))
                return parsed;

            return 0;
        }

        private static void WriteDummyMirror(string licenseKey, string hwid, string today)
        {
            // Mirror of the activation data under Software\EvriLio.
            try
            {
                // The value names are written as literals here and differ from the V_ constants;
                // the flag is recomputed from the same normalised inputs the real key got.
                using var key = Registry.CurrentUser.CreateSubKey(DummyKey, true);
                if (key == null)
                    return;

                key.SetValue("past", "active", RegistryValueKind.String);
                key.SetValue("palk", licenseKey, RegistryValueKind.String);
                key.SetValue("pahw", hwid, RegistryValueKind.String);
                key.SetValue("pala", today, RegistryValueKind.String);
                key.SetValue("palvr", today, RegistryValueKind.String);
                key.SetValue("palf", ComputeLicenseFlag(licenseKey, hwid), RegistryValueKind.String);
            }
            catch
            {
                // Mirror failure should not break activation.
            }
        }

        /// <summary>
        /// Only the exact yyyy-MM-dd pattern is accepted, so a month written without a leading zero
        /// returns null.
        /// </summary>
        private static DateTime? TryParseDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (DateTime.TryParseExact(
                    value,
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var dt))
            {
                return dt.Date;
            }

            return null;
        }

        /// <summary>
        /// The result is 64 upper-case hex characters. The | separators stop "AB" plus "C" from
        /// hashing the same as "A" plus "BC".
        /// </summary>
        private static string ComputeLicenseFlag(string licenseKey, string hwid)
        {
            var raw = $"{licenseKey}|{hwid}|{Salt}";

            return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(raw))
            );
        }

        /// <summary>
        /// Plain data returned by ReadLicenseInfo, with the same defaults a missing registry key
        /// produces.
        /// </summary>
        public sealed class LicenseInfo
        {
            public string Status { get; set; } = "trial";

            public string LicenseKey { get; set; } = "";

            public string Hwid { get; set; } = "";

            // Date of last successful online activation.
            public DateTime? LastActivatedUtcDate { get; set; }

            // Last time local app checked/verified with the server.
            public DateTime? LastVerifyUtcDate { get; set; }

            public bool IntegrityOk { get; set; }
        }
    }
}

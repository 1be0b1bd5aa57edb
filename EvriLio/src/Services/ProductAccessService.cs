/*
 * Decides what the user may do: a valid activated license wins, and otherwise access depends on a
 * 15-day trial tracked in an encrypted, authenticated registry payload. GetCurrentState reads the
 * payload, or creates and saves one on first run. It then checks product and machine binding, a
 * stored tamper flag, clock rollback against the last-seen time and expiry, and maps the outcome
 * to a ProductAccessState with display texts. The payload is JSON encrypted with AES-CBC under a
 * key derived from a secret plus machine, domain and user name, followed by an HMAC-SHA256 over IV
 * and ciphertext. It is written to two keys but read only from the first, and any exception in the
 * trial path gives the expired state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace EvriLio.Services
{
    public sealed class ProductAccessState
    {
        public ProductAccessStatus Status { get; set; }

        public string StatusText { get; set; } = "";

        public string BubbleTitle { get; set; } = "";

        public string BubbleMessage { get; set; } = "";

        public string LaunchBlockedMessage { get; set; } = "";

        public string LicenseKey { get; set; } = "";

        public bool IsActivated => Status == ProductAccessStatus.Activated;

        public bool IsTrialExpired => Status == ProductAccessStatus.TrialExpired;

        public bool IsTrialWarning => Status == ProductAccessStatus.TrialWarning;

        /// <summary>
        /// With the statuses produced here, these three all reduce to "not TrialExpired", so
        /// Activated, TrialActive and TrialWarning all allow use.
        /// </summary>
        public bool CanUseApps => IsActivated || !IsTrialExpired;

        public bool CanUseSettings => IsActivated || !IsTrialExpired;

        public bool CanLaunchApps => IsActivated || !IsTrialExpired;

        /// <summary>
        /// The bubble shows only for a warning or an expired trial, never for an activated license
        /// or an active trial with more than three days left.
        /// </summary>
        public bool ShouldShowTrialBubble => IsTrialWarning || IsTrialExpired;

        public int DaysRemaining { get; set; }
    }

    public static class ProductAccessService
    {
        /// <summary>
        /// Expiry is set to install time plus this many days when the payload is created.
        /// </summary>
        private const int TrialDays = 15;
        /// <summary>
        /// The warning starts when three or fewer days remain, with partial days rounded up.
        /// </summary>
        private const int WarningDays = 3;

        // Temporary build-time test switch.
        private const int DevForceTrialState = 0;

        /// <summary>
        /// LicenseRegistry uses this same key; the trial payload is kept under its own value name.
        /// </summary>
        private const string RealRegistryPath = @"Software\lorrovo";
        private const string DummyRegistryPath = @"Software\EvriLio";
        private const string RegistryValueName = "state";

        private const string ProductName = "EvriLio";

        private const string EncryptionSecret = "TRIAL_STATE_ENCRYPTION_SECRET_PLACEHOLDER";
        private const string MacSecret = "TRIAL_STATE_MAC_SECRET_PLACEHOLDER";

        /// <summary>
        /// Packing and unpacking share these options, so the camelCase property names round-trip.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        /// <summary>
        /// Activation is checked before any trial data, so an activated machine never reads or
        /// writes the payload.
        /// </summary>
        public static ProductAccessState GetCurrentState()
        {
            var devForcedState = GetDevForcedState();
            if (devForcedState != null)
                return devForcedState;

            if (LicenseRegistry.TryGetValidActivatedLicense(out var activatedLicense))
                return CreateActivatedState(activatedLicense.LicenseKey);

            try
            {
                // invalidPayload separates a value that exists but cannot be read, which expires
                // the trial, from no value at all, which starts a new trial.
                var realPayload = ReadRealPayload(out var invalidPayload);

                if (invalidPayload)
                    return CreateExpiredState("Trial information is invalid. Activate EvriLio to continue.", "EvriLio trial information is invalid or was changed.");

                if (realPayload == null)
                {
                    // The new payload is saved right away so the next call sees the same trial.
                    realPayload = CreateNewTrialPayload();
                    SavePayload(realPayload);
                }

                var now = DateTime.UtcNow;

                // The keys are already derived from the machine token; this also checks the
                // product name and the hash stored inside the payload.
                if (!IsPayloadForThisMachine(realPayload))
                    return CreateExpiredState("Trial information is invalid. Activate EvriLio to continue.", "EvriLio trial information is invalid for this device.");

                // Once this flag is stored, every later call returns the expired state.
                if (realPayload.DateTampered)
                    return CreateExpiredState("Trial expired. Activate EvriLio to continue.", "System date change was detected. Activate EvriLio to continue.");

                // Date rollback detection.
                // Allows 10 minutes because computer clocks can drift slightly.
                if (now < realPayload.LastSeenUtc.AddMinutes(-10))
                {
                    // The flag is saved so the expired result lasts even after the clock is set
                    // right again.
                    realPayload.DateTampered = true;
                    realPayload.LastSeenUtc = now;
                    SavePayload(realPayload);
                    return CreateExpiredState("Trial expired. Activate EvriLio to continue.", "System date change was detected. Activate EvriLio to continue.");
                }

                // LastSeenUtc only moves forward. Example: with a last-seen time of 12:00, a clock
                // at 11:55 is within the slack and leaves it unchanged, while 11:49 counts as
                // rollback.
                if (now > realPayload.LastSeenUtc)
                {
                    realPayload.LastSeenUtc = now;
                    SavePayload(realPayload);
                }

                if (now >= realPayload.ExpiryUtc)
                    return CreateExpiredState("Trial expired. Activate EvriLio to continue.", "Your EvriLio trial has expired. Activate EvriLio to continue.");

                // Partial days round up. Example: 2.1 days left gives 3 and a warning, while 3.5
                // gives 4 and TrialActive.
                var daysRemaining = Math.Max(1, (int)Math.Ceiling((realPayload.ExpiryUtc - now).TotalDays));

                if (daysRemaining <= WarningDays)
                {
                    return new ProductAccessState
                    {
                        Status = ProductAccessStatus.TrialWarning,
                        DaysRemaining = daysRemaining,
                        StatusText = $"Trial: {daysRemaining} day{Plural(daysRemaining)} left",
                        BubbleTitle = "EvriLio Trial",
                        BubbleMessage = $"Your trial expires in {daysRemaining} day{Plural(daysRemaining)}.",
                        LaunchBlockedMessage = ""
                    };
                }

                return new ProductAccessState
                {
                    Status = ProductAccessStatus.TrialActive,
                    DaysRemaining = daysRemaining,
                    StatusText = $"Trial: {daysRemaining} days left",
                    BubbleTitle = "",
                    BubbleMessage = "",
                    LaunchBlockedMessage = ""
                };
            }
            catch
            {
                return CreateExpiredState("Trial information could not be verified.", "EvriLio trial information could not be verified. Activate EvriLio to continue.");
            }
        }

        /// <summary>
        /// Returning null means the normal evaluation always runs.
        /// </summary>
        private static ProductAccessState? GetDevForcedState()
        {
            return null;
        }

        private static string Plural(int value)
        {
            return value == 1 ? "" : "s";
        }

        private static ProductAccessState CreateActivatedState(string licenseKey)
        {
            return new ProductAccessState
            {
                Status = ProductAccessStatus.Activated,
                DaysRemaining = 0,
                StatusText = "License Activated: Lifetime",
                BubbleTitle = "",
                BubbleMessage = "",
                LaunchBlockedMessage = "",
                LicenseKey = licenseKey ?? ""
            };
        }

        /// <summary>
        /// The invalid, tampered, expired and failure paths all build their state here; only the
        /// two texts differ between them.
        /// </summary>
        private static ProductAccessState CreateExpiredState(string statusText, string blockedMessage)
        {
            return new ProductAccessState
            {
                Status = ProductAccessStatus.TrialExpired,
                DaysRemaining = 0,
                StatusText = statusText,
                BubbleTitle = "EvriLio Trial Expired",
                BubbleMessage = "Your EvriLio trial has expired. Activate to continue.",
                LaunchBlockedMessage = blockedMessage
            };
        }

        private static TrialPayload CreateNewTrialPayload()
        {
            var now = DateTime.UtcNow;

            // InstallUtc and LastSeenUtc share one instant, and TrialId is a random 32-character
            // hex string.
            return new TrialPayload
            {
                Product = ProductName,
                TrialId = Guid.NewGuid().ToString("N"),
                InstallUtc = now,
                ExpiryUtc = now.AddDays(TrialDays),
                LastSeenUtc = now,
                MachineHash = GetMachineHash(),
                DateTampered = false
            };
        }

        /// <summary>
        /// Both comparisons are ordinal, so letter case must match exactly.
        /// </summary>
        private static bool IsPayloadForThisMachine(TrialPayload payload)
        {
            if (!payload.Product.Equals(ProductName, StringComparison.Ordinal))
                return false;

            return payload.MachineHash.Equals(GetMachineHash(), StringComparison.Ordinal);
        }

        /// <summary>
        /// A null return with invalidPayload false means nothing is stored. With invalidPayload
        /// true, a value exists but failed the format, MAC, decryption or deserialisation step. Any
        /// exception, such as bad Base64 or bad padding, counts as invalid.
        /// </summary>
        private static TrialPayload? ReadRealPayload(out bool invalidPayload)
        {
            invalidPayload = false;

            try
            {
                // OpenSubKey opens read-only and returns null when the key is missing, so a read
                // never creates the key.
                using var key = Registry.CurrentUser.OpenSubKey(RealRegistryPath);
                var packed = key?.GetValue(RegistryValueName) as string;

                if (string.IsNullOrWhiteSpace(packed))
                    return null;

                var payload = UnpackPayload(packed);

                if (payload == null)
                {
                    invalidPayload = true;
                    return null;
                }

                return payload;
            }
            catch
            {
                invalidPayload = true;
                return null;
            }
        }

        /// <summary>
        /// Exceptions are not caught here and reach GetCurrentState's catch, which returns expired.
        /// The real key is written first, so a failure on the second write still leaves the real
        /// payload updated.
        /// </summary>
        private static void SavePayload(TrialPayload payload)
        {
            var packed = PackPayload(payload);

            WriteRegistryValue(RealRegistryPath, packed);
            WriteRegistryValue(DummyRegistryPath, packed);
        }

        private static void WriteRegistryValue(string path, string packed)
        {
            using var key = Registry.CurrentUser.CreateSubKey(path);
            if (key == null)
                return;

            key.SetValue(RegistryValueName, packed, RegistryValueKind.String);
        }

        /// <summary>
        /// Produces "PA1." followed by the Base64 of IV plus ciphertext, a dot, and the Base64 of
        /// the MAC. A fresh random IV means saving the same payload gives different text each time.
        /// </summary>
        private static string PackPayload(TrialPayload payload)
        {
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            var plainBytes = Encoding.UTF8.GetBytes(json);

            var key = GetEncryptionKey();

            byte[] encryptedBytes;
            byte[] iv;

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();

                iv = aes.IV;

                using var encryptor = aes.CreateEncryptor();
                encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
            }

            var cipherBlob = new byte[iv.Length + encryptedBytes.Length];
            Buffer.BlockCopy(iv, 0, cipherBlob, 0, iv.Length);
            Buffer.BlockCopy(encryptedBytes, 0, cipherBlob, iv.Length, encryptedBytes.Length);

            // The MAC covers the IV as well as the ciphertext, so changing either one makes
            // UnpackPayload reject the value.
            var mac = ComputeMac(cipherBlob);

            return "PA1." + Convert.ToBase64String(cipherBlob) + "." + Convert.ToBase64String(mac);
        }

        /// <summary>
        /// Checks run in order: three parts, the prefix, the MAC, the length, then decryption.
        /// Decryption never runs before the MAC matches, and FixedTimeEquals returns false when the
        /// two lengths differ.
        /// </summary>
        private static TrialPayload? UnpackPayload(string packed)
        {
            var parts = packed.Split('.');

            if (parts.Length != 3)
                return null;

            if (!parts[0].Equals("PA1", StringComparison.Ordinal))
                return null;

            var cipherBlob = Convert.FromBase64String(parts[1]);
            var receivedMac = Convert.FromBase64String(parts[2]);

            var expectedMac = ComputeMac(cipherBlob);

            if (!CryptographicOperations.FixedTimeEquals(receivedMac, expectedMac))
                return null;

            // The first 16 bytes are the AES IV, so a blob of 16 bytes or fewer has no ciphertext.
            if (cipherBlob.Length <= 16)
                return null;

            var iv = new byte[16];
            var encryptedBytes = new byte[cipherBlob.Length - 16];

            Buffer.BlockCopy(cipherBlob, 0, iv, 0, iv.Length);
            Buffer.BlockCopy(cipherBlob, iv.Length, encryptedBytes, 0, encryptedBytes.Length);

            var key = GetEncryptionKey();

            byte[] plainBytes;

            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using var decryptor = aes.CreateDecryptor();
                plainBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
            }

            // A JSON literal null deserialises to null, which ReadRealPayload treats as invalid.
            return JsonSerializer.Deserialize<TrialPayload>(Encoding.UTF8.GetString(plainBytes), JsonOptions);
        }

        /// <summary>
        /// SHA-256 gives 32 bytes, an AES-256 key. Because the key includes machine, domain and
        /// user name, renaming any of them makes existing payloads fail the MAC and read as
        /// invalid.
        /// </summary>
        private static byte[] GetEncryptionKey()
        {
            var keyMaterial = EncryptionSecret + "|" + GetMachineToken();
            return SHA256.HashData(Encoding.UTF8.GetBytes(keyMaterial));
        }

        private static byte[] ComputeMac(byte[] data)
        {
            // The MAC key is derived from a different secret than the encryption key, so the two
            // keys differ.
            var macKey = SHA256.HashData(Encoding.UTF8.GetBytes(MacSecret + "|" + GetMachineToken()));

            using var hmac = new HMACSHA256(macKey);
            return hmac.ComputeHash(data);
        }

        private static string GetMachineToken()
        {
            return Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.UserName;
        }

        private static string GetMachineHash()
        {
            // This gives 64 upper-case hex characters, compared ordinally with the stored
            // MachineHash.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(GetMachineToken())));
        }

        /// <summary>
        /// Stored as camelCase JSON. Product defaults to ProductName, so a payload without that
        /// property still passes the product check.
        /// </summary>
        private sealed class TrialPayload
        {
            public string Product { get; set; } = ProductName;

            public string TrialId { get; set; } = "";

            public DateTime InstallUtc { get; set; }

            public DateTime ExpiryUtc { get; set; }

            public DateTime LastSeenUtc { get; set; }

            public string MachineHash { get; set; } = "";

            public bool DateTampered { get; set; }
        }
    }
}

/*
 * Decides whether the program's own executable and assembly in the application folder carry an
 * Authenticode signature from the expected publisher. For each file it first asks WinVerifyTrust,
 * through P/Invoke with structures marshalled into unmanaged memory, whether the signature
 * verifies. Only then does it read the signing certificate and compare its name. Every failure,
 * including any exception, comes back as false, so callers see only ready or not ready.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace EvriLio.Services;

internal static class RuntimePackageService
{
    /// <summary>
    /// The publisher name that the signing certificate must carry, compared ignoring case.
    /// </summary>
    private static readonly string ExpectedDisplayName =
        string.Concat(new[] { "Da", "na", " ", "Fie", "lds" });

    /// <summary>
    /// The files checked by IsRuntimePackageReady, relative to the application base directory, and
    /// every one of them must pass.
    /// </summary>
    private static readonly string[] PackageFiles = new[]
    {
        "EvriLio.exe",
        "EvriLio.dll"
    };

    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the action that has the Authenticode policy provider
    /// verify a file's signature.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 =
        new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// Values for the WINTRUST_DATA fields: no UI, no revocation checking, a file as the target, no
    /// state kept between calls, and the SAFER provider flag.
    /// </summary>
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_IGNORE = 0;
    private const uint WTD_SAFER_FLAG = 0x00000100;

    /// <summary>
    /// Returns 0 when the trust provider accepts the signature, and any other value is an error
    /// code.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
    private static extern int WinVerifyTrust(
        IntPtr hwnd,
        ref Guid pgActionId,
        IntPtr pWVTData);

    /// <summary>
    /// Returns true only when each listed file exists, verifies and names the expected publisher.
    /// It stops at the first file that fails, and any exception yields false.
    /// </summary>
    public static bool IsRuntimePackageReady()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;

            foreach (var fileName in PackageFiles)
            {
                var path = Path.Combine(baseDir, fileName);

                if (!IsPackageFileReady(path))
                {
                    return false;
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The trust check runs before the publisher check, so the certificate name is only read from a
    /// file whose signature verified. The updater checks its downloaded setup with it too.
    /// </summary>
    internal static bool IsPackageFileReady(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            if (!File.Exists(path))
            {
                return false;
            }

            if (!VerifyFileTrust(path))
            {
                return false;
            }

            if (!HasExpectedPublisher(path))
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool HasExpectedPublisher(string path)
    {
        try
        {
            // CreateFromSignedFile reads the certificate embedded in the signature and throws for
            // an unsigned file, which the catch turns into false.
            using var cert = X509Certificate.CreateFromSignedFile(path);
            using var cert2 = new X509Certificate2(cert);

            // The simple name is tried first, and if it does not match, the full subject is
            // searched for "CN=" followed by the expected name, so a subject that begins with that
            // CN still passes.
            var simpleName = cert2.GetNameInfo(X509NameType.SimpleName, false);

            if (simpleName.Equals(ExpectedDisplayName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var subject = cert2.Subject ?? "";

            return subject.IndexOf("CN=" + ExpectedDisplayName, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds WINTRUST_FILE_INFO and WINTRUST_DATA in CoTaskMem, calls WinVerifyTrust with no
    /// window handle, and returns true only when the result is 0.
    /// </summary>
    private static bool VerifyFileTrust(string path)
    {
        IntPtr pathPtr = IntPtr.Zero;
        IntPtr fileInfoPtr = IntPtr.Zero;
        IntPtr dataPtr = IntPtr.Zero;

        try
        {
            // The structure holds only a pointer to the path, so the path is copied into unmanaged
            // memory as a null-terminated UTF-16 string that stays valid until the call returns.
            pathPtr = Marshal.StringToCoTaskMemUni(path);

            // cbStruct must hold the structure's own size, which the API uses to tell which fields
            // are present.
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = pathPtr,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
            // fDeleteOld is false because the newly allocated block holds no earlier structure
            // that would need releasing.
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_IGNORE,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = WTD_SAFER_FLAG,
                dwUIContext = 0,
                pSignatureSettings = IntPtr.Zero
            };

            dataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(data, dataPtr, false);

            var actionId = WinTrustActionGenericVerifyV2;
            // actionId is a local copy because the signature takes the GUID by ref.
            var result = WinVerifyTrust(IntPtr.Zero, ref actionId, dataPtr);

            return result == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Each pointer stays zero until its allocation succeeds, so a failure partway through
            // frees only the blocks that were actually allocated.
            if (dataPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(dataPtr);
            }

            if (fileInfoPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(fileInfoPtr);
            }

            if (pathPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pathPtr);
            }
        }
    }

    /// <summary>
    /// Mirrors WINTRUST_DATA field for field, and the sequential order must match the native layout
    /// or the call reads the wrong fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// Mirrors WINTRUST_FILE_INFO, with only the path pointer set and no open file handle or known
    /// subject.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}

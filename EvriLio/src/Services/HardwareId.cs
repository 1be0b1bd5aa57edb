using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace EvriLio.Services;

/// <summary>
/// A stable per-machine id: upper-case hex SHA-256 of Windows' MachineGuid and the machine name,
/// or of the machine name alone where MachineGuid is absent.
/// </summary>
public static class HardwareId
{
    public static string GetHwId()
    {
        string machineGuid;

        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        {
            machineGuid = key?.GetValue("MachineGuid") as string ?? "";
        }

        var source = string.IsNullOrWhiteSpace(machineGuid)
            ? Environment.MachineName
            : machineGuid + "|" + Environment.MachineName;

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
    }
}

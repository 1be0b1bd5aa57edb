/*
 * Turns the start-with-Windows and startup-mode settings into entries that the system acts on at
 * sign-in. Normal mode writes a per-user Run registry value that starts the main program with
 * --startup. Admin mode instead writes a Run value for the helper executable with --helper and
 * registers a scheduled task that starts the main program at logon with highest privileges.
 * ApplyStartupSettings removes whatever the chosen mode does not use. Because task changes go
 * through an elevated, hidden PowerShell process, every path can show a UAC prompt.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace EvriLio.Services;

public static class StartupService
{
    /// <summary>
    /// These are the names of the two Run values and the scheduled task, and entries written under
    /// old names are no longer removed if they change.
    /// </summary>
    private const string MainAppName = "EvriLio";
    private const string HelperAppName = "EvriLioHelper";
    private const string TaskName = "EvriLio";

    /// <summary>
    /// Application.ExecutablePath is the path of the running program, so the entries point to
    /// wherever it is being run from.
    /// </summary>
    private static string MainExePath => Application.ExecutablePath;
    private static string HelperExePath => Path.Combine(AppContext.BaseDirectory, "EvriLioHelper.exe");

    public static void ApplyStartupSettings(bool startWithWindows, string startupMode)
    {
        // Disabling clears all three mechanisms even if they were never created, and each removal
        // tolerates a missing entry.
        if (!startWithWindows)
        {
            RemoveMainRegistryStartup();
            RemoveHelperRegistryStartup();
            RemoveAdminStartupTask();
            return;
        }

        // Any mode other than "Admin", ignoring case, takes the normal branch, and that includes
        // an empty string.
        if (startupMode.Equals("Admin", StringComparison.OrdinalIgnoreCase))
        {
            // Removals run before creation in each branch, so an exception in a later step leaves
            // the earlier changes in place.
            RemoveMainRegistryStartup();
            CreateOrUpdateHelperRegistryStartup();
            CreateOrUpdateAdminStartupTask();
        }
        else
        {
            RemoveAdminStartupTask();
            RemoveHelperRegistryStartup();
            CreateOrUpdateMainRegistryStartup();
        }
    }

    private static void CreateOrUpdateMainRegistryStartup()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            writable: true);

        if (key is null)
        {
            throw new InvalidOperationException("Unable to open Windows startup registry key.");
        }

        // The path is quoted so that spaces survive as one argument, for example "C:\Program
        // Files\X\EvriLio.exe" --startup.
        key.SetValue(MainAppName, $"\"{MainExePath}\" --startup", RegistryValueKind.String);
    }

    private static void RemoveMainRegistryStartup()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            writable: true);

        // OpenSubKey returns null when the key is absent, and in that case there is nothing to
        // remove.
        key?.DeleteValue(MainAppName, throwOnMissingValue: false);
    }

    private static void CreateOrUpdateHelperRegistryStartup()
    {
        // The helper must exist before its path is registered, so a missing file throws before the
        // Run key is touched.
        if (!File.Exists(HelperExePath))
        {
            throw new FileNotFoundException("EvriLioHelper.exe was not found in the application folder.", HelperExePath);
        }

        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            writable: true);

        if (key is null)
        {
            throw new InvalidOperationException("Unable to open Windows startup registry key.");
        }

        key.SetValue(HelperAppName, $"\"{HelperExePath}\" --helper", RegistryValueKind.String);
    }

    private static void RemoveHelperRegistryStartup()
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            writable: true);

        key?.DeleteValue(HelperAppName, throwOnMissingValue: false);
    }

    private static void CreateOrUpdateAdminStartupTask()
    {
        // Single quotes are doubled because the path sits inside a single-quoted PowerShell
        // string, so C:\A'B\EvriLio.exe becomes C:\A''B\EvriLio.exe.
        var escapedMainExePath = MainExePath.Replace("'", "''");

        // Setting $ErrorActionPreference to Stop makes a failing cmdlet end the script. -Force
        // replaces an existing task of the same name, so repeated calls update it.
        var script = $@"$ErrorActionPreference = ""Stop""

$TaskName = '{TaskName}'
$ExePath = '{escapedMainExePath}'
$Argument = '--startup'
$UserId = [System.Security.Principal.WindowsIdentity]::GetCurrent().Name

$Action = New-ScheduledTaskAction -Execute $ExePath -Argument $Argument
$Trigger = New-ScheduledTaskTrigger -AtLogOn -User $UserId
$Principal = New-ScheduledTaskPrincipal -UserId $UserId -LogonType Interactive -RunLevel Highest
$Settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -StartWhenAvailable

Register-ScheduledTask -TaskName $TaskName -Action $Action -Trigger $Trigger -Principal $Principal -Settings $Settings -Force";

        RunPowerShellScript(script, runAsAdmin: true);
    }

    private static void RemoveAdminStartupTask()
    {
        // The braces are doubled because this is an interpolated C# string, and the task is
        // unregistered only if Get-ScheduledTask found it.
        var script = $@"$TaskName = '{TaskName}'

$task = Get-ScheduledTask -TaskName $TaskName -ErrorAction SilentlyContinue

if ($null -ne $task) {{
    Unregister-ScheduledTask -TaskName $TaskName -Confirm:$false
}}";

        RunPowerShellScript(script, runAsAdmin: true);
    }

    /// <summary>
    /// The script itself goes on the command line (UTF-16, Base64), so no file is left where an
    /// unelevated program could rewrite it before the elevated PowerShell runs it.
    /// UseShellExecute is required for the runas verb. The exit code is not read, so a failed
    /// script is silent, and if the UAC prompt is declined Process.Start throws Win32Exception to
    /// the caller.
    /// </summary>
    private static void RunPowerShellScript(string script, bool runAsAdmin)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script))}",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        if (runAsAdmin)
        {
            startInfo.Verb = "runas";
        }

        // WaitForExit blocks the calling thread until PowerShell exits, and if Process.Start
        // returns null the wait is skipped.
        using var process = Process.Start(startInfo);
        process?.WaitForExit();
    }
}

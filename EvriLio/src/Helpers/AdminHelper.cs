/*
 * Reports whether the current process's Windows identity belongs to the built-in Administrators
 * role, and disposes that identity once it has checked.
 */
using System.Security.Principal;

namespace EvriLio.Helpers;

public static class AdminHelper
{
    public static bool IsRunningAsAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);

        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}

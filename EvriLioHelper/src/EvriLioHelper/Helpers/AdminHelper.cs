/*
 * Reports whether the current Windows token is in the built-in Administrators role; a token that
 * is not elevated returns false.
 */
using System.Security.Principal;

namespace EvriLioHelper.Helpers
{
    public static class AdminHelper
    {
        public static bool IsRunningAsAdmin()
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();

            WindowsPrincipal principal = new(identity);

            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}

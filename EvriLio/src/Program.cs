using EvriLio.Services;
using EvriLio.UI;

namespace EvriLio;

internal static class Program
{
    /// <summary>
    /// --startup marks a start from Windows sign-in (the Run key or the logon task).
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();

        var settings = SettingsService.LoadOrCreate();
        var startedAtSignIn = args.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase));

        Application.Run(new MainForm(settings, startedAtSignIn));
    }
}

using System.Diagnostics;

namespace EvriLio.Services;

/// <summary>
/// Makes sure EvriLioHelper runs at normal user level, for the items an elevated EvriLio hands it.
/// </summary>
public static class HelperProcessService
{
    /// <summary>
    /// True when a helper answers and is not elevated. When none answers, EvriLioHelper.exe from
    /// the app folder is started through explorer.exe, which starts programs at the signed-in
    /// user's normal level, and pinged for a few seconds.
    /// </summary>
    public static async Task<bool> EnsureHelperAvailableAsync()
    {
        var status = await HelperPipeClient.PingAsync();

        if (status != null)
            return !status.IsAdmin;

        var helperPath = Path.Combine(AppContext.BaseDirectory, "EvriLioHelper.exe");

        if (!File.Exists(helperPath))
            return false;

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + helperPath + "\"",
                UseShellExecute = true
            });
        }
        catch
        {
            return false;
        }

        for (var attempt = 0; attempt < 10; attempt++)
        {
            await Task.Delay(500);
            status = await HelperPipeClient.PingAsync();

            if (status != null)
                return !status.IsAdmin;
        }

        return false;
    }
}

/*
 * Tests the update check in the main window against a local update server that serves the folder
 * named by EVRILIO_UPDATE_FOLDER. ServeManifest writes or removes the version manifest and the
 * setup file there, and other test classes call it to make sure no update dialog appears. One test
 * follows Update now through the updater and the silent setup run; the other checks that Later
 * snoozes the automatic check while a manual check still asks.
 */
using EvriLio.UI;
using Xunit;

namespace EvriLio.Tests;

/// <summary>
/// The update check against the stand-in update server, which serves EVRILIO_UPDATE_FOLDER.
/// </summary>
public class UpdateTests : MainWindowTestBase
{
    /// <summary>Serves a manifest of that version (null serves none) and the setup stand-in.</summary>
    internal static void ServeManifest(string? version)
    {
        // Without the variable no server folder is configured, so there is nothing to write or
        // remove.
        var folder = Environment.GetEnvironmentVariable("EVRILIO_UPDATE_FOLDER");
        if (folder is null)
            return;

        var manifest = Path.Combine(folder, "paversion.json");
        // The manifest is always removed first, so a null version leaves no update on offer.
        File.Delete(manifest);
        if (version is null)
            return;

        File.Copy(Path.Combine(AppContext.BaseDirectory, "EvriLioSetupStub.exe"), Path.Combine(folder, "setup.exe"), true);
        // The second changelog entry is empty. The changelog assertion below shows that only the
        // first entry appears.
        File.WriteAllText(manifest, $"{{\"version\":\"{version}\",\"setupUrl\":\"https://updates.example/setup.exe\"," +
            "\"changelog\":[{\"title\":\"Faster start\",\"description\":\"Apps open sooner.\"},{\"title\":\"\",\"description\":\"\"}]}");
    }

    /// <summary>
    /// Fails the test with setup instructions when no server folder is configured.
    /// </summary>
    private static void RequireServer() =>
        Assert.True(Environment.GetEnvironmentVariable("EVRILIO_UPDATE_FOLDER") != null,
            "Start stubs/server/start.sh FOLDER and set EVRILIO_UPDATE_FOLDER=FOLDER (the README's test command does).");

    [Fact]
    public void Update_now_starts_the_updater_which_runs_the_setup_and_EvriLio_exits()
    {
        RequireServer();
        ServeManifest("99.0.0");
        var record = Environment.GetEnvironmentVariable("EVRILIO_SETUP_RECORD")!;
        // The record is deleted so that its presence later proves the setup ran during this test.
        File.Delete(record);
        try
        {
            StartMain("", ",\"automaticallyCheckForUpdates\":true");

            var dialog = TestEnvironment.WaitForForm<UpdateDialog>();
            var changelog = Ui(dialog, () => dialog.Controls.Find("richTextBoxChangelog", true)[0].Text);
            // Carriage returns are removed before comparing, so only the bullet and indentation
            // layout is checked.
            Assert.Equal("• Faster start\n  Apps open sooner.", changelog.Replace("\r", "").Trim());
            TestEnvironment.Click(Ui(dialog, () => dialog.Controls.Find("buttonUpdateNow", true)[0]));

            Assert.True(_closed!.Wait(10000), "EvriLio did not exit for the update.");
            Assert.True(TestEnvironment.WaitFor(() => File.Exists(record), 40000), "The updater did not run the setup.");
            // The setup receives silent-install switches, which it writes to the record.
            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", File.ReadAllText(record).Trim());
        }
        finally
        {
            ServeManifest(null);
            // The updater restarts EvriLio from its folder when it is done.
            Thread.Sleep(2000);
            // Any EvriLio process started from the test's build folder is killed by matching its
            // /proc command line. Processes that end or cannot be read are skipped.
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    if (File.ReadAllText($"/proc/{process.Id}/cmdline").Contains(Path.Combine(AppContext.BaseDirectory, "EvriLio.exe")))
                        process.Kill();
                }
                catch
                {
                }
            }
        }
    }

    [Fact]
    public async Task Later_snoozes_a_day_and_the_automatic_check_runs_once_a_day()
    {
        RequireServer();
        ServeManifest("99.0.0");
        var form = StartMain("", ",\"automaticallyCheckForUpdates\":true");

        var dialog = TestEnvironment.WaitForForm<UpdateDialog>();
        TestEnvironment.Click(Ui(dialog, () => dialog.Controls.Find("buttonLater", true)[0]));
        Assert.True(TestEnvironment.WaitFor(() => dialog.IsDisposed));

        var global = EvriLio.Services.SettingsService.LoadOrCreate().GlobalSettings;
        // Later snoozes for about a day, so the snooze time must fall 23 to 25 hours from now.
        Assert.InRange(global.UpdateSnoozeUntilUtc, DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddHours(25));

        // Neither snoozed nor checked within the day: no dialog; a manual check still asks.
        await Ui(form, () => form.CheckForUpdatesAsync(manual: false));
        Assert.Empty(Application.OpenForms.OfType<UpdateDialog>());
        form.BeginInvoke(new Action(() => _ = form.CheckForUpdatesAsync(manual: true)));
        dialog = TestEnvironment.WaitForForm<UpdateDialog>();
        TestEnvironment.Click(Ui(dialog, () => dialog.Controls.Find("buttonLater", true)[0]));
        Assert.True(TestEnvironment.WaitFor(() => dialog.IsDisposed));
    }
}

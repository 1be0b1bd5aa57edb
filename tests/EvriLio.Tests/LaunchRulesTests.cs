/*
 * Checks the rules beneath the cards and the launch queue: what each validation mode demands, how
 * a failure stops a queue, how a damaged settings file is repaired on load, and how the helper
 * pipe client and server work together. Validate builds a real PreloadItemCard on the UI thread,
 * so the card's own TryValidate is what gets checked. The launch tests share TestEnvironment's
 * record of launched programs, so each one clears it first and then reads it to see what really
 * started.
 */
using EvriLio.Core;
using EvriLio.Models;
using EvriLio.Services;
using EvriLio.UI;
using EvriLioHelper.Services;
using Xunit;

namespace EvriLio.Tests;

/// <summary>
/// The rules that adding, editing and launching rest on.
/// </summary>
public class LaunchRulesTests
{
    /// <summary>
    /// Builds the card from the data, validates it on the UI thread and disposes of it there. The
    /// local text carries the message out of the lambda, because a lambda cannot capture an out
    /// parameter.
    /// </summary>
    private static bool Validate(PreloadCardData data, PreloadCardValidationMode mode, out string message)
    {
        string text = "";
        var valid = TestEnvironment.OnUiThread(() =>
        {
            using var card = new PreloadItemCard(data);
            return card.TryValidate(mode, out text);
        });
        message = text;
        return valid;
    }

    [Fact]
    public void Validation_depends_on_the_mode_and_the_kind()
    {
        // This path is never created, so any existence check on it fails while checks of form
        // alone still pass.
        var missing = Path.Combine(TestEnvironment.Root, "missing");
        var app = new PreloadCardData { Kind = PreloadCardKind.App, Name = "App", Path = missing + ".exe" };
        // Apply checks only what the entry says, so a missing file passes. Launch also checks the
        // disk and fails, and the message starts with the card's name.
        Assert.True(Validate(app, PreloadCardValidationMode.Apply, out _));
        Assert.False(Validate(app, PreloadCardValidationMode.Launch, out var message));
        Assert.StartsWith("App: App file was not found", message);

        var folder = new PreloadCardData { Kind = PreloadCardKind.Folder, Name = "Folder", Path = missing };
        Assert.True(Validate(folder, PreloadCardValidationMode.Apply, out _));
        Assert.False(Validate(folder, PreloadCardValidationMode.Test, out message));
        Assert.Contains("Folder was not found", message);

        // /bin/sh exists, so the missing working directory is the only thing left that can fail.
        var workingDirectory = new PreloadCardData { Kind = PreloadCardKind.App, Name = "Sh", Path = "/bin/sh", WorkingDirectory = missing };
        Assert.False(Validate(workingDirectory, PreloadCardValidationMode.Launch, out message));
        Assert.Contains("Working directory was not found", message);

        // The scheme is checked even in Apply mode, so a non-http address is refused before
        // anything touches the disk.
        var site = new PreloadCardData { Kind = PreloadCardKind.Website, Name = "Site", Path = "ftp://example.org" };
        Assert.False(Validate(site, PreloadCardValidationMode.Apply, out message));
        Assert.Contains("http:// or https://", message);

        site.Path = "https://example.org";
        site.BrowserMode = "Custom";
        Assert.False(Validate(site, PreloadCardValidationMode.Apply, out message));
        Assert.Contains("Browser path is required", message);

        // With a browser path set, Apply passes. Launch then requires that file to exist.
        site.BrowserPath = missing;
        Assert.True(Validate(site, PreloadCardValidationMode.Apply, out _));
        Assert.False(Validate(site, PreloadCardValidationMode.Launch, out message));
        Assert.Contains("Browser path was not found", message);

        // A store app id is not a file path, so Launch passes even though nothing with that name
        // exists on disk.
        var store = new PreloadCardData { Kind = PreloadCardKind.StoreApp, Name = "Calc", Path = "Calc!App" };
        Assert.True(Validate(store, PreloadCardValidationMode.Launch, out _));
    }

    [Fact]
    public async Task Without_ContinueIfAppFails_a_failure_stops_the_queue()
    {
        TestEnvironment.ClearLaunched();
        var program = TestEnvironment.MakeRecordingProgram("direct.sh");
        var settings = new PreloadSettings();
        settings.GlobalSettings.ContinueIfAppFails = false;
        // Administrator items start directly, without the helper.
        var profile = new PreloadProfile
        {
            Items =
            [
                new PreloadItem { Name = "Broken", Path = Path.Combine(TestEnvironment.Root, "missing.exe"), RunLevel = "Administrator", Order = 0 },
                new PreloadItem { Name = "Next", Path = program, Arguments = "next", RunLevel = "Administrator", Order = 1 }
            ]
        };
        var messages = new List<string>();

        // The progress callback records each title and message. The whole call is expected to
        // throw, because the first item fails and continuing has been turned off.
        await Assert.ThrowsAnyAsync<Exception>(() => LaunchQueueService.LaunchProfileAsync(settings, profile, p =>
        {
            messages.Add(p.Title + ": " + p.Message);
            return Task.CompletedTask;
        }));

        // Exactly three messages arrive: the queue start, then Broken starting and failing. None
        // arrives for Next.
        Assert.Equal(["Starting Apps...: Starting now...", "Opening Broken: Starting now...", "Opening Broken: Failed."], messages);
        // The pause gives a Next that started by mistake time to write its record before the
        // record is checked for being empty.
        Thread.Sleep(500);
        Assert.Empty(TestEnvironment.Launched());
    }

    [Fact]
    public void Settings_are_repaired_on_load()
    {
        // The written file turns continuing off and sets both the basic settings and the profiles
        // to null.
        Directory.CreateDirectory(SettingsService.AppDataFolder);
        File.WriteAllText(SettingsService.SettingsFilePath,
            "{\"globalSettings\":{\"continueIfAppFails\":false},\"basicSettings\":null,\"profiles\":null}");

        var settings = SettingsService.LoadOrCreate();

        // Loading turns ContinueIfAppFails back on, fills null basic settings with the default
        // profile id and null profiles with an empty list. It then writes the repaired values back
        // to the file.
        Assert.True(settings.GlobalSettings.ContinueIfAppFails);
        Assert.Equal("default", settings.BasicSettings.DefaultProfileId);
        Assert.Empty(settings.Profiles);
        Assert.Contains("\"continueIfAppFails\": true", File.ReadAllText(SettingsService.SettingsFilePath));
    }

    [Fact]
    public async Task Helper_client_pings_and_launches_through_the_real_server()
    {
        TestEnvironment.ClearLaunched();
        var program = TestEnvironment.MakeRecordingProgram("client.sh");
        // The server runs inside this test process, which is why the ping reports this process's
        // id.
        var server = Task.Run(() => HelperPipeServer.RunAsync(CancellationToken.None));
        try
        {
            var status = await HelperPipeClient.PingAsync();
            Assert.NotNull(status);
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, status!.ProcessId);

            // This helper runs as root, so it is elevated and not fit for normal-level launches.
            Assert.True(status.IsAdmin);
            // A helper that is already elevated is not accepted for normal launches, so
            // EnsureHelperAvailableAsync reports false.
            Assert.False(await HelperProcessService.EnsureHelperAvailableAsync());

            await HelperPipeClient.SendLaunchCommandAsync(new PreloadItem { Name = "Client", Path = program, Arguments = "via-pipe" });
            Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Launched().Length > 0));
            // The recording program writes the user and then the arguments, so "root" shows the
            // launch ran as the server's own user.
            Assert.Equal(["root via-pipe"], TestEnvironment.Launched());
        }
        finally
        {
            // Exit is sent in finally so the server stops even when an assertion fails. WhenAny
            // caps the wait at five seconds.
            await HelperPipeClient.SendExitAsync();
            await Task.WhenAny(server, Task.Delay(5000));
        }
    }
}

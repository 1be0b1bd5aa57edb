/*
 * Runs the updater's form and entry point against a small local HTTP server that serves the setup
 * file. RunForm starts UpdaterForm on a UI thread, follows its progress label until the window
 * closes, and returns the last text it read, so success and failure can both be checked. The setup
 * writes its arguments to EVRILIO_SETUP_RECORD, which shows whether it ran. The final test checks
 * that the updater's theme and startup mode come from its own settings file and fall back to
 * defaults when that file is unreadable.
 */
using System.Net;
using System.Reflection;
using EvriLioUpdater;
using Xunit;

namespace EvriLio.Tests;

public class UpdaterTests
{
    /// <summary>
    /// File the setup writes its command-line switches to when it runs.
    /// </summary>
    private static readonly string SetupRecord = Environment.GetEnvironmentVariable("EVRILIO_SETUP_RECORD")!;

    /// <summary>Serves the setup stand-in at /setup.exe and 404 elsewhere, on 127.0.0.1.</summary>
    private sealed class SetupServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }

        public SetupServer()
        {
            // Random.Next excludes its upper bound, so the port falls in the range 20000 to 39999.
            var port = new Random().Next(20000, 40000);
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The setup bytes are read once and sent in full to every request for /setup.exe.
            var setup = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "EvriLioSetupStub.exe"));
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // Closing the listener makes GetContext throw, which ends the loop.
                    try { context = _listener.GetContext(); } catch { return; }
                    if (context.Request.Url!.AbsolutePath == "/setup.exe")
                    {
                        context.Response.ContentLength64 = setup.Length;
                        context.Response.OutputStream.Write(setup, 0, setup.Length);
                    }
                    else
                    {
                        // A 404 lets a missing file fail the download.
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// The label is read on its own thread. Reads that fail once the form is gone are ignored, so
    /// the return value is the last text read successfully.
    /// </summary>
    private static string RunForm(UpdaterLaunchInfo info)
    {
        var ui = TestEnvironment.StartUi(() => new UpdaterForm(info), out var form);
        var label = form.Controls.Find("labelProgress", true)[0];
        var lastText = "";
        TestEnvironment.WaitFor(() =>
        {
            if (ui.IsCompleted)
                return true;
            try { lastText = TestEnvironment.OnUi(label, () => label.Text); } catch { }
            return false;
        }, 30000);
        Assert.True(ui.IsCompleted, "The updater did not close.");
        return lastText;
    }

    [Fact]
    public void Updater_downloads_runs_setup_silently_and_closes()
    {
        File.Delete(SetupRecord);
        using var server = new SetupServer();

        // Temp mode skips the self-copy, so this form downloads and runs the setup itself.
        RunForm(new UpdaterLaunchInfo { IsTempMode = true, SetupUrl = server.Url + "setup.exe", Version = "9.9.9", InstallDir = TestEnvironment.Root });

        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", File.ReadAllText(SetupRecord).Trim());
    }

    [Fact]
    public void Updater_shows_the_failure_then_closes()
    {
        File.Delete(SetupRecord);
        using var server = new SetupServer();

        // The missing file's 404 gives the failure text, and an empty launch info gives the no-URL
        // message. Neither one runs the setup.
        Assert.StartsWith("Failed to update EvriLio.", RunForm(new UpdaterLaunchInfo { SetupUrl = server.Url + "missing.exe" }));
        Assert.Equal("No setup URL was provided to the updater.", RunForm(new UpdaterLaunchInfo()));
        Assert.False(File.Exists(SetupRecord));
    }

    [Fact]
    public void Updater_relaunches_itself_from_the_temp_folder()
    {
        File.Delete(SetupRecord);
        using var server = new SetupServer();
        var entryPoint = typeof(UpdaterForm).Assembly.EntryPoint!;

        // Outside temp mode, the entry point copies the updater into the temp SelfCopy folder,
        // starts that copy and returns.
        TestEnvironment.RunOnUiThread(() => entryPoint.Invoke(null, new object[] { new[] { "--setupUrl=" + server.Url + "setup.exe", "--version=9.9.9" } })).Wait();

        Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "EvriLioUpdater", "SelfCopy", "EvriLioUpdater.exe")));
        // Only the copy started in temp mode shows the window that runs the setup; it then closes.
        Assert.True(TestEnvironment.WaitFor(() => File.Exists(SetupRecord), 40000));
        // The copy is found by its command line and must exit once the setup has run.
        Assert.True(TestEnvironment.WaitFor(() => !System.Diagnostics.Process.GetProcesses().Any(IsTempCopy), 20000));
    }

    private static bool IsTempCopy(System.Diagnostics.Process process)
    {
        try { return File.ReadAllText($"/proc/{process.Id}/cmdline").Contains("SelfCopy"); }
        catch { return false; }
    }

    [Fact]
    public void Theme_comes_from_the_settings_file()
    {
        var settings = UpdaterConfigStore.GetSettingsFilePath();
        Assert.StartsWith(TestEnvironment.Root, settings);
        Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
        try
        {
            // The keys are cased differently, and both values are read back, so loading accepts
            // either casing.
            File.WriteAllText(settings, "{\"theme\":\"Dark\",\"StartupMode\":\"Admin\"}");
            var config = UpdaterConfigStore.LoadOrDefault();
            Assert.Equal(("Dark", "Admin"), (config.Theme, config.StartupMode));

            var backColor = TestEnvironment.OnUiThread(() =>
            {
                using var form = new UpdaterForm(new UpdaterLaunchInfo());
                return form.BackColor;
            });
            Assert.Equal(UpdaterThemeKind.Dark, UpdaterThemeManager.CurrentKind);
            // The dark theme is applied when the form is built, giving this background color.
            Assert.Equal(Color.FromArgb(18, 18, 21), backColor);

            File.WriteAllText(settings, "{ broken");
            config = UpdaterConfigStore.LoadOrDefault();
            // A settings file that cannot be parsed gives the defaults System and Normal.
            Assert.Equal(("System", "Normal"), (config.Theme, config.StartupMode));
        }
        finally
        {
            File.Delete(settings);
        }
    }
}

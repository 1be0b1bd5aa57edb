/*
 * Covers what happens around the launch queue and access to the product: which profiles run at
 * start, the tray, the settings dialog and the startup entries, and the licence and trial checks
 * against the test server. Start builds MainForm directly so a sign-in start can be simulated,
 * while WriteProfiles and Profile write the settings JSON it loads. Dispose clears the served
 * manifest and the licence registry values after every test, so licence and trial state never
 * carries over from one test to the next.
 */
using EvriLio.Services;
using EvriLio.UI;
using EvriLioHelper.Services;
using Microsoft.Win32;
using Xunit;

namespace EvriLio.Tests;

/// <summary>
/// EvriLio's start (queue, tray, settings), updates, licence and trial, against the stand-in
/// update and licence server (stubs/server) where EvriLio talks to a server.
/// </summary>
public class StartAndAccessTests : MainWindowTestBase
{
    /// <summary>
    /// Per-user Run key where the startup entries are written.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Items at administrator level start directly, without the helper. Their arguments equal their
    /// name, so the record shows which profile ran.
    /// </summary>
    private static string Direct(string name, string program, string extra = "") =>
        Item(name, "App", program, 0, $",\"runLevel\":\"Administrator\",\"arguments\":\"{name}\"{extra}");

    /// <summary>
    /// Turns off automatic update checks, makes the close button exit, and makes "manual" the
    /// default profile. global must start with a comma because it is appended after the last field.
    /// </summary>
    private static void WriteProfiles(string global, string profiles) =>
        File.WriteAllText(SettingsService.SettingsFilePath,
            $"{{\"globalSettings\":{{\"automaticallyCheckForUpdates\":false,\"closeButtonAction\":\"Exit\"{global}}}," +
            $"\"basicSettings\":{{\"defaultProfileId\":\"manual\"}},\"profiles\":[{profiles}]}}");

    private static string Profile(string id, bool atSignIn, string items) =>
        $"{{\"id\":\"{id}\",\"name\":\"{id}\",\"startAfterWindowsLogin\":{atSignIn.ToString().ToLowerInvariant()},\"items\":[{items}]}}";

    /// <summary>
    /// _closed completes when the UI thread that owns the form finishes. That is how the tests
    /// detect an exit.
    /// </summary>
    private MainForm Start(bool startedAtSignIn)
    {
        _closed = TestEnvironment.StartUi(() => new MainForm(SettingsService.LoadOrCreate(), startedAtSignIn), out var form);
        return _form = (MainForm)form;
    }

    public override void Dispose()
    {
        base.Dispose();
        UpdateTests.ServeManifest(null);
        // Every value under the licence key is removed, whether it was activated data, a verify
        // time or a tampered value.
        using var license = Registry.CurrentUser.CreateSubKey(@"Software\lorrovo");
        foreach (var name in license.GetValueNames())
            license.DeleteValue(name);
    }

    [Fact]
    public void At_sign_in_the_startup_profiles_run_then_a_notification_and_the_exit()
    {
        Directory.CreateDirectory(SettingsService.AppDataFolder);
        var program = TestEnvironment.MakeRecordingProgram("start.sh");
        // Notifications on failure and on success, exit after the queue, and a wait of zero
        // minutes before exiting.
        WriteProfiles(",\"showNotificationWhenQueueFinishes\":true,\"showNotificationOnlyOnFailure\":false,\"exitAfterQueueFinished\":true,\"exitWaitMinutes\":0",
            Profile("signin", true, Direct("signin", program)) + "," + Profile("manual", false, Direct("manual", program)));

        Start(startedAtSignIn: true);

        // The test waits for the bubble that reports every app launched.
        var note = TestEnvironment.WaitForForm<LaunchStatusBubble>(b => Ui(b, () => TestEnvironment.Field<Label>(b, "_messageLabel").Text) == "All apps were launched.");
        Assert.True(_closed!.Wait(20000), "EvriLio did not exit after the queue.");
        // Only the sign-in profile ran, even though "manual" is the default profile.
        Assert.Equal(["root signin"], TestEnvironment.Launched());
    }

    [Fact]
    public void A_plain_start_runs_the_default_profile()
    {
        Directory.CreateDirectory(SettingsService.AppDataFolder);
        var program = TestEnvironment.MakeRecordingProgram("start.sh");
        WriteProfiles("", Profile("signin", true, Direct("signin", program)) + "," + Profile("manual", false, Direct("manual", program)));

        // A start that is not at sign-in runs the default profile, "manual", and not the sign-in
        // one.
        Start(startedAtSignIn: false);

        Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Launched().Length > 0));
        // The pause lets a wrongly started sign-in item show up before the record is compared.
        Thread.Sleep(1000);
        Assert.Equal(["root manual"], TestEnvironment.Launched());
    }

    [Fact]
    public void Settings_are_saved_and_start_with_Windows_writes_the_startup_route()
    {
        var form = StartMain("");
        var settingsButton = Ui(form, () => form.Controls.Find("settingsButton", true)[0]);

        TestEnvironment.Click(settingsButton);
        var dialog = TestEnvironment.WaitForForm<SettingsForm>();
        // All fields are set in one UI call, which returns the inner up/down control so the key
        // presses below reach it.
        var minutes = Ui(dialog, () =>
        {
            ((SimplerCheckBox)dialog.Controls.Find("StartWithWindows", true)[0]).Checked = true;
            ((SimplerDropDownCombo)dialog.Controls.Find("Theme", true)[0]).SelectedItem = "Light";
            var numeric = (SimplerNumericUpDown)dialog.Controls.Find("ExitWaitMinutes", true)[0];
            // With a step of 0.5, the two Up presses make 7 + 0.5 + 0.5 = 8, and 8 is what gets
            // saved.
            numeric.Increment = 0.5m;
            numeric.Value = 7;
            return numeric.Controls[0];
        });
        // Two half steps with the up arrow make a whole minute.
        TestEnvironment.PressKey(minutes, Keys.Up);
        TestEnvironment.PressKey(minutes, Keys.Up);
        TestEnvironment.Click(Ui(dialog, () => dialog.Controls.Find("saveButton", true)[0]));
        Assert.True(TestEnvironment.WaitFor(() => dialog.IsDisposed));

        var saved = SettingsService.LoadOrCreate();
        Assert.Equal(("Light", true, 8), (saved.Theme, saved.GlobalSettings.StartWithWindows, saved.GlobalSettings.ExitWaitMinutes));
        Assert.Equal(PreloadThemeKind.Light, PreloadThemeManager.CurrentKind);
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey)!)
        {
            // In normal mode the main executable is written quoted and followed by --startup.
            Assert.Equal($"\"{Application.ExecutablePath}\" --startup", run.GetValue("EvriLio"));
        }

        // Admin: the helper's Run value plus the elevated logon task, and no main Run value.
        StartupService.ApplyStartupSettings(true, "Admin");
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey)!)
        {
            Assert.Null(run.GetValue("EvriLio"));
            Assert.EndsWith("EvriLioHelper.exe\" --helper", (string)run.GetValue("EvriLioHelper")!);
        }
        var shellLog = File.ReadAllText(Environment.GetEnvironmentVariable("EVRILIO_SHELL_LOG")!);
        Assert.Contains("Register-ScheduledTask -TaskName $TaskName", shellLog);
        // The elevated script comes on the command line, not from a file that others could rewrite.
        Assert.DoesNotContain("-File", shellLog);

        // Turning start with Windows off removes every value under the Run key.
        StartupService.ApplyStartupSettings(false, "Admin");
        using (var run = Registry.CurrentUser.OpenSubKey(RunKey)!)
        {
            Assert.Empty(run.GetValueNames());
        }
    }

    [Fact]
    public async Task The_close_button_hides_to_the_tray_and_Exit_closes_the_helper_too()
    {
        // An in-process helper server, so the test can see whether Exit stops it.
        var helper = Task.Run(() => HelperPipeServer.RunAsync(CancellationToken.None));
        var form = StartMain("", ",\"closeButtonAction\":\"MinimizeToTray\"");

        // With MinimizeToTray set, Close only hides the window and the UI thread keeps running.
        Ui(form, () => { form.Close(); return 0; });
        Assert.False(Ui(form, () => form.Visible));
        Assert.False(_closed!.IsCompleted);

        var tray = TestEnvironment.Field<ContextMenuStrip>(form, "_trayMenu");
        // The first tray item shows the window again.
        Ui(form, () => { tray.Items[0].PerformClick(); return 0; });
        Assert.True(Ui(form, () => form.Visible));

        form.BeginInvoke(new Action(() => tray.Items[2].PerformClick()));
        Assert.True(_closed.Wait(10000));
        // The helper task finishing within five seconds shows that Exit also stopped the helper.
        Assert.Same(helper, await Task.WhenAny(helper, Task.Delay(5000)));
    }

    [Fact]
    public void Activation_is_refused_by_the_server_and_limited_to_five_tries_a_day()
    {
        var form = StartMain("");
        var activate = Ui(form, () => form.Controls.Find("activateButton", true)[0]);

        // Opens the activation dialog, enters a key, submits it and returns the text of the
        // message box that follows.
        string TryKey()
        {
            TestEnvironment.Click(activate);
            var keyDialog = TestEnvironment.WaitForForm<Form>(f => f.Text == "Activate EvriLio");
            Ui(keyDialog, () => keyDialog.Controls.Find("licenseKeyBox", false)[0].Text = "abcde-12345-fghij");
            TestEnvironment.Click(Ui(keyDialog, () => keyDialog.Controls.Find("activateKeyButton", false)[0]));
            return AnswerDialog("buttonOK");
        }

        Assert.Equal("Invalid or inactive license key", TryKey());
        // Four more tries make five in all for the day.
        for (var attempt = 2; attempt <= 5; attempt++)
            TryKey();

        // The log is read again after the sixth try. Because it has not changed, the sixth try was
        // refused locally without contacting the server.
        var log = File.ReadAllText("/var/lib/evrilio-stub-server/server.log");
        Assert.Equal("Too many activation attempts today. Please try again tomorrow.", TryKey());
        Assert.Equal(log, File.ReadAllText("/var/lib/evrilio-stub-server/server.log"));
        Assert.StartsWith("Trial:", Ui(form, () => form.Controls.Find("statusLabel", true)[0].Text));
    }

    [Fact]
    public void A_due_revalidation_that_the_server_refuses_deactivates_the_licence()
    {
        // An activated licence bound to this machine's hardware id, last verified 31 days ago, so
        // a check is due when the window starts.
        LicenseRegistry.WriteActivatedLicense("ABCDE-12345-FGHIJ", HardwareId.GetHwId());
        Assert.True(ProductAccessService.GetCurrentState().IsActivated);
        LicenseRegistry.WriteLastVerify(DateTime.UtcNow.AddDays(-31));

        var form = StartMain("");

        Assert.Equal("Invalid or inactive license key", AnswerDialog("buttonOK"));
        Assert.StartsWith("Trial:", Ui(form, () => form.Controls.Find("statusLabel", true)[0].Text));
        // Once the server refuses it, the licence is removed and the window falls back to the
        // trial.
        Assert.False(LicenseRegistry.TryGetValidActivatedLicense(out _));
    }

    [Fact]
    public void Changed_trial_data_blocks_launching_settings_and_cards()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\lorrovo"))
            key.SetValue("state", "changed-by-hand");
        var program = TestEnvironment.MakeRecordingProgram("app.sh");

        var form = StartMain(Item("Tool", "App", program, 0));

        // The status text can be followed by more details after '•', so only the part before it is
        // compared.
        Assert.Equal("Trial information is invalid. Activate EvriLio to continue.", Ui(form, () => form.Controls.Find("statusLabel", true)[0].Text).Split('•')[0].Trim());
        Assert.False(Ui(form, () => form.CardList.Enabled));

        // Launching and opening settings each show the same refusal, and nothing is launched.
        form.BeginInvoke(new Action(() => _ = form.LaunchNowAsync()));
        Assert.Equal("EvriLio trial information is invalid or was changed.", AnswerDialog("buttonOK"));
        TestEnvironment.Click(Ui(form, () => form.Controls.Find("settingsButton", true)[0]));
        Assert.Equal("EvriLio trial information is invalid or was changed.", AnswerDialog("buttonOK"));
        Assert.Empty(TestEnvironment.Launched());
    }
}

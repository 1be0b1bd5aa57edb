/*
 * Drives the real main window from start to launch. Each test starts EvriLio either through the
 * assembly's entry point or through MainWindowTestBase's StartMain, using settings JSON built with
 * Item. Controls are read and changed through Ui, which runs the code on the control's thread, and
 * private members are reached by name through TestEnvironment.Field. Anything that opens a modal
 * dialog is queued with BeginInvoke, so the test thread stays free to wait for the dialog and
 * answer it with AnswerDialog. Launches are checked through the recording program's "user
 * arguments" lines.
 */
using EvriLio.Core;
using EvriLio.Services;
using EvriLio.UI;
using Xunit;

namespace EvriLio.Tests;

/// <summary>
/// EvriLio's start, its cards, Apply and the launches, as Program and the main window join them.
/// </summary>
public class MainWindowTests : MainWindowTestBase
{
    [Fact]
    public void Start_repairs_broken_settings_and_shows_the_status_and_the_profile()
    {
        Directory.CreateDirectory(SettingsService.AppDataFolder);
        // A file that cannot be parsed starts the repair path. Backups left by earlier runs are
        // deleted so the Single check below counts only this run's backup.
        File.WriteAllText(SettingsService.SettingsFilePath, "{ not json");
        foreach (var old in Directory.GetFiles(SettingsService.AppDataFolder, "*.broken_*"))
            File.Delete(old);
        // With no manifest served, no update dialog appears to get in the way of the window.
        UpdateTests.ServeManifest(null);

        var entryPoint = typeof(MainForm).Assembly.EntryPoint!;
        // The entry point runs on its own UI thread. The run task completes only when EvriLio's
        // message loop ends.
        var run = TestEnvironment.RunOnUiThread(() => entryPoint.Invoke(null, [new string[0]]));
        var form = TestEnvironment.WaitForForm<MainForm>();

        // The unreadable file is kept once as a .broken_ backup, and a new file with the default
        // profile replaces it.
        Assert.Single(Directory.GetFiles(SettingsService.AppDataFolder, "evrilio_settings.json.broken_*"));
        Assert.Contains("\"id\": \"default\"", File.ReadAllText(SettingsService.SettingsFilePath));
        // A fresh install with no licence data shows the full trial.
        Assert.StartsWith("Trial: 15 days left", Ui(form, () => form.Controls.Find("statusLabel", true)[0].Text));
        Assert.Empty(Ui(form, () => form.CardList.Cards.ToList()));

        // The close button only hides to the tray by default: the tray menu's Exit closes it.
        Ui(form, () => { TestEnvironment.Field<ContextMenuStrip>(form, "_trayMenu").Items[2].PerformClick(); return 0; });
        // The entry point returns within ten seconds of Exit, which shows the process would end.
        Assert.True(run.Wait(10000));
    }

    [Fact]
    public void Add_offers_installed_and_store_apps_and_a_new_website()
    {
        var apps = Path.Combine(TestEnvironment.Root, "start_apps.txt");
        // EVRILIO_START_APPS points the installed-apps list at this file instead of a live
        // listing. It holds a header, a dashed line and two entries.
        File.WriteAllText(apps, "Name       AppID\n----       -----\nCalculator Microsoft.WindowsCalculator_8wekyb3d8bbwe!App\nNot a store app C:\\Tools\\tool.exe\n");
        Environment.SetEnvironmentVariable("EVRILIO_START_APPS", apps);
        var form = StartMain("");
        var addMenu = TestEnvironment.Field<ContextMenuStrip>(form, "_addMenu");

        // The Add dialog is modal, so a blocking Ui call would not return until the dialog closed.
        // BeginInvoke queues the click instead.
        form.BeginInvoke(new Action(() => addMenu.Items[0].PerformClick()));
        var dialog = TestEnvironment.WaitForForm<Form>(f => f.Text == "Add Installed App");
        var list = Ui(dialog, () => dialog.Controls[0]);
        // The list fills in the background, so the test waits until an entry is selected before
        // pressing Enter to add it.
        Assert.True(TestEnvironment.WaitFor(() => Ui(list, () => list.GetType().GetProperty("SelectedApp")!.GetValue(list) != null)));
        TestEnvironment.PressKey(list, Keys.Enter);
        Assert.True(TestEnvironment.WaitFor(() => dialog.IsDisposed));

        // The third menu item adds a website card directly, with no dialog.
        Ui(form, () => { addMenu.Items[2].PerformClick(); return 0; });

        var cards = Cards();
        Assert.Equal(2, cards.Count);
        Assert.Equal((PreloadCardKind.StoreApp, "Calculator", "Microsoft.WindowsCalculator_8wekyb3d8bbwe!App"),
            (cards[0].Data.Kind, cards[0].Data.Name, cards[0].Data.Path));
        Assert.Equal(PreloadCardKind.Website, cards[1].Data.Kind);
        // A new website card opens expanded and has DoNotLaunchIfAlreadyRunning turned on.
        Assert.True(cards[1].Expanded);
        Assert.True(cards[1].Data.DoNotLaunchIfAlreadyRunning);
    }

    [Fact]
    public void Cards_move_disable_and_delete_and_a_blank_name_is_refused()
    {
        var program = TestEnvironment.MakeRecordingProgram("app.sh");
        // Two cards, A at order 0 and B at order 1, both pointing at the same recording program.
        var form = StartMain(Item("A", "App", program, 0) + "," + Item("B", "App", program, 1));
        var cards = Cards();

        // cards was read before the move, so cards[1] is still B. Moving it up makes the order B,
        // A, and cards[0] still refers to A.
        ClickMenu(cards[1], "_moveUpItem");
        Assert.Equal(["B", "A"], Cards().Select(c => c.Data.Name));

        // This toggles A, which is now shown second.
        ClickMenu(cards[0], "_toggleEnabledItem");
        Assert.False(Ui(form, () => cards[0].Data.Enabled));

        // A copy of the saved file, to prove that a refused Apply writes nothing.
        var saved = File.ReadAllText(SettingsService.SettingsFilePath);
        // A name made only of a space counts as blank.
        Ui(form, () => { TestEnvironment.Field<TextBox>(cards[1], "_nameBox").Text = " "; return 0; });
        // ApplyChanges shows a modal error, so it is queued rather than awaited.
        form.BeginInvoke(new Action(() => form.ApplyChanges()));
        Assert.Equal("Name is required.", AnswerDialog("buttonOK"));
        Assert.Equal(saved, File.ReadAllText(SettingsService.SettingsFilePath));
        // The card that failed validation is expanded so its error can be seen.
        Assert.True(cards[1].Expanded);

        // Deleting A asks for confirmation first. The card left behind is the same B instance, not
        // a rebuilt one.
        ClickMenu(cards[0], "_deleteItem");
        Assert.StartsWith("Delete A?", AnswerDialog("buttonYes"));
        Assert.True(TestEnvironment.WaitFor(() => Cards().Count == 1));
        Assert.Same(cards[1], Cards()[0]);
    }

    [Fact]
    public void Apply_saves_the_cards_in_their_order_and_they_come_back()
    {
        var program = TestEnvironment.MakeRecordingProgram("app.sh");
        // Cards are shown sorted by Order, so First (2) comes before Second (5).
        var form = StartMain(Item("Second", "App", program, 5) + "," + Item("First", "App", program, 2));

        // Moving Second up gives Second, First. Apply then numbers the items from 0, so Second
        // gets 0 and First gets 1.
        ClickMenu(Cards()[1], "_moveUpItem");
        Ui(form, () => { TestEnvironment.Field<TextBox>(Cards()[0], "_argumentsBox").Text = "--fast"; return 0; });
        Assert.True(Ui(form, () => form.ApplyChanges()));

        var settings = SettingsService.LoadOrCreate();
        Assert.Equal([("Second", 0, "--fast"), ("First", 1, "")],
            settings.Profiles[0].Items.Select(i => (i.Name, i.Order, i.Arguments)));

        // A new window built from the saved file shows the same order.
        Dispose();
        StartMain();
        Assert.Equal(["Second", "First"], Cards().Select(c => c.Data.Name));
    }

    [Fact]
    public void Test_launch_counts_down_and_launches_through_the_helper_at_normal_level()
    {
        var program = TestEnvironment.MakeRecordingProgram("app.sh");
        StartMain(Item("Tool", "App", program, 0, ",\"arguments\":\"tested\""));

        // Test launches this one card. The "nobody" in the record below shows it went through the
        // helper at normal level, not as root.
        TestEnvironment.Click(TestEnvironment.Field<Control>(Cards()[0], "_testButton"));
        var bubble = TestEnvironment.WaitForForm<LaunchStatusBubble>();

        Assert.True(TestEnvironment.WaitFor(() => TestEnvironment.Launched().Length > 0, 30000));
        Assert.Equal(["nobody tested"], TestEnvironment.Launched());
        // The bubble ends with the launched message once the countdown is over.
        Assert.True(TestEnvironment.WaitFor(() => Ui(bubble, () => TestEnvironment.Field<Label>(bubble, "_messageLabel").Text) == "Tool launched."));
    }

    [Fact]
    public void Closing_the_test_bubble_during_the_countdown_launches_nothing()
    {
        var program = TestEnvironment.MakeRecordingProgram("app.sh");
        // A three-second delay leaves a countdown that can be cancelled.
        StartMain(Item("Tool", "App", program, 0, ",\"delaySeconds\":3"));

        TestEnvironment.Click(TestEnvironment.Field<Control>(Cards()[0], "_testButton"));
        var bubble = TestEnvironment.WaitForForm<LaunchStatusBubble>();
        TestEnvironment.Click(Ui(bubble, () => TestEnvironment.Field<Control>(bubble, "_closeButton")));

        Assert.True(TestEnvironment.WaitFor(() => bubble.IsDisposed, 5000));
        // Four seconds outlasts the three-second delay, so a launch that was not cancelled would
        // have been recorded by now.
        Thread.Sleep(4000);
        Assert.Empty(TestEnvironment.Launched());
    }

    [Fact]
    public void Launch_now_skips_what_runs_and_goes_on_after_a_failure()
    {
        var program = TestEnvironment.MakeRecordingProgram("app.sh");
        var notProgram = Path.Combine(TestEnvironment.Shared, "notes.txt");
        File.WriteAllText(notProgram, "not a program");
        // A real sleep process lets the processName check on the first card find it already
        // running.
        using var running = System.Diagnostics.Process.Start("sleep", "60")!;
        try
        {
            var form = StartMain(string.Join(",",
                Item("Running", "App", program, 0, ",\"processName\":\"sleep\",\"doNotLaunchIfAlreadyRunning\":true,\"arguments\":\"running\""),
                Item("Broken", "App", notProgram, 1, ",\"runLevel\":\"Administrator\""),
                Item("Last", "App", program, 2, ",\"arguments\":\"last\"")));

            // Running is skipped because sleep is running. Broken is a text file started at
            // administrator level, so it fails and is reported. Last still launches, so only
            // "nobody last" is recorded.
            var launch = Ui(form, () => form.LaunchNowAsync());
            Assert.StartsWith("Failed to launch:\n\nBroken", AnswerDialog("buttonOK"));
            Assert.True(TestEnvironment.WaitFor(() => launch.IsCompleted, 30000));

            Assert.Equal(["nobody last"], TestEnvironment.Launched());
        }
        finally
        {
            // The sleep process is killed even when an assertion fails.
            running.Kill();
        }
    }
}

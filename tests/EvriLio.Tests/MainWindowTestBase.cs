using EvriLio.Services;
using EvriLio.UI;
using Xunit;

namespace EvriLio.Tests;

/// <summary>
/// Starts EvriLio's main window on the UI thread from a settings file, and drives it. Run as root,
/// EvriLio counts as elevated, so items at Normal level go through the helper, which the explorer
/// stand-in starts as the user nobody.
/// </summary>
public abstract class MainWindowTestBase : IDisposable
{
    protected MainForm? _form;
    protected Task? _closed;

    protected MainWindowTestBase()
    {
        TestEnvironment.ClearLaunched();
    }

    public virtual void Dispose()
    {
        if (_form != null && !_form.IsDisposed)
        {
            // A dialog that a failed test left open would hold the UI thread: it is closed first.
            TestEnvironment.OnUi(_form, () =>
            {
                foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != _form).ToList())
                    open.Close();
                return 0;
            });

            TestEnvironment.OnUi(_form, () => { _form.Close(); return 0; });
            _closed!.Wait(10000);
        }

        // A helper that a launch started is asked to leave, so the next test starts clean.
        if (HelperPipeClient.SendExitAsync().GetAwaiter().GetResult())
            TestEnvironment.WaitFor(() => HelperPipeClient.PingAsync().GetAwaiter().GetResult() == null, 5000);
    }

    internal static string Item(string name, string type, string path, int order, string extra = "") =>
        $"{{\"name\":\"{name}\",\"itemType\":\"{type}\",\"path\":\"{path}\",\"order\":{order},\"delaySeconds\":0{extra}}}";

    internal static void WriteSettings(string items, string global = "")
    {
        Directory.CreateDirectory(SettingsService.AppDataFolder);
        File.WriteAllText(SettingsService.SettingsFilePath,
            $"{{\"theme\":\"Dark\",\"globalSettings\":{{\"runQueueOnAppStart\":false,\"automaticallyCheckForUpdates\":false,\"closeButtonAction\":\"Exit\"{global}}}," +
            $"\"profiles\":[{{\"id\":\"default\",\"name\":\"Default\",\"startDelaySeconds\":0,\"items\":[{items}]}}]}}");
    }

    protected MainForm StartMain(string items, string global = "")
    {
        WriteSettings(items, global);
        return StartMain();
    }

    protected MainForm StartMain()
    {
        _closed = TestEnvironment.StartUi(() => new MainForm(SettingsService.LoadOrCreate(), false), out var form);
        return _form = (MainForm)form;
    }

    protected List<PreloadItemCard> Cards() => TestEnvironment.OnUi(_form!, () => _form!.CardList.Cards.ToList());

    protected static T Ui<T>(Control control, Func<T> work) => TestEnvironment.OnUi(control, work);

    protected void ClickMenu(PreloadItemCard card, string itemField)
    {
        var menu = TestEnvironment.Field<ContextMenuStrip>(_form!.CardList, "_cardMenu");
        TestEnvironment.Click(TestEnvironment.Field<Control>(card, "_menuButton"));
        TestEnvironment.WaitFor(() => Ui(_form, () => menu.Visible), 3000);
        // Not waited for: Delete opens a modal confirmation.
        _form.BeginInvoke(new Action(() =>
        {
            menu.Close();
            TestEnvironment.Field<ToolStripMenuItem>(_form.CardList, itemField).PerformClick();
        }));
    }

    /// <summary>Waits for PreloadMessageBox's dialog, reads its message and clicks a button.</summary>
    internal static string AnswerDialog(string button)
    {
        var dialog = TestEnvironment.WaitForForm<PreloadDialogForm>();
        var message = Ui(dialog, () => dialog.Controls.Find("labelMessage", false)[0].Text);
        TestEnvironment.Click(Ui(dialog, () => dialog.Controls.Find(button, false)[0]));
        Assert.True(TestEnvironment.WaitFor(() => dialog.IsDisposed || !dialog.Visible, 5000));
        return message;
    }

}

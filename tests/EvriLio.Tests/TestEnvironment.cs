using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvriLio.Tests;

/// <summary>
/// Points every file and registry value the programs write at a temp folder, and runs forms on
/// a UI thread of their own.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "EvriLioTests_" + Guid.NewGuid().ToString("N"));

    public static string DataFolder => Path.Combine(Root, "data", "EvriLio");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);

        // test.runsettings gives the tests their own home, where Mono keeps the user's registry;
        // each run starts with an empty one.
        var home = Environment.GetEnvironmentVariable("HOME") ?? "";
        Assert.StartsWith("/tmp/evrilio-test-home", home);
        if (Directory.Exists(Path.Combine(home, ".mono")))
            Directory.Delete(Path.Combine(home, ".mono"), true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("EVRILIO_SETUP_RECORD", Path.Combine(Root, "setup_args.txt"));
        Environment.SetEnvironmentVariable("EVRILIO_SHELL_LOG", Path.Combine(Root, "shell.log"));

        // The Windows shell stand-ins (stubs/shell) come first on PATH.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "shell")))
            folder = folder.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(folder.FullName, "stubs", "shell") + ":" + Environment.GetEnvironmentVariable("PATH"));

        // Windows always has the Run key that StartupService opens; a new Mono registry does not.
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!.Dispose();

        // A folder that programs started at normal user level (nobody) can write to.
        Directory.CreateDirectory(Shared);
        System.Diagnostics.Process.Start("chmod", $"777 \"{Shared}\"")!.WaitForExit();
    }

    public static string Shared => Path.Combine(Root, "shared");

    /// <summary>
    /// A program that appends "user arguments" to Shared/launched.txt.
    /// </summary>
    public static string MakeRecordingProgram(string name)
    {
        var path = Path.Combine(Shared, name);
        File.WriteAllText(path, "#!/bin/sh\necho \"$(id -un) $*\" >> \"" + Path.Combine(Shared, "launched.txt") + "\"\n");
        System.Diagnostics.Process.Start("chmod", $"755 \"{path}\"")!.WaitForExit();
        return path;
    }

    public static string[] Launched()
    {
        var path = Path.Combine(Shared, "launched.txt");
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    public static void ClearLaunched() => File.Delete(Path.Combine(Shared, "launched.txt"));

    /// <summary>A private field of a control or form.</summary>
    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>Clicks a control (its OnClick, as a mouse or key click raises it) on the UI thread, without waiting.</summary>
    public static void Click(Control control) =>
        control.BeginInvoke(new Action(() => Protected(control, "OnClick", EventArgs.Empty)));

    /// <summary>Presses a key on a control on the UI thread, without waiting.</summary>
    public static void PressKey(Control control, Keys key) =>
        control.BeginInvoke(new Action(() => Protected(control, "OnKeyDown", new KeyEventArgs(key))));

    private static void Protected(Control control, string method, EventArgs args) =>
        typeof(Control).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(control, [args]);

    /// <summary>Waits for an open form of the UI thread, such as a modal dialog, and returns it.</summary>
    public static T WaitForForm<T>(Func<T, bool>? match = null) where T : Form
    {
        T? found = null;
        Assert.True(WaitFor(() =>
        {
            found = Application.OpenForms.OfType<T>().FirstOrDefault(f => match?.Invoke(f) ?? true);
            return found != null;
        }), typeof(T).Name + " did not open.");
        return found!;
    }

    // Mono's WinForms marshals async continuations to the first thread that made a control, so
    // every form of the test run lives on this one thread.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = new();
    private static readonly Thread UiThread = StartUiThread();

    private static Thread StartUiThread()
    {
        var thread = new Thread(() =>
        {
            foreach (var work in UiWork.GetConsumingEnumerable())
                work();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return thread;
    }

    /// <summary>Queues work on the UI thread; the task ends with it.</summary>
    public static Task RunOnUiThread(Action work)
    {
        var done = new TaskCompletionSource<bool>();
        UiWork.Add(() =>
        {
            try { work(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    /// <summary>Runs work on the UI thread while no form's message loop runs there.</summary>
    public static T OnUiThread<T>(Func<T> work)
    {
        T result = default!;
        RunOnUiThread(() => result = work()).GetAwaiter().GetResult();
        return result;
    }

    /// <summary>Runs the form's message loop on the UI thread; the task ends when the loop ends.</summary>
    public static Task StartUi(Func<Form> createForm, out Form form)
    {
        Form? created = null;
        var shown = new ManualResetEventSlim();
        var closed = RunOnUiThread(() =>
        {
            try
            {
                created = createForm();
                created.Shown += (_, _) => shown.Set();
                Application.Run(created);
            }
            finally
            {
                shown.Set();
            }
        });
        Assert.True(shown.Wait(TimeSpan.FromSeconds(20)), "The form was not shown.");
        if (created is null)
            closed.GetAwaiter().GetResult();
        form = created!;
        return closed;
    }

    /// <summary>Reads or changes a shown form's controls on the UI thread.</summary>
    public static T OnUi<T>(Control control, Func<T> work) => (T)control.Invoke(work);

    /// <summary>Polls until the condition holds or the timeout passes.</summary>
    public static bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            if (condition())
                return true;
            Thread.Sleep(100);
        }
        return condition();
    }
}

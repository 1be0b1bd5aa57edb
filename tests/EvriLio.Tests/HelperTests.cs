using System.IO.Pipes;
using System.Text;
using EvriLioHelper.Services;
using Xunit;

namespace EvriLio.Tests;

public class HelperTests
{
    // Mono has no user SID, so the helper's pipe falls back to "unknown".
    private const string PipeName = "EvriLio_Helper_unknown";

    private static string Secret()
    {
        var path = Path.Combine(TestEnvironment.DataFolder, "pipe_secret.txt");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(TestEnvironment.DataFolder);
            File.WriteAllText(path, Guid.NewGuid().ToString("N"));
        }
        return File.ReadAllText(path).Trim();
    }

    internal static string Send(string line)
    {
        // The server makes a new pipe after each answer; a client that meets the old one in
        // that moment is reset and tries again.
        for (var attempt = 1; ; attempt++)
        {
            try { return SendOnce(line); }
            catch (IOException) when (attempt < 5) { Thread.Sleep(200); }
        }
    }

    private static string SendOnce(string line)
    {
        using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
        client.Connect(10000);
        using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
        using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
        writer.WriteLine(line);
        return reader.ReadLine() ?? "";
    }

    private static string Command(string type, string secret, string extra = "") =>
        $"{{\"commandType\":\"{type}\",\"secret\":\"{secret}\"{extra}}}";

    [Fact]
    public async Task Ping_answers_status_and_rejects_bad_secret_empty_line_and_unknown_command()
    {
        var server = Task.Run(() => HelperPipeServer.RunAsync(CancellationToken.None));
        try
        {
            var ping = Send(Command("Ping", Secret()));
            Assert.Contains("\"status\":\"OK\"", ping);
            Assert.Contains("\"isAdmin\":", ping);
            Assert.Contains($"\"processId\":{System.Diagnostics.Process.GetCurrentProcess().Id}", ping);

            Assert.Equal("ERROR", Send(Command("Ping", "wrong")));
            Assert.Equal("ERROR", Send(""));
            Assert.Equal("ERROR", Send(Command("Dance", Secret())));
        }
        finally
        {
            // Under Mono a waiting pipe does not see the cancellation: Exit ends the server.
            Send(Command("Exit", Secret()));
            Assert.Same(server, await Task.WhenAny(server, Task.Delay(5000)));
        }
    }

    [Fact]
    public async Task Launch_starts_the_program_with_its_arguments()
    {
        var marker = Path.Combine(TestEnvironment.Root, "launched.txt");
        var script = Path.Combine(TestEnvironment.Root, "app.sh");
        File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > \"" + marker + "\"\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{script}\"")!.WaitForExit();

        var server = Task.Run(() => HelperPipeServer.RunAsync(CancellationToken.None));
        try
        {
            var answer = Send(Command("Launch", Secret(),
                $",\"name\":\"App\",\"itemType\":\"App\",\"path\":\"{script}\",\"arguments\":\"hello\",\"launchMode\":\"Normal\""));

            Assert.Equal("OK", answer);
            Assert.True(TestEnvironment.WaitFor(() => File.Exists(marker) && File.ReadAllText(marker).Trim() == "hello"));
        }
        finally
        {
            // Under Mono a waiting pipe does not see the cancellation: Exit ends the server.
            Send(Command("Exit", Secret()));
            Assert.Same(server, await Task.WhenAny(server, Task.Delay(5000)));
        }
    }

    [Fact]
    public void Helper_serves_until_Exit()
    {
        // Its own process: Mono's WinForms posts the exit to the first message loop of a process.
        var helper = System.Diagnostics.Process.Start("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "EvriLioHelper.exe")}\"")!;
        try
        {
            Assert.Contains($"\"processId\":{helper.Id}", Send(Command("Ping", Secret())));
            Assert.Equal("OK", Send(Command("Exit", Secret())));
            Assert.True(helper.WaitForExit(10000), "The helper did not close after Exit.");
        }
        finally
        {
            if (!helper.HasExited)
                helper.Kill();
        }
    }

    [Fact]
    public void A_second_helper_returns_at_once()
    {
        using var firstInstance = new Mutex(true, @"Local\EvriLioHelper_unknown");
        var entryPoint = typeof(HelperPipeServer).Assembly.EntryPoint!;

        var second = new Thread(() => entryPoint.Invoke(null, null));
        second.Start();

        Assert.True(second.Join(5000));
    }
}

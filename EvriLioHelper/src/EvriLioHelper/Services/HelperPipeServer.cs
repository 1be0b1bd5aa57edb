/*
 * Runs a per-user named-pipe server that reads one JSON command line per connection, checks a
 * shared secret kept under local app data, and answers Ping, Launch or Exit. RunAsync loops over
 * connections: it builds a fresh single-instance pipe, waits for a client, reads one line,
 * dispatches it, writes one reply line, then disposes the pipe and starts over. Launch starts
 * websites, Store apps, folders or programs through the shell. For the ForceMinimized mode it
 * hands window minimizing to a background task, so the reply is not held up. Every step is logged
 * to a text file beside the secret, and any exception is logged and followed by a short pause.
 */
using EvriLioHelper.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EvriLioHelper.Services
{
    public static class HelperPipeServer
    {
        /// <summary>
        /// Raised when the named pipe receives an 'Exit' command.
        /// The helper's main loop subscribes to this to close itself.
        /// </summary>
        public static event Action? ExitRequested;

        public static async Task RunAsync(CancellationToken cancellationToken)
        {
            WriteLog($"Helper pipe server started. Pipe: {GetPipeName()}");

            // Cancellation ends the loop only between connections; a cancelled
            // WaitForConnectionAsync throws instead and reaches the catch below.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    WriteLog("Waiting for connection...");

                    using NamedPipeServerStream server = new(
                        GetPipeName(),
                        PipeDirection.InOut,
                        maxNumberOfServerInstances: 1,
                        transmissionMode: PipeTransmissionMode.Byte,
                        options: PipeOptions.Asynchronous,
                        inBufferSize: 0,
                        outBufferSize: 0,
                        pipeSecurity: CreatePipeSecurity());

                    await server.WaitForConnectionAsync(cancellationToken);

                    WriteLog("Client connected.");

                    using StreamReader reader = new(
                        server,
                        encoding: Encoding.UTF8,
                        detectEncodingFromByteOrderMarks: true,
                        bufferSize: 1024,
                        leaveOpen: true);

                    using StreamWriter writer = new(
                        server,
                        encoding: new UTF8Encoding(false),
                        bufferSize: 1024,
                        leaveOpen: true)
                    {
                        AutoFlush = true
                    };

                    // Only the first line is read, so each connection carries exactly one command
                    // and gets exactly one reply.
                    string? message = await reader.ReadLineAsync(cancellationToken);

                    WriteLog($"Received command JSON ({message?.Length ?? 0} chars).");

                    // Every `continue` in this block leaves the using scope, which disposes the
                    // writer, reader and pipe before the next instance is created.
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        await TryWriteResponseAsync(writer, "ERROR");
                        continue;
                    }

                    // Malformed JSON makes Deserialize throw; that is handled by the catch below,
                    // which logs it and writes no reply.
                    HelperCommand? command = JsonSerializer.Deserialize<HelperCommand>(
                        message,
                        JsonOptions);

                    if (command is null)
                    {
                        await TryWriteResponseAsync(writer, "ERROR");
                        continue;
                    }

                    // The secret is checked before any command type is examined, so even Ping
                    // needs it.
                    if (!IsValidSecret(command.Secret))
                    {
                        WriteLog("Invalid secret.");
                        await TryWriteResponseAsync(writer, "ERROR");
                        continue;
                    }

                    if (command.CommandType.Equals("Ping", StringComparison.OrdinalIgnoreCase))
                    {
                        // Serialized with JsonOptions, this goes out as a single line such as
                        // {"isAdmin":true,"processId":1234,"status":"OK"}.
                        HelperPingResponse pingResponse = new()
                        {
                            Status = "OK",
                            IsAdmin = AdminHelper.IsRunningAsAdmin(),
                            ProcessId = Environment.ProcessId
                        };

                        string pingJson = JsonSerializer.Serialize(pingResponse, JsonOptions);

                        WriteLog($"Ping accepted. Sending status: {pingJson}");
                        await TryWriteResponseAsync(writer, pingJson);
                        continue;
                    }

                    if (command.CommandType.Equals("Launch", StringComparison.OrdinalIgnoreCase))
                    {
                        WriteLog($"Launch command accepted: {command.Name}");
                        // Launch returns as soon as the process is started; any force-minimize
                        // work continues in the background after OK is sent.
                        Launch(command);
                        await TryWriteResponseAsync(writer, "OK");
                        continue;
                    }

                    if (command.CommandType.Equals("Exit", StringComparison.OrdinalIgnoreCase))
                    {
                        WriteLog("Exit command accepted. Helper will close.");
                        // The reply is written before ExitRequested is raised, so the client gets
                        // OK before subscribers start shutting the helper down.
                        await TryWriteResponseAsync(writer, "OK");
                        ExitRequested?.Invoke();
                        // break leaves the loop without creating another pipe instance, so later
                        // clients find no server.
                        break;
                    }

                    await TryWriteResponseAsync(writer, "ERROR");
                }
                catch (Exception ex)
                {
                    // This also catches the OperationCanceledException from a cancelled wait.
                    // Task.Delay then throws too, the empty catch swallows it, and the loop
                    // condition ends the server.
                    WriteLog($"Server error: {ex.GetType().Name} | {ex.Message}");

                    try
                    {
                        // The half-second pause stops a fault that repeats on every pass from
                        // spinning the loop.
                        await Task.Delay(500, cancellationToken);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static async Task TryWriteResponseAsync(StreamWriter writer, string response)
        {
            try
            {
                // Each reply is one line, matching the single ReadLine the client is expected to
                // make.
                await writer.WriteLineAsync(response);
                await writer.FlushAsync();
            }
            catch
            {
                // Do not let a broken pipe connection crash the helper.
            }
        }

        /// <summary>
        /// Exceptions from Process.Start are not caught here, so they reach RunAsync's catch and
        /// the client gets no reply line.
        /// </summary>
        private static void Launch(HelperCommand command)
        {
            if (string.IsNullOrWhiteSpace(command.Path))
                return;

            // ============================================================
            // WEBSITES
            // ============================================================
            if (command.ItemType.Equals("Website", StringComparison.OrdinalIgnoreCase))
            {
                // The handle set is captured before anything is started, so it only holds windows
                // that existed before this launch.
                HashSet<nint> existingWindows = WindowHelper.GetVisibleTopLevelWindowHandles();

                Process? websiteProcess = null;

                // A custom browser is used only when one is both selected and given a path;
                // otherwise the URL itself is opened through the shell's default handler.
                if (command.BrowserMode.Equals("Custom", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(command.BrowserPath))
                {
                    websiteProcess = Process.Start(new ProcessStartInfo
                    {
                        FileName = command.BrowserPath,
                        Arguments = QuoteArgument(command.Path),
                        UseShellExecute = true,
                        WindowStyle = command.LaunchMode.Equals("Minimized", StringComparison.OrdinalIgnoreCase) ||
                                      command.LaunchMode.Equals("ForceMinimized", StringComparison.OrdinalIgnoreCase)
                                      ? ProcessWindowStyle.Minimized
                                      : ProcessWindowStyle.Normal
                    });
                }
                else
                {
                    // No process object is kept on this path, so force-minimizing a
                    // default-browser launch relies only on the window snapshot.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = command.Path,
                        UseShellExecute = true
                    })?.Dispose();
                }

                if (ShouldForceMinimize(command))
                {
                    // The background task takes ownership of websiteProcess and disposes it once
                    // the 15-second wait ends; the other branch disposes it at once.
                    _ = Task.Run(async () =>
                    {
                        if (websiteProcess != null)
                        {
                            await WindowHelper.ForceMinimizeProcessWindowAsync(websiteProcess, timeoutMs: 15000);
                            websiteProcess.Dispose();
                        }

                        await WindowHelper.ForceMinimizeNewWindowsAsync(existingWindows, timeoutMs: 15000);
                    });
                }
                else
                {
                    websiteProcess?.Dispose();
                }

                return;
            }

            // ============================================================
            // STORE APPS
            // ============================================================
            if (command.ItemType.Equals("StoreApp", StringComparison.OrdinalIgnoreCase))
            {
                HashSet<nint> existingWindows = WindowHelper.GetVisibleTopLevelWindowHandles();

                // The shell launches the app by ID, e.g. a Path of X!App gives the argument
                // shell:AppsFolder\X!App.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"shell:AppsFolder\\{command.Path}",
                    UseShellExecute = true
                })?.Dispose();

                if (ShouldForceMinimize(command))
                {
                    _ = Task.Run(async () =>
                    {
                        await WindowHelper.ForceMinimizeNewWindowsAsync(existingWindows, timeoutMs: 15000);
                    });
                }

                return;
            }

            // ============================================================
            // FOLDERS
            // ============================================================
            if (command.ItemType.Equals("Folder", StringComparison.OrdinalIgnoreCase))
            {
                HashSet<nint> existingWindows = WindowHelper.GetVisibleTopLevelWindowHandles();

                Process.Start(new ProcessStartInfo
                {
                    FileName = command.Path,
                    UseShellExecute = true
                })?.Dispose();

                if (ShouldForceMinimize(command))
                {
                    _ = Task.Run(async () =>
                    {
                        await WindowHelper.ForceMinimizeNewWindowsAsync(existingWindows, timeoutMs: 15000);
                    });
                }

                return;
            }

            // ============================================================
            // NORMAL PROGRAMS / BATCH FILES / OTHER EXECUTABLES
            // ============================================================

            var psi = new ProcessStartInfo
            {
                FileName = command.Path,
                Arguments = command.Arguments ?? string.Empty,
                UseShellExecute = true
            };

            // A blank working directory is left unset, so the default of ProcessStartInfo applies.
            if (!string.IsNullOrWhiteSpace(command.WorkingDirectory))
            {
                psi.WorkingDirectory = command.WorkingDirectory;
            }

            // Both Minimized and ForceMinimized ask for a minimized first window; only
            // ForceMinimized adds the background task below.
            if (command.LaunchMode.Equals("Minimized", StringComparison.OrdinalIgnoreCase) ||
                command.LaunchMode.Equals("ForceMinimized", StringComparison.OrdinalIgnoreCase))
            {
                psi.WindowStyle = ProcessWindowStyle.Minimized;
            }

            Process? process = Process.Start(psi);

            if (ShouldForceMinimize(command))
            {
                // When no process name is given, it falls back to the file name without extension,
                // e.g. C:\Tools\run.bat gives run.
                string processName = !string.IsNullOrWhiteSpace(command.ProcessName)
                    ? command.ProcessName
                    : Path.GetFileNameWithoutExtension(command.Path);

                // Fire-and-forget: the task owns process and disposes it after waiting; errors
                // inside the task are neither awaited nor logged here.
                _ = Task.Run(async () =>
                {
                    if (process != null)
                    {
                        await WindowHelper.ForceMinimizeProcessWindowAsync(process, timeoutMs: 15000);
                        process.Dispose();
                    }

                    await WindowHelper.ForceMinimizeByProcessNameAsync(processName, timeoutMs: 15000);
                });
            }
            else
            {
                process?.Dispose();
            }
        }

        /// <summary>
        /// The value is wrapped in quotes with inner quotes backslash-escaped, e.g. ab"c becomes
        /// "ab\"c". A blank value gives an empty argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            return $"\"{value.Replace("\"", "\\\"")}\"";
        }

        /// <summary>
        /// Only ForceMinimized starts the background minimizing; plain Minimized relies on the
        /// start window style alone.
        /// </summary>
        private static bool ShouldForceMinimize(HelperCommand command)
        {
            return command.LaunchMode.Equals("ForceMinimized", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only elevated processes may open the pipe: Administrators keep the full control that a
        /// pipe's default DACL gives them, and a token that is not elevated holds that group for
        /// deny only. The helper takes its commands from an elevated EvriLio, and any program of this
        /// user can read the secret file. Mono has no pipe ACLs.
        /// </summary>
        private static PipeSecurity? CreatePipeSecurity()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return null;

            PipeSecurity security = new();
            // The DACL built here holds this one allow rule, so identities outside Administrators
            // get no entry.
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            return security;
        }

        /// <summary>
        /// Use logged-in user's SID so each Windows user gets their own helper pipe.
        /// </summary>
        private static string GetPipeName()
        {
            string? sid;
            // For a SID such as S-1-5-21-x, the name becomes EvriLio_Helper_S_1_5_21_x, because
            // the hyphens are replaced below.
            try { sid = WindowsIdentity.GetCurrent().User?.Value ?? "unknown"; }
            catch (NotImplementedException) { sid = "unknown"; } // Mono has no user SID.
            sid = sid.Replace("-", "_");

            return $"EvriLio_Helper_{sid}";
        }

        private static bool IsValidSecret(string? incomingSecret)
        {
            // A blank incoming secret is rejected before the secret file is read or created.
            if (string.IsNullOrWhiteSpace(incomingSecret))
                return false;

            // The file is read on every check, so replacing its contents takes effect on the next
            // command without a restart.
            string expectedSecret = GetOrCreatePipeSecret();

            // Ordinal comparison, so case and every character must match exactly.
            return string.Equals(incomingSecret, expectedSecret, StringComparison.Ordinal);
        }

        private static string GetOrCreatePipeSecret()
        {
            string baseFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EvriLio");

            Directory.CreateDirectory(baseFolder);

            string secretPath = Path.Combine(baseFolder, "pipe_secret.txt");

            // An existing file wins; surrounding whitespace is trimmed, so a trailing newline
            // added by another writer does not break the match.
            if (File.Exists(secretPath))
                return File.ReadAllText(secretPath).Trim();

            // Format "N" gives 32 hex digits with no hyphens.
            string secret = Guid.NewGuid().ToString("N");

            // The first caller creates the secret, and a client must read this same file to get
            // it.
            File.WriteAllText(secretPath, secret);

            return secret;
        }

        private static void WriteLog(string message)
        {
            try
            {
                string baseFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EvriLio");

                Directory.CreateDirectory(baseFolder);

                string logPath = Path.Combine(baseFolder, "helper_log.txt");

                // Each call opens, appends to and closes the file; lines look like "yyyy-MM-dd
                // HH:mm:ss | message" in local time.
                File.AppendAllText(
                    logPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message}{Environment.NewLine}");
            }
            catch
            {
                // Logging must never break launching.
            }
        }

        /// <summary>
        /// The camelCase policy applies both ways: incoming fields must be named like commandType
        /// or secret, and ping replies are written in camelCase.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Serialized as the Ping reply; Status is set to OK before sending.
        /// </summary>
        private sealed class HelperPingResponse
        {
            public bool IsAdmin { get; set; }
            public int ProcessId { get; set; }
            public string? Status { get; set; } = "";
        }

        /// <summary>
        /// Fields missing from the JSON keep their empty-string defaults, but an explicit JSON null
        /// sets them to null.
        /// </summary>
        private sealed class HelperCommand
        {
            public string? CommandType { get; set; } = "";
            public string? Secret { get; set; } = "";
            public string? Name { get; set; } = "";
            public string? Path { get; set; } = "";
            public string? ProcessName { get; set; } = "";
            public string? Arguments { get; set; } = "";
            public string? WorkingDirectory { get; set; } = "";
            public string? ItemType { get; set; } = "";
            public string? LaunchMode { get; set; } = "";
            public string? BrowserMode { get; set; } = "";
            public string? BrowserPath { get; set; } = "";
        }
    }
}

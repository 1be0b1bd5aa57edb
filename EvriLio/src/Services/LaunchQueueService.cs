/*
 * Launches the enabled items of a profile one after another in ascending Order, reporting progress
 * through an optional async callback and waiting out profile and item delays one second at a time.
 * Each item passes through LaunchItemAsync, which first checks whether it already counts as
 * running. It then either sends the item to the helper pipe or starts it here with Process.Start
 * according to its ItemType. LaunchSingleItemAsync and LaunchProfileAsync both confirm the helper
 * is available before any helper-routed item is sent. Items set to ForceMinimized get a background
 * task that minimizes windows after the start. Running detection depends on type: websites never
 * count as running, folders ask WindowHelper, store apps try process names and then window titles,
 * and other items match a process name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvriLio.Helpers;
using EvriLio.Models;
using EvriLio.UI;

namespace EvriLio.Services;

/// <summary>
/// Outcome of one launch attempt. WasSkipped is true when the item was not started because it
/// already counted as running or is disabled.
/// </summary>
public sealed class LaunchItemResult
{
    public bool WasSkipped { get; set; }

    public string Message { get; set; } = "";

    /// <summary>
    /// Builds the non-skipped result; LaunchProfileAsync reports its own fixed text instead of
    /// Message, so this message is used only by callers of LaunchSingleItemAsync.
    /// </summary>
    public static LaunchItemResult Launched(string itemName)
    {
        return new LaunchItemResult
        {
            WasSkipped = false,
            Message = itemName + " launched."
        };
    }

    public static LaunchItemResult SkippedAlreadyRunning(string itemName)
    {
        return new LaunchItemResult
        {
            WasSkipped = true,
            Message = itemName + " is already running. Skipped."
        };
    }
}

/// <summary>
/// One progress snapshot handed to the callback; the default Title matches the text
/// ReportLaunchProgressAsync substitutes for blank titles.
/// </summary>
public sealed class LaunchQueueProgress
{
    public string Title { get; set; } = "Starting Apps...";

    public string Message { get; set; } = "";
}

public static class LaunchQueueService
{
    /// <summary>
    /// Launches one item with no delays and no progress reports. A disabled item returns a skipped
    /// result instead of throwing, and an unavailable helper throws InvalidOperationException,
    /// where LaunchProfileAsync shows a warning and returns instead. Launch exceptions reach the
    /// caller.
    /// </summary>
    public static async Task<LaunchItemResult> LaunchSingleItemAsync(PreloadSettings settings,
        PreloadItem item)
    {
        if (item == null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        if (!item.Enabled)
        {
            return new LaunchItemResult { WasSkipped = true, Message = item.Name + " is disabled. Skipped." };
        }

        if (ShouldLaunchThroughHelper(item))
        {
            var helperReady = await HelperProcessService.EnsureHelperAvailableAsync();

            if (!helperReady)
            {
                throw new InvalidOperationException("EvriLio Helper is not available.");
            }
        }

        return await LaunchItemAsync(settings, item);
    }

    /// <summary>
    /// Matches DefaultProfileId against profile Ids ignoring case; a missing or disabled profile
    /// only shows a warning, so the progress callback never receives a "Finished." report in that
    /// case.
    /// </summary>
    public static async Task LaunchDefaultProfileAsync(PreloadSettings settings,
        Func<LaunchQueueProgress, Task>? progress = null)
    {
        var defaultProfileId = settings.BasicSettings.DefaultProfileId;

        var defaultProfile = settings.Profiles.FirstOrDefault(p =>
            p.Id.Equals(defaultProfileId, StringComparison.OrdinalIgnoreCase));

        if (defaultProfile == null || !defaultProfile.Enabled)
        {
            PreloadMessageBox.ShowWarning(null,
                "Default profile was not found or is disabled.", "EvriLio");

            return;
        }

        await LaunchProfileAsync(settings, defaultProfile, progress);
    }

    /// <summary>
    /// Profiles run strictly one after another in list order, each with its own delays, and an
    /// exception escaping one profile stops the rest.
    /// </summary>
    public static async Task LaunchWindowsStartupProfilesAsync(PreloadSettings settings,
        Func<LaunchQueueProgress, Task>? progress = null)
    {
        var profiles = settings.Profiles
            .Where(p => p.Enabled && p.StartAfterWindowsLogin)
            .ToList();

        if (profiles.Count == 0)
        {
            return;
        }

        foreach (var profile in profiles)
        {
            await LaunchProfileAsync(settings, profile, progress);
        }
    }

    public static async Task LaunchProfileAsync(PreloadSettings settings, PreloadProfile profile,
        Func<LaunchQueueProgress, Task>? progress = null)
    {
        // Disabled items are dropped before sorting, and OrderBy is stable, so items with equal
        // Order keep their list position: Orders 2, 1, 1 launch the second item, then the third,
        // then the first.
        var items = profile.Items
            .Where(i => i.Enabled)
            .OrderBy(i => i.Order)
            .ToList();

        if (items.Count == 0)
        {
            // An empty profile still reports "Finished." so a progress window has an end signal.
            await ReportLaunchProgressAsync(progress, "Finished.", "");

            return;
        }

        // The helper is checked once for the whole profile, before any delay; if it is unavailable
        // nothing in the profile launches, including items that would have started directly.
        var hasHelperItems = items.Any(ShouldLaunchThroughHelper);

        if (hasHelperItems)
        {
            await ReportLaunchProgressAsync(progress, "Starting Apps...",
                "Checking EvriLio Helper...");

            var helperReady = await HelperProcessService.EnsureHelperAvailableAsync();

            if (!helperReady)
            {
                PreloadMessageBox.ShowWarning(null,
                    "EvriLio Helper is not available.\n\nNormal apps cannot be launched until the helper is running as a normal user.",
                    "EvriLio Helper Not Available");

                return;
            }
        }

        // The profile delay runs once before the first item: 3 seconds reports "Starting in 3
        // sec", "2 sec" and "1 sec", each followed by a one-second wait.
        if (profile.StartDelaySeconds > 0)
        {
            await DelayWithLaunchProgressAsync(profile.StartDelaySeconds,
                "Starting Apps...",
                remaining => $"Starting in {remaining} sec",
                progress);
        }
        else
        {
            await ReportLaunchProgressAsync(progress, "Starting Apps...", "Starting now...");
        }

        foreach (var item in items)
        {
            var displayName = GetItemDisplayName(item);
            var openingTitle = "Opening " + displayName;

            // Item delays count from the previous item's launch, since items run in sequence; they
            // do not accumulate from the profile start.
            if (item.DelaySeconds > 0)
            {
                await DelayWithLaunchProgressAsync(item.DelaySeconds,
                    openingTitle,
                    remaining => $"Starting in {remaining} sec",
                    progress);
            }
            else
            {
                await ReportLaunchProgressAsync(progress, openingTitle, "Starting now...");
            }

            try
            {
                // Returns once the command is sent or Process.Start returns, so "Launched." means
                // the start was issued, not that the app is ready.
                var result = await LaunchItemAsync(settings, item);
                // Disabled items were filtered out above, so a skipped result here can only come
                // from the already-running check.
                var finalMessage = result.WasSkipped
                    ? "Skipped. Already running."
                    : "Launched.";

                await ReportLaunchProgressAsync(progress, openingTitle, finalMessage);

                if (progress != null)
                {
                    // Leaves the result text on screen for half a second before the next title
                    // replaces it; without a callback the pause is skipped, so unattended launches
                    // are not slowed.
                    await Task.Delay(500);
                }
            }
            catch (Exception ex)
            {
                // "Failed." is reported before deciding whether to rethrow, so the progress
                // display shows the failure even when it ends the profile.
                await ReportLaunchProgressAsync(progress, openingTitle, "Failed.");

                // With ContinueIfAppFails off, the rethrow stops the remaining items and skips the
                // final "Finished." report; with it on, each failure shows a warning and the loop
                // moves to the next item.
                if (!settings.GlobalSettings.ContinueIfAppFails)
                {
                    throw;
                }

                PreloadMessageBox.ShowWarning(null,
                    "Failed to launch:\n\n" + item.Name + "\n\n" + ex.Message,
                    "EvriLio");
            }
        }

        await ReportLaunchProgressAsync(progress, "Finished.", "");
    }

    /// <summary>
    /// A null callback makes this a no-op; blank titles become "Starting Apps..." and a null
    /// message becomes an empty message before the callback is invoked.
    /// </summary>
    private static async Task ReportLaunchProgressAsync(Func<LaunchQueueProgress, Task>? progress,
        string title, string message)
    {
        if (progress == null)
        {
            return;
        }

        try
        {
            await progress(new LaunchQueueProgress
            {
                Title = string.IsNullOrWhiteSpace(title) ? "Starting Apps..." : title,
                Message = message ?? ""
            });
        }
        catch
        {
            // UI progress is optional and should never break app launching.
        }
    }

    /// <summary>
    /// Reports before each one-second wait, so the countdown shows seconds down to 1 and never 0.
    /// The waits happen even without a callback, and negative values are clamped to zero and return
    /// at once.
    /// </summary>
    private static async Task DelayWithLaunchProgressAsync(int seconds, string title,
        Func<int, string> messageFactory, Func<LaunchQueueProgress, Task>? progress)
    {
        seconds = Math.Max(0, seconds);

        if (seconds <= 0)
        {
            return;
        }

        var remaining = seconds;

        while (remaining >= 1)
        {
            await ReportLaunchProgressAsync(progress, title, messageFactory(remaining));
            await Task.Delay(1000);
            remaining--;
        }
    }

    /// <summary>
    /// The trimmed name, or "app" when the name is blank, is used in progress titles and result
    /// messages.
    /// </summary>
    private static string GetItemDisplayName(PreloadItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.Name))
        {
            return item.Name.Trim();
        }

        return "app";
    }

    /// <summary>
    /// The running check comes before routing, so a skipped item never contacts the helper.
    /// </summary>
    private static async Task<LaunchItemResult> LaunchItemAsync(PreloadSettings settings, PreloadItem item)
    {
        var itemName = GetItemDisplayName(item);

        if (ShouldSkipBecauseAlreadyRunning(item))
        {
            return LaunchItemResult.SkippedAlreadyRunning(itemName);
        }

        if (ShouldLaunchThroughHelper(item))
        {
            // For helper-routed items none of the ItemType-specific start or minimize logic below
            // runs in this process.
            await HelperPipeClient.SendLaunchCommandAsync(item);
            return LaunchItemResult.Launched(itemName);
        }

        LaunchAdministratorOrDirectItem(item);
        return LaunchItemResult.Launched(itemName);
    }

    /// <summary>
    /// Branches on ItemType ignoring case: Website, StoreApp and Folder each open through the
    /// shell. Any other value takes the last path, the only one that applies Arguments,
    /// WorkingDirectory and the Administrator run level.
    /// </summary>
    private static void LaunchAdministratorOrDirectItem(PreloadItem item)
    {
        if (item.ItemType.Equals("Website", StringComparison.OrdinalIgnoreCase))
        {
            // The visible-window snapshot is taken before the start and handed to
            // ForceMinimizeNewWindowsAsync afterwards; the same order is kept in the StoreApp and
            // Folder branches.
            var existingWindows = WindowHelper.GetVisibleTopLevelWindowHandles();

            Process? websiteProcess = null;

            // A custom browser gets the URL as a quoted argument, and its Process is kept for
            // direct minimizing. Minimized and ForceMinimized both request a minimized window
            // style.
            if (item.BrowserMode.Equals("Custom", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(item.BrowserPath))
            {
                var websiteStartInfo = new ProcessStartInfo
                {
                    FileName = item.BrowserPath,
                    Arguments = QuoteArgument(item.Path),
                    UseShellExecute = true,
                    WindowStyle = item.LaunchMode.Equals("Minimized", StringComparison.OrdinalIgnoreCase) ||
                                  item.LaunchMode.Equals("ForceMinimized",
                                      StringComparison.OrdinalIgnoreCase)
                        ? ProcessWindowStyle.Minimized
                        : ProcessWindowStyle.Normal
                };

                websiteProcess = Process.Start(websiteStartInfo);
            }
            else
            {
                // The default handler opens the URL with no window style, so Minimized has no
                // effect here; only ForceMinimized acts, through the snapshot-based pass below.
                Process.Start(new ProcessStartInfo
                {
                    FileName = item.Path,
                    UseShellExecute = true
                });
            }

            if (ShouldForceMinimize(item))
            {
                // The minimize task is not awaited, so the launch returns before minimizing
                // finishes; the process pass runs first, then the new-window pass.
                _ = Task.Run(async () =>
                {
                    if (websiteProcess != null)
                    {
                        await WindowHelper.ForceMinimizeProcessWindowAsync(websiteProcess);
                    }

                    await WindowHelper.ForceMinimizeNewWindowsAsync(existingWindows);
                });
            }

            return;
        }

        if (item.ItemType.Equals("StoreApp", StringComparison.OrdinalIgnoreCase))
        {
            var existingWindows = WindowHelper.GetVisibleTopLevelWindowHandles();

            // The shell's AppsFolder resolves the part after the prefix, so Path must hold that
            // app identifier, for example an app user model ID. Explorer's own process is not
            // kept, so only the new-window pass can minimize.
            var startInfo = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "shell:AppsFolder\\" + item.Path,
                UseShellExecute = true
            };

            Process.Start(startInfo);

            if (ShouldForceMinimize(item))
            {
                _ = Task.Run(async () =>
                {
                    await WindowHelper.ForceMinimizeNewWindowsAsync(existingWindows);
                });
            }

            return;
        }

        if (item.ItemType.Equals("Folder", StringComparison.OrdinalIgnoreCase))
        {
            var existingWindows = WindowHelper.GetVisibleTopLevelWindowHandles();

            Process.Start(new ProcessStartInfo
            {
                FileName = item.Path,
                UseShellExecute = true
            });

            if (ShouldForceMinimize(item))
            {
                _ = Task.Run(async () =>
                {
                    await WindowHelper.ForceMinimizeNewWindowsAsync(existingWindows);
                });
            }

            return;
        }

        // Every ItemType not handled above, including unknown values, is started through the shell
        // with its arguments.
        var normalStartInfo = new ProcessStartInfo
        {
            FileName = item.Path,
            Arguments = item.Arguments ?? "",
            UseShellExecute = true
        };

        if (!string.IsNullOrWhiteSpace(item.WorkingDirectory))
        {
            normalStartInfo.WorkingDirectory = item.WorkingDirectory;
        }

        if (item.RunLevel.Equals("Administrator", StringComparison.OrdinalIgnoreCase))
        {
            // The runas verb makes the shell ask for elevation; if the prompt is declined,
            // Process.Start throws and LaunchProfileAsync treats it like any launch failure.
            normalStartInfo.Verb = "runas";
        }

        if (item.LaunchMode.Equals("Minimized", StringComparison.OrdinalIgnoreCase) ||
            item.LaunchMode.Equals("ForceMinimized", StringComparison.OrdinalIgnoreCase))
        {
            normalStartInfo.WindowStyle = ProcessWindowStyle.Minimized;
        }

        var process = Process.Start(normalStartInfo);

        if (ShouldForceMinimize(item))
        {
            // Uses ProcessName as stored, otherwise the file name of Path without extension, for
            // example C:\Tools\app.exe gives "app".
            var minimizeTarget = !string.IsNullOrWhiteSpace(item.ProcessName)
                ? item.ProcessName
                : Path.GetFileNameWithoutExtension(item.Path);

            _ = Task.Run(async () =>
            {
                // Process.Start returns null when the shell starts no new process, and then only
                // the by-name pass runs.
                if (process != null)
                {
                    await WindowHelper.ForceMinimizeProcessWindowAsync(process);
                }

                await WindowHelper.ForceMinimizeByProcessNameAsync(minimizeTarget);
            });
        }
    }

    /// <summary>
    /// Routes through the helper only when this process is elevated and the item asks for the
    /// Normal run level; every other combination starts directly here.
    /// </summary>
    private static bool ShouldLaunchThroughHelper(PreloadItem item)
    {
        return AdminHelper.IsRunningAsAdmin() &&
               item.RunLevel.Equals("Normal", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldForceMinimize(PreloadItem item)
    {
        return item.LaunchMode.Equals("ForceMinimized", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes inner quotes, so a"b becomes "a\"b";
    /// a blank value yields no argument at all.
    /// </summary>
    private static string QuoteArgument(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Detection is opt-in: without DoNotLaunchIfAlreadyRunning no check is made and the item
    /// always launches.
    /// </summary>
    private static bool ShouldSkipBecauseAlreadyRunning(PreloadItem item)
    {
        if (item == null)
        {
            return false;
        }

        if (!item.DoNotLaunchIfAlreadyRunning)
        {
            return false;
        }

        return IsAlreadyRunning(item);
    }

    /// <summary>
    /// Returns the exe process name to check for "already running" detection.
    /// Explicit ProcessName field wins.
    /// Falls back to exe filename only for .exe paths.
    /// </summary>
    private static string GetProcessNameForSkipCheck(PreloadItem item)
    {
        // ProcessName wins and loses any extension, so "app.exe" and "app" both give "app". The
        // Path fallback applies only to existing .exe files; shortcuts, scripts and missing files
        // give a blank name, which counts as not running.
        if (!string.IsNullOrWhiteSpace(item.ProcessName))
        {
            return Path.GetFileNameWithoutExtension(item.ProcessName.Trim());
        }

        if (string.IsNullOrWhiteSpace(item.Path))
        {
            return "";
        }

        if (!Path.GetExtension(item.Path).Equals(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        if (!File.Exists(item.Path))
        {
            return "";
        }

        return Path.GetFileNameWithoutExtension(item.Path);
    }

    /// <summary>
    /// Store/UWP app detection: checks known/user-provided process names,
    /// then falls back to visible window titles matching the display Name.
    /// </summary>
    private static bool IsStoreAppAlreadyRunning(PreloadItem item)
    {
        // Candidates are tried in order; an exception for one name is ignored and the next is
        // tried.
        foreach (var candidate in GetStoreAppProcessNameCandidates(item))
        {
            try
            {
                if (Process.GetProcessesByName(candidate).Length > 0)
                {
                    return true;
                }
            }
            catch
            {
                // ignore and continue
            }
        }

        return IsLikelyStoreAppWindowOpen(item);
    }

    /// <summary>
    /// The explicit ProcessName comes first, then fixed names picked by substrings of Name and
    /// Path; duplicates are dropped ignoring case and extensions are stripped.
    /// </summary>
    private static IEnumerable<string> GetStoreAppProcessNameCandidates(PreloadItem item)
    {
        var names = new List<string>();

        AddCandidate(item.ProcessName);

        // Combines Name and Path in lower case so every substring test ignores case; a Path
        // containing "Microsoft.WindowsCalculator" matches "calculator" and adds CalculatorApp.
        var text = (item.Name + " " + item.Path).ToLowerInvariant();

        if (text.Contains("calculator"))
        {
            AddCandidate("CalculatorApp");
        }

        if (text.Contains("outlook"))
        {
            AddCandidate("olk");
            AddCandidate("HxOutlook");
            AddCandidate("OUTLOOK");
        }

        if (text.Contains("photos"))
        {
            AddCandidate("Photos");
        }

        if (text.Contains("windowsstore") || text.Contains("microsoft store"))
        {
            AddCandidate("WinStore.App");
        }

        if (text.Contains("notepad"))
        {
            AddCandidate("Notepad");
        }

        if (text.Contains("paint"))
        {
            AddCandidate("mspaint");
            AddCandidate("PaintStudio.View");
        }

        if (text.Contains("terminal"))
        {
            AddCandidate("WindowsTerminal");
        }

        if (text.Contains("phone link") || text.Contains("yourphone"))
        {
            AddCandidate("PhoneExperienceHost");
        }

        return names;

        void AddCandidate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Strips any extension before comparison, so "Notepad.exe" is stored as "Notepad".
            var candidate = Path.GetFileNameWithoutExtension(value.Trim());

            if (string.IsNullOrWhiteSpace(candidate))
            {
                return;
            }

            if (names.Any(n => n.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            names.Add(candidate);
        }
    }

    /// <summary>
    /// Falls back to comparing the normalized item Name with every process's main window title; a
    /// blank name returns false so it cannot match every title.
    /// </summary>
    private static bool IsLikelyStoreAppWindowOpen(PreloadItem item)
    {
        var targetName = NormalizeWindowMatchText(item.Name);

        if (string.IsNullOrWhiteSpace(targetName))
        {
            return false;
        }

        foreach (var process in Process.GetProcesses())
        {
            string title;

            try
            {
                // Reading the title can throw for processes that exited or cannot be accessed;
                // those are skipped.
                title = process.MainWindowTitle;
            }
            catch
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(title))
            {
                continue;
            }

            if (IsWindowTitleMatch(title, targetName))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares ignoring case against a Name the caller has already normalized: exact match, name
    /// plus space at the start, " - name" at the end, or " - name - " inside. For the name "Mail",
    /// "Inbox - Mail" matches but "Mailbox" does not.
    /// </summary>
    private static bool IsWindowTitleMatch(string windowTitle, string itemName)
    {
        var title = NormalizeWindowMatchText(windowTitle);

        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(itemName))
        {
            return false;
        }

        if (title.Equals(itemName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (title.StartsWith(itemName + " ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (title.EndsWith(" - " + itemName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (title.Contains(" - " + itemName + " - ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Turns en and em dashes into hyphens, trims, and collapses runs of spaces: "Inbox  —  Mail"
    /// becomes "Inbox - Mail", which lets the " - " patterns match.
    /// </summary>
    private static string NormalizeWindowMatchText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var text = value
            .Replace('–', '-')
            .Replace('—', '-')
            .Trim();

        while (text.Contains("  ", StringComparison.Ordinal))
        {
            text = text.Replace("  ", " ");
        }

        return text;
    }

    /// <summary>
    /// Any exception counts as not running, so a failed check leads to a launch rather than a skip.
    /// Websites always return false, so the skip option never affects them.
    /// </summary>
    private static bool IsAlreadyRunning(PreloadItem item)
    {
        try
        {
            if (item == null)
            {
                return false;
            }

            var type = item.ItemType ?? "";

            if (type.Equals("Website", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (type.Equals("Folder", StringComparison.OrdinalIgnoreCase))
            {
                return WindowHelper.IsExplorerFolderOpen(item.Path);
            }

            if (type.Equals("StoreApp", StringComparison.OrdinalIgnoreCase))
            {
                return IsStoreAppAlreadyRunning(item);
            }

            // Plain and unknown item types fall through to a process-name lookup.
            var processName = GetProcessNameForSkipCheck(item);

            if (string.IsNullOrWhiteSpace(processName))
            {
                return false;
            }

            return Process.GetProcessesByName(processName).Length > 0;
        }
        catch
        {
            return false;
        }
    }
}

/*
 * Minimizes top-level desktop windows through user32 calls, retrying every 300 ms until a matching
 * window is found or the timeout runs out. The public async methods choose windows by process, by
 * process name, by Explorer folder window class, or by absence from an earlier snapshot, and all
 * of them minimize through MinimizeWindow. ForceMinimizeNewWindowsAsync can only tell new windows
 * apart if GetVisibleTopLevelWindowHandles was called before those windows appeared.
 * IsExplorerFolderOpen separately asks the Shell.Application COM object whether an Explorer window
 * is showing a given folder.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace EvriLioHelper.Helpers;

public static class WindowHelper
{
    /// <summary>
    /// Callback for EnumWindows: returning true continues the enumeration and returning false stops
    /// it.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    private const int SW_MINIMIZE = 6;
    private const int SW_SHOWMINNOACTIVE = 7;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc enumProc, IntPtr lParam);

    /// <summary>
    /// A null process returns at once; otherwise this polls until a window is minimized or
    /// timeoutMs elapses. Each round tries MainWindowHandle first, then the first visible window
    /// owned by the process id, then every visible window of any process with the same name.
    /// Exceptions in a round, for example after the process exits, are swallowed and the loop
    /// retries.
    /// </summary>
    public static async Task ForceMinimizeProcessWindowAsync(System.Diagnostics.Process process, int timeoutMs = 10000)
    {
        if (process == null)
        {
            return;
        }

        var processName = "";

        // ProcessName throws if the process has already exited; the name then stays empty and the
        // name fallback is skipped.
        try
        {
            processName = process.ProcessName;
        }
        catch
        {
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                // Refresh drops cached process data so that MainWindowHandle can pick up a window
                // created since the last round.
                process.Refresh();

                var hWnd = process.MainWindowHandle;

                if (hWnd == IntPtr.Zero)
                {
                    hWnd = FindWindowForProcessId(process.Id);
                }

                if (hWnd != IntPtr.Zero)
                {
                    MinimizeWindow(hWnd);
                    // On this path only the single window found is minimized.
                    break;
                }

                if (!string.IsNullOrWhiteSpace(processName))
                {
                    if (MinimizeWindowsByProcessName(processName))
                    {
                        break;
                    }
                }
            }
            catch
            {
            }

            await Task.Delay(300);
        }
    }

    /// <summary>
    /// Strips any directory and extension, so "C:\Apps\tool.exe" becomes "tool", the form that
    /// Process.ProcessName uses. Returns after the first round in which any window matched.
    /// </summary>
    public static async Task ForceMinimizeByProcessNameAsync(string processName, int timeoutMs = 10000)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return;
        }

        processName = Path.GetFileNameWithoutExtension(processName);

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            if (MinimizeWindowsByProcessName(processName))
            {
                return;
            }

            await Task.Delay(300);
        }
    }

    public static async Task ForceMinimizeExplorerWindowsAsync(int timeoutMs = 10000)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            if (MinimizeExplorerFolderWindows())
            {
                return;
            }

            await Task.Delay(300);
        }
    }

    /// <summary>
    /// Minimizes without activating, waits 150 ms and minimizes again. The Thread.Sleep blocks the
    /// calling thread, including inside each EnumWindows callback, so minimizing n windows costs at
    /// least n times 150 ms.
    /// </summary>
    private static void MinimizeWindow(IntPtr hWnd)
    {
        ShowWindow(hWnd, SW_SHOWMINNOACTIVE);
        Thread.Sleep(150);
        ShowWindow(hWnd, SW_MINIMIZE);
    }

    /// <summary>
    /// Returns the first visible top-level window in enumeration order that belongs to processId,
    /// or IntPtr.Zero if there is none.
    /// </summary>
    private static IntPtr FindWindowForProcessId(int processId)
    {
        var foundWindow = IntPtr.Zero;

        EnumWindows((hWnd, lParam) =>
        {
            if (!IsWindowVisible(hWnd))
            {
                return true;
            }

            GetWindowThreadProcessId(hWnd, out var currentProcessId);

            if (currentProcessId == processId)
            {
                foundWindow = hWnd;
                return false;
            }

            return true;
        }, IntPtr.Zero);

        return foundWindow;
    }

    /// <summary>
    /// Minimizes every visible window whose owning process name matches case-insensitively and
    /// reports whether any did. Windows whose process cannot be opened or has exited are skipped by
    /// the catch.
    /// </summary>
    private static bool MinimizeWindowsByProcessName(string processName)
    {
        var minimizedAny = false;

        EnumWindows((hWnd, lParam) =>
        {
            if (!IsWindowVisible(hWnd))
            {
                return true;
            }

            GetWindowThreadProcessId(hWnd, out var currentProcessId);

            try
            {
                using var process = System.Diagnostics.Process.GetProcessById((int)currentProcessId);

                if (process.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                {
                    MinimizeWindow(hWnd);
                    minimizedAny = true;
                }
            }
            catch
            {
            }

            return true;
        }, IntPtr.Zero);

        return minimizedAny;
    }

    /// <summary>
    /// Identifies Explorer folder windows by window class and checks both class names. Every
    /// matching window is minimized, not just the first.
    /// </summary>
    private static bool MinimizeExplorerFolderWindows()
    {
        var minimizedAny = false;

        EnumWindows((hWnd, lParam) =>
        {
            if (!IsWindowVisible(hWnd))
            {
                return true;
            }

            var className = GetWindowClassName(hWnd);

            if (className == "CabinetWClass" || className == "ExploreWClass")
            {
                MinimizeWindow(hWnd);
                minimizedAny = true;
            }

            return true;
        }, IntPtr.Zero);

        return minimizedAny;
    }

    /// <summary>
    /// The buffer holds 256 characters including the terminator, so longer class names are cut off.
    /// If the call fails, the result is empty and matches no class.
    /// </summary>
    private static string GetWindowClassName(IntPtr hWnd)
    {
        var sb = new StringBuilder(256);

        GetClassName(hWnd, sb, sb.Capacity);

        return sb.ToString();
    }

    public static bool IsExplorerFolderOpen(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return false;
        }

        try
        {
            var normalized = Path.GetFullPath(folderPath)
                .TrimEnd('\\')
                .ToLowerInvariant();

            var shellType = Type.GetTypeFromProgID("Shell.Application");

            if (shellType == null)
            {
                return false;
            }

            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic windows = shell.Windows();

            foreach (dynamic window in windows)
            {
                try
                {
                    string fullName = Convert.ToString(window.FullName) ?? "";

                    // Windows hosted by any executable other than explorer.exe are skipped.
                    if (!fullName.EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string locationUrl = Convert.ToString(window.LocationURL) ?? "";

                    if (string.IsNullOrWhiteSpace(locationUrl))
                    {
                        continue;
                    }

                    // A location that is not a valid absolute URI throws here, and the inner catch
                    // skips just that window.
                    var uri = new Uri(locationUrl);
                    var localPath = Uri.UnescapeDataString(uri.LocalPath)
                        .TrimEnd('\\')
                        .ToLowerInvariant();

                    if (localPath == normalized)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Snapshot intended to be passed later to ForceMinimizeNewWindowsAsync. It contains visible
    /// top-level windows only.
    /// </summary>
    public static HashSet<IntPtr> GetVisibleTopLevelWindowHandles()
    {
        var handles = new HashSet<IntPtr>();

        EnumWindows((hWnd, lParam) =>
        {
            if (IsWindowVisible(hWnd))
            {
                handles.Add(hWnd);
            }

            return true;
        }, IntPtr.Zero);

        return handles;
    }

    /// <summary>
    /// Minimizes every visible window that is neither in existingWindows nor owned by the current
    /// process. It returns after the first round that minimizes anything, so windows that appear
    /// after that round are left alone.
    /// </summary>
    public static async Task ForceMinimizeNewWindowsAsync(HashSet<IntPtr> existingWindows, int timeoutMs = 10000)
    {
        var currentProcessId = Environment.ProcessId;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        while (stopwatch.ElapsedMilliseconds < timeoutMs)
        {
            var minimizedAny = false;

            EnumWindows((hWnd, lParam) =>
            {
                if (!IsWindowVisible(hWnd))
                {
                    return true;
                }

                if (existingWindows.Contains(hWnd))
                {
                    return true;
                }

                GetWindowThreadProcessId(hWnd, out var processId);

                // Windows of the running process itself are never minimized here.
                if (processId == currentProcessId)
                {
                    return true;
                }

                MinimizeWindow(hWnd);
                minimizedAny = true;

                return true;
            }, IntPtr.Zero);

            if (minimizedAny)
            {
                return;
            }

            await Task.Delay(300);
        }
    }
}

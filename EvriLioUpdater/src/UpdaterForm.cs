/*
 * Runs a single update pass inside a themed progress dialog. Once shown, it downloads the setup
 * from the launch URL into a temp folder with live progress, checks the file, runs it elevated
 * with silent switches, then restarts the main executable and ends the message loop. Control flows
 * from OnShown through StartUpdateAsync, DownloadSetupAsync and RunInstallerAsync to
 * RestartEvriLio and CloseUpdaterCompletely, and any exception on that path ends in
 * ShowFailureAndCloseAsync. _downloadedSetupPath is the state shared by the download, install and
 * cleanup steps. Closing stays blocked from the moment the form is shown until
 * CloseUpdaterCompletely lifts the lock.
 */
using System.Diagnostics;
using EvriLio.Services;

namespace EvriLioUpdater
{
    public sealed partial class UpdaterForm : Form
    {
        private readonly UpdaterLaunchInfo _launchInfo;
        private readonly UpdaterConfig _config;

        private bool _downloadCompleted;
        /// <summary>
        /// The single gate OnFormClosing checks; while false, every close request is cancelled.
        /// </summary>
        private bool _allowClose;
        private bool _isWorking;

        /// <summary>
        /// Stays empty until DownloadSetupAsync picks a path, so a failure before that leaves
        /// TryDeleteDownloadedSetup with nothing to delete.
        /// </summary>
        private string _downloadedSetupPath = "";

        public UpdaterForm(UpdaterLaunchInfo launchInfo)
        {
            InitializeComponent();

            // A null argument becomes an empty info whose blank SetupUrl makes OnShown report a
            // failure instead of crashing.
            _launchInfo = launchInfo ?? new UpdaterLaunchInfo();
            _config = UpdaterConfigStore.LoadOrDefault();

            SetStyle(
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint, true);

            UpdateStyles();

            // Runs before the window handle exists, so the title-bar part of the theme is a no-op
            // here and is applied again from OnHandleCreated and OnShown.
            ApplyTheme();
        }

        /// <summary>
        /// UpdaterThemeManager.ApplyTheme must run first because it sets CurrentKind, which every
        /// color property read below depends on.
        /// </summary>
        private void ApplyTheme()
        {
            UpdaterThemeManager.ApplyTheme(this, _config.Theme);

            BackColor = UpdaterThemeManager.BackColor;
            ForeColor = UpdaterThemeManager.TextColor;

            panelMain.BackColor = UpdaterThemeManager.BackColor;

            labelIcon.BackColor = Color.Transparent;
            labelIcon.ForeColor = UpdaterThemeManager.AccentColor;

            labelHeading.BackColor = Color.Transparent;
            labelHeading.ForeColor = UpdaterThemeManager.TextColor;

            labelStatus.BackColor = Color.Transparent;
            labelStatus.ForeColor = UpdaterThemeManager.MutedTextColor;

            labelProgress.BackColor = Color.Transparent;
            labelProgress.ForeColor = UpdaterThemeManager.MutedTextColor;

            try
            {
                progressBarUpdate.Style = ProgressBarStyle.Continuous;
                progressBarUpdate.BackColor = UpdaterThemeManager.SurfaceColor;
                progressBarUpdate.ForeColor = UpdaterThemeManager.AccentColor;
            }
            catch
            {
            }
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // The handle exists by now, so the dark or light title bar can finally be applied.
            UpdaterThemeManager.ApplyTitleBarTheme(this);

            // A Version of "2.1" turns the heading into "Updating EvriLio to 2.1"; a blank one
            // keeps the plain heading.
            var versionText = _launchInfo.Version.Trim();

            labelHeading.Text = string.IsNullOrWhiteSpace(versionText)
                ? "Updating EvriLio"
                : $"Updating EvriLio to {versionText}";

            progressBarUpdate.Value = 0;
            labelProgress.Text = "0%";

            // Locks closing before the first await, so the user cannot close the dialog during the
            // download or the install.
            LockClose();

            if (string.IsNullOrWhiteSpace(_launchInfo.SetupUrl))
            {
                await ShowFailureAndCloseAsync("No setup URL was provided to the updater.");
                return;
            }

            await StartUpdateAsync();
        }

        /// <summary>
        /// Everything runs inside one try: a download error, a rejected setup, a refused elevation
        /// prompt or an unsuccessful exit code all reach the catch, which deletes the setup and
        /// shows the failure.
        /// </summary>
        private async Task StartUpdateAsync()
        {
            try
            {
                await DownloadSetupAsync();

                labelStatus.Text = "Installing update...";
                labelProgress.Text = "Please wait while EvriLio is updated.";

                // Installation progress is indeterminate because installer progress cannot be read directly.
                try
                {
                    progressBarUpdate.Style = ProgressBarStyle.Marquee;
                    progressBarUpdate.MarqueeAnimationSpeed = 30;
                }
                catch
                {
                }

                var installerExitCode = await RunInstallerAsync(_downloadedSetupPath);

                // Only exit codes 0 and 3010 count as success; any other code is turned into an
                // exception so it takes the same failure path.
                if (installerExitCode is 0 or 3010)
                {
                    try
                    {
                        progressBarUpdate.Style = ProgressBarStyle.Continuous;
                        progressBarUpdate.Value = 100;
                    }
                    catch
                    {
                    }

                    labelStatus.Text = "Update installed successfully.";
                    labelProgress.Text = "Restarting EvriLio...";

                    // The setup is deleted before the restart, and the short delays keep the
                    // success text visible briefly.
                    TryDeleteDownloadedSetup();
                    await Task.Delay(700);

                    RestartEvriLio();
                    await Task.Delay(500);

                    // Reached even when RestartEvriLio finds no executable, because that method
                    // swallows its own failures.
                    CloseUpdaterCompletely();
                    return;
                }

                throw new InvalidOperationException(
                    $"Installer finished with exit code {installerExitCode}.");
            }
            catch (Exception ex)
            {
                TryDeleteDownloadedSetup();
                await ShowFailureAndCloseAsync("Failed to update EvriLio.\n\n" + ex.Message);
            }
        }

        private async Task DownloadSetupAsync()
        {
            labelStatus.Text = "Downloading update...";
            progressBarUpdate.Style = ProgressBarStyle.Continuous;
            progressBarUpdate.Value = 0;
            labelProgress.Text = "0%";

            // The pattern matches both the fixed name and the time-stamped fallback name, so
            // leftovers from earlier runs are removed; GetFiles is not recursive, so the SelfCopy
            // subfolder is left alone.
            CleanupOldDownloadedInstallers();

            _downloadedSetupPath = GetTempSetupFilePath();

            // If an old file with the fixed name cannot be deleted, the download goes to a new
            // name stamped to the second in the same folder instead.
            if (File.Exists(_downloadedSetupPath))
            {
                try
                {
                    File.Delete(_downloadedSetupPath);
                }
                catch
                {
                    var tempFolder = GetUpdaterTempFolder();
                    var fallbackName = $"EvriLioSetup_{DateTime.Now:yyyyMMdd_HHmmss}.exe";
                    _downloadedSetupPath = Path.Combine(tempFolder, fallbackName);
                }
            }

            await DownloadFileWithProgressAsync(_launchInfo.SetupUrl, _downloadedSetupPath);

            // A missing or zero-byte file is rejected here, before any attempt to run it.
            if (!File.Exists(_downloadedSetupPath))
                throw new FileNotFoundException("Downloaded setup file was not found.");

            var fileInfo = new FileInfo(_downloadedSetupPath);

            if (fileInfo.Length <= 0)
                throw new InvalidOperationException("Downloaded setup file is empty.");

            _downloadCompleted = true;
            labelStatus.Text = "Download complete.";
            progressBarUpdate.Value = 100;
            labelProgress.Text = "100%";

            await Task.Delay(500);
        }

        /// <summary>
        /// Streams the response body to disk in 80 KB chunks, so the whole setup is never held in
        /// memory; the client lives only for this one download.
        /// </summary>
        private async Task DownloadFileWithProgressAsync(string url, string destinationPath)
        {
            using var client = new HttpClient();

            client.Timeout = TimeSpan.FromMinutes(10);

            // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read
            // progressively; a non-success status makes EnsureSuccessStatusCode throw into
            // StartUpdateAsync's catch.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength;

            using var contentStream = await response.Content.ReadAsStreamAsync();

            // FileMode.Create truncates any existing file, and FileShare.None keeps other
            // processes from opening it until the stream is disposed.
            using var fileStream = new FileStream(
                destinationPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                true);

            var buffer = new byte[81920];

            long totalRead = 0;
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer)) != 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));

                totalRead += bytesRead;

                // With a known length of 2,000,000 bytes and 819,200 read so far, (819,200 × 100)
                // / 2,000,000 = 40, shown as 40%; the clamp keeps the value within the progress
                // bar's range if more bytes arrive than announced.
                if (totalBytes.HasValue && totalBytes.Value > 0)
                {
                    var percent = (int)((totalRead * 100L) / totalBytes.Value);

                    if (percent > 100)
                        percent = 100;

                    progressBarUpdate.Value = percent;
                    labelProgress.Text = $"{percent}%";
                }
                else
                {
                    // Without a length header only the byte count is shown; 163,840 bytes read
                    // gives "160 KB".
                    labelProgress.Text = $"{totalRead / 1024:N0} KB";
                }

                // Returns to the message loop after each chunk so the label and bar can repaint
                // while data keeps flowing.
                await Task.Yield();
            }
        }

        /// <summary>
        /// The read handle opened below stays open until this method returns, which is after the
        /// installer process has exited.
        /// </summary>
        private async Task<int> RunInstallerAsync(string setupPath)
        {
            if (string.IsNullOrWhiteSpace(setupPath) || !File.Exists(setupPath))
                throw new FileNotFoundException("Setup file was not found.", setupPath);

            // The setup runs elevated: it stays open for reading, so nothing can rewrite or swap it
            // until it has finished, and it must carry the publisher's valid signature. Mono has no
            // signature check (wintrust.dll).
            using var setupLock = new FileStream(setupPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !RuntimePackageService.IsPackageFileReady(setupPath))
                throw new InvalidOperationException("The downloaded setup is not signed by the publisher.");

            var installerArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

            // The runas verb needs UseShellExecute true; if the user declines the elevation
            // prompt, Process.Start throws and the update fails through StartUpdateAsync's catch.
            var psi = new ProcessStartInfo
            {
                FileName = setupPath,
                Arguments = installerArgs,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(setupPath) ?? ""
            };

            using var process = Process.Start(psi);

            if (process == null)
                throw new InvalidOperationException("Failed to start installer.");

            // Waits asynchronously, so the marquee keeps animating while the installer runs.
            await process.WaitForExitAsync();

            return process.ExitCode;
        }

        /// <summary>
        /// Best effort: a missing executable or a failed start is silently skipped, so the updater
        /// still closes afterwards.
        /// </summary>
        private void RestartEvriLio()
        {
            try
            {
                var evriLioPath = ResolveEvriLioExePath();

                if (string.IsNullOrWhiteSpace(evriLioPath) || !File.Exists(evriLioPath))
                    return;

                var psi = new ProcessStartInfo
                {
                    FileName = evriLioPath,
                    WorkingDirectory = Path.GetDirectoryName(evriLioPath) ?? "",
                    UseShellExecute = true
                };

                // Restarts elevated only when the saved startup mode asks for admin, as
                // ShouldRestartAsAdmin decides.
                if (ShouldRestartAsAdmin())
                    psi.Verb = "runas";

                Process.Start(psi);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries the launch install directory first, then the Program Files folder, then the x86
        /// Program Files folder; returns "" if none has the executable.
        /// </summary>
        private string ResolveEvriLioExePath()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_launchInfo.InstallDir))
                {
                    var fromInstallDir = Path.Combine(_launchInfo.InstallDir, "EvriLio.exe");

                    if (File.Exists(fromInstallDir))
                        return fromInstallDir;
                }

                var defaultPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "EvriLio",
                    "EvriLio.exe");

                if (File.Exists(defaultPath))
                    return defaultPath;

                var x86Path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    "EvriLio",
                    "EvriLio.exe");

                if (File.Exists(x86Path))
                    return x86Path;
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Any mode containing "admin" in any casing, such as "RunAsAdmin" or "Administrator",
        /// gives true; "Normal" gives false.
        /// </summary>
        private bool ShouldRestartAsAdmin()
        {
            try
            {
                var startupMode = _config.StartupMode ?? "";
                return startupMode.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the folder on every call; CreateDirectory does nothing if it already exists, so
        /// callers never handle a missing folder.
        /// </summary>
        private string GetUpdaterTempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "EvriLioUpdater");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private string GetTempSetupFilePath()
        {
            return Path.Combine(GetUpdaterTempFolder(), "EvriLioSetup.exe");
        }

        /// <summary>
        /// Each delete has its own try, so one locked file does not stop the rest from being
        /// removed.
        /// </summary>
        private void CleanupOldDownloadedInstallers()
        {
            try
            {
                var folder = GetUpdaterTempFolder();

                var oldFiles = Directory.GetFiles(folder, "EvriLioSetup*.exe");

                foreach (var file in oldFiles)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private void TryDeleteDownloadedSetup()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_downloadedSetupPath) && File.Exists(_downloadedSetupPath))
                    File.Delete(_downloadedSetupPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The failure text goes into the progress label, which stays visible for three seconds
        /// before the updater closes.
        /// </summary>
        private async Task ShowFailureAndCloseAsync(string message)
        {
            try
            {
                progressBarUpdate.Style = ProgressBarStyle.Continuous;
                progressBarUpdate.Value = 0;
                labelStatus.Text = "Update failed.";
                labelProgress.Text = message;
            }
            catch
            {
            }

            // Give the user time to read the failure message.
            await Task.Delay(3000);

            CloseUpdaterCompletely();
        }

        /// <summary>
        /// Hiding the control box removes the close button, but the actual block is _allowClose in
        /// OnFormClosing.
        /// </summary>
        private void LockClose()
        {
            _allowClose = false;
            _isWorking = true;

            // OnFormClosing uses _allowClose, so a final normal close call still works.
            ControlBox = false;
        }

        private void UnlockClose()
        {
            _allowClose = true;
            _isWorking = false;
            ControlBox = true;
        }

        /// <summary>
        /// Re-posts itself to the UI thread when needed. UnlockClose must come before Close, or
        /// OnFormClosing would cancel it; ExitThread then ends the Application.Run loop in Main so
        /// the process exits even if Close failed.
        /// </summary>
        private void CloseUpdaterCompletely()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(CloseUpdaterCompletely));
                return;
            }

            try
            {
                UnlockClose();
            }
            catch
            {
            }

            try
            {
                Hide();
            }
            catch
            {
            }

            try
            {
                Close();
            }
            catch
            {
            }

            try
            {
                Application.ExitThread();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels every close request while locked, including the keyboard close shortcut, until
        /// UnlockClose sets _allowClose.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
                return;
            }

            base.OnFormClosing(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            try
            {
                // Posted rather than called directly so it runs once handle creation has finished;
                // the IsDisposed check covers a form disposed before the message is processed.
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed)
                        UpdaterThemeManager.ApplyTitleBarTheme(this);
                }));
            }
            catch
            {
            }
        }
    }
}

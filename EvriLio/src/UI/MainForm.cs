using System.Diagnostics;
using EvriLio.Core;
using EvriLio.Models;
using EvriLio.Services;

namespace EvriLio.UI;

/// <summary>
/// The main window: the active profile's items as cards, with Add, Apply and Launch Now; the
/// licence state, settings and update check in its header; a tray icon. Once shown it runs the
/// start: trial bubble, licence revalidation, automatic update check, then the queue.
/// </summary>
public sealed class MainForm : Form
{
    private readonly PreloadSettings _settings;
    private readonly bool _startedAtSignIn;
    private readonly SimplerPanel _headerPanel = new() { Dock = DockStyle.Top, Height = 88 };
    private readonly Label _titleLabel = new() { Text = "EvriLio", Location = new Point(14, 10), AutoSize = true };
    private readonly Label _statusLabel = new() { Name = "statusLabel", Location = new Point(16, 44), Size = new Size(420, 36) };
    private readonly SimplerDropDownCombo _profileCombo = new() { Name = "profileCombo", Size = new Size(180, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right };
    private readonly SimplerButton _activateButton = new() { Name = "activateButton", Text = "Activate", Size = new Size(90, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right };
    private readonly SimplerButton _settingsButton = new() { Name = "settingsButton", Text = "Settings", Size = new Size(90, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right };
    private readonly SimplerButton _updateButton = new() { Name = "updateButton", Text = "Check for Updates", Size = new Size(130, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right };
    private readonly PreloadCardListPanel _cardList = new() { Name = "cardList", Dock = DockStyle.Fill };
    private readonly Panel _bottomPanel = new() { Dock = DockStyle.Bottom, Height = 56 };
    private readonly SimplerButton _addButton = new() { Name = "addButton", Text = "+", Size = new Size(44, 36), Location = new Point(12, 10) };
    private readonly SimplerButton _applyButton = new() { Name = "applyButton", Text = "Apply", Size = new Size(100, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right };
    private readonly SimplerButton _launchButton = new() { Name = "launchButton", Text = "Launch Now", Size = new Size(120, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right };
    private readonly ContextMenuStrip _addMenu = new();
    private readonly ContextMenuStrip _trayMenu = new();
    private readonly NotifyIcon _trayIcon = new() { Icon = SystemIcons.Application, Text = "EvriLio" };
    private readonly bool _runtimePackageReady = RuntimePackageService.IsRuntimePackageReady();
    private bool _exiting;
    private bool _shownOnce;
    private ProductAccessState _access = new();
    private PreloadProfile _profile = new();

    public MainForm(PreloadSettings settings, bool startedAtSignIn)
    {
        _settings = settings;
        _startedAtSignIn = startedAtSignIn;

        Text = "EvriLio";
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(640, 560);
        MinimumSize = new Size(520, 420);
        StartPosition = FormStartPosition.CenterScreen;

        _titleLabel.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        _headerPanel.Controls.AddRange([_titleLabel, _statusLabel, _profileCombo, _activateButton, _settingsButton, _updateButton]);

        Controls.Add(_cardList);
        Controls.Add(_bottomPanel);
        Controls.Add(_headerPanel);

        // Placed once the docked panels have their width, so the right anchors hold.
        _profileCombo.Location = new Point(_headerPanel.Width - 196, 42);
        _activateButton.Location = new Point(_headerPanel.Width - 342, 8);
        _settingsButton.Location = new Point(_headerPanel.Width - 246, 8);
        _updateButton.Location = new Point(_headerPanel.Width - 150, 8);
        _applyButton.Location = new Point(_bottomPanel.Width - 248, 10);
        _launchButton.Location = new Point(_bottomPanel.Width - 136, 10);
        _bottomPanel.Controls.AddRange([_addButton, _applyButton, _launchButton]);

        _addMenu.Items.Add("Installed App...", null, (_, _) => AddInstalledApp());
        _addMenu.Items.Add("Folder...", null, (_, _) => AddFolder());
        _addMenu.Items.Add("Website", null, (_, _) => AddCard(new PreloadCardData { Kind = PreloadCardKind.Website, Path = "https://" }));

        _addButton.Click += (_, _) => _addMenu.Show(_addButton, new Point(0, _addButton.Height));
        _applyButton.Click += (_, _) => ApplyChanges();
        _launchButton.Click += async (_, _) => await LaunchNowAsync();
        _cardList.TestLaunchRequested += TestLaunchAsync;
        _profileCombo.SelectedIndexChanged += (_, _) => SelectProfile(_profileCombo.SelectedIndex);
        _activateButton.Click += async (_, _) => await ActivateAsync();
        _settingsButton.Click += (_, _) => OpenSettings();
        _updateButton.Click += async (_, _) => await CheckForUpdatesAsync(manual: true);

        _trayMenu.Items.Add("Open", null, (_, _) => ShowFromTray());
        _trayMenu.Items.Add("Launch Now", null, async (_, _) => await LaunchNowAsync());
        _trayMenu.Items.Add("Exit", null, (_, _) => ExitApplication());
        _trayIcon.ContextMenuStrip = _trayMenu;
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
        _trayIcon.Visible = true;

        ApplyTheme();
        RefreshAccessState();
        LoadProfiles();
    }

    public PreloadCardListPanel CardList => _cardList;

    /// <summary>
    /// Saves the cards, in their order, as the active profile's items.
    /// </summary>
    public bool ApplyChanges()
    {
        if (!_cardList.TryValidateForApply(out var invalidCard, out var message))
        {
            PreloadMessageBox.ShowWarning(this, message);
            invalidCard?.FocusLastValidationControl();
            return false;
        }

        _cardList.SyncAllCardsToData();
        _profile.Items = ItemsFromCards();
        SettingsService.Save(_settings);
        return true;
    }

    public async Task LaunchNowAsync()
    {
        if (!_access.CanLaunchApps)
        {
            PreloadMessageBox.ShowWarning(this, _access.LaunchBlockedMessage);
            return;
        }

        if (!_cardList.TryValidateForLaunch(out var invalidCard, out var message))
        {
            PreloadMessageBox.ShowWarning(this, message);
            invalidCard?.FocusLastValidationControl();
            return;
        }

        _cardList.SyncAllCardsToData();

        var profile = new PreloadProfile
        {
            Id = _profile.Id,
            Name = _profile.Name,
            StartDelaySeconds = _profile.StartDelaySeconds,
            Items = ItemsFromCards()
        };

        await RunQueueAsync(progress => LaunchQueueService.LaunchProfileAsync(_settings, profile, progress));
    }

    /// <summary>
    /// Runs a launch queue, showing each progress in the status bubble when ShowAppOpeningStatus
    /// is on.
    /// </summary>
    private async Task RunQueueAsync(Func<Func<LaunchQueueProgress, Task>?, Task> run)
    {
        var global = _settings.GlobalSettings;
        LaunchStatusBubble? bubble = null;
        var failed = false;

        Task Progress(LaunchQueueProgress p)
        {
            failed |= p.Message == "Failed.";

            if (!global.ShowAppOpeningStatus)
                return Task.CompletedTask;

            if (bubble is null || bubble.IsDisposed)
                bubble = LaunchStatusBubble.ShowBottomRight(this, p.Title, p.Message);
            else
                bubble.SetStatus(p.Title, p.Message);

            return Task.CompletedTask;
        }

        _launchButton.Enabled = false;

        try
        {
            await run(Progress);
        }
        catch (Exception ex)
        {
            failed = true;
            PreloadMessageBox.ShowError(this, "Launching stopped:\n\n" + ex.Message);
        }
        finally
        {
            _launchButton.Enabled = true;
        }

        if (bubble is not null && !bubble.IsDisposed)
            await bubble.CloseAfterAsync(1500);

        if (global.ShowNotificationWhenQueueFinishes && (!global.ShowNotificationOnlyOnFailure || failed))
        {
            ShowNotification("EvriLio", failed ? "Some apps failed to launch." : "All apps were launched.");
        }

        if (global.ShowDesktopAfterLaunch)
        {
            ShowDesktop();
        }
    }

    /// <summary>
    /// The start: trial bubble, licence revalidation when due, the automatic update check, then
    /// the queue when RunQueueOnAppStart is on and launching is allowed.
    /// </summary>
    private async Task RunStartAsync()
    {
        if (_access.ShouldShowTrialBubble)
            ShowNotification(_access.BubbleTitle, _access.BubbleMessage);

        var revalidation = await LicenseRevalidationService.RevalidateIfDueAsync();

        if (revalidation.LocalLicenseDeactivated)
        {
            PreloadMessageBox.ShowWarning(this, revalidation.Message);
            RefreshAccessState();
        }

        await CheckForUpdatesAsync(manual: false);

        var global = _settings.GlobalSettings;

        if (!global.RunQueueOnAppStart || !_access.CanLaunchApps)
            return;

        await RunQueueAsync(progress => _startedAtSignIn
            ? LaunchQueueService.LaunchWindowsStartupProfilesAsync(_settings, progress)
            : LaunchQueueService.LaunchDefaultProfileAsync(_settings, progress));

        if (global.ExitAfterQueueFinished)
        {
            await Task.Delay(TimeSpan.FromMinutes(Math.Max(0, global.ExitWaitMinutes)));
            ExitApplication();
        }
    }

    /// <summary>
    /// Automatic checks run once a day and not while snoozed; a manual check always runs and also
    /// reports NoUpdate and Failed. Update Now starts the updater and exits; Later snoozes a day.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool manual)
    {
        var global = _settings.GlobalSettings;
        var now = DateTime.UtcNow;

        if (!manual && (!global.AutomaticallyCheckForUpdates || now < global.UpdateSnoozeUntilUtc || now < global.LastUpdateCheckUtc.AddDays(1)))
            return;

        var result = await UpdateCheckService.CheckForUpdatesAsync(typeof(MainForm).Assembly.GetName().Version!.ToString());
        global.LastUpdateCheckUtc = now;
        SettingsService.Save(_settings);

        if (result.Status == UpdateCheckStatus.UpdateAvailable && result.Manifest != null)
        {
            using var dialog = new UpdateDialog();
            dialog.LoadUpdateInfo("EvriLio " + result.Manifest.Version, UpdateCheckService.BuildChangelogLines(result.Manifest));
            dialog.ShowDialog(this);

            if (dialog.SelectedAction == PreloadUpdateDialogResult.UpdateNow)
            {
                StartUpdater(result.Manifest);
            }
            else if (dialog.SelectedAction == PreloadUpdateDialogResult.Later)
            {
                global.UpdateSnoozeUntilUtc = now.AddDays(1);
                SettingsService.Save(_settings);
            }
        }
        else if (manual && result.Status == UpdateCheckStatus.NoUpdate)
        {
            PreloadMessageBox.ShowInfo(this, result.Message);
        }
        else if (manual)
        {
            PreloadMessageBox.ShowWarning(this, result.Message);
        }
    }

    private void StartUpdater(UpdateManifest manifest)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(AppContext.BaseDirectory, "EvriLioUpdater.exe"),
            UseShellExecute = false
        };

        startInfo.ArgumentList.Add("--installDir=" + AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        startInfo.ArgumentList.Add("--setupUrl=" + manifest.SetupUrl);
        startInfo.ArgumentList.Add("--version=" + manifest.Version);
        startInfo.ArgumentList.Add("--title=EvriLio " + manifest.Version);

        try
        {
            Process.Start(startInfo);
            ExitApplication();
        }
        catch (Exception ex)
        {
            PreloadMessageBox.ShowError(this, "The updater could not be started:\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// A key box; the daily attempt limit is checked and the attempt counted before any request.
    /// </summary>
    private async Task ActivateAsync()
    {
        using var dialog = CreateDialog("Activate EvriLio", new Size(400, 120));
        var keyBox = new TextBox { Name = "licenseKeyBox", Location = new Point(16, 20), Size = new Size(368, 24) };
        var okButton = new SimplerButton { Name = "activateKeyButton", Text = "Activate", Location = new Point(184, 70), Size = new Size(96, 34) };
        var cancelButton = new SimplerButton { Name = "cancelKeyButton", Text = "Cancel", Location = new Point(288, 70), Size = new Size(96, 34) };
        okButton.Click += (_, _) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
        cancelButton.Click += (_, _) => dialog.Close();
        okButton.ApplyTheme(PreloadThemeManager.CurrentKind == PreloadThemeKind.Dark, primary: true);
        cancelButton.ApplyTheme(PreloadThemeManager.CurrentKind == PreloadThemeKind.Dark, primary: false);
        dialog.Controls.AddRange([keyBox, okButton, cancelButton]);

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        if (!LicenseRegistry.CanAttemptActivationToday())
        {
            PreloadMessageBox.ShowWarning(this, "Too many activation attempts today. Please try again tomorrow.");
            return;
        }

        LicenseRegistry.RecordActivationAttempt();
        var result = await LicenseActivationService.ActivateAsync(keyBox.Text);

        if (result.Success)
            PreloadMessageBox.ShowInfo(this, result.Message);
        else
            PreloadMessageBox.ShowWarning(this, result.Message);

        RefreshAccessState();
    }

    private void OpenSettings()
    {
        if (!_access.CanUseSettings)
        {
            PreloadMessageBox.ShowWarning(this, _access.LaunchBlockedMessage);
            return;
        }

        using var dialog = new SettingsForm(_settings);

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            ApplyTheme();
            LoadProfiles();
        }
    }

    private void ShowNotification(string title, string message)
    {
        var bubble = LaunchStatusBubble.ShowBottomRight(this, title, message);
        _ = bubble.CloseAfterAsync(6000);
    }

    /// <summary>
    /// Minimizes all windows through the shell, as WindowHelper reaches it.
    /// </summary>
    private static void ShowDesktop()
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("Shell.Application");

            if (shellType == null)
                return;

            dynamic shell = Activator.CreateInstance(shellType)!;
            shell.MinimizeAll();
        }
        catch
        {
        }
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    public void ExitApplication()
    {
        _exiting = true;
        Close();
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);

        if (_shownOnce)
            return;

        _shownOnce = true;

        if (_settings.GlobalSettings.StartMinimizedToTray)
            Hide();

        await RunStartAsync();
    }

    /// <summary>
    /// The close button hides to the tray when CloseButtonAction is MinimizeToTray.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_exiting && e.CloseReason == CloseReason.UserClosing &&
            _settings.GlobalSettings.CloseButtonAction.Equals("MinimizeToTray", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnFormClosing(e);
    }

    /// <summary>
    /// On exit a running helper is asked to close.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        Task.Run(HelperPipeClient.SendExitAsync).Wait(3000);
        base.OnFormClosed(e);
    }

    private async Task<string> TestLaunchAsync(PreloadCardData data)
    {
        if (!_access.CanLaunchApps)
        {
            PreloadMessageBox.ShowWarning(this, _access.LaunchBlockedMessage);
            return _access.LaunchBlockedMessage;
        }

        var result = await LaunchQueueService.LaunchSingleItemAsync(_settings, ToItem(data, 0));
        return result.Message;
    }

    private void RefreshAccessState()
    {
        _access = ProductAccessService.GetCurrentState();
        _statusLabel.Text = _runtimePackageReady
            ? _access.StatusText
            : _access.StatusText + " • The installation could not be verified.";
        _activateButton.Visible = !_access.IsActivated;

        _cardList.Enabled = _access.CanUseApps;
        _addButton.Enabled = _access.CanUseApps;
        _applyButton.Enabled = _access.CanUseApps;
    }

    private void LoadProfiles()
    {
        if (_settings.Profiles.Count == 0)
        {
            _settings.Profiles.Add(new PreloadProfile { Id = "default", Name = "Default", IsDefault = true, StartDelaySeconds = 2 });
        }

        var advanced = _settings.AppMode.Equals("Advanced", StringComparison.OrdinalIgnoreCase);
        var activeId = advanced ? _settings.AdvancedSettings.LastSelectedProfileId : _settings.BasicSettings.DefaultProfileId;
        var index = Math.Max(0, _settings.Profiles.FindIndex(p => p.Id.Equals(activeId, StringComparison.OrdinalIgnoreCase)));

        _profileCombo.Visible = advanced;
        _profileCombo.Items.Clear();
        _profileCombo.Items.AddRange(_settings.Profiles.Select(p => p.Name));
        _profileCombo.SelectedIndex = index;
        SelectProfile(index);
    }

    private void SelectProfile(int index)
    {
        if (index < 0 || index >= _settings.Profiles.Count)
            return;

        _profile = _settings.Profiles[index];

        if (_settings.AppMode.Equals("Advanced", StringComparison.OrdinalIgnoreCase))
            _settings.AdvancedSettings.LastSelectedProfileId = _profile.Id;

        _cardList.ClearCards();
        _cardList.BeginBulkUpdate("Loading apps...");

        foreach (var item in _profile.Items.OrderBy(i => i.Order))
        {
            _cardList.AddCard(new PreloadItemCard(ToCardData(item)));
        }

        _cardList.EndBulkUpdate();
    }

    private void AddCard(PreloadCardData data)
    {
        data.DoNotLaunchIfAlreadyRunning = _settings.GlobalSettings.DoNotLaunchIfAlreadyRunning;

        var card = new PreloadItemCard(data);
        _cardList.AddCard(card);
        _cardList.ExpandOnly(card);
    }

    private void AddFolder()
    {
        using var dialog = new FolderBrowserDialog();

        if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            AddCard(new PreloadCardData
            {
                Kind = PreloadCardKind.Folder,
                Name = Path.GetFileName(dialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar)),
                Path = dialog.SelectedPath
            });
        }
    }

    private void AddInstalledApp()
    {
        using var dialog = CreateDialog("Add Installed App", new Size(460, 480));

        var list = new InstalledAppsListControl { Name = "installedApps", Dock = DockStyle.Fill };
        list.ApplyTheme(PreloadThemeManager.CurrentKind == PreloadThemeKind.Dark);
        list.ItemActivated += (_, _) =>
        {
            if (list.SelectedApp is { } app)
            {
                AddCard(new PreloadCardData
                {
                    Kind = app.IsStoreApp ? PreloadCardKind.StoreApp : PreloadCardKind.App,
                    Name = app.Name,
                    Path = app.Path,
                    IconPath = app.IconPath
                });
                dialog.Close();
            }
        };
        dialog.Controls.Add(list);
        dialog.Shown += async (_, _) =>
        {
            list.SetStatusText("Loading installed apps...");
            var apps = await Task.Run(InstalledAppsService.GetInstalledApps);

            if (!list.IsDisposed)
                list.SetApps(apps);
        };

        dialog.ShowDialog(this);
    }

    private static Form CreateDialog(string text, Size clientSize)
    {
        return new Form
        {
            Text = text,
            ClientSize = clientSize,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = PreloadThemeManager.BackColor,
            ForeColor = PreloadThemeManager.TextColor
        };
    }

    private void ApplyTheme()
    {
        PreloadThemeManager.ApplyTheme(this, _settings.Theme);

        var dark = PreloadThemeManager.CurrentKind == PreloadThemeKind.Dark;
        _headerPanel.ApplyTheme(dark);
        _titleLabel.ForeColor = PreloadThemeManager.TextColor;
        _statusLabel.ForeColor = PreloadThemeManager.MutedTextColor;
        _profileCombo.ApplyTheme(dark);
        _cardList.ApplyTheme(dark);
        _bottomPanel.BackColor = PreloadThemeManager.BackColor;
        _addButton.ApplyTheme(dark, primary: false);
        _activateButton.ApplyTheme(dark, primary: true);
        _settingsButton.ApplyTheme(dark, primary: false);
        _updateButton.ApplyTheme(dark, primary: false);
        _applyButton.ApplyTheme(dark, primary: false);
        _launchButton.ApplyTheme(dark, primary: true);
        PreloadThemeManager.ApplyContextMenuTheme(_addMenu);
        PreloadThemeManager.ApplyContextMenuTheme(_trayMenu);
    }

    /// <summary>
    /// The cards' data as profile items, with Order from the card order.
    /// </summary>
    private List<PreloadItem> ItemsFromCards()
    {
        return _cardList.Cards.Select((card, index) => ToItem(card.Data, index)).ToList();
    }

    private static PreloadCardData ToCardData(PreloadItem item)
    {
        return new PreloadCardData
        {
            Id = item.Id,
            Kind = Enum.TryParse<PreloadCardKind>(item.ItemType, true, out var kind) ? kind : PreloadCardKind.App,
            Name = item.Name,
            Path = item.Path,
            ProcessName = item.ProcessName,
            Enabled = item.Enabled,
            DelaySeconds = item.DelaySeconds,
            LaunchMode = item.LaunchMode,
            Arguments = item.Arguments,
            WorkingDirectory = item.WorkingDirectory,
            RunLevel = item.RunLevel,
            DoNotLaunchIfAlreadyRunning = item.DoNotLaunchIfAlreadyRunning,
            BrowserMode = item.BrowserMode,
            BrowserPath = item.BrowserPath,
            IconPath = item.IconPath,
            Notes = item.Notes
        };
    }

    private static PreloadItem ToItem(PreloadCardData data, int order)
    {
        return new PreloadItem
        {
            Id = data.Id,
            Order = order,
            Enabled = data.Enabled,
            Name = data.Name,
            ItemType = data.Kind.ToString(),
            Path = data.Path,
            ProcessName = data.ProcessName,
            Arguments = data.Arguments,
            WorkingDirectory = data.WorkingDirectory,
            RunLevel = data.RunLevel,
            LaunchMode = data.LaunchMode,
            BrowserMode = data.BrowserMode,
            BrowserPath = data.BrowserPath,
            DoNotLaunchIfAlreadyRunning = data.DoNotLaunchIfAlreadyRunning,
            DelaySeconds = data.DelaySeconds,
            IconPath = data.IconPath,
            Notes = data.Notes
        };
    }
}

using EvriLio.Models;
using EvriLio.Services;

namespace EvriLio.UI;

/// <summary>
/// The settings dialog. Save writes the settings file and applies the start-with-Windows route;
/// its errors are shown and the other settings are saved all the same.
/// </summary>
public sealed class SettingsForm : Form
{
    private readonly PreloadSettings _settings;
    private readonly SimplerPanel _card = new() { Location = new Point(12, 12), Size = new Size(436, 560) };
    private readonly SimplerDropDownCombo _theme = Combo("Theme", "System", "Light", "Dark");
    private readonly SimplerDropDownCombo _appMode = Combo("AppMode", "Basic", "Advanced");
    private readonly SimplerCheckBox _startWithWindows = Check("StartWithWindows", "Start with Windows");
    private readonly SimplerDropDownCombo _startupMode = Combo("StartupMode", "Normal", "Admin");
    private readonly SimplerCheckBox _runQueueOnAppStart = Check("RunQueueOnAppStart", "Launch the apps when EvriLio starts");
    private readonly SimplerCheckBox _showAppOpeningStatus = Check("ShowAppOpeningStatus", "Show the launch status");
    private readonly SimplerCheckBox _showNotificationWhenQueueFinishes = Check("ShowNotificationWhenQueueFinishes", "Notify when the launch finishes");
    private readonly SimplerCheckBox _showNotificationOnlyOnFailure = Check("ShowNotificationOnlyOnFailure", "Only when something failed");
    private readonly SimplerCheckBox _showDesktopAfterLaunch = Check("ShowDesktopAfterLaunch", "Show the desktop after launching");
    private readonly SimplerCheckBox _exitAfterQueueFinished = Check("ExitAfterQueueFinished", "Exit after launching at start");
    private readonly SimplerNumericUpDown _exitWaitMinutes = new() { Name = "ExitWaitMinutes", Minimum = 0, Maximum = 120 };
    private readonly SimplerCheckBox _automaticallyCheckForUpdates = Check("AutomaticallyCheckForUpdates", "Check for updates automatically");
    private readonly SimplerDropDownCombo _closeButtonAction = Combo("CloseButtonAction", "MinimizeToTray", "Exit");
    private readonly SimplerCheckBox _startMinimizedToTray = Check("StartMinimizedToTray", "Start minimized to the tray");
    private readonly SimplerCheckBox _doNotLaunchIfAlreadyRunning = Check("DoNotLaunchIfAlreadyRunning", "New items: do not launch if already running");
    private readonly SimplerButton _saveButton = new() { Name = "saveButton", Text = "Save", Size = new Size(96, 34) };
    private readonly SimplerButton _cancelButton = new() { Name = "cancelButton", Text = "Cancel", Size = new Size(96, 34) };
    private int _nextTop = 12;

    public SettingsForm(PreloadSettings settings)
    {
        _settings = settings;
        var global = settings.GlobalSettings;

        Text = "EvriLio Settings";
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 630);

        AddRow("Theme", _theme, settings.Theme);
        AddRow("Mode", _appMode, settings.AppMode);
        AddRow(null, _startWithWindows, global.StartWithWindows);
        AddRow("Start as", _startupMode, settings.StartupMode);
        AddRow(null, _runQueueOnAppStart, global.RunQueueOnAppStart);
        AddRow(null, _showAppOpeningStatus, global.ShowAppOpeningStatus);
        AddRow(null, _showNotificationWhenQueueFinishes, global.ShowNotificationWhenQueueFinishes);
        AddRow(null, _showNotificationOnlyOnFailure, global.ShowNotificationOnlyOnFailure);
        AddRow(null, _showDesktopAfterLaunch, global.ShowDesktopAfterLaunch);
        AddRow(null, _exitAfterQueueFinished, global.ExitAfterQueueFinished);
        _exitWaitMinutes.Value = Math.Max(0, Math.Min(120, global.ExitWaitMinutes));
        AddRow("Exit wait (minutes)", _exitWaitMinutes, null);
        AddRow(null, _automaticallyCheckForUpdates, global.AutomaticallyCheckForUpdates);
        AddRow("Close button", _closeButtonAction, global.CloseButtonAction);
        AddRow(null, _startMinimizedToTray, global.StartMinimizedToTray);
        AddRow(null, _doNotLaunchIfAlreadyRunning, global.DoNotLaunchIfAlreadyRunning);

        _saveButton.Location = new Point(ClientSize.Width - 216, ClientSize.Height - 46);
        _cancelButton.Location = new Point(ClientSize.Width - 108, ClientSize.Height - 46);
        _saveButton.Click += (_, _) => Save();
        _cancelButton.Click += (_, _) => Close();
        Controls.AddRange([_card, _saveButton, _cancelButton]);

        var dark = PreloadThemeManager.CurrentKind == PreloadThemeKind.Dark;
        BackColor = PreloadThemeManager.BackColor;
        ForeColor = PreloadThemeManager.TextColor;
        _card.ApplyTheme(dark);
        foreach (Control control in _card.Controls)
        {
            (control as SimplerDropDownCombo)?.ApplyTheme(dark);
            (control as SimplerCheckBox)?.ApplyTheme(dark);
            (control as SimplerNumericUpDown)?.ApplyTheme(dark);
        }
        _saveButton.ApplyTheme(dark, primary: true);
        _cancelButton.ApplyTheme(dark, primary: false);
    }

    private void Save()
    {
        var global = _settings.GlobalSettings;

        _settings.Theme = (string)_theme.SelectedItem!;
        _settings.AppMode = (string)_appMode.SelectedItem!;
        _settings.StartupMode = (string)_startupMode.SelectedItem!;
        global.StartWithWindows = _startWithWindows.Checked;
        global.RunQueueOnAppStart = _runQueueOnAppStart.Checked;
        global.ShowAppOpeningStatus = _showAppOpeningStatus.Checked;
        global.ShowNotificationWhenQueueFinishes = _showNotificationWhenQueueFinishes.Checked;
        global.ShowNotificationOnlyOnFailure = _showNotificationOnlyOnFailure.Checked;
        global.ShowDesktopAfterLaunch = _showDesktopAfterLaunch.Checked;
        global.ExitAfterQueueFinished = _exitAfterQueueFinished.Checked;
        global.ExitWaitMinutes = _exitWaitMinutes.IntValue;
        global.AutomaticallyCheckForUpdates = _automaticallyCheckForUpdates.Checked;
        global.CloseButtonAction = (string)_closeButtonAction.SelectedItem!;
        global.StartMinimizedToTray = _startMinimizedToTray.Checked;
        global.DoNotLaunchIfAlreadyRunning = _doNotLaunchIfAlreadyRunning.Checked;

        try
        {
            StartupService.ApplyStartupSettings(global.StartWithWindows, _settings.StartupMode);
        }
        catch (Exception ex)
        {
            PreloadMessageBox.ShowError(this, "Start with Windows could not be set:\n\n" + ex.Message);
        }

        SettingsService.Save(_settings);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void AddRow(string? caption, Control control, object? value)
    {
        if (caption != null)
        {
            _card.Controls.Add(new Label { Text = caption, Location = new Point(14, _nextTop + 4), Size = new Size(180, 22), ForeColor = PreloadThemeManager.MutedTextColor, BackColor = Color.Transparent });
            control.Location = new Point(200, _nextTop);
            control.Size = new Size(220, 28);
        }
        else
        {
            control.Location = new Point(14, _nextTop);
            control.Size = new Size(406, 28);
        }

        if (control is SimplerCheckBox check)
            check.Checked = (bool)value!;
        else if (control is SimplerDropDownCombo combo)
            combo.SelectedItem = combo.Items.FirstOrDefault(i => ((string)i).Equals((string)value!, StringComparison.OrdinalIgnoreCase)) ?? combo.Items[0];

        _card.Controls.Add(control);
        _nextTop += 34;
    }

    private static SimplerDropDownCombo Combo(string name, params string[] values)
    {
        var combo = new SimplerDropDownCombo { Name = name };
        combo.Items.AddRange(values);
        return combo;
    }

    private static SimplerCheckBox Check(string name, string text) => new() { Name = name, Text = text };
}

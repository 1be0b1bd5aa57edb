namespace EvriLio.UI;

/// <summary>
/// PreloadMessageBox's themed modal dialog: an icon glyph, the message, and SimplerButtons for the
/// given MessageBoxButtons. Null captions take the defaults OK, Yes and No.
/// </summary>
public sealed class PreloadDialogForm : Form
{
    public PreloadDialogForm(
        string message,
        string title,
        MessageBoxButtons buttons,
        PreloadDialogIcon icon,
        string? yesText,
        string? noText,
        string? okText)
    {
        bool dark = PreloadThemeManager.CurrentKind == PreloadThemeKind.Dark;

        Text = title;
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = PreloadThemeManager.BackColor;
        ForeColor = PreloadThemeManager.TextColor;
        ClientSize = new Size(420, 170);

        var labelIcon = new Label
        {
            Name = "labelIcon",
            Text = icon switch
            {
                PreloadDialogIcon.Warning => "⚠",
                PreloadDialogIcon.Error => "✖",
                PreloadDialogIcon.Question => "?",
                _ => "ℹ"
            },
            Font = new Font("Segoe UI", 20F, FontStyle.Bold),
            ForeColor = icon switch
            {
                PreloadDialogIcon.Warning => Color.FromArgb(230, 160, 0),
                PreloadDialogIcon.Error => Color.FromArgb(220, 60, 60),
                _ => PreloadThemeManager.AccentColor
            },
            Location = new Point(16, 16),
            Size = new Size(40, 40),
            TextAlign = ContentAlignment.MiddleCenter
        };

        var labelMessage = new Label
        {
            Name = "labelMessage",
            Text = message,
            Location = new Point(68, 16),
            Size = new Size(336, 94),
            ForeColor = PreloadThemeManager.TextColor
        };

        Controls.Add(labelIcon);
        Controls.Add(labelMessage);

        var captions = buttons == MessageBoxButtons.YesNo
            ? new[] { (yesText ?? "Yes", DialogResult.Yes), (noText ?? "No", DialogResult.No) }
            : new[] { (okText ?? "OK", DialogResult.OK) };

        int x = ClientSize.Width - 16;
        for (int i = captions.Length - 1; i >= 0; i--)
        {
            var (caption, result) = captions[i];
            var button = new SimplerButton
            {
                Name = "button" + result,
                Text = caption,
                Size = new Size(96, 34),
                TabIndex = i
            };
            x -= button.Width;
            button.Location = new Point(x, ClientSize.Height - button.Height - 14);
            x -= 8;
            button.ApplyTheme(dark, primary: i == 0);
            button.Click += (_, _) =>
            {
                DialogResult = result;
                Close();
            };
            Controls.Add(button);
        }

        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.OK;
                Close();
            }
        };
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        PreloadThemeManager.ApplyTitleBarTheme(this);
    }
}

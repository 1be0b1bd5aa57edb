/*
 * Modal update prompt. The caller fills it with LoadUpdateInfo, shows it, then reads
 * SelectedAction or DialogResult. Update Now sets UpdateNow and OK; the Later button and Escape
 * both set Later and Cancel before closing. Colours come from PreloadThemeManager once, in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EvriLio.UI;

public sealed class UpdateDialog : Form
{
    /// <summary>
    /// Set just before the dialog closes, by the two buttons or by Escape.
    /// </summary>
    public PreloadUpdateDialogResult SelectedAction { get; private set; }

    public UpdateDialog()
    {
        InitializeComponent();
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        UpdateStyles();
        ApplyTheme();
    }

    public void LoadUpdateInfo(string title, List<string> changelogLines)
    {
        // A blank or whitespace title falls back to a fixed heading.
        labelVersion.Text = string.IsNullOrWhiteSpace(title) ? "EvriLio Update" : title;

        richTextBoxChangelog.Clear();

        if (changelogLines == null || changelogLines.Count == 0)
        {
            richTextBoxChangelog.AppendText("Details for this update are not available.");
        }
        else
        {
            for (int index = 0; index < changelogLines.Count; index++)
            {
                richTextBoxChangelog.AppendText(changelogLines[index]);

                // Entries are separated by a blank line with none after the last, so ["a", "b"]
                // becomes "a", two newlines, "b".
                if (index < changelogLines.Count - 1)
                {
                    richTextBoxChangelog.AppendText(Environment.NewLine);
                    richTextBoxChangelog.AppendText(Environment.NewLine);
                }
            }
        }

        // Puts the caret at the start and scrolls there, so the top of the changelog shows first.
        richTextBoxChangelog.SelectionStart = 0;
        richTextBoxChangelog.SelectionLength = 0;
        richTextBoxChangelog.ScrollToCaret();
    }

    private void ApplyTheme()
    {
        bool dark = PreloadThemeManager.CurrentKind == PreloadThemeKind.Dark;
        Color windowColor = PreloadThemeManager.BackColor;
        Color mutedColor = PreloadThemeManager.MutedTextColor;
        Color panelColor = dark ? Color.FromArgb(35, 35, 38) : Color.White;
        Color textColor = dark ? Color.WhiteSmoke : Color.FromArgb(30, 30, 30);

        BackColor = windowColor;
        ForeColor = PreloadThemeManager.TextColor;
        panelMain.BackColor = windowColor;

        labelTitle.BackColor = Color.Transparent;
        labelTitle.ForeColor = PreloadThemeManager.TextColor;
        labelVersion.BackColor = Color.Transparent;
        labelVersion.ForeColor = mutedColor;
        labelIntro.BackColor = Color.Transparent;
        labelIntro.ForeColor = PreloadThemeManager.TextColor;

        richTextBoxChangelog.BackColor = panelColor;
        richTextBoxChangelog.ForeColor = textColor;
        richTextBoxChangelog.BorderStyle = BorderStyle.FixedSingle;

        buttonUpdateNow.ApplyTheme(dark, primary: true);
        buttonLater.ApplyTheme(dark, primary: false);

        PreloadThemeManager.ApplyTitleBarTheme(this);
    }

    private void buttonUpdateNow_Click(object? sender, EventArgs e)
    {
        SelectedAction = PreloadUpdateDialogResult.UpdateNow;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void buttonLater_Click(object? sender, EventArgs e)
    {
        SelectedAction = PreloadUpdateDialogResult.Later;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Masking with KeyCode drops modifiers, so Escape with Shift or Ctrl also cancels. The key
        // is handled here whichever control has focus.
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Escape:
                SelectedAction = PreloadUpdateDialogResult.Later;
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Applied again once the window is shown, as well as in ApplyTheme.
        PreloadThemeManager.ApplyTitleBarTheme(this);

        try
        {
            // Starts keyboard focus on the update action; any exception from Focus is ignored.
            buttonUpdateNow.Focus();
        }
        catch
        {
            // ignore
        }
    }

    private System.ComponentModel.IContainer? components = null;
    private Label labelTitle;
    private Label labelVersion;
    private Label labelIntro;
    private RichTextBox richTextBoxChangelog;
    private SimplerButton buttonUpdateNow;
    private SimplerButton buttonLater;
    private Panel panelMain;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        labelTitle = new Label();
        labelVersion = new Label();
        labelIntro = new Label();
        richTextBoxChangelog = new RichTextBox();
        buttonUpdateNow = new SimplerButton();
        buttonLater = new SimplerButton();
        panelMain = new Panel();
        panelMain.SuspendLayout();
        SuspendLayout();

        labelTitle.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        labelTitle.Location = new System.Drawing.Point(17, 14);
        labelTitle.Name = "labelTitle";
        labelTitle.Size = new System.Drawing.Size(250, 24);
        labelTitle.TabIndex = 0;
        labelTitle.Text = "New Update Available";
        labelTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        labelVersion.Location = new System.Drawing.Point(17, 39);
        labelVersion.Name = "labelVersion";
        labelVersion.Size = new System.Drawing.Size(345, 23);
        labelVersion.TabIndex = 1;
        labelVersion.Text = "EvriLio 1.0.1";
        labelVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        labelIntro.Location = new System.Drawing.Point(17, 65);
        labelIntro.Name = "labelIntro";
        labelIntro.Size = new System.Drawing.Size(345, 23);
        labelIntro.TabIndex = 2;
        labelIntro.Text = "What’s new in this update";
        labelIntro.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        richTextBoxChangelog.BorderStyle = BorderStyle.FixedSingle;
        richTextBoxChangelog.DetectUrls = false;
        richTextBoxChangelog.Location = new System.Drawing.Point(17, 94);
        richTextBoxChangelog.Name = "richTextBoxChangelog";
        richTextBoxChangelog.ReadOnly = true;
        richTextBoxChangelog.ScrollBars = RichTextBoxScrollBars.Vertical;
        richTextBoxChangelog.ShortcutsEnabled = false;
        richTextBoxChangelog.Size = new System.Drawing.Size(348, 142);
        richTextBoxChangelog.TabIndex = 3;
        richTextBoxChangelog.TabStop = false;
        richTextBoxChangelog.Text = "";

        buttonUpdateNow.Location = new System.Drawing.Point(17, 252);
        buttonUpdateNow.Name = "buttonUpdateNow";
        buttonUpdateNow.Size = new System.Drawing.Size(112, 36);
        buttonUpdateNow.TabIndex = 4;
        buttonUpdateNow.Text = "&Update Now";
        buttonUpdateNow.Click += new EventHandler(buttonUpdateNow_Click);

        buttonLater.Location = new System.Drawing.Point(264, 252);
        buttonLater.Name = "buttonLater";
        buttonLater.Size = new System.Drawing.Size(102, 36);
        buttonLater.TabIndex = 5;
        buttonLater.Text = "&Later";
        buttonLater.Click += new EventHandler(buttonLater_Click);

        panelMain.Controls.Add(labelTitle);
        panelMain.Controls.Add(labelVersion);
        panelMain.Controls.Add(labelIntro);
        panelMain.Controls.Add(richTextBoxChangelog);
        panelMain.Controls.Add(buttonUpdateNow);
        panelMain.Controls.Add(buttonLater);
        panelMain.Location = new System.Drawing.Point(0, 0);
        panelMain.Name = "panelMain";
        panelMain.Size = new System.Drawing.Size(380, 305);
        panelMain.TabIndex = 6;

        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(380, 305);
        Controls.Add(panelMain);
        Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "UpdateDialog";
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = "EvriLio Update";
        panelMain.ResumeLayout(false);
        ResumeLayout(false);

    }
}

/*
 * Shows a small borderless, topmost toast at the bottom right of a screen's working area that
 * reports launch status, painted as a rounded card in the current preload theme colors.
 * ShowBottomRight builds it, sets its text, positions it and shows it without taking focus. The
 * caller then drives it through SetStatus or SetMessage, ShowCountdownAsync and CloseAfterAsync.
 * Calls made off the UI thread are queued onto it with BeginInvoke. The countdown and the timed
 * close stop acting once the form is disposed or the user has pressed the nested close button,
 * which sets ClosedByUser.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvriLio.UI;

public sealed class LaunchStatusBubble : Form
{
    private const int BubbleWidth = 360;
    private const int BubbleHeight = 96;
    private const int BubbleRadius = 6;
    private const int ScreenMargin = 18;

    private readonly Label _titleLabel;
    private readonly Label _messageLabel;
    private readonly BubbleCloseButton _closeButton;
    private bool _dark;

    /// <summary>
    /// Only the close button sets this. CanUpdate reads it so that a running countdown or
    /// CloseAfterAsync stops touching the bubble after the user dismisses it.
    /// </summary>
    public bool ClosedByUser { get; private set; }

    public LaunchStatusBubble()
    {
        // Double buffering with user paint lets OnPaint redraw the whole rounded card without
        // flicker, and ResizeRedraw repaints it after any size change.
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.UserPaint,
            true);

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Size = new Size(BubbleWidth, BubbleHeight);
        MinimumSize = new Size(280, 82);
        Font = new Font("Segoe UI", 9F, FontStyle.Regular);
        Opacity = 0.98;

        _titleLabel = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9.75F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        _messageLabel = new Label
        {
            AutoSize = false,
            AutoEllipsis = true,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 9F, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleLeft
        };

        _closeButton = new BubbleCloseButton
        {
            Size = new Size(22, 22)
        };

        _closeButton.Click += (_, _) =>
        {
            ClosedByUser = true;
            CloseSafe();
        };

        Controls.Add(_titleLabel);
        Controls.Add(_messageLabel);
        Controls.Add(_closeButton);

        // These run after Size is set, so layout and the rounded region use the 360x96 size;
        // OnResize redoes both for later size changes.
        ApplyThemeFromCurrent();
        LayoutBubbleControls();
        UpdateRoundedRegion();
    }

    /// <summary>
    /// Lets Show display the bubble without pulling focus from the window the user is working in.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Keeps clicks from activating the bubble, and as a tool window it stays out of the
            // taskbar and the Alt+Tab list.
            cp.ExStyle |= 0x08000080; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
            return cp;
        }
    }

    /// <summary>
    /// Text and position are set before Show, so the bubble first appears in its final place with
    /// its content. The shown instance is returned so the caller can update and close it.
    /// </summary>
    public static LaunchStatusBubble ShowBottomRight(Form? owner, string title, string message)
    {
        var bubble = new LaunchStatusBubble();
        bubble.SetStatus(title, message);
        bubble.PositionBottomRight(owner);
        bubble.Show();
        return bubble;
    }

    public void SetStatus(string title, string message)
    {
        if (IsDisposed)
        {
            return;
        }

        // A call from another thread is queued and returns at once. It then re-enters on the UI
        // thread, where IsDisposed is checked again.
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(title, message));
            return;
        }

        // A null title or message is shown as an empty label.
        _titleLabel.Text = title ?? "";
        _messageLabel.Text = message ?? "";
        Invalidate();
    }

    public void SetMessage(string message)
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(() => SetMessage(message));
            return;
        }

        _messageLabel.Text = message ?? "";
        Invalidate();
    }

    public async Task ShowCountdownAsync(int seconds)
    {
        // A negative count is treated as zero, which shows "Starting now..." for half a second.
        // For 3, the bubble shows "Starting in 3 sec", then 2, then 1, each for one second, and
        // returns early before any step once it is closed or disposed.
        seconds = Math.Max(0, seconds);

        if (seconds <= 0)
        {
            SetMessage("Starting now...");
            await DelayIfOpenAsync(500);
            return;
        }

        for (var i = seconds; i >= 1; i--)
        {
            if (!CanUpdate())
            {
                return;
            }

            SetMessage($"Starting in {i} sec");
            await DelayIfOpenAsync(1000);
        }
    }

    public async Task CloseAfterAsync(int milliseconds)
    {
        // The full delay always elapses, even if the user closes the bubble meanwhile. Close then
        // runs only if the bubble is still open.
        await DelayIfOpenAsync(milliseconds);

        if (CanUpdate())
        {
            CloseSafe();
        }
    }

    public void PositionBottomRight(Form? owner = null)
    {
        Screen screen;

        try
        {
            // Uses the owner's screen if there is one, otherwise the screen under the cursor. If
            // either lookup throws, it falls back to the primary screen or the first screen.
            if (owner is not null && !owner.IsDisposed)
            {
                screen = Screen.FromControl(owner);
            }
            else
            {
                screen = Screen.FromPoint(Cursor.Position);
            }
        }
        catch
        {
            screen = Screen.PrimaryScreen ?? Screen.AllScreens[0];
        }

        var area = screen.WorkingArea;

        // WorkingArea excludes the taskbar. For a working area of 0,0,1920,1040, the location is
        // (1920-360-18, 1040-96-18) = (1542, 926).
        Location = new Point(
            area.Right - Width - ScreenMargin,
            area.Bottom - Height - ScreenMargin);
    }

    private bool CanUpdate()
    {
        return !IsDisposed && !ClosedByUser;
    }

    private async Task DelayIfOpenAsync(int milliseconds)
    {
        try
        {
            // Any exception from the delay, such as the one for a negative value other than -1, is
            // swallowed, so the countdown or the close goes on.
            await Task.Delay(milliseconds);
        }
        catch
        {
        }
    }

    private void CloseSafe()
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            // Re-enters on the UI thread, where IsDisposed is checked again before Close.
            BeginInvoke(CloseSafe);
            return;
        }

        Close();
    }

    private void ApplyThemeFromCurrent()
    {
        // Label colors and the close button mode are captured once here. OnPaint reads the card,
        // border and accent colors again on every paint.
        _dark = PreloadThemeManager.CurrentKind == PreloadThemeKind.Dark;
        BackColor = PreloadThemeManager.CardColor;
        ForeColor = PreloadThemeManager.TextColor;
        _titleLabel.ForeColor = PreloadThemeManager.TextColor;
        _messageLabel.ForeColor = PreloadThemeManager.MutedTextColor;
        _closeButton.ApplyTheme(_dark);
    }

    private void LayoutBubbleControls()
    {
        if (_closeButton is null || _titleLabel is null || _messageLabel is null)
        {
            return;
        }

        const int padX = 42;
        const int closeSize = 40;

        // The 22 px button ends 12 px from the right edge. At width 360 the title spans 42 to 320,
        // clear of the button at 326, and the message spans 42 to 344 below it. Math.Max keeps
        // each width at least 50 px.
        _closeButton.SetBounds(Width - 34, 10, 22, 22);

        _titleLabel.SetBounds(padX, 14, Math.Max(50, Width - padX - closeSize), 22);
        _messageLabel.SetBounds(padX, 42, Math.Max(50, Width - padX - 16), 34);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);

        // Setting Size in the constructor raises OnResize before the labels and the button exist,
        // so layout is skipped until they do.
        if (_closeButton is null || _titleLabel is null || _messageLabel is null)
        {
            return;
        }

        LayoutBubbleControls();
        UpdateRoundedRegion();
        Invalidate();
    }

    private void UpdateRoundedRegion()
    {
        if (Width <= 0 || Height <= 0)
        {
            return;
        }

        // Each resize builds a new region, so the old one is disposed before it is replaced.
        Region?.Dispose();
        Region = SimplerDrawing.CreateRoundedRegion(new Rectangle(0, 0, Width, Height), BubbleRadius);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        SimplerDrawing.PrepareGraphics(e.Graphics);

        // One pixel is taken off each size so that the right and bottom border strokes stay inside
        // the client area.
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);

        using (var bg = new SolidBrush(PreloadThemeManager.CardColor))
        {
            SimplerDrawing.FillRoundedRectangle(e.Graphics, bg, bounds, BubbleRadius);
        }

        using (var pen = new Pen(PreloadThemeManager.BorderColor))
        {
            SimplerDrawing.DrawRoundedRectangle(e.Graphics, pen, bounds, BubbleRadius);
        }

        // The accent dot sits to the left of the text column at 42 px.
        var dot = new Rectangle(18, 32, 10, 10);

        using var dotBrush = new SolidBrush(PreloadThemeManager.AccentColor);
        e.Graphics.FillEllipse(dotBrush, dot);
    }

    private sealed class BubbleCloseButton : Control
    {
        private bool _dark;
        private bool _hover;
        private bool _pressed;

        public BubbleCloseButton()
        {
            SetStyle(
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw,
                true);
            // OnMouseUp raises Click itself, so the standard click (on by default) would be a second.
            SetStyle(ControlStyles.StandardClick, false);

            Cursor = Cursors.Hand;
            TabStop = false;
        }

        public void ApplyTheme(bool dark)
        {
            _dark = dark;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.Button == MouseButtons.Left)
            {
                _pressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // The press state is read before it is cleared. Click fires only for a left press that
            // began on this control and was released inside its bounds, so releasing elsewhere
            // cancels it.
            var shouldClick = _pressed;
            _pressed = false;
            Invalidate();

            if (shouldClick && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location))
            {
                OnClick(EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            SimplerDrawing.PrepareGraphics(e.Graphics);
            // Fills with the parent's color so the corners outside the rounded hover fill match
            // the card.
            e.Graphics.Clear(Parent?.BackColor ?? BackColor);

            var back = Color.Transparent;

            if (_hover || _pressed)
            {
                back = _dark
                    ? Color.FromArgb(55, 56, 62)
                    : Color.FromArgb(232, 236, 242);
            }

            // A pressed button uses a darker shade that replaces the hover shade.
            if (_pressed)
            {
                back = _dark
                    ? Color.FromArgb(42, 43, 48)
                    : Color.FromArgb(220, 225, 232);
            }

            // Transparent marks the idle state, in which no background is filled.
            if (back != Color.Transparent)
            {
                using var brush = new SolidBrush(back);
                SimplerDrawing.FillRoundedRectangle(e.Graphics, brush, new Rectangle(0, 0, Width - 1, Height - 1), 4);
            }

            var color = _dark
                ? Color.FromArgb(220, 220, 225)
                : Color.FromArgb(70, 74, 82);

            using var font = new Font("Segoe UI", 11F, FontStyle.Bold);

            TextRenderer.DrawText(
                e.Graphics,
                "×",
                font,
                ClientRectangle,
                color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}

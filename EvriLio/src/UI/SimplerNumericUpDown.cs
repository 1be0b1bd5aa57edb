/*
 * Hosts a borderless multiline TextBox inside a custom-painted frame, with up and down buttons
 * drawn in a strip ButtonWidth pixels wide on the right. Typed text is parsed into _value only on
 * Enter, on leaving the box, before a step, or when Value is read. SetValue clamps to
 * Minimum..Maximum and rewrites the text. It raises ValueChanged only when the stored value really
 * changes and the caller asks for it. Arrow keys, button clicks and the mouse wheel all go through
 * Step. The text is centred vertically by sending EM_SETRECT to the box's handle, so this is
 * redone after every layout and once the handle exists.
 */
using System.Runtime.InteropServices;

namespace EvriLio.UI;

public sealed class SimplerNumericUpDown : UserControl
{
    private readonly TextBox _box;
    private bool _dark;
    private bool _hoverUp;
    private bool _hoverDown;
    private bool _pressedUp;
    private bool _pressedDown;
    /// <summary>
    /// Set only while UpdateTextFromValue writes the box, so CommitText does not parse that write
    /// back.
    /// </summary>
    private bool _suppressTextUpdate;
    private bool _focused;

    private int ButtonWidth => 16;

    private decimal _minimum;
    private decimal _maximum = 999;
    private decimal _increment = 1;
    private decimal _value;

    public decimal Minimum
    {
        get => _minimum;
        set
        {
            _minimum = value;
            // Raising Minimum above Maximum pulls Maximum up with it, then the current value is
            // clamped again. With min 0, max 999 and value 5, setting Minimum to 10 moves the
            // value to 10 and raises ValueChanged.
            if (_maximum < _minimum) _maximum = _minimum;
            Value = _value;
        }
    }

    public decimal Maximum
    {
        get => _maximum;
        set
        {
            _maximum = value;
            if (_minimum > _maximum) _minimum = _maximum;
            Value = _value;
        }
    }

    public decimal Increment
    {
        get => _increment;
        // A zero or negative step would make the buttons do nothing or run backwards, so 0 or -2
        // becomes 1.
        set => _increment = value <= 0 ? 1 : value;
    }

    public decimal Value
    {
        get
        {
            // Reading Value first parses any pending typed text without raising ValueChanged, so a
            // read can change _value silently.
            CommitText(raiseChanged: false);
            return _value;
        }
        set => SetValue(value, raiseChanged: true);
    }

    public int IntValue
    {
        // Truncate rounds toward zero: 3.7 gives 3 and -3.7 gives -3. Values outside the int range
        // make the cast throw.
        get => (int)decimal.Truncate(Value);
        set => Value = value;
    }

    public event EventHandler? ValueChanged;

    public SimplerNumericUpDown()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);

        // Multiline with AutoSize off lets the box take any height, and EM_SETRECT only takes
        // effect on a multiline edit control.
        _box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            TextAlign = HorizontalAlignment.Left,
            Margin = Padding.Empty,
            Multiline = true,
            WordWrap = false,
            ScrollBars = ScrollBars.None,
            AcceptsReturn = false,
            AutoSize = false
        };

        _box.KeyPress += (_, e) =>
        {
            // Only digits and control characters such as backspace reach the box; every other
            // typed character is swallowed.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                e.Handled = true;
        };
        _box.KeyDown += (_, e) =>
        {
            // SuppressKeyPress on Enter keeps the keystroke from reaching the box as a character
            // after the commit.
            if (e.KeyCode == Keys.Up) { Step(Increment); e.Handled = true; }
            else if (e.KeyCode == Keys.Down) { Step(-Increment); e.Handled = true; }
            else if (e.KeyCode == Keys.Enter) { CommitText(raiseChanged: true); e.SuppressKeyPress = true; e.Handled = true; }
        };
        _box.Leave += (_, __) => CommitText(raiseChanged: true);
        _box.GotFocus += (_, __) => { _focused = true; Invalidate(); };
        _box.LostFocus += (_, __) => { _focused = false; Invalidate(); };
        Controls.Add(_box);

        TabStop = true;
        BackColor = Color.Transparent;
        Size = new Size(70, 28);
        Font = new Font("Segoe UI", 9F);
        // Shows the initial value of 0 before anything is typed.
        UpdateTextFromValue();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        // Marking these keys as input keeps them from being used for focus navigation, so the
        // KeyDown handler above receives them.
        if (key == Keys.Up || key == Keys.Down || key == Keys.Enter || key == Keys.Left || key == Keys.Right)
            return true;

        return base.IsInputKey(keyData);
    }

    public void ApplyTheme(bool dark)
    {
        _dark = dark;
        // These box colours repeat the fills in OnPaint so the embedded box blends into the
        // painted frame; change both places together.
        Color backgroundColor = dark ? Color.FromArgb(35, 35, 38) : Color.White;
        Color foregroundColor = dark ? Color.WhiteSmoke : Color.FromArgb(28, 28, 30);

        if (!Enabled)
        {
            backgroundColor = dark ? Color.FromArgb(35, 35, 38) : Color.FromArgb(230, 233, 236);
            foregroundColor = dark ? Color.FromArgb(120, 120, 125) : Color.FromArgb(145, 145, 145);
        }

        _box.BackColor = backgroundColor;
        _box.ForeColor = foregroundColor;
        _box.BorderStyle = BorderStyle.None;
        LayoutTextBox();
        Invalidate();
    }

    protected override void OnCreateControl()
    {
        base.OnCreateControl();
        // Padding needs a window handle, which only exists from here on.
        ApplyTextVerticalPadding();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        _box.Enabled = Enabled;
        // Clears hover and pressed flags so a button is not left highlighted while disabled.
        _hoverUp = _hoverDown = _pressedUp = _pressedDown = false;
        ApplyTheme(_dark);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // The check covers any call made before the constructor assigns _box.
        if (_box is not null)
        {
            _box.Font = Font;
            LayoutTextBox();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutTextBox();
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        // Focus on the control is passed on to the inner box, where typing and key handling
        // happen.
        _box.Focus();
    }

    /// <summary>
    /// Hides Control.Focus rather than overriding it, so a call through a Control reference runs
    /// the base method instead.
    /// </summary>
    public new bool Focus() => _box.Focus();

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool oldHoverUp = _hoverUp;
        bool oldHoverDown = _hoverDown;
        _hoverUp = Enabled && GetUpRect().Contains(e.Location);
        _hoverDown = Enabled && GetDownRect().Contains(e.Location);

        // Repaints only when a hover flag flips, not on every mouse move.
        if (oldHoverUp != _hoverUp || oldHoverDown != _hoverDown)
            Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverUp = _hoverDown = _pressedUp = _pressedDown = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled) return;
        // Calls the Focus above, so keyboard input follows a click on a button.
        Focus();

        if (GetUpRect().Contains(e.Location))
        {
            _pressedUp = true;
            // One step per press; holding the button does not repeat.
            Step(Increment);
            Invalidate();
        }
        else if (GetDownRect().Contains(e.Location))
        {
            _pressedDown = true;
            Step(-Increment);
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Pressed flags clear wherever the button is released, even outside the strip.
        _pressedUp = _pressedDown = false;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!Enabled) return;
        // Each wheel event moves one Increment whatever its size; only the sign counts, and a
        // Delta of 0 steps down.
        Step(e.Delta > 0 ? Increment : -Increment);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        SimplerDrawing.PrepareGraphics(e.Graphics);

        Color backgroundColor = _dark ? Color.FromArgb(35, 35, 38) : Color.White;
        Color borderColor = _dark ? Color.FromArgb(75, 75, 80) : Color.FromArgb(170, 174, 182);
        Color buttonColor = _dark ? Color.FromArgb(30, 30, 34) : Color.FromArgb(235, 238, 244);
        Color hoverColor = _dark ? Color.FromArgb(45, 45, 50) : Color.FromArgb(220, 230, 245);
        Color pressedColor = _dark ? Color.FromArgb(22, 22, 25) : Color.FromArgb(205, 215, 230);
        Color arrowColor = _dark ? Color.FromArgb(200, 205, 215) : Color.DimGray;

        if (!Enabled)
        {
            backgroundColor = _dark ? Color.FromArgb(35, 35, 38) : Color.FromArgb(230, 233, 236);
            borderColor = _dark ? Color.FromArgb(55, 55, 60) : Color.FromArgb(200, 205, 210);
            buttonColor = backgroundColor;
            hoverColor = backgroundColor;
            pressedColor = backgroundColor;
            arrowColor = _dark ? Color.FromArgb(120, 120, 125) : Color.FromArgb(145, 145, 145);
        }

        Color focusBorderColor = _dark ? Color.FromArgb(90, 150, 255) : Color.FromArgb(64, 123, 255);

        // Width - 1 and Height - 1 keep the one-pixel border inside the client area.
        Rectangle outerRect = new Rectangle(0, 0, Width - 1, Height - 1);
        using (SolidBrush backgroundBrush = new SolidBrush(backgroundColor))
            SimplerDrawing.FillRoundedRectangle(e.Graphics, backgroundBrush, outerRect, 3);

        Rectangle upRect = GetUpRect();
        Rectangle downRect = GetDownRect();

        using (SolidBrush upBrush = new SolidBrush(_pressedUp ? pressedColor : _hoverUp ? hoverColor : buttonColor))
            e.Graphics.FillRectangle(upBrush, upRect);
        using (SolidBrush downBrush = new SolidBrush(_pressedDown ? pressedColor : _hoverDown ? hoverColor : buttonColor))
            e.Graphics.FillRectangle(downBrush, downRect);

        using (Pen borderPen = new Pen(borderColor))
        {
            // With a 70x28 control, this draws the divider at x = 54 from y 2 to 25, and the split
            // between the buttons at y = 14 from x 54 to 68.
            e.Graphics.DrawLine(borderPen, Width - ButtonWidth, 2, Width - ButtonWidth, Height - 3);
            e.Graphics.DrawLine(borderPen, Width - ButtonWidth, Height / 2, Width - 2, Height / 2);
        }

        // The outer border turns blue while the inner box has focus, tracked through _focused.
        using (Pen outerBorderPen = new Pen((_focused && Enabled) ? focusBorderColor : borderColor))
            SimplerDrawing.DrawRoundedRectangle(e.Graphics, outerBorderPen, outerRect, 3);

        DrawArrow(e.Graphics, upRect, true, arrowColor);
        DrawArrow(e.Graphics, downRect, false, arrowColor);
    }

    private void LayoutTextBox()
    {
        if (_box is null) return;
        int left = 8;
        int top = 2;
        // For a 70x28 control the box sits at (8, 2) and is 42 by 24. This leaves 4 pixels before
        // the button strip, and neither side goes below 10.
        int width = Math.Max(10, Width - ButtonWidth - left - 4);
        int height = Math.Max(10, Height - 4);
        _box.SetBounds(left, top, width, height);
        ApplyTextVerticalPadding();
    }

    private void ApplyTextVerticalPadding()
    {
        if (_box is null || !_box.IsHandleCreated) return;

        // "Ag" covers both ascender and descender height. With a client height of 24 and a
        // measured height of 15, the top margin is 9 / 2 = 4; a taller font gives 0 instead of a
        // negative margin.
        Size measured = TextRenderer.MeasureText("Ag", _box.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
        int textHeight = measured.Height;
        int topMargin = Math.Max(0, (_box.ClientSize.Height - textHeight) / 2);

        NativeRect rect = new NativeRect
        {
            Left = 0,
            Top = topMargin,
            Right = _box.ClientSize.Width,
            Bottom = _box.ClientSize.Height
        };
        SendMessage(_box.Handle, EM_SETRECT, IntPtr.Zero, ref rect);
        _box.Invalidate();
    }

    /// <summary>
    /// For a 70x28 control both rects are 14 by 13, at (55, 1) and (55, 14). With an odd height
    /// such as 27, the lower one gets the extra pixel, and Math.Max keeps both non-empty on tiny
    /// heights.
    /// </summary>
    private Rectangle GetUpRect() => new Rectangle(Width - ButtonWidth + 1, 1, ButtonWidth - 2, Math.Max(1, (Height / 2) - 1));
    private Rectangle GetDownRect() => new Rectangle(Width - ButtonWidth + 1, Height / 2, ButtonWidth - 2, Math.Max(1, Height - (Height / 2) - 1));

    private static void DrawArrow(Graphics graphics, Rectangle rect, bool up, Color color)
    {
        // The triangle is 7 pixels wide and 4 tall around the rect centre. For an up rect at (55,
        // 1, 14, 13) the points are (59, 9), (65, 9) and (62, 5).
        int cx = rect.Left + rect.Width / 2;
        int cy = rect.Top + rect.Height / 2;
        Point[] points = up
            ? new[] { new Point(cx - 3, cy + 2), new Point(cx + 3, cy + 2), new Point(cx, cy - 2) }
            : new[] { new Point(cx - 3, cy - 2), new Point(cx + 3, cy - 2), new Point(cx, cy + 2) };
        using SolidBrush brush = new SolidBrush(color);
        graphics.FillPolygon(brush, points);
    }

    private void Step(decimal amount)
    {
        // Typed text is taken in first so the step applies to it. With 5 stored and "12" typed, Up
        // silently stores 12, then 13 raises a single ValueChanged; if the commit already reached
        // Maximum, the step changes nothing and raises no event.
        CommitText(raiseChanged: false);
        SetValue(_value + amount, raiseChanged: true);
    }

    private void SetValue(decimal value, bool raiseChanged)
    {
        decimal corrected = Math.Max(Minimum, Math.Min(Maximum, value));
        // Text is still rewritten when nothing changes, so input such as "0005" or an out-of-range
        // number is replaced by the stored value's text.
        if (_value == corrected)
        {
            UpdateTextFromValue();
            return;
        }

        _value = corrected;
        UpdateTextFromValue();
        if (raiseChanged)
            ValueChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    private void CommitText(bool raiseChanged)
    {
        if (_suppressTextUpdate) return;
        // Empty text, or a digit string too large for decimal, fails to parse and the box falls
        // back to the stored value.
        if (!decimal.TryParse(_box.Text.Trim(), out decimal parsed))
        {
            UpdateTextFromValue();
            return;
        }
        SetValue(parsed, raiseChanged);
    }

    private void UpdateTextFromValue()
    {
        if (_box is null) return;
        _suppressTextUpdate = true;
        // The whole value is shown, with a fraction set through Value or Increment, so that
        // committing the text back keeps it.
        _box.Text = _value.ToString();
        _suppressTextUpdate = false;
    }

    /// <summary>
    /// Win32 message that sets the formatting rectangle of an edit control.
    /// </summary>
    private const int EM_SETRECT = 0xb3;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref NativeRect lParam);

    /// <summary>
    /// Matches the Win32 RECT layout: four ints in left, top, right, bottom order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}

/*
 * Draws a checkbox entirely in code: a 17-pixel rounded box near the left edge, vertically
 * centred, with a check mark and the label to its right. The Checked setter is the only place the
 * state changes, and it raises CheckedChanged only when the value actually changes. Toggling is
 * done by hand, either on a left mouse-up that follows a press inside the control, or on Enter or
 * Space key-up that follows a key-down. Hover, pressed and focus changes only trigger repaints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvriLio.UI;

public sealed class SimplerCheckBox : Control
{
    private bool _checked;
    private bool _dark;
    private bool _hover;
    private bool _pressed;

    public event EventHandler? CheckedChanged;

    public bool Checked
    {
        get => _checked;
        set
        {
            // Assigning the current value is ignored, so a CheckedChanged handler that writes the
            // same value back does not cause an event loop.
            if (_checked == value) return;
            _checked = value;
            // Programmatic assignments raise the event too, not just user toggles.
            CheckedChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }
    }

    public SimplerCheckBox()
    {
        // StandardClick is left out, so the base class raises no Click. The toggle happens in
        // OnMouseUp instead.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    public void ApplyTheme(bool dark)
    {
        _dark = dark;
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        if (!Enabled)
        {
            _hover = false;
            _pressed = false;
        }
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        Keys keyCode = keyData & Keys.KeyCode;
        if (keyCode == Keys.Space || keyCode == Keys.Enter)
            return true;
        return base.IsInputKey(keyData);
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
        if (e.Button == MouseButtons.Left && Enabled)
        {
            Focus();
            _pressed = true;
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Toggles only if the press began here with the left button and the release lands inside
        // the control. Releasing outside cancels the toggle.
        if (_pressed && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location) && Enabled)
            Checked = !Checked;
        _pressed = false;
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if ((e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) && Enabled)
        {
            _pressed = true;
            Invalidate();
            e.Handled = true;
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if ((e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) && Enabled)
        {
            bool wasPressed = _pressed;
            _pressed = false;
            // Requires the matching key-down on this control, as in the mouse path. Losing focus
            // in between clears _pressed and cancels the toggle.
            if (wasPressed)
                Checked = !Checked;
            Invalidate();
            e.Handled = true;
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        _pressed = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        SimplerDrawing.PrepareGraphics(e.Graphics);
        e.Graphics.Clear(Parent?.BackColor ?? BackColor);

        Color text = _dark ? Color.WhiteSmoke : Color.FromArgb(28, 28, 30);
        Color back = _dark ? Color.FromArgb(35, 35, 38) : Color.White;
        Color border = _dark ? Color.FromArgb(75, 75, 80) : Color.FromArgb(170, 174, 182);
        Color box = _dark ? Color.FromArgb(45, 45, 50) : Color.FromArgb(245, 247, 250);
        Color fill = PreloadThemeManager.AccentColor;
        Color focus = _dark ? Color.FromArgb(90, 150, 255) : Color.FromArgb(64, 123, 255);

        if (!Enabled)
        {
            text = _dark ? Color.FromArgb(120, 120, 125) : Color.FromArgb(145, 145, 145);
            back = _dark ? Color.FromArgb(35, 35, 38) : Color.FromArgb(230, 233, 236);
            border = _dark ? Color.FromArgb(55, 55, 60) : Color.FromArgb(200, 205, 210);
            box = back;
            fill = _dark ? Color.FromArgb(70, 70, 75) : Color.FromArgb(185, 190, 198);
            focus = border;
        }

        const int checkSize = 17;
        // Centres the box vertically. For example, Height 24 gives a top of (24-17)/2 = 3, so the
        // box spans y 3 to 20.
        Rectangle boxRect = new Rectangle(4, (Height - checkSize) / 2, checkSize, checkSize);
        // A checked box is filled with the fill colour. An unchecked one shows the lighter box
        // colour only while hovered or focused.
        Color fillColor = _checked ? fill : (_hover || Focused ? box : back);
        using (SolidBrush brush = new SolidBrush(fillColor))
            SimplerDrawing.FillRoundedRectangle(e.Graphics, brush, boxRect, 2f);
        using (Pen pen = new Pen(_checked ? fill : border))
            SimplerDrawing.DrawRoundedRectangle(e.Graphics, pen, boxRect, 2f);

        if (_checked)
        {
            using Pen pen = new Pen(Color.White, 2f);
            // Offsets are relative to the box's top-left corner, so the mark moves with the box's
            // vertical centring.
            e.Graphics.DrawLines(pen, new[] {
                new Point(boxRect.Left + 4, boxRect.Top + 8),
                new Point(boxRect.Left + 7, boxRect.Top + 11),
                new Point(boxRect.Left + 12, boxRect.Top + 5)
            });
        }

        if (Focused && Enabled)
        {
            using Pen pen = new Pen(focus);
            // The focus ring surrounds the whole control, label included, not just the box.
            Rectangle focusRect = new Rectangle(1, 0, Width - 3, Height - 1);
            SimplerDrawing.DrawRoundedRectangle(e.Graphics, pen, focusRect, 2f);
        }

        // The label starts at x = 26, past the box's right edge at 4 + 17 = 21, which leaves a
        // 5-pixel gap.
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(26, 0, Width - 28, Height), text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

/*
 * Draws a clickable button entirely in code, with a rounded outline, centred text and a focus
 * ring. Mouse and keyboard handlers keep three flags (hover, pressed, focused), and each change
 * repaints the control. ApplyTheme and ApplyNavigationTheme choose one of two looks. OnPaint picks
 * colours in a fixed order of precedence (disabled, then navigation, then primary or secondary),
 * then hands off to DrawButton or DrawNavigationButton. A mouse click is raised by the base class,
 * while Enter and Space raise Click here, but only on key-up after a matching key-down.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EvriLio.UI;

public sealed class SimplerButton : Control
{
    private bool _dark;
    private bool _hover;
    private bool _pressed;
    private bool _navigationStyle;
    private bool _navigationSelected;
    /// <summary>
    /// Defaults to true, so a button that is never themed paints with the primary colours.
    /// </summary>
    private bool _primary = true;

    public SimplerButton()
    {
        // StandardClick makes the base class raise Click for mouse clicks. UserPaint,
        // AllPaintingInWmPaint and OptimizedDoubleBuffer leave all drawing to OnPaint, without a
        // separate background erase.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.StandardClick | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        TabStop = true;
    }

    /// <summary>
    /// Also clears both navigation flags, so calling this after ApplyNavigationTheme switches the
    /// button back to the regular look.
    /// </summary>
    public void ApplyTheme(bool dark, bool primary)
    {
        _dark = dark;
        _primary = primary;
        _navigationStyle = false;
        _navigationSelected = false;
        Invalidate();
    }

    public void ApplyNavigationTheme(bool dark, bool selected = false)
    {
        _dark = dark;
        _primary = false;
        _navigationStyle = true;
        _navigationSelected = selected;
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Clears hover and pressed so that a button which is later re-enabled does not paint with
        // stale hover or pressed state.
        if (!Enabled)
        {
            _hover = false;
            _pressed = false;
        }
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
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
        // Leaving the control also cancels pressed, so dragging off a held button restores its
        // normal colour.
        _pressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && Enabled)
        {
            _pressed = true;
            // Taking focus on press makes the focus ring appear and sends later key presses to
            // this control.
            Focus();
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Clears pressed for any mouse button.
        _pressed = false;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        // Losing focus cancels a key press in progress, so the later key-up finds _pressed false
        // and raises no Click.
        _pressed = false;
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Masks off modifier bits, so Shift+Enter or Ctrl+Space are also treated as input keys and
        // reach OnKeyDown.
        Keys keyCode = keyData & Keys.KeyCode;
        if (keyCode == Keys.Enter || keyCode == Keys.Space)
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) && Enabled)
        {
            _pressed = true;
            Invalidate();
            e.Handled = true;
        }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if ((e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) && Enabled)
        {
            // Click fires only if this control saw the key-down. A key-up whose key-down went to
            // another control does nothing.
            bool wasPressed = _pressed;
            _pressed = false;
            Invalidate();
            if (wasPressed)
                OnClick(EventArgs.Empty);
            e.Handled = true;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        SimplerDrawing.PrepareGraphics(e.Graphics);
        // Filling with the parent's colour first makes the corners outside the rounded shape blend
        // into the parent.
        e.Graphics.Clear(Parent?.BackColor ?? BackColor);

        Color back;
        Color text;
        Color border;
        if (!Enabled)
        {
            back = _dark ? Color.FromArgb(35, 35, 35) : Color.FromArgb(230, 233, 236);
            text = _dark ? Color.FromArgb(120, 120, 120) : Color.FromArgb(145, 145, 145);
            border = _dark ? Color.FromArgb(55, 55, 55) : Color.FromArgb(200, 205, 210);
            DrawButton(e.Graphics, back, text, border);
            return;
        }

        if (_navigationStyle)
        {
            DrawNavigationButton(e.Graphics);
            return;
        }

        if (_primary)
        {
            back = PreloadThemeManager.AccentColor;
            text = Color.White;
            border = PreloadThemeManager.AccentColor;
            // Pressed is checked after hover, so pressed wins when both flags are set.
            if (_hover) back = Color.FromArgb(84, 143, 255);
            if (_pressed) back = Color.FromArgb(46, 98, 210);
        }
        else
        {
            back = _dark ? Color.FromArgb(45, 45, 48) : Color.FromArgb(245, 246, 248);
            text = _dark ? Color.WhiteSmoke : Color.FromArgb(28, 28, 30);
            border = _dark ? Color.FromArgb(70, 70, 74) : Color.FromArgb(190, 194, 201);
            if (_hover) back = _dark ? Color.FromArgb(58, 58, 62) : Color.FromArgb(238, 241, 246);
            if (_pressed) back = _dark ? Color.FromArgb(35, 35, 38) : Color.FromArgb(225, 229, 235);
        }

        DrawButton(e.Graphics, back, text, border);
    }

    private void DrawNavigationButton(Graphics graphics)
    {
        // One pixel is taken off each size so that an outline drawn on this rectangle stays inside
        // the client area.
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        const int radius = 4;
        // Unselected rows take the parent's colour so they blend into it, with a fixed colour only
        // when there is no parent.
        Color rowBackColor = Parent?.BackColor ?? (_dark ? Color.FromArgb(38, 39, 43) : Color.White);
        Color hoverColor = _dark ? Color.FromArgb(50, 50, 54) : Color.FromArgb(238, 241, 246);
        Color selectedColor = _dark ? Color.FromArgb(66, 66, 72) : Color.FromArgb(225, 229, 235);
        Color textColor = _dark ? Color.WhiteSmoke : Color.FromArgb(28, 28, 30);

        Color back = _navigationSelected ? selectedColor : rowBackColor;
        // Selection has priority. Hover, focus and pressed all share the same hover colour and
        // only show on unselected items.
        if (!_navigationSelected && (_hover || Focused || _pressed))
            back = hoverColor;

        using var brush = new SolidBrush(back);
        SimplerDrawing.FillRoundedRectangle(graphics, brush, rect, radius);
        TextRenderer.DrawText(graphics, Text, Font, rect, textColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        if (Focused && TabStop)
        {
            Color focus = _dark ? Color.FromArgb(106, 108, 118) : Color.FromArgb(125, 130, 140);
            // Inset one pixel, so the 1.5-pixel ring sits just inside the filled shape.
            var focusRect = new Rectangle(1, 1, Width - 3, Height - 3);
            using var pen = new Pen(focus, 1.5f);
            SimplerDrawing.DrawRoundedRectangle(graphics, pen, focusRect, radius);
        }
    }

    private void DrawButton(Graphics graphics, Color back, Color text, Color border)
    {
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        const int radius = 4;
        using var brush = new SolidBrush(back);
        SimplerDrawing.FillRoundedRectangle(graphics, brush, rect, radius);
        using var pen = new Pen(border);
        SimplerDrawing.DrawRoundedRectangle(graphics, pen, rect, radius);
        TextRenderer.DrawText(graphics, Text, Font, rect, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        if (Focused && TabStop)
        {
            // Inset two pixels, inside the one-pixel border, with a slightly smaller radius of 3.
            var focusRect = new Rectangle(2, 2, Width - 5, Height - 5);
            // On a primary button the ring is a thin light line over the filled background.
            // Secondary buttons get a thicker coloured ring instead.
            Color focus = _primary ? Color.FromArgb(245, 248, 255) : (_dark ? Color.FromArgb(58, 122, 235) : Color.FromArgb(46, 92, 210));
            float focusWidth = _primary ? 1f : 1.5f;
            using var focusPen = new Pen(focus, focusWidth);
            SimplerDrawing.DrawRoundedRectangle(graphics, focusPen, focusRect, 3f);
        }
    }
}

/*
 * Draws a drop-down selector entirely in code and opens a borderless popup form holding a
 * SimplerComboPopupList. The selection is stored as an item object, and SelectedIndex is worked
 * out on each read by comparing against Items. When opening, ShowPopup copies the items into the
 * list, sizes and places the popup near the control, and wires up closing on choice or
 * deactivation. It raises PopupOpenChanged(true) on opening and PopupOpenChanged(false) when the
 * popup form closes. After closing, focus is handed back to the control through a deferred call.
 * Arrow keys change the selection in place without opening the popup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EvriLio.UI;

public sealed class SimplerDropDownCombo : Control
{
    /// <summary>
    /// Storing the item rather than an index means editing Items does not shift the selection. If
    /// the item is removed, SelectedIndex reads -1 while SelectedItem still returns it.
    /// </summary>
    private object? _selectedItem;
    private readonly List<object> _items = new();
    private bool _dark;
    private bool _hover;

    public int ItemHeight { get; set; } = 24;
    public int DropDownHeight { get; set; } = 180;
    /// <summary>
    /// Returns the live list. Adding or removing items does not repaint the control or change the
    /// stored selection.
    /// </summary>
    public List<object> Items => _items;
    public event Action<bool>? PopupOpenChanged;
    public event EventHandler? SelectedIndexChanged;

    public object? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Uses object.Equals, so assigning an equal item raises no SelectedIndexChanged event.
            // The event fires only when the selected item changes.
            if (Equals(_selectedItem, value)) return;
            _selectedItem = value;
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            Invalidate();
        }
    }

    public int SelectedIndex
    {
        get
        {
            // Linear scan. With duplicate entries, the first equal item's index is returned.
            for (int i = 0; i < _items.Count; i++)
                if (Equals(_items[i], _selectedItem)) return i;
            return -1;
        }
        set
        {
            // Any out-of-range index, including -1, clears the selection to null.
            if (value < 0 || value >= _items.Count) SelectedItem = null;
            else SelectedItem = _items[value];
        }
    }

    public SimplerDropDownCombo()
    {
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
            _hover = false;
        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        Keys keyCode = keyData & Keys.KeyCode;
        // Marking arrows, Enter and Space as input keys routes them to OnKeyDown instead of
        // letting the form use them for focus navigation.
        if (keyCode == Keys.Up || keyCode == Keys.Down || keyCode == Keys.Left || keyCode == Keys.Right || keyCode == Keys.Enter || keyCode == Keys.Space)
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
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
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && Enabled)
        {
            Focus();
            ShowPopup();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!Enabled) return;
        // Alt+Down opens the popup. Plain Down falls through to the branch that moves the
        // selection.
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space || (e.KeyCode == Keys.Down && e.Alt))
        {
            ShowPopup();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
        {
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Up)
        {
            int idx = SelectedIndex;
            // With no selection (idx -1), Up does nothing, while Down selects item 0 because -1 is
            // less than Count-1. At the last item, Down does nothing.
            if (idx > 0) SelectedIndex = idx - 1;
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Down)
        {
            int idx = SelectedIndex;
            if (idx < Items.Count - 1) SelectedIndex = idx + 1;
            e.Handled = true;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        SimplerDrawing.PrepareGraphics(e.Graphics);
        e.Graphics.Clear(Parent?.BackColor ?? BackColor);

        Color back = _dark ? Color.FromArgb(35, 35, 38) : Color.White;
        Color hover = _dark ? Color.FromArgb(45, 45, 50) : Color.FromArgb(245, 247, 250);
        Color text = _dark ? Color.WhiteSmoke : Color.FromArgb(28, 28, 30);
        Color border = _dark ? Color.FromArgb(75, 75, 80) : Color.FromArgb(170, 174, 182);
        Color chevron = _dark ? Color.FromArgb(200, 205, 215) : Color.DimGray;
        if (!Enabled)
        {
            back = _dark ? Color.FromArgb(35, 35, 38) : Color.FromArgb(230, 233, 236);
            hover = back;
            text = _dark ? Color.FromArgb(120, 120, 125) : Color.FromArgb(145, 145, 145);
            border = _dark ? Color.FromArgb(55, 55, 60) : Color.FromArgb(200, 205, 210);
            chevron = _dark ? Color.FromArgb(120, 120, 125) : Color.FromArgb(145, 145, 145);
        }

        // Focus paints the same hover shade as the mouse, and neither shows while disabled.
        bool visualHover = Enabled && (_hover || Focused);
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var brush = new SolidBrush(visualHover ? hover : back))
            SimplerDrawing.FillRoundedRectangle(e.Graphics, brush, rect, 3f);
        using (var pen = new Pen(border))
            SimplerDrawing.DrawRoundedRectangle(e.Graphics, pen, rect, 3f);

        if (Focused && Enabled)
        {
            using var pen = new Pen(_dark ? Color.FromArgb(90, 150, 255) : Color.FromArgb(64, 123, 255));
            var focusRect = new Rectangle(1, 1, Width - 3, Height - 3);
            SimplerDrawing.DrawRoundedRectangle(e.Graphics, pen, focusRect, 2f);
        }

        string displayText = SelectedItem?.ToString() ?? "";
        // The text area stops 26 pixels before the right edge, leaving room for the chevron drawn
        // there.
        TextRenderer.DrawText(e.Graphics, displayText, Font, new Rectangle(8, 0, Width - 34, Height), text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        // The triangle is 10 pixels wide and 6 tall, centred 15 pixels from the right edge.
        Point tip = new Point(Width - 15, Height / 2);
        Point[] chevHead = new[] {
            new Point(tip.X - 5, tip.Y - 2),
            new Point(tip.X + 5, tip.Y - 2),
            new Point(tip.X, tip.Y + 4)
        };
        using var chevronBrush = new SolidBrush(chevron);
        e.Graphics.FillPolygon(chevronBrush, chevHead);
    }

    private void ShowPopup()
    {
        // With no items, no popup is shown and PopupOpenChanged is not raised.
        if (!Enabled || _items.Count == 0) return;
        var owner = FindForm();
        PopupOpenChanged?.Invoke(true);
        var popup = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            ShowInTaskbar = false,
            TopMost = false,
            BackColor = _dark ? Color.FromArgb(28, 28, 31) : Color.White
        };
        int selected = SelectedIndex;
        // Height is the item count times ItemHeight, capped at DropDownHeight. For example, 3
        // items at 24 gives 72, and 10 items gives 240, which is capped to 180.
        int height = Math.Min(DropDownHeight, Math.Max(ItemHeight, _items.Count * ItemHeight));
        var list = new SimplerComboPopupList
        {
            Dock = DockStyle.Fill,
            Font = Font,
            Dark = _dark,
            ItemHeight = ItemHeight,
            SelectedIndex = selected
        };
        foreach (var item in _items) list.Items.Add(item);
        // Choosing an item sets the selection, then closes the popup, which runs the FormClosed
        // handler below.
        list.ItemChosen += index =>
        {
            SelectedIndex = index;
            popup.Close();
        };
        popup.Controls.Add(list);
        // The popup takes the control's width, so the list lines up with it.
        popup.ClientSize = new Size(Width, height);
        const int radius = 3;
        popup.Region?.Dispose();
        // Clips the borderless form to a rounded shape matching the control's corners. Any
        // previous region is disposed first.
        popup.Region = SimplerDrawing.CreateRoundedRegion(new Rectangle(0, 0, popup.ClientSize.Width, popup.ClientSize.Height), radius);

        // The popup's default position is directly below the control's bottom-left corner, in
        // screen coordinates.
        var point = PointToScreen(new Point(0, Height));
        var screen = Screen.FromControl(this).WorkingArea;
        int x = point.X;
        int y = point.Y;
        if (x + popup.Width > screen.Right) x = screen.Right - popup.Width;
        // If there is no room below within the working area, the popup opens above the control
        // instead.
        if (y + popup.Height > screen.Bottom) y = PointToScreen(new Point(0, 0)).Y - popup.Height;
        // The left and top clamps come last, so they win when the popup is larger than the space
        // available.
        if (x < screen.Left) x = screen.Left;
        if (y < screen.Top) y = screen.Top;
        popup.Location = new Point(x, y);

        // Clicking outside deactivates the popup and closes it, the same as choosing an item.
        popup.Deactivate += (_, _) => popup.Close();
        popup.FormClosed += (_, _) =>
        {
            PopupOpenChanged?.Invoke(false);
            try
            {
                if (!IsDisposed)
                {
                    // Deferring the call lets the popup finish closing before focus returns here.
                    // The try blocks swallow failures, such as when this control's handle has gone
                    // away.
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            Focus();
                            Invalidate();
                        }
                        catch
                        {
                        }
                    }));
                }
            }
            catch
            {
            }
        };

        // Showing with an owner ties the popup to the owner form. Without a form, it is shown
        // unowned.
        if (owner != null)
            popup.Show(owner);
        else
            popup.Show();

        // Queued on the popup so the list receives focus only after the form has actually been
        // shown.
        popup.BeginInvoke(new Action(() =>
        {
            try
            {
                list.Focus();
            }
            catch
            {
            }
        }));
    }
}

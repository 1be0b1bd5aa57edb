namespace EvriLio.UI;

/// <summary>
/// The list inside SimplerDropDownCombo's popup. A click or Enter chooses the row (ItemChosen);
/// Up and Down move the highlight; Escape closes the popup.
/// </summary>
public sealed class SimplerComboPopupList : Control
{
    private int _selectedIndex = -1;

    public List<object> Items { get; } = new();

    public int ItemHeight { get; set; } = 24;

    public bool Dark { get; set; }

    public event Action<int>? ItemChosen;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set { _selectedIndex = value; Invalidate(); }
    }

    public SimplerComboPopupList()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        TabStop = true;
    }

    protected override bool IsInputKey(Keys keyData)
    {
        Keys keyCode = keyData & Keys.KeyCode;
        if (keyCode == Keys.Up || keyCode == Keys.Down || keyCode == Keys.Enter || keyCode == Keys.Escape)
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Up && _selectedIndex > 0)
            SelectedIndex = _selectedIndex - 1;
        else if (e.KeyCode == Keys.Down && _selectedIndex < Items.Count - 1)
            SelectedIndex = _selectedIndex + 1;
        else if (e.KeyCode == Keys.Enter && _selectedIndex >= 0)
            ItemChosen?.Invoke(_selectedIndex);
        else if (e.KeyCode == Keys.Escape)
            FindForm()?.Close();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int index = e.Y / ItemHeight;
        if (index >= 0 && index < Items.Count && index != _selectedIndex)
            SelectedIndex = index;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int index = e.Y / ItemHeight;
        if (e.Button == MouseButtons.Left && index >= 0 && index < Items.Count)
            ItemChosen?.Invoke(index);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        SimplerDrawing.PrepareGraphics(e.Graphics);
        e.Graphics.Clear(Dark ? Color.FromArgb(28, 28, 31) : Color.White);

        Color text = Dark ? Color.WhiteSmoke : Color.FromArgb(28, 28, 30);
        for (int i = 0; i < Items.Count; i++)
        {
            var row = new Rectangle(0, i * ItemHeight, Width, ItemHeight);
            if (i == _selectedIndex)
            {
                using var brush = new SolidBrush(PreloadThemeManager.AccentColor);
                e.Graphics.FillRectangle(brush, row);
            }
            TextRenderer.DrawText(e.Graphics, Items[i]?.ToString() ?? "", Font, new Rectangle(8, row.Y, Width - 16, ItemHeight),
                i == _selectedIndex ? Color.White : text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}

/*
 * Panel painted as a rounded rectangle with an optional one-pixel border. It first clears to the
 * parent's BackColor so the corners outside the radius show the parent, then fills and outlines
 * with colours picked by the flag ApplyTheme sets.
 */
namespace EvriLio.UI;

public sealed class SimplerPanel : Panel
{
    private int _radius = 3;
    private bool _showBorder = true;
    private bool _dark;

    public int Radius
    {
        get => _radius;
        // Negative radii are stored as 0, which draws square corners.
        set { _radius = Math.Max(0, value); Invalidate(); }
    }

    public bool ShowBorder
    {
        get => _showBorder;
        set { _showBorder = value; Invalidate(); }
    }

    public SimplerPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        // The 12-pixel padding keeps docked children clear of the rounded edge.
        Padding = new Padding(12);
    }

    public void ApplyTheme(bool dark)
    {
        _dark = dark;
        BackColor = dark ? Color.FromArgb(38, 39, 43) : Color.White;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        SimplerDrawing.PrepareGraphics(e.Graphics);
        e.Graphics.Clear(Parent?.BackColor ?? Color.Transparent);
        Color fill = _dark ? Color.FromArgb(38, 39, 43) : Color.White;
        Color border = _dark ? Color.FromArgb(64, 65, 70) : Color.FromArgb(218, 220, 224);
        // One pixel is taken off each size so the border pen stays inside the client area.
        Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
        using SolidBrush brush = new SolidBrush(fill);
        SimplerDrawing.FillRoundedRectangle(e.Graphics, brush, rect, _radius);
        if (_showBorder)
            using (Pen pen = new Pen(border))
                SimplerDrawing.DrawRoundedRectangle(e.Graphics, pen, rect, _radius);
    }
}

/*
 * Draws a scrollable, owner-painted list of installed apps with fixed-height rows and its own
 * scroll bar, and handles mouse, wheel and keyboard input, including type-ahead search by app
 * name. Callers fill it through SetApps, or empty it with a message through SetStatusText.
 * Selection, hover and scroll position are kept as indexes into _apps. Painting and hit-testing
 * share the same geometry helpers, so a change to a rectangle helper affects both what is drawn
 * and what a click hits. SetApps, SetStatusText and FocusFirstRowAndScrollTop raise
 * SelectedAppChanged, and so does any change made through SetSelectedIndex. Enter and double-click
 * raise ItemActivated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EvriLio.Services;

namespace EvriLio.UI;

internal sealed class InstalledAppsListControl : Control
{
    /// <summary>
    /// Every row is 58 pixels tall: hit-testing divides Y by this, painting multiplies by it, and
    /// the visible row count is Height divided by it.
    /// </summary>
    private const int RowHeight = 58;
    /// <summary>
    /// Scroll bar geometry in pixels, shared by the rectangle helpers below.
    /// </summary>
    private const int ScrollBarWidth = 12;
    private const int ScrollButtonSize = 14;
    private const int MinThumbHeight = 28;

    /// <summary>
    /// Holds the control's own list; SetApps copies the caller's items into it and does not keep
    /// the caller's list object.
    /// </summary>
    private readonly List<InstalledAppInfo> _apps = new();

    // Fast reuse across repaints.
    private readonly Dictionary<string, Image?> _iconCache = new(StringComparer.OrdinalIgnoreCase);

    private bool _dark;
    /// <summary>
    /// -1 means nothing is selected; SetApps selects row 0 whenever it receives at least one app.
    /// </summary>
    private int _selectedIndex = -1;
    private int _hoverIndex = -1;
    /// <summary>
    /// Index of the app in the top visible row, kept between 0 and GetMaxScrollIndex by
    /// SetScrollIndex and ClampScroll.
    /// </summary>
    private int _scrollIndex;
    private bool _draggingThumb;
    /// <summary>
    /// Mouse Y and scroll index captured when a thumb drag starts; DragScrollThumb measures each
    /// move from this anchor.
    /// </summary>
    private int _dragStartMouseY;
    private int _dragStartScrollIndex;
    private string _statusText = "No installed apps found.";
    /// <summary>
    /// Type-ahead text; OnKeyPress clears it after a pause of more than one second. The MinValue
    /// start makes the first keypress always begin a fresh buffer.
    /// </summary>
    private string _typeSearchBuffer = "";
    private DateTime _lastTypeSearchUtc = DateTime.MinValue;

    public event EventHandler? SelectedAppChanged;
    public event EventHandler? ItemActivated;

    /// <summary>
    /// Returns null while the list is empty or nothing is selected.
    /// </summary>
    public InstalledAppInfo? SelectedApp
    {
        get
        {
            if (_selectedIndex < 0 || _selectedIndex >= _apps.Count)
                return null;

            return _apps[_selectedIndex];
        }
    }

    public bool IsFirstRowSelected => _apps.Count > 0 && _selectedIndex == 0;

    public InstalledAppsListControl()
    {
        // UserPaint with double buffering means OnPaint draws everything without flicker, and
        // Selectable lets the control take keyboard focus.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.Selectable,
            true);

        TabStop = true;
        Cursor = Cursors.Default;
        Font = new Font("Segoe UI", 9F, FontStyle.Regular);
    }

    /// <summary>
    /// Cached icons are bitmaps this control created, so it disposes them here; null cache entries
    /// are skipped and dispose errors are ignored.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (Image? image in _iconCache.Values)
            {
                try
                {
                    image?.Dispose();
                }
                catch
                {
                }
            }

            _iconCache.Clear();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns false and changes nothing when the list is empty. Otherwise it resets scroll, hover
    /// and any drag, and raises SelectedAppChanged even if row 0 was already selected.
    /// </summary>
    public bool FocusFirstRowAndScrollTop()
    {
        if (_apps.Count == 0)
            return false;

        _scrollIndex = 0;
        _selectedIndex = 0;
        _hoverIndex = -1;
        _draggingThumb = false;
        Capture = false;
        Focus();
        SelectedAppChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
        return true;
    }

    /// <summary>
    /// Repaints so the focus border appears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    /// <summary>
    /// Ends any drag or type-ahead sequence and releases mouse capture, so nothing carries over
    /// when focus returns.
    /// </summary>
    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        _hoverIndex = -1;
        _draggingThumb = false;
        _typeSearchBuffer = "";
        _lastTypeSearchUtc = DateTime.MinValue;
        Capture = false;
        Invalidate();
    }

    /// <summary>
    /// Empties the list so OnPaint shows this text centered in place of rows. SelectedAppChanged
    /// fires so listeners see SelectedApp become null.
    /// </summary>
    public void SetStatusText(string text)
    {
        _apps.Clear();
        _selectedIndex = -1;
        _hoverIndex = -1;
        _scrollIndex = 0;
        _draggingThumb = false;
        _statusText = text;

        SelectedAppChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>
    /// Selects the first app, or none for an empty list, and restores the default empty-list
    /// message for later empty states.
    /// </summary>
    public void SetApps(List<InstalledAppInfo> apps)
    {
        _apps.Clear();
        _apps.AddRange(apps);
        _selectedIndex = _apps.Count > 0 ? 0 : -1;
        _hoverIndex = -1;
        _scrollIndex = 0;
        _draggingThumb = false;
        _typeSearchBuffer = "";
        _lastTypeSearchUtc = DateTime.MinValue;
        _statusText = "No installed apps found.";
        ClampScroll();

        SelectedAppChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>
    /// The back color matches the background OnPaint fills, so areas the base class paints use the
    /// same shade.
    /// </summary>
    public void ApplyTheme(bool dark)
    {
        _dark = dark;
        BackColor = dark ? Color.FromArgb(38, 39, 43) : Color.White;
        Invalidate();
    }

    /// <summary>
    /// Arrow, page and Enter keys would normally be taken for dialog navigation; returning true
    /// sends them to OnKeyDown instead.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Up:
            case Keys.Down:
            case Keys.PageUp:
            case Keys.PageDown:
            case Keys.Enter:
                return true;
        }

        return base.IsInputKey(keyData);
    }

    /// <summary>
    /// Resizing changes how many rows fit and so the largest valid scroll index. For example, 20
    /// apps at height 580 show 10 rows with a maximum scroll of 10; at height 1160 all 20 fit and
    /// scroll clamps to 0.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        ClampScroll();
        Invalidate();
    }

    /// <summary>
    /// While the thumb is dragged, movement drives scrolling only; otherwise hover is tracked, with
    /// a repaint only when the hovered row changes.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        if (_draggingThumb)
        {
            DragScrollThumb(e.Y);
            return;
        }

        int previousHoverIndex = _hoverIndex;
        _hoverIndex = GetRowIndexAt(e.Location);

        if (previousHoverIndex != _hoverIndex)
            Invalidate();
    }

    /// <summary>
    /// During a drag, mouse capture keeps events coming, so leaving the bounds must not clear drag
    /// state.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);

        if (_draggingThumb)
            return;

        if (_hoverIndex != -1)
        {
            _hoverIndex = -1;
            Invalidate();
        }
    }

    /// <summary>
    /// Takes focus on any button so keyboard navigation works after a click. Only the left button
    /// acts, and scroll bar hits are checked before rows.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();

        if (e.Button != MouseButtons.Left)
            return;

        if (NeedsScrollBar() && GetScrollBarRect().Contains(e.Location))
        {
            HandleScrollBarMouseDown(e.Location);
            return;
        }

        int index = GetRowIndexAt(e.Location);
        if (index < 0)
            return;

        SetSelectedIndex(index);
    }

    /// <summary>
    /// Reselects the row in case the first click missed it, then activates it.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);

        int index = GetRowIndexAt(e.Location);
        if (index < 0)
            return;

        SetSelectedIndex(index);
        ItemActivated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each wheel event moves three rows in its direction, whatever its magnitude; nothing happens
    /// when every app fits.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);

        if (!NeedsScrollBar())
            return;

        int delta = e.Delta > 0 ? -3 : 3;
        SetScrollIndex(_scrollIndex + delta);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);

        if (_draggingThumb)
        {
            _draggingThumb = false;
            Capture = false;
            Invalidate();
        }
    }

    /// <summary>
    /// Up and Down move by one row, PageUp and PageDown by the visible row count, all clamped to
    /// the list. For example, with 10 rows visible, PageUp from row 3 lands on 0 and PageDown from
    /// row 95 of 100 lands on 99. Each move then scrolls the selection into view.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (_apps.Count == 0)
            return;

        if (e.KeyCode == Keys.Enter)
        {
            ItemActivated?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        if (e.KeyCode == Keys.Up)
        {
            SetSelectedIndex(Math.Max(0, _selectedIndex - 1));
            EnsureSelectedVisible();
            e.Handled = true;
            return;
        }

        if (e.KeyCode == Keys.Down)
        {
            SetSelectedIndex(Math.Min(_apps.Count - 1, _selectedIndex + 1));
            EnsureSelectedVisible();
            e.Handled = true;
            return;
        }

        if (e.KeyCode == Keys.PageUp)
        {
            SetSelectedIndex(Math.Max(0, _selectedIndex - GetVisibleRowCount()));
            EnsureSelectedVisible();
            e.Handled = true;
            return;
        }

        if (e.KeyCode == Keys.PageDown)
        {
            SetSelectedIndex(Math.Min(_apps.Count - 1, _selectedIndex + GetVisibleRowCount()));
            EnsureSelectedVisible();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Builds a type-ahead prefix from letters and digits. Keys less than a second apart extend it,
    /// so typing "c" then "h" quickly searches "ch"; after a longer pause a new key starts a new
    /// prefix.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);

        if (_apps.Count == 0)
            return;

        if (char.IsControl(e.KeyChar))
            return;

        if (!char.IsLetterOrDigit(e.KeyChar))
            return;

        DateTime now = DateTime.UtcNow;
        if ((now - _lastTypeSearchUtc).TotalMilliseconds > 1000)
            _typeSearchBuffer = "";

        _lastTypeSearchUtc = now;
        _typeSearchBuffer += e.KeyChar;
        TrySelectByTypedPrefix(_typeSearchBuffer);
        e.Handled = true;
    }

    /// <summary>
    /// Scans from the top and selects the first app whose name starts with the prefix. With no
    /// match, selection stays put and the buffer is kept for the next key.
    /// </summary>
    private bool TrySelectByTypedPrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
            return false;

        for (int index = 0; index < _apps.Count; index++)
        {
            if (!AppMatchesTypedPrefix(_apps[index], prefix))
                continue;

            SetSelectedIndex(index);
            EnsureSelectedVisible();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Compares against the trimmed name using the current culture and ignoring case; an app with a
    /// blank name never matches.
    /// </summary>
    private static bool AppMatchesTypedPrefix(InstalledAppInfo app, string prefix)
    {
        if (app == null || string.IsNullOrWhiteSpace(prefix))
            return false;

        string name = app.Name?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(name))
            return false;

        return name.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Ignores out-of-range and unchanged indexes, so SelectedAppChanged fires from here only on a
    /// real change.
    /// </summary>
    private void SetSelectedIndex(int index)
    {
        if (index < 0 || index >= _apps.Count)
            return;

        if (_selectedIndex == index)
            return;

        _selectedIndex = index;
        SelectedAppChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }

    /// <summary>
    /// Points on or within two pixels left of the scroll bar hit no row. Otherwise the row is Y
    /// divided by RowHeight plus the scroll index: Y 130 with scroll 5 gives row 2, index 7.
    /// </summary>
    private int GetRowIndexAt(Point location)
    {
        if (NeedsScrollBar() && location.X >= GetScrollBarRect().Left - 2)
            return -1;

        int visibleRow = location.Y / RowHeight;
        int index = _scrollIndex + visibleRow;

        if (index < 0 || index >= _apps.Count)
            return -1;

        return index;
    }

    /// <summary>
    /// Counts only whole rows, at least one. Height 300 gives 5 rows, and the 10 leftover pixels
    /// stay empty because painting draws only this many rows.
    /// </summary>
    private int GetVisibleRowCount()
    {
        return Math.Max(1, Height / RowHeight);
    }

    /// <summary>
    /// 100 apps with 5 visible rows gives a maximum scroll index of 95, so the last page is full.
    /// </summary>
    private int GetMaxScrollIndex()
    {
        return Math.Max(0, _apps.Count - GetVisibleRowCount());
    }

    private bool NeedsScrollBar()
    {
        return _apps.Count > GetVisibleRowCount();
    }

    /// <summary>
    /// Clamps to the valid range and repaints only when the value actually changes.
    /// </summary>
    private void SetScrollIndex(int value)
    {
        int oldValue = _scrollIndex;
        _scrollIndex = Math.Max(0, Math.Min(GetMaxScrollIndex(), value));

        if (oldValue != _scrollIndex)
            Invalidate();
    }

    private void ClampScroll()
    {
        _scrollIndex = Math.Max(0, Math.Min(GetMaxScrollIndex(), _scrollIndex));
    }

    /// <summary>
    /// Scrolls by the smallest amount needed. With scroll 0, 5 visible rows and selection 7, the
    /// last visible row is 4, so scroll becomes 3 and rows 3 to 7 show.
    /// </summary>
    private void EnsureSelectedVisible()
    {
        if (_selectedIndex < 0)
            return;

        if (_selectedIndex < _scrollIndex)
        {
            SetScrollIndex(_selectedIndex);
            return;
        }

        int lastVisible = _scrollIndex + GetVisibleRowCount() - 1;
        if (_selectedIndex > lastVisible)
            SetScrollIndex(_selectedIndex - GetVisibleRowCount() + 1);
    }

    /// <summary>
    /// The bar sits 8 pixels in from the right edge, with 12 pixels of inset at the top and bottom.
    /// </summary>
    private Rectangle GetScrollBarRect()
    {
        return new Rectangle(
            Width - ScrollBarWidth - 8,
            12,
            ScrollBarWidth,
            Math.Max(1, Height - 24));
    }

    private Rectangle GetScrollUpButtonRect()
    {
        Rectangle scrollBar = GetScrollBarRect();
        return new Rectangle(scrollBar.X, scrollBar.Y, scrollBar.Width, ScrollButtonSize);
    }

    private Rectangle GetScrollDownButtonRect()
    {
        Rectangle scrollBar = GetScrollBarRect();
        return new Rectangle(scrollBar.X, scrollBar.Bottom - ScrollButtonSize, scrollBar.Width, ScrollButtonSize);
    }

    /// <summary>
    /// The track is the part of the bar between the up and down buttons.
    /// </summary>
    private Rectangle GetScrollTrackRect()
    {
        Rectangle scrollBar = GetScrollBarRect();
        return new Rectangle(
            scrollBar.X,
            scrollBar.Y + ScrollButtonSize,
            scrollBar.Width,
            Math.Max(1, scrollBar.Height - ScrollButtonSize * 2));
    }

    /// <summary>
    /// Thumb height is proportional to the visible share of the list but never below MinThumbHeight
    /// or above the track. Its offset is proportional to scroll over max scroll. For example, a
    /// 200-pixel track with 5 of 100 rows visible gives 10, raised to 28, leaving 172 pixels of
    /// travel; scroll 95 of 95 puts the thumb 172 pixels down.
    /// </summary>
    private Rectangle GetThumbRect()
    {
        if (!NeedsScrollBar())
            return Rectangle.Empty;

        Rectangle track = GetScrollTrackRect();
        int visibleRows = GetVisibleRowCount();
        int totalRows = Math.Max(1, _apps.Count);
        int maxScroll = Math.Max(1, GetMaxScrollIndex());

        int thumbHeight = Math.Max(MinThumbHeight, (int)Math.Round(track.Height * (visibleRows / (double)totalRows)));
        thumbHeight = Math.Min(track.Height, thumbHeight);

        int travel = Math.Max(1, track.Height - thumbHeight);
        int thumbY = track.Y + (int)Math.Round((_scrollIndex / (double)maxScroll) * travel);

        return new Rectangle(
            track.X + 2,
            thumbY,
            Math.Max(4, track.Width - 4),
            thumbHeight);
    }

    /// <summary>
    /// Checks buttons first, then thumb, then track. Buttons step one row. The thumb starts a drag
    /// with mouse capture so moves outside the control still arrive. A track click pages one screen
    /// toward the click.
    /// </summary>
    private void HandleScrollBarMouseDown(Point location)
    {
        Rectangle upRect = GetScrollUpButtonRect();
        Rectangle downRect = GetScrollDownButtonRect();
        Rectangle thumbRect = GetThumbRect();
        Rectangle trackRect = GetScrollTrackRect();

        if (upRect.Contains(location))
        {
            SetScrollIndex(_scrollIndex - 1);
            return;
        }

        if (downRect.Contains(location))
        {
            SetScrollIndex(_scrollIndex + 1);
            return;
        }

        if (thumbRect.Contains(location))
        {
            _draggingThumb = true;
            _dragStartMouseY = location.Y;
            _dragStartScrollIndex = _scrollIndex;
            Capture = true;
            Invalidate();
            return;
        }

        if (trackRect.Contains(location))
        {
            if (location.Y < thumbRect.Y)
                SetScrollIndex(_scrollIndex - GetVisibleRowCount());
            else
                SetScrollIndex(_scrollIndex + GetVisibleRowCount());
        }
    }

    /// <summary>
    /// Converts pixels moved since the drag began into rows, always from the start anchor so
    /// rounding does not build up. With 172 pixels of travel and max scroll 95, dragging 86 pixels
    /// gives 47.5, rounded to 48 rows. It stops when no scroll bar is needed, for example after the
    /// list shrinks mid-drag.
    /// </summary>
    private void DragScrollThumb(int mouseY)
    {
        Rectangle track = GetScrollTrackRect();
        Rectangle thumb = GetThumbRect();

        if (track == Rectangle.Empty || thumb == Rectangle.Empty)
            return;

        int maxScroll = GetMaxScrollIndex();
        int travel = Math.Max(1, track.Height - thumb.Height);

        int deltaY = mouseY - _dragStartMouseY;
        int newScrollIndex = _dragStartScrollIndex + (int)Math.Round((deltaY / (double)travel) * maxScroll);

        SetScrollIndex(newScrollIndex);
    }

    /// <summary>
    /// Paints background and border, then either the status text for an empty list or the visible
    /// rows from _scrollIndex, then the scroll bar and focus border on top. The selected color
    /// takes precedence over the hover color.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        SimplerDrawing.PrepareGraphics(e.Graphics);

        Color backColor = _dark ? Color.FromArgb(38, 39, 43) : Color.White;
        Color borderColor = _dark ? Color.FromArgb(64, 65, 70) : Color.FromArgb(218, 220, 224);
        Color rowColor = _dark ? Color.FromArgb(47, 48, 53) : Color.FromArgb(245, 247, 250);
        Color selectedColor = _dark ? Color.FromArgb(58, 65, 82) : Color.FromArgb(229, 238, 255);
        Color textColor = _dark ? Color.WhiteSmoke : Color.FromArgb(28, 28, 30);
        Color subTextColor = _dark ? Color.FromArgb(170, 170, 176) : Color.FromArgb(95, 99, 104);

        using (SolidBrush background = new SolidBrush(backColor))
        {
            e.Graphics.FillRectangle(background, ClientRectangle);
        }

        Rectangle listRect = new Rectangle(0, 0, Width - 1, Height - 1);

        using (Pen borderPen = new Pen(borderColor))
        {
            SimplerDrawing.DrawRoundedRectangle(e.Graphics, borderPen, listRect, 5F);
        }

        if (_apps.Count == 0)
        {
            TextRenderer.DrawText(
                e.Graphics,
                _statusText,
                Font,
                ClientRectangle,
                subTextColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            DrawFocusBorderIfNeeded(e.Graphics);
            return;
        }

        // Rows stop four pixels short of the scroll bar when one is shown.
        int textRight = NeedsScrollBar() ? GetScrollBarRect().Left - 4 : Width - 2;

        using (Font titleFont = new Font(Font, FontStyle.Bold))
        {
            int visibleRows = GetVisibleRowCount();

            for (int visibleRow = 0; visibleRow < visibleRows; visibleRow++)
            {
                int index = _scrollIndex + visibleRow;
                if (index < 0 || index >= _apps.Count)
                    break;

                InstalledAppInfo app = _apps[index];
                // Rows are inset one pixel and one pixel shorter than RowHeight, leaving a gap
                // line between rows.
                Rectangle rowRect = new Rectangle(1, visibleRow * RowHeight + 1, textRight - 2, RowHeight - 1);

                bool selected = index == _selectedIndex;
                bool hover = index == _hoverIndex;

                using (SolidBrush rowBrush = new SolidBrush(selected ? selectedColor : hover ? rowColor : backColor))
                {
                    e.Graphics.FillRectangle(rowBrush, rowRect);
                }

                // A 28-pixel icon box 14 pixels from the row top is vertically centered in the
                // 57-pixel row.
                Rectangle iconRect = new Rectangle(rowRect.X + 10, rowRect.Y + 14, 28, 28);
                DrawAppIconOrFallback(e.Graphics, app, iconRect);

                TextRenderer.DrawText(
                    e.Graphics,
                    app.Name,
                    titleFont,
                    new Rectangle(rowRect.X + 48, rowRect.Y + 8, rowRect.Width - 58, 22),
                    textColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

                // Store apps get a label prefix before their path on the second line.
                string pathText = app.IsStoreApp ? "Store App • " + app.Path : app.Path;

                TextRenderer.DrawText(
                    e.Graphics,
                    pathText,
                    Font,
                    new Rectangle(rowRect.X + 48, rowRect.Y + 31, rowRect.Width - 58, 20),
                    subTextColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }

            if (NeedsScrollBar())
                DrawScrollBar(e.Graphics);

            DrawFocusBorderIfNeeded(e.Graphics);
        }
    }

    /// <summary>
    /// A loaded icon is drawn at 24 pixels, centered in the 28-pixel box; a missing icon or a
    /// drawing error falls back to the letter tile.
    /// </summary>
    private void DrawAppIconOrFallback(Graphics graphics, InstalledAppInfo app, Rectangle iconRect)
    {
        Image? icon = GetCachedAppIcon(app);

        if (icon != null)
        {
            Rectangle drawRect = GetCenteredIconRect(iconRect, 24);

            try
            {
                graphics.DrawImage(icon, drawRect);
                return;
            }
            catch
            {
                // Fallback below.
            }
        }

        DrawFallbackIcon(graphics, app, iconRect);
    }

    /// <summary>
    /// Apps with neither an icon path nor a path get no cache entry and always use the fallback
    /// tile.
    /// </summary>
    private Image? GetCachedAppIcon(InstalledAppInfo app)
    {
        string iconSource = !string.IsNullOrWhiteSpace(app.IconPath) ? app.IconPath : app.Path;
        if (string.IsNullOrWhiteSpace(iconSource))
            return null;

        if (_iconCache.TryGetValue(iconSource, out Image? cached))
            return cached;

        Image? loaded = LoadIconImage(iconSource);
        _iconCache[iconSource] = loaded;
        return loaded;
    }

    /// <summary>
    /// Raster files are copied into a new Bitmap so the stream can close, since a GDI+ image from a
    /// stream needs that stream to stay open. ReadWrite sharing allows reading files other
    /// processes hold open. .ico files load directly, any other file uses its shell-associated
    /// icon, and every error yields null.
    /// </summary>
    private static Image? LoadIconImage(string iconSource)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(iconSource))
                return null;

            if (!File.Exists(iconSource))
                return null;

            string ext = Path.GetExtension(iconSource);

            if (ext.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase))
            {
                using (FileStream fs = new FileStream(iconSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image tmp = Image.FromStream(fs))
                {
                    return new Bitmap(tmp);
                }
            }

            if (ext.Equals(".ico", StringComparison.OrdinalIgnoreCase))
            {
                using (Icon icon = new Icon(iconSource))
                {
                    return icon.ToBitmap();
                }
            }

            using (Icon? icon = Icon.ExtractAssociatedIcon(iconSource))
            {
                return icon?.ToBitmap();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Centers a square no larger than either side. A 28-pixel box with size 24 yields a 24-pixel
    /// square offset by 2 on each axis.
    /// </summary>
    private static Rectangle GetCenteredIconRect(Rectangle outerRect, int size)
    {
        int actualSize = Math.Min(size, Math.Min(outerRect.Width, outerRect.Height));

        return new Rectangle(
            outerRect.Left + ((outerRect.Width - actualSize) / 2),
            outerRect.Top + ((outerRect.Height - actualSize) / 2),
            actualSize,
            actualSize);
    }

    /// <summary>
    /// Draws a rounded tile with the first letter of the trimmed name in upper case, or "A" for a
    /// blank name. Store apps use a fixed blue and other apps use the theme accent color.
    /// </summary>
    private void DrawFallbackIcon(Graphics graphics, InstalledAppInfo app, Rectangle iconRect)
    {
        using (SolidBrush brush = new SolidBrush(app.IsStoreApp ? Color.FromArgb(0, 120, 215) : PreloadThemeManager.AccentColor))
        {
            SimplerDrawing.FillRoundedRectangle(graphics, brush, iconRect, 5F);
        }

        string letter = string.IsNullOrWhiteSpace(app.Name) ? "A" : app.Name.Trim()[0].ToString().ToUpperInvariant();

        using (Font letterFont = new Font("Segoe UI", 9F, FontStyle.Bold))
        {
            TextRenderer.DrawText(
                graphics,
                letter,
                letterFont,
                iconRect,
                Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// The border is drawn two pixels inside the outer border, and only while the control has
    /// focus.
    /// </summary>
    private void DrawFocusBorderIfNeeded(Graphics graphics)
    {
        if (!Focused)
            return;

        Color focusColor = _dark ? Color.FromArgb(90, 150, 255) : Color.FromArgb(64, 123, 255);
        Rectangle focusRect = new Rectangle(2, 2, Width - 5, Height - 5);

        using (Pen focusPen = new Pen(focusColor))
        {
            SimplerDrawing.DrawRoundedRectangle(graphics, focusPen, focusRect, 4F);
        }
    }

    /// <summary>
    /// Layers are drawn in order so later ones cover earlier ones: bar, buttons, track, arrows,
    /// then thumb. The thumb color changes while it is being dragged.
    /// </summary>
    private void DrawScrollBar(Graphics graphics)
    {
        Rectangle scrollBar = GetScrollBarRect();
        Rectangle upRect = GetScrollUpButtonRect();
        Rectangle downRect = GetScrollDownButtonRect();
        Rectangle track = GetScrollTrackRect();
        Rectangle thumb = GetThumbRect();

        Color outerColor = _dark ? Color.FromArgb(30, 30, 34) : Color.FromArgb(235, 237, 241);
        Color buttonColor = _dark ? Color.FromArgb(38, 38, 42) : Color.FromArgb(226, 229, 234);
        Color buttonBorder = _dark ? Color.FromArgb(70, 70, 74) : Color.FromArgb(185, 190, 198);
        Color arrowColor = _dark ? Color.FromArgb(205, 208, 216) : Color.FromArgb(70, 74, 82);
        Color thumbColor = _dark ? Color.FromArgb(85, 85, 92) : Color.FromArgb(165, 170, 180);
        Color thumbBorder = _dark ? Color.FromArgb(105, 105, 112) : Color.FromArgb(140, 146, 158);

        if (_draggingThumb)
            thumbColor = _dark ? Color.FromArgb(110, 110, 118) : Color.FromArgb(135, 142, 154);

        using (SolidBrush outerBrush = new SolidBrush(outerColor))
        {
            SimplerDrawing.FillRoundedRectangle(graphics, outerBrush, scrollBar, 5F);
        }

        using (SolidBrush buttonBrush = new SolidBrush(buttonColor))
        {
            SimplerDrawing.FillRoundedRectangle(graphics, buttonBrush, upRect, 3F);
            SimplerDrawing.FillRoundedRectangle(graphics, buttonBrush, downRect, 3F);
        }

        using (Pen buttonPen = new Pen(buttonBorder))
        {
            SimplerDrawing.DrawRoundedRectangle(graphics, buttonPen, upRect, 3F);
            SimplerDrawing.DrawRoundedRectangle(graphics, buttonPen, downRect, 3F);
        }

        using (SolidBrush trackBrush = new SolidBrush(outerColor))
        {
            SimplerDrawing.FillRoundedRectangle(graphics, trackBrush, track, 4F);
        }

        DrawScrollArrow(graphics, upRect, true, arrowColor);
        DrawScrollArrow(graphics, downRect, false, arrowColor);

        using (SolidBrush thumbBrush = new SolidBrush(thumbColor))
        {
            SimplerDrawing.FillRoundedRectangle(graphics, thumbBrush, thumb, 5F);
        }

        using (Pen thumbPen = new Pen(thumbBorder))
        {
            SimplerDrawing.DrawRoundedRectangle(graphics, thumbPen, thumb, 5F);
        }
    }

    /// <summary>
    /// Fills a small triangle, 8 pixels wide, centered in the button and pointing up or down.
    /// </summary>
    private static void DrawScrollArrow(Graphics graphics, Rectangle rect, bool up, Color color)
    {
        int cx = rect.Left + rect.Width / 2;
        int cy = rect.Top + rect.Height / 2;

        Point[] arrow;

        if (up)
        {
            arrow = new[]
            {
                new Point(cx - 4, cy + 2),
                new Point(cx + 4, cy + 2),
                new Point(cx, cy - 3)
            };
        }
        else
        {
            arrow = new[]
            {
                new Point(cx - 4, cy - 2),
                new Point(cx + 4, cy - 2),
                new Point(cx, cy + 3)
            };
        }

        using (SolidBrush brush = new SolidBrush(color))
        {
            graphics.FillPolygon(brush, arrow);
        }
    }
}

/*
 * Shows a vertical list of card controls that the panel scrolls and lays out by hand, with its own
 * painted scroll bar. `_scrollOffset` holds the scroll position. Wheel, button, track, thumb and
 * focus-driven scrolling all go through `SetScrollOffset`, which clamps the value and calls
 * `LayoutCards` to move each card up by that offset. The order of `_cards` sets each card's
 * on-screen position, tab order, child index and the order cards are checked. For a bulk load,
 * call `BeginBulkUpdate`, then `AddCard` repeatedly, then `EndBulkUpdate`; cards stay hidden
 * behind a painted loading message until the queued reveal runs. One shared context menu acts on
 * the card that opened it last.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EvriLio.UI;

public sealed class PreloadCardListPanel : Control
{
    /// <summary>
    /// Left and top inset for cards. It is also the starting height in `GetContentHeight` and the
    /// bottom margin `EnsureCardVisible` leaves below a card.
    /// </summary>
    private const int PaddingSize = 8;
    private const int CardGap = 8;

    /// <summary>
    /// Geometry of the painted scroll bar: its width, the square up and down buttons at each end,
    /// and a minimum thumb height so the thumb stays clickable on long lists.
    /// </summary>
    private const int ScrollBarWidth = 12;
    private const int ScrollButtonSize = 12;
    private const int MinThumbHeight = 28;

    /// <summary>
    /// List order is authoritative: layout, `SyncCardFocusOrder`, the menu's move commands and
    /// validation all follow it.
    /// </summary>
    private readonly List<PreloadItemCard> _cards = [];
    private string _loadingText = "Loading app list...";
    private string _emptyText = "No apps added yet. Use the + button below to add apps, folders, or websites.";

    private bool _dark;
    /// <summary>
    /// Pixels of content scrolled above the top edge, kept between 0 and `GetMaxScrollOffset()` by
    /// `SetScrollOffset` and `ClampScroll`.
    /// </summary>
    private int _scrollOffset;
    /// <summary>
    /// Drag state: offsets are computed from the position at mouse-down, not added up per move, so
    /// rounding does not drift during a long drag.
    /// </summary>
    private bool _draggingThumb;
    private int _dragStartMouseY;
    private int _dragStartScrollOffset;
    /// <summary>
    /// True between `BeginBulkUpdate` and `EndBulkUpdate`; while set, `AddCard` hides new cards and
    /// skips layout.
    /// </summary>
    private bool _bulkUpdating;
    /// <summary>
    /// While true, `OnPaint` draws only the loading text and the cards are hidden. Only
    /// `EndBulkUpdate` and `ClearCards` reset it.
    /// </summary>
    private bool _showLoading;
    /// <summary>
    /// One menu serves all cards; its click handlers act on `_menuCard`, which `ShowCardMenu` sets
    /// and nothing clears.
    /// </summary>
    private ContextMenuStrip? _cardMenu;
    private ToolStripMenuItem? _testLaunchItem;
    private ToolStripMenuItem? _moveUpItem;
    private ToolStripMenuItem? _moveDownItem;
    private ToolStripMenuItem? _toggleEnabledItem;
    private ToolStripMenuItem? _deleteItem;
    private PreloadItemCard? _menuCard;

    public IReadOnlyList<PreloadItemCard> Cards => _cards;

    /// <summary>
    /// Handler gets the card's data and returns the message shown in the status bubble; with no
    /// subscriber the bubble shows "Test finished."
    /// </summary>
    public event Func<PreloadCardData, Task<string>>? TestLaunchRequested;

    /// <summary>
    /// Asks each card, in list order, to copy its editor state into its data object.
    /// </summary>
    public void SyncAllCardsToData()
    {
        foreach (var card in _cards)
        {
            card.SyncEditorStateToData();
        }
    }

    /// <summary>
    /// Makes TabIndex and child z-order match list position; run after every add, move or remove so
    /// Tab follows the visible order. Cards not in Controls keep only their TabIndex.
    /// </summary>
    private void SyncCardFocusOrder()
    {
        for (var i = 0; i < _cards.Count; i++)
        {
            var card = _cards[i];
            card.TabIndex = i;

            if (Controls.Contains(card))
            {
                Controls.SetChildIndex(card, i);
            }
        }
    }

    /// <summary>
    /// UserPaint with double buffering lets the panel paint its background, status text and scroll
    /// bar itself without flicker. ResizeRedraw repaints on every size change. Selectable with
    /// TabStop lets the empty panel take focus in `FocusFirstCardOrPanel` and `OnMouseDown`.
    /// </summary>
    public PreloadCardListPanel()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw |
            ControlStyles.Selectable,
            true);

        TabStop = true;
        InitializeCardMenu();
    }

    /// <summary>
    /// Builds the shared menu once. The toggle item's text is rewritten each time `ShowCardMenu`
    /// runs, so its initial "Disable" matters only until then.
    /// </summary>
    private void InitializeCardMenu()
    {
        _cardMenu = new ContextMenuStrip();

        _testLaunchItem = new ToolStripMenuItem("Test Launch");
        _moveUpItem = new ToolStripMenuItem("Move Up");
        _moveDownItem = new ToolStripMenuItem("Move Down");
        _toggleEnabledItem = new ToolStripMenuItem("Disable");
        _deleteItem = new ToolStripMenuItem("Delete");

        _testLaunchItem.Click += (_, _) =>
        {
            if (_menuCard is not null)
            {
                _menuCard.RaiseTestRequested();
            }
        };

        _moveUpItem.Click += (_, _) =>
        {
            if (_menuCard is not null)
            {
                MoveCard(_menuCard, -1);
            }
        };

        _moveDownItem.Click += (_, _) =>
        {
            if (_menuCard is not null)
            {
                MoveCard(_menuCard, 1);
            }
        };

        _toggleEnabledItem.Click += (_, _) =>
        {
            if (_menuCard is null)
            {
                return;
            }

            // Flips the flag on the data directly; both the card and the panel repaint.
            // `TryValidateForLaunch` skips cards left disabled.
            _menuCard.Data.Enabled = !_menuCard.Data.Enabled;
            _menuCard.Invalidate();
            Invalidate();
        };

        _deleteItem.Click += (_, _) =>
        {
            if (_menuCard is not null)
            {
                ConfirmAndRemoveCard(_menuCard);
            }
        };

        _cardMenu.Items.Add(_testLaunchItem);
        _cardMenu.Items.Add(new ToolStripSeparator());
        _cardMenu.Items.Add(_moveUpItem);
        _cardMenu.Items.Add(_moveDownItem);
        _cardMenu.Items.Add(new ToolStripSeparator());
        _cardMenu.Items.Add(_toggleEnabledItem);
        _cardMenu.Items.Add(new ToolStripSeparator());
        _cardMenu.Items.Add(_deleteItem);

        PreloadThemeManager.ApplyContextMenuTheme(_cardMenu);
    }

    /// <summary>
    /// Returns false and focuses the panel itself when there are no cards. Otherwise it scrolls to
    /// the top, lays out, and queues the focus change with `BeginInvoke` so it runs after the
    /// current message is handled. `BeginInvoke` throws when the panel has no window handle yet;
    /// the catch then focuses the card at once. Returns true even though focus arrives later.
    /// </summary>
    public bool FocusFirstCardOrPanel()
    {
        if (_cards.Count == 0)
        {
            Focus();
            return false;
        }

        var firstCard = _cards[0];

        SetScrollOffset(0);
        LayoutCards();

        try
        {
            BeginInvoke(new Action(() =>
            {
                // The queued callback can run after the panel or card was disposed, so it
                // re-checks first.
                if (IsDisposed || firstCard.IsDisposed)
                {
                    return;
                }

                EnsureCardVisible(firstCard);

                if (firstCard.Expanded)
                {
                    firstCard.FocusFirstEditorControl();
                }
                else
                {
                    firstCard.Focus();
                }
            }));
        }
        catch
        {
            if (!firstCard.IsDisposed)
            {
                firstCard.Focus();
            }
        }

        return true;
    }

    /// <summary>
    /// If the card is collapsed, it becomes the only expanded card. If it is already expanded,
    /// other cards keep their state. Either way the list is laid out and scrolled so the card
    /// shows.
    /// </summary>
    private void ShowCardForValidation(PreloadItemCard card)
    {
        if (!card.Expanded)
        {
            foreach (var item in _cards)
            {
                item.Expanded = ReferenceEquals(item, card);
            }
        }

        LayoutCards();
        EnsureCardVisible(card);
    }

    public void ApplyTheme(bool dark)
    {
        _dark = dark;
        // Same background colour `OnPaint` fills with, so both stay in step when the theme
        // changes.
        BackColor = dark ? Color.FromArgb(38, 39, 43) : Color.White;

        foreach (var card in _cards)
        {
            card.ApplyTheme(dark);
        }

        if (_cardMenu is not null)
        {
            PreloadThemeManager.ApplyContextMenuTheme(_cardMenu);
        }

        Invalidate();
    }

    /// <summary>
    /// Hides every card and paints the message instead; empty or whitespace text falls back to the
    /// default.
    /// </summary>
    public void ShowLoading(string loadingText)
    {
        _showLoading = true;
        _loadingText = string.IsNullOrWhiteSpace(loadingText) ? "Loading app list..." : loadingText;

        foreach (var card in _cards)
        {
            card.Visible = false;
        }

        Invalidate();
    }

    /// <summary>
    /// The flag is set before anything else so that later `AddCard` calls keep cards hidden.
    /// `SuspendLayout` holds WinForms layout until `EndBulkUpdate`.
    /// </summary>
    public void BeginBulkUpdate(string loadingText)
    {
        _bulkUpdating = true;
        ShowLoading(loadingText);
        SuspendLayout();
    }

    /// <summary>
    /// Resumes without a WinForms layout pass, because `LayoutCards` places cards by hand, and
    /// positions the still-hidden cards. The reveal is queued; it clears the loading state, shows
    /// all cards and lays them out again. If `BeginInvoke` throws, the catch does the same steps at
    /// once.
    /// </summary>
    public void EndBulkUpdate()
    {
        _bulkUpdating = false;
        ResumeLayout(performLayout: false);

        LayoutCards();

        try
        {
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed)
                {
                    return;
                }

                _showLoading = false;

                foreach (var card in _cards)
                {
                    card.Visible = true;
                }

                LayoutCards();
                Invalidate();
            }));
        }
        catch
        {
            _showLoading = false;

            foreach (var card in _cards)
            {
                card.Visible = true;
            }

            LayoutCards();
            Invalidate();
        }
    }

    /// <summary>
    /// Adds the card at the end of the list, themes it and wires its events to panel actions. The
    /// handlers capture this card instance. Outside a bulk update or loading state, it is shown and
    /// laid out at once; during a bulk update only a repaint is requested.
    /// </summary>
    public void AddCard(PreloadItemCard card)
    {
        _cards.Add(card);
        card.ApplyTheme(_dark);
        card.ExpandRequested += (_, _) => ExpandOnly(card);
        card.MenuRequested += (_, _) => ShowCardMenu(card);
        card.GotFocus += (_, _) => EnsureCardVisibleSoon(card);
        card.Enter += (_, _) => EnsureCardVisibleSoon(card);
        card.DeleteRequested += (_, _) => ConfirmAndRemoveCard(card);
        card.CollapseRequested += (_, _) => CollapseCard(card);
        // Test flow: validate in Test mode; on failure, expand and reveal the card, warn, and
        // focus the failing editor. On success, a status bubble counts down `DelaySeconds`. If the
        // user closed the bubble, the flow stops; otherwise it raises `TestLaunchRequested` and
        // shows the result for 1800 ms. An exception shows "Failed: " plus the message for 4000 ms
        // if the bubble is still open.
        card.TestRequested += async (_, _) =>
        {
            if (!card.TryValidate(PreloadCardValidationMode.Test, out var validationMessage))
            {
                ShowCardForValidation(card);
                PreloadMessageBox.ShowWarning(FindForm(), validationMessage, "EvriLio");
                card.FocusLastValidationControl();
                return;
            }

            LaunchStatusBubble? bubble = null;

            try
            {
                bubble = LaunchStatusBubble.ShowBottomRight(
                    FindForm(),
                    "Testing " + card.Data.Name,
                    "Preparing test...");

                await bubble.ShowCountdownAsync(card.Data.DelaySeconds);

                if (bubble.ClosedByUser || bubble.IsDisposed)
                {
                    return;
                }

                bubble.SetMessage("Launching...");

                var result = TestLaunchRequested is null
                    ? "Test finished."
                    : await TestLaunchRequested(card.Data);

                if (!bubble.ClosedByUser && !bubble.IsDisposed)
                {
                    bubble.SetMessage(result);
                }

                await bubble.CloseAfterAsync(1800);
            }
            catch (Exception ex)
            {
                if (bubble is not null && !bubble.IsDisposed && !bubble.ClosedByUser)
                {
                    bubble.SetMessage("Failed: " + ex.Message);
                    await bubble.CloseAfterAsync(4000);
                }
            }
        };

        // Wheel events over a card go to the card, so they are forwarded here to keep the list
        // scrolling.
        card.MouseWheel += (_, e) => ScrollByWheel(e.Delta);

        // Hidden while a bulk update or loading message is active; `EndBulkUpdate` makes it
        // visible later.
        card.Visible = !_bulkUpdating && !_showLoading;

        Controls.Add(card);
        SyncCardFocusOrder();

        if (_bulkUpdating)
        {
            Invalidate();
        }
        else
        {
            LayoutCards();
        }
    }

    /// <summary>
    /// Apply checks every card, including disabled ones; Launch checks only enabled cards. Both
    /// delegate to `TryValidateCards`.
    /// </summary>
    public bool TryValidateForApply(out PreloadItemCard? invalidCard, out string message)
    {
        return TryValidateCards(PreloadCardValidationMode.Apply, validateOnlyEnabledCards: false, out invalidCard, out message);
    }

    public bool TryValidateForLaunch(out PreloadItemCard? invalidCard, out string message)
    {
        return TryValidateCards(PreloadCardValidationMode.Launch, validateOnlyEnabledCards: true, out invalidCard, out message);
    }

    /// <summary>
    /// Stops at the first failing card in list order, expands it alone, scrolls to it, and returns
    /// it with its message. Example: the second card is disabled and invalid; Launch skips it,
    /// while Apply reports it. Only Launch fails when nothing was checked, e.g. all cards disabled;
    /// Apply on an empty list returns true.
    /// </summary>
    private bool TryValidateCards(
        PreloadCardValidationMode mode,
        bool validateOnlyEnabledCards,
        out PreloadItemCard? invalidCard,
        out string message)
    {
        invalidCard = null;
        message = "";

        var hasValidatedCard = false;

        foreach (var card in _cards)
        {
            if (validateOnlyEnabledCards && !card.Data.Enabled)
            {
                continue;
            }

            hasValidatedCard = true;

            if (!card.TryValidate(mode, out var validationMessage))
            {
                invalidCard = card;
                message = validationMessage;

                ShowCardForValidation(card);
                return false;
            }
        }

        if (mode == PreloadCardValidationMode.Launch && !hasValidatedCard)
        {
            message = "There are no enabled items to launch.";
            return false;
        }

        return true;
    }

    private void CollapseCard(PreloadItemCard card)
    {
        if (!card.Expanded)
        {
            return;
        }

        card.Expanded = false;
        LayoutCards();
    }

    /// <summary>
    /// Records the card for the menu handlers, then enables Move Up only when the card is not first
    /// and Move Down only when it is in the list and not last. Example: with 3 cards, index 2 gives
    /// Up on and Down off; index -1 turns both off. The menu opens 34 px down and 95 px in from the
    /// card's right edge (x clamped to 0), in the card's own coordinates.
    /// </summary>
    private void ShowCardMenu(PreloadItemCard card)
    {
        if (_cardMenu is null)
        {
            return;
        }

        _menuCard = card;

        var index = _cards.IndexOf(card);
        var lastIndex = _cards.Count - 1;

        if (_moveUpItem is not null)
        {
            _moveUpItem.Enabled = index > 0;
        }

        if (_moveDownItem is not null)
        {
            _moveDownItem.Enabled = index >= 0 && index < lastIndex;
        }

        if (_toggleEnabledItem is not null)
        {
            _toggleEnabledItem.Text = card.Data.Enabled ? "Disable" : "Enable";
        }

        PreloadThemeManager.ApplyContextMenuTheme(_cardMenu);

        var menuX = Math.Max(0, card.Width - 95);
        var menuY = 34;

        _cardMenu.Show(card, new Point(menuX, menuY));
    }

    /// <summary>
    /// Swaps the card with its neighbour; direction -1 moves up, +1 moves down, and a move past
    /// either end does nothing. Focus order, layout and scrolling follow. Errors from `Focus` are
    /// ignored so the move still stands.
    /// </summary>
    private void MoveCard(PreloadItemCard card, int direction)
    {
        var index = _cards.IndexOf(card);

        if (index < 0)
        {
            return;
        }

        var target = index + direction;

        if (target < 0 || target >= _cards.Count)
        {
            return;
        }

        _cards[index] = _cards[target];
        _cards[target] = card;

        SyncCardFocusOrder();

        LayoutCards();
        EnsureCardVisible(card);

        try
        {
            card.Focus();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A blank name shows as "this item", otherwise the trimmed name; only a Yes answer removes the
    /// card.
    /// </summary>
    private void ConfirmAndRemoveCard(PreloadItemCard card)
    {
        var itemName = string.IsNullOrWhiteSpace(card.Data.Name)
            ? "this item"
            : card.Data.Name.Trim();

        var answer = PreloadMessageBox.ShowConfirm(
            FindForm(),
            "Delete " + itemName + "?\n\nThis item will be removed from the list.",
            "Delete Item");

        if (answer != DialogResult.Yes)
        {
            return;
        }

        RemoveCard(card);
    }

    /// <summary>
    /// `List.Remove` returns false for a card already gone, so a repeated delete does nothing. The
    /// card leaves Controls before it is disposed. Scroll is clamped because the content just got
    /// shorter.
    /// </summary>
    private void RemoveCard(PreloadItemCard card)
    {
        if (!_cards.Remove(card))
        {
            return;
        }

        Controls.Remove(card);
        card.Dispose();

        SyncCardFocusOrder();

        ClampScroll();
        LayoutCards();
    }

    /// <summary>
    /// Disposes every card and resets scroll and both loading flags. After this, `AddCard` lays
    /// cards out immediately again.
    /// </summary>
    public void ClearCards()
    {
        foreach (var card in _cards)
        {
            card.Dispose();
        }

        _cards.Clear();
        Controls.Clear();

        _scrollOffset = 0;
        _showLoading = false;
        _bulkUpdating = false;

        Invalidate();
    }

    /// <summary>
    /// Toggles the chosen card. If it was expanded, every card ends up collapsed; if not, it
    /// becomes the only expanded one. Only the expand case scrolls to it and focuses its first
    /// editor.
    /// </summary>
    public void ExpandOnly(PreloadItemCard selectedCard)
    {
        var shouldExpand = !selectedCard.Expanded;

        foreach (var card in _cards)
        {
            card.Expanded = ReferenceEquals(card, selectedCard) && shouldExpand;
        }

        LayoutCards();

        if (shouldExpand)
        {
            EnsureCardVisible(selectedCard);
            selectedCard.FocusFirstEditorControl();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Clamp first: a taller panel lowers the maximum offset, and layout must use the reduced
        // value.
        ClampScroll();
        LayoutCards();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        ScrollByWheel(e.Delta);
    }

    /// <summary>
    /// Any click focuses the panel. Only the left button acts on the scroll bar, tested in this
    /// order: up button, down button, thumb, then track. The thumb lies inside the track, so it
    /// must be tested before the track.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();

        if (!NeedsScrollBar())
        {
            return;
        }

        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        var upButton = GetScrollUpButtonRect();
        var downButton = GetScrollDownButtonRect();
        var thumb = GetThumbRect();
        var track = GetScrollTrackRect();

        if (upButton.Contains(e.Location))
        {
            // Buttons step 60 px, the same amount as one wheel notch.
            SetScrollOffset(_scrollOffset - 60);
            return;
        }

        if (downButton.Contains(e.Location))
        {
            SetScrollOffset(_scrollOffset + 60);
            return;
        }

        if (thumb.Contains(e.Location))
        {
            _draggingThumb = true;
            _dragStartMouseY = e.Y;
            _dragStartScrollOffset = _scrollOffset;

            // Capture keeps `OnMouseMove` and `OnMouseUp` coming while the pointer is outside the
            // panel during a drag.
            Capture = true;
            Invalidate();

            return;
        }

        if (track.Contains(e.Location))
        {
            // A track click pages by the panel height less 40, but at least 40. Example: Height
            // 300 gives 260 px, applied toward the click side of the thumb.
            var pageStep = Math.Max(40, Height - 40);

            if (e.Y < thumb.Y)
            {
                SetScrollOffset(_scrollOffset - pageStep);
            }
            else
            {
                SetScrollOffset(_scrollOffset + pageStep);
            }
        }
    }

    /// <summary>
    /// Maps mouse travel to scroll range in proportion. Example: track 272, thumb 110, so the thumb
    /// can move 162 px; with maxScroll 440, dragging 81 px gives round(81/162*440) = 220 px of
    /// scroll from the drag start.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        if (!_draggingThumb)
        {
            return;
        }

        var track = GetScrollTrackRect();
        var thumb = GetThumbRect();

        var maxScroll = GetMaxScrollOffset();
        var movableTrackHeight = Math.Max(1, track.Height - thumb.Height);
        var deltaMouse = e.Y - _dragStartMouseY;
        var deltaScroll = (int)Math.Round((double)deltaMouse / movableTrackHeight * maxScroll);

        SetScrollOffset(_dragStartScrollOffset + deltaScroll);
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
    /// Converts the delta to notches of `SystemInformation.MouseWheelScrollDelta` (120), 60 px
    /// each; a positive delta scrolls up. Example: 240 gives 2 notches and an offset change of
    /// -120. A smaller fraction, e.g. +40, counts as one notch in its own direction.
    /// </summary>
    private void ScrollByWheel(int delta)
    {
        if (!NeedsScrollBar())
        {
            return;
        }

        var notches = delta / SystemInformation.MouseWheelScrollDelta;

        if (notches == 0)
        {
            notches = delta > 0 ? 1 : -1;
        }

        SetScrollOffset(_scrollOffset - notches * 60);
    }

    /// <summary>
    /// Clamps to 0..maxScroll and lays out only when the clamped value actually changed.
    /// </summary>
    private void SetScrollOffset(int value)
    {
        var old = _scrollOffset;
        _scrollOffset = Math.Max(0, Math.Min(GetMaxScrollOffset(), value));

        if (old != _scrollOffset)
        {
            LayoutCards();
        }
    }

    /// <summary>
    /// Clamps without laying out; callers run `LayoutCards` afterwards.
    /// </summary>
    private void ClampScroll()
    {
        _scrollOffset = Math.Max(0, Math.Min(GetMaxScrollOffset(), _scrollOffset));
    }

    /// <summary>
    /// Top padding plus each card's height and gap; the last gap works as bottom padding. Example:
    /// cards of 60 and 200 give 8 + 68 + 208 = 284. With no cards the result is just 8.
    /// </summary>
    private int GetContentHeight()
    {
        if (_cards.Count == 0)
        {
            return PaddingSize;
        }

        var height = PaddingSize;

        foreach (var card in _cards)
        {
            height += card.Height + CardGap;
        }

        return height;
    }

    private int GetMaxScrollOffset()
    {
        return Math.Max(0, GetContentHeight() - Height);
    }

    private bool NeedsScrollBar()
    {
        return GetContentHeight() > Height;
    }

    /// <summary>
    /// The bar sits 2 px in from the right and top edges and spans the height less 4, at least 1
    /// px.
    /// </summary>
    private Rectangle GetScrollBarRect()
    {
        return new Rectangle(
            Width - ScrollBarWidth - 2,
            2,
            ScrollBarWidth,
            Math.Max(1, Height - 4));
    }

    /// <summary>
    /// The track is the bar minus the two end buttons; clicks and the thumb live in this strip.
    /// </summary>
    private Rectangle GetScrollTrackRect()
    {
        var bar = GetScrollBarRect();

        return new Rectangle(
            bar.X,
            bar.Y + ScrollButtonSize,
            bar.Width,
            Math.Max(1, bar.Height - ScrollButtonSize * 2));
    }

    private Rectangle GetScrollUpButtonRect()
    {
        var bar = GetScrollBarRect();

        return new Rectangle(
            bar.X,
            bar.Y,
            bar.Width,
            ScrollButtonSize);
    }

    private Rectangle GetScrollDownButtonRect()
    {
        var bar = GetScrollBarRect();

        return new Rectangle(
            bar.X,
            bar.Bottom - ScrollButtonSize,
            bar.Width,
            ScrollButtonSize);
    }

    /// <summary>
    /// Thumb height is the track height scaled by view/content, clamped to [28, track height]. Its
    /// position scales offset/maxScroll across the remaining track. Example: Height 300 gives track
    /// Y 14 and height 272; with content 740, the thumb is round(272*300/740) = 110. With maxScroll
    /// 440 and offset 220, thumbY = 14 + round(0.5*162) = 95. Returns Rectangle.Empty when no bar
    /// is needed.
    /// </summary>
    private Rectangle GetThumbRect()
    {
        if (!NeedsScrollBar())
        {
            return Rectangle.Empty;
        }

        var track = GetScrollTrackRect();
        var contentHeight = Math.Max(1, GetContentHeight());
        var viewHeight = Math.Max(1, Height);
        var maxScroll = Math.Max(1, GetMaxScrollOffset());

        var thumbHeight =
            (int)Math.Round(track.Height * (viewHeight / (double)contentHeight));

        thumbHeight = Math.Max(MinThumbHeight, thumbHeight);
        thumbHeight = Math.Min(track.Height, thumbHeight);

        var movableHeight = Math.Max(1, track.Height - thumbHeight);

        var thumbY =
            track.Y + (int)Math.Round(_scrollOffset / (double)maxScroll * movableHeight);

        return new Rectangle(
            track.X + 2,
            thumbY,
            Math.Max(4, track.Width - 4),
            thumbHeight);
    }

    /// <summary>
    /// Stacks the cards from y = PaddingSize - offset, using each card's own height. Width leaves
    /// room on the right for the bar (24 px) or plain padding (8 px), and is at least 100. Example:
    /// Width 400 with a bar gives 400 - 8 - 24 = 368.
    /// </summary>
    private void LayoutCards()
    {
        ClampScroll();

        var y = PaddingSize - _scrollOffset;
        var scrollReserve = NeedsScrollBar() ? ScrollBarWidth + 12 : PaddingSize;
        var contentWidth = Math.Max(100, Width - PaddingSize - scrollReserve);

        foreach (var card in _cards)
        {
            card.Location = new Point(PaddingSize, y);
            card.Width = contentWidth;

            y += card.Height + CardGap;
        }

        Invalidate();
    }

    /// <summary>
    /// Runs from card `GotFocus` and `Enter`. The scroll is queued so it runs after the focus
    /// change is handled; if `BeginInvoke` throws, it scrolls at once.
    /// </summary>
    private void EnsureCardVisibleSoon(PreloadItemCard card)
    {
        if (card is null || card.IsDisposed)
        {
            return;
        }

        try
        {
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed || card.IsDisposed)
                {
                    return;
                }

                EnsureCardVisible(card);
            }));
        }
        catch
        {
            if (!IsDisposed && !card.IsDisposed)
            {
                EnsureCardVisible(card);
            }
        }
    }

    /// <summary>
    /// Finds the card's content top by summing the cards before it. Scrolling up to that top wins
    /// first. Otherwise, if the bottom is below the view, it scrolls so the bottom plus padding
    /// fits. Example: top 500, height 60, Height 300, offset 0 gives an offset of 560 - 300 + 8 =
    /// 268.
    /// </summary>
    private void EnsureCardVisible(PreloadItemCard selectedCard)
    {
        var top = PaddingSize;

        foreach (var card in _cards)
        {
            if (ReferenceEquals(card, selectedCard))
            {
                break;
            }

            top += card.Height + CardGap;
        }

        var bottom = top + selectedCard.Height;

        if (top < _scrollOffset)
        {
            SetScrollOffset(top);
            return;
        }

        if (bottom > _scrollOffset + Height)
        {
            SetScrollOffset(bottom - Height + PaddingSize);
        }
    }

    /// <summary>
    /// Cards are child controls and paint themselves; the panel draws the background, then the
    /// loading or empty message, or else the scroll bar when the content overflows.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        SimplerDrawing.PrepareGraphics(e.Graphics);

        using var backgroundBrush = new SolidBrush(_dark
            ? Color.FromArgb(38, 39, 43)
            : Color.White);

        e.Graphics.FillRectangle(backgroundBrush, ClientRectangle);

        if (_showLoading)
        {
            DrawStatusText(e.Graphics, _loadingText);
            return;
        }

        if (_cards.Count == 0)
        {
            DrawStatusText(e.Graphics, _emptyText);
            return;
        }

        if (NeedsScrollBar())
        {
            DrawScrollBar(e.Graphics);
        }
    }

    /// <summary>
    /// Centres the main text in a 48 px band near the vertical middle, starting at least 24 px from
    /// the top. The hint line below it is drawn only for the empty message, not while loading.
    /// </summary>
    private void DrawStatusText(Graphics graphics, string text)
    {
        var mainColor = _dark
            ? Color.FromArgb(225, 225, 230)
            : Color.FromArgb(45, 45, 48);

        var subColor = _dark
            ? Color.FromArgb(150, 150, 156)
            : Color.FromArgb(105, 110, 118);

        var textRect = new Rectangle(
            24,
            Math.Max(24, Height / 2 - 28),
            Math.Max(10, Width - 48),
            48);

        using var textFont = new Font("Segoe UI", 10F);

        TextRenderer.DrawText(
            graphics,
            text,
            textFont,
            textRect,
            mainColor,
            TextFormatFlags.HorizontalCenter |
            TextFormatFlags.VerticalCenter |
            TextFormatFlags.WordBreak |
            TextFormatFlags.EndEllipsis);

        if (_showLoading)
        {
            return;
        }

        var subRect = new Rectangle(
            24,
            textRect.Bottom + 2,
            Math.Max(10, Width - 48),
            24);

        TextRenderer.DrawText(
            graphics,
            "You can add installed apps, folders, and websites.",
            Font,
            subRect,
            subColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Draws the track, then the buttons and arrows, then the thumb last so it sits on top; the
    /// thumb colour changes while it is being dragged.
    /// </summary>
    private void DrawScrollBar(Graphics graphics)
    {
        SimplerDrawing.PrepareGraphics(graphics);

        var upButton = GetScrollUpButtonRect();
        var downButton = GetScrollDownButtonRect();
        var track = GetScrollTrackRect();
        var thumb = GetThumbRect();

        var trackBack = _dark
            ? Color.FromArgb(30, 30, 34)
            : Color.FromArgb(235, 237, 241);

        var buttonBack = _dark
            ? Color.FromArgb(38, 38, 42)
            : Color.FromArgb(226, 229, 234);

        var buttonBorder = _dark
            ? Color.FromArgb(70, 70, 74)
            : Color.FromArgb(185, 190, 198);

        var arrowColor = _dark
            ? Color.FromArgb(205, 208, 216)
            : Color.FromArgb(70, 74, 82);

        var thumbColor = _dark
            ? Color.FromArgb(85, 85, 92)
            : Color.FromArgb(165, 170, 180);

        var thumbBorder = _dark
            ? Color.FromArgb(105, 105, 112)
            : Color.FromArgb(140, 146, 158);

        if (_draggingThumb)
        {
            thumbColor = _dark
                ? Color.FromArgb(110, 110, 118)
                : Color.FromArgb(135, 142, 154);
        }

        using (var trackBrush = new SolidBrush(trackBack))
        {
            SimplerDrawing.FillRoundedRectangle(graphics, trackBrush, track, 5F);
        }

        using (var buttonBrush = new SolidBrush(buttonBack))
        {
            SimplerDrawing.FillRoundedRectangle(graphics, buttonBrush, upButton, 3F);
            SimplerDrawing.FillRoundedRectangle(graphics, buttonBrush, downButton, 3F);
        }

        using (var buttonPen = new Pen(buttonBorder))
        {
            SimplerDrawing.DrawRoundedRectangle(graphics, buttonPen, upButton, 3F);
            SimplerDrawing.DrawRoundedRectangle(graphics, buttonPen, downButton, 3F);
        }

        DrawScrollArrow(graphics, upButton, true, arrowColor);
        DrawScrollArrow(graphics, downButton, false, arrowColor);

        using (var thumbBrush = new SolidBrush(thumbColor))
        {
            SimplerDrawing.FillRoundedRectangle(graphics, thumbBrush, thumb, 5F);
        }

        using var thumbPen = new Pen(thumbBorder);
        SimplerDrawing.DrawRoundedRectangle(graphics, thumbPen, thumb, 5F);
    }

    /// <summary>
    /// Fills a small triangle centred in the button, 8 px wide and 5 px tall, pointing up or down.
    /// </summary>
    private static void DrawScrollArrow(
        Graphics graphics,
        Rectangle rect,
        bool up,
        Color color)
    {
        var centerX = rect.Left + rect.Width / 2;
        var centerY = rect.Top + rect.Height / 2;

        Point[] points;

        if (up)
        {
            points =
            [
                new Point(centerX - 4, centerY + 2),
                new Point(centerX + 4, centerY + 2),
                new Point(centerX, centerY - 3)
            ];
        }
        else
        {
            points =
            [
                new Point(centerX - 4, centerY - 2),
                new Point(centerX + 4, centerY - 2),
                new Point(centerX, centerY + 3)
            ];
        }

        using var brush = new SolidBrush(color);
        graphics.FillPolygon(brush, points);
    }
}

#pragma warning disable CS0067

using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A select control. Closed, it shows the selected item with a chevron; activating it opens an overlay with a <see cref="ListView{T}"/>
/// of the options. Up/Down change the selection without opening, as befits a native select.
/// </summary>
/// <typeparam name="T">The item type.</typeparam>
public class Dropdown<T> : Widget, IChoiceField
{
    private readonly List<T> _items = new();
    private DropdownOverlay? _open;
    private int _selectedIndex = -1;

    /// <summary>Initializes a new instance of the <see cref="Dropdown{T}"/> class.</summary>
    public Dropdown(params T[] items)
    {
        _items.AddRange(items);
        // Starting at the first item means a non-empty dropdown always has a selection; -1 is used
        // only when there are no items.
        if (_items.Count > 0)
        {
            _selectedIndex = 0;
        }

        Cursor = CursorKind.Hand;
        VerticalAlignment = VerticalAlignment.Middle;
    }

    /// <summary>Gets the number of choices.</summary>
    public int ChoiceCount => _items.Count;

    /// <summary>Gets the display text of the choice at <paramref name="index"/>, or an empty string when out of range.</summary>
    public string ChoiceText(int index)
    {
        if (index < 0 || index >= _items.Count)
        {
            return string.Empty;
        }

        return TextSelector(_items[index]);
    }

    /// <summary>Gets or sets the item display formatter.</summary>
    public Func<T, string> TextSelector { get; set; } = static item => item?.ToString() ?? string.Empty;

    /// <summary>Gets or sets the row height used by the popup list; NaN (default) derives it from the theme at open time.</summary>
    public float RowHeight { get; set; } = float.NaN;

    /// <summary>Gets or sets the maximum height of the popup list in pt.</summary>
    public float MaximumListHeightInUnits { get; set; } = 320f;

    /// <summary>Gets or sets the rendering size variant.</summary>
    public ControlSize Size { get; set; } = ControlSize.Normal;

    /// <summary>Gets the items, in order.</summary>
    public IList<T> Items => _items;

    /// <summary>Replaces all items, selecting the first one.</summary>
    public void SetItems(IEnumerable<T> items)
    {
        _items.Clear();
        _items.AddRange(items);
        // Resetting the index bypasses the SelectedIndex setter, so neither change event fires
        // here even when the selected item changes.
        _selectedIndex = _items.Count > 0 ? 0 : -1;
        InvalidateMeasure();
    }

    /// <summary>
    /// Gets or sets an optional per-row painter for the popup list, so keybinding tables,
    /// icon pickers, and option menus can show chords, swatches, or rich content where options normally show text.
    /// </summary>
    public Action<ShadowPainter, RectF, T, RowState>? RowPainter { get; set; }

    /// <summary>
    /// Gets or sets a callback that paints the selected item inside the <em>closed</em> field, in the area left of the
    /// chevron, instead of text; the chevron, hover, and focus chrome are drawn by the dropdown itself. When
    /// <see langword="null"/>, when nothing is selected, or when the dropdown is disabled, <see cref="TextSelector"/> draws as text.
    /// </summary>
    public Action<ShadowPainter, RectF, T>? FieldPainter { get; set; }

    /// <summary>Gets or sets the selected index, or <c>-1</c> when there are no items.</summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Out-of-range values are clamped rather than rejected, so 7 on a three-item list
            // selects index 2 and -5 clears the selection to -1.
            int clamped = _items.Count == 0 ? -1 : Math.Clamp(value, -1, _items.Count - 1);
            // Setting the current index again returns early, so listeners are never told about a
            // change that did not happen.
            if (_selectedIndex == clamped)
            {
                return;
            }

            _selectedIndex = clamped;
            InvalidateVisual();
            // Both events fire after the field is updated, so a handler that reads SelectedIndex
            // or SelectedItem sees the new value.
            SelectionChanged?.Invoke(clamped);
            SelectedItemChanged?.Invoke(SelectedItem);
        }
    }

    /// <summary>Gets or sets the selected item, or <see langword="default"/> when nothing is selected.</summary>
    public T? SelectedItem
    {
        get => _selectedIndex < 0 || _selectedIndex >= _items.Count ? default : _items[_selectedIndex];
        // An item not in the list gives IndexOf -1, which clears the selection instead of
        // throwing.
        set => SelectedIndex = value is null ? -1 : _items.IndexOf(value);
    }

    /// <summary>Gets or sets the placeholder shown when nothing is selected; defaults to the standard placeholder.</summary>
    public string? Placeholder { get; set; }

    private string PlaceholderText => Placeholder ?? Strings["shadow.control.dropdownPlaceholder"];

    /// <summary>Raised on selection change with the new index.</summary>
    public event Action<int>? SelectionChanged;

    /// <summary>Raised on selection change with the new item.</summary>
    public event Action<T?>? SelectedItemChanged;

    /// <summary>Gets a value indicating whether the list overlay is currently open.</summary>
    public bool IsOpen => _open is not null;

    /// <inheritdoc />
    public override bool IsInteractive => true;

    /// <inheritdoc />
    public override bool IsFocusable => true;

    /// <inheritdoc />
    public override float VisualOverflow => Metrics.FocusWidth + 4f;

    /// <inheritdoc />
    protected override string DefaultAccessibleValue =>
        _selectedIndex >= 0 && _selectedIndex < _items.Count ? TextSelector(_items[_selectedIndex]) : null;

    /// <inheritdoc />
    protected override AccessibleRole DefaultRole => AccessibleRole.ComboBox;

    private float FieldHeight => Size switch
    {
        ControlSize.Small => Metrics.ControlHeightSmall,
        ControlSize.Large => Metrics.ControlHeightLarge,
        _ => Metrics.ControlHeight,
    };

    /// <inheritdoc />
    protected override SizeF MeasureCore(SizeF available)
    {
        FontStack fonts = Fonts;
        Font font = fonts.Get(Size == ControlSize.Normal ? TextScale.Body : TextScale.Caption, FontWeight.Normal);
        float width = fonts.MeasureWidth(PlaceholderText, font);
        foreach (T item in _items)
        {
            // The width fits the widest of the placeholder and every item, so the field does not
            // resize when the selection changes.
            width = MathF.Max(width, fonts.MeasureWidth(TextSelector(item), font));
        }

        // The extra 22 pt, scaled, leaves room for the 14 pt chevron and the gap before it.
        return new SizeF(MathF.Ceiling(width) + Metrics.PaddingX * 2f + MathF.Round(22f * Metrics.Scale), FieldHeight);
    }

    /// <inheritdoc />
    public override AccessibleState AccessibleState =>
        base.AccessibleState | (IsOpen ? AccessibleState.Expanded : default);

    /// <inheritdoc />
    protected override void DrawCore(ShadowPainter painter)
    {
        Palette palette = painter.Colors;
        Metrics metrics = painter.Metrics;
        bool enabled = IsEffectivelyEnabled;
        CornerRadius corner = new(metrics.Radius);

        ColorElement fill = !enabled ? palette.Disabled : Colors.Over(palette.Surface, Colors.Fade(palette.Hover, HoverAmount));
        ColorElement border = !enabled
            ? palette.Border
            : IsFocused || IsOpen ? palette.Primary : Colors.Lerp(palette.Border, palette.BorderStrong, HoverAmount);

        painter.FillRoundRect(Bounds, corner, fill);
        painter.StrokeRoundRect(Bounds, corner, border, metrics.BorderWidth);

        float chevron = MathF.Round(14f * metrics.Scale);
        RectF content = Bounds.Deflate(metrics.PaddingX, 0f);
        // The content rect stops short of the chevron, so neither the text nor FieldPainter
        // drawing runs underneath it.
        content = RectF.FromLTRB(content.Left, content.Top, content.Right - chevron - metrics.GapSmall, content.Bottom);
        // FieldPainter is used only with an enabled control and a non-null selected item; every
        // other case falls back to text.
        if (FieldPainter is { } fieldPainter && SelectedItem is { } selected && enabled)
        {
            // Clipping keeps custom field painting inside the area left of the chevron.
            painter.PushClip(content);
            fieldPainter(painter, content, selected);
            painter.PopClip();
        }
        else
        {
            string text = _selectedIndex >= 0 && _selectedIndex < _items.Count ? TextSelector(_items[_selectedIndex]) : PlaceholderText;
            ColorElement textColor = !enabled ? palette.DisabledText : _selectedIndex < 0 ? palette.TextFaint : palette.Text;
            painter.DrawText(text, content, painter.Fonts.Get(Size == ControlSize.Normal ? TextScale.Body : TextScale.Caption, FontWeight.Normal), textColor);
        }

        RectF chevronBounds = RectF.FromXYWH(Bounds.Right - metrics.PaddingX - chevron, Bounds.MidY - chevron * 0.5f, chevron, chevron);
        painter.DrawIcon(IsOpen ? Icon.ChevronUp : Icon.ChevronDown, chevronBounds, enabled ? palette.TextMuted : palette.DisabledText, metrics.IconStroke);

        if (IsFocused)
        {
            painter.DrawFocusRing(Bounds, corner);
        }
    }

    /// <inheritdoc />
    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left)
        {
            return;
        }

        if (IsOpen)
        {
            CloseList();
        }
        else
        {
            OpenList(context);
        }
    }

    /// <inheritdoc />
    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        switch (key.Key)
        {
            case ShadowKey.Enter or ShadowKey.Space:
                if (IsOpen)
                {
                    CloseList();
                }
                else
                {
                    OpenList(context);
                }

                break;
            case ShadowKey.Down when !IsOpen:
                // With no items this evaluates to -1 and the setter keeps the selection at -1.
                SelectedIndex = Math.Min(_items.Count - 1, _selectedIndex + 1);
                break;
            case ShadowKey.Up when !IsOpen:
                // From no selection (-1) Up goes to index 0, so Up and Down both pick the first
                // item.
                SelectedIndex = Math.Max(0, _selectedIndex - 1);
                break;
            // This arm is reached only while the list is open, because the two arms above already
            // take Up and Down while it is closed.
            case ShadowKey.Up or ShadowKey.Down when IsOpen:
                _open?.MoveHighlight(key.Key == ShadowKey.Down ? 1 : -1);
                break;
            default:
                // Keys not handled here return before Consume, so they keep passing to other
                // handlers.
                return;
        }

        // Consuming the key stops it from also reaching other handlers.
        context.Input.Consume(key.Key);
    }

    /// <summary>Opens the list, pre-highlighting the selected item.</summary>
    public void OpenList(ShadowContext context)
    {
        // An empty or disabled dropdown never opens, so the overlay always has at least one row.
        if (IsOpen || _items.Count == 0 || !IsEffectivelyEnabled)
        {
            return;
        }

        _open = new DropdownOverlay(this);
        context.OpenOverlay(_open);
        InvalidateVisual();
    }

    /// <summary>Closes the list without changing the selection.</summary>
    public void CloseList()
    {
        if (_open is null)
        {
            return;
        }

        DropdownOverlay overlay = _open;
        // _open is cleared before the overlay is closed; when OnClose calls NotifyClosed back, the
        // list already counts as closed.
        _open = null;
        overlay.Close();
        InvalidateVisual();
    }

    /// <summary>
    /// Called from the overlay's OnClose, so closing from outside, such as a click elsewhere, also
    /// clears the open state.
    /// </summary>
    internal void NotifyClosed()
    {
        _open = null;
        InvalidateVisual();
    }

    internal void Choose(int index)
    {
        SelectedIndex = index;
        CloseList();
    }

    private sealed class DropdownOverlay : WidgetOverlay
    {
        private readonly Dropdown<T> _owner;
        private readonly ListView<T> _list;

        public DropdownOverlay(Dropdown<T> owner)
        {
            _owner = owner;
            _list = new ListView<T>
            {
                SelectionMode = SelectionMode.Single,
                RowHeight = owner.RowHeight,
                TextSelector = owner.TextSelector,
                RowPainter = owner.RowPainter,
                Padding = new Thickness(MathF.Round(4f * owner.Metrics.Scale)),
            };
            _list.SetItems(owner._items);
            // The list's selection is set before the handlers below are attached, so this
            // pre-highlight does not commit.
            _list.SelectedIndex = owner._selectedIndex;
            _list.ItemActivated += _ => Commit();
            // A change to the list's selection commits, except one made by a key other than Space,
            // such as Up and Down in the focused list or through the field's MoveHighlight, which
            // only moves the highlight; Enter activates the row, which commits.
            _list.SelectionChanged += _ =>
            {
                if (App.Input.KeyStrokes.All(k => k.Key == ShadowKey.Space))
                {
                    Commit();
                }
            };
            Content = _list;
            Placement = PopupPlacement.Below;
            CloseOnClickOutside = true;
        }

        /// <inheritdoc />
        public override void OnOpen(ShadowContext context)
        {
            Anchor = _owner.SurfaceBounds;
            float scale = context.Theme.Metrics.Scale;
            // The popup is at least as wide as the field and at least 160 pt, and no taller than
            // MaximumListHeightInUnits after scaling.
            MaximumSize = new SizeF(MathF.Max(_owner.SurfaceBounds.Width, MathF.Round(160f * scale)), MathF.Round(_owner.MaximumListHeightInUnits * scale));
            base.OnOpen(context);
            // Focus moves to the list so keyboard input goes to it while it is open.
            FocusControl(_list, context);
        }

        /// <inheritdoc />
        public override void OnClose(ShadowContext context)
        {
            base.OnClose(context);
            _owner.NotifyClosed();
        }

        /// <inheritdoc />
        protected override RectF Place(RectF area, SizeF size) => base.Place(area, new SizeF(MathF.Max(size.Width, _owner.SurfaceBounds.Width), size.Height));

        public void MoveHighlight(int delta)
        {
            if (_list.Items.Count == 0)
            {
                return;
            }

            _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + delta, 0, _list.Items.Count - 1);
        }

        private void Commit()
        {
            int index = _list.SelectedIndex;
            if (index >= 0)
            {
                // Choose closes this overlay; posting it runs that after the list's current event
                // handler has finished instead of inside it.
                App.Post(() => _owner.Choose(index));
            }
        }
    }
}

/// <summary>A non-generic convenience form of <see cref="Dropdown{T}"/> for string items.</summary>
public class Dropdown : Dropdown<string>
{
    /// <summary>Initializes a new instance of the <see cref="Dropdown"/> class.</summary>
    public Dropdown(params string[] items)
        : base(items)
    {
    }
}

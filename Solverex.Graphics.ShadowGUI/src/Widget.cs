using System.Numerics;
using System.Runtime.CompilerServices;

using global::Solverex.Graphics.Canvas;
using global::Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

public abstract partial class Widget
{
    private float _width = float.NaN;
    private float _height = float.NaN;
    private float _widthUnits = float.NaN;
    private float _heightUnits = float.NaN;
    private float _minWidthUnits = float.NaN;
    private float _minHeightUnits = float.NaN;
    private float _maxWidthUnits = float.NaN;
    private float _maxHeightUnits = float.NaN;
    private Thickness? _marginUnits;
    private Thickness? _paddingUnits;
    private float _minWidth;
    private float _minHeight;
    private float _maxWidth = float.PositiveInfinity;
    private float _maxHeight = float.PositiveInfinity;
    private Thickness _margin;
    private Thickness _padding;
    private HorizontalAlignment _horizontal;
    private VerticalAlignment _vertical;

    private float _weight;
    private bool _visible = true;
    private bool _enabled = true;
    private float _opacity = 1f;

    internal bool MeasureDirty = true;
    internal bool ArrangeDirty = true;
    private SizeF _lastConstraint;
    private float _appliedScale = float.NaN;
    private ShadowApplication? _app;
    private Theme? _appliedTheme;
    private bool _foldedAway;

    protected StateBlend HoverBlend;
    protected StateBlend PressBlend;
    protected StateBlend FocusBlend;

    private AccessibleRole? _role;
    private string? _accessibleName;
    private string? _accessibleValue;

    protected Widget() { }

    private static readonly Widget[] NoChildren = System.Array.Empty<Widget>();
    private static readonly Theme DetachedTheme = Theme.Skylight();
    private static readonly Lazy<FontStack> DetachedFonts = new(() => new FontStack(DetachedTheme.Typography, null));

    protected abstract SizeF MeasureCore(SizeF available);

    public string? Name { get; set; }
    public CursorSpec Cursor { get; set; } = CursorSpec.Arrow;
    public object? Tag { get; set; }
    public Widget? Parent { get; internal set; }

    // App flows down a connected tree; without an app anywhere, widgets fall back to the detached theme.
    public ShadowApplication? App
    {
        get
        {
            // An explicit value wins; otherwise inherit the parent's at read time and cache it.
            return _app ?? (_app = Parent?.App);
        }
        internal set
        {
            // Reference equality stops the walk once a subtree already holds this app.
            if (ReferenceEquals(_app, value))
            {
                return;
            }

            // Changing it must reach the children.
            _app = value;
            foreach (Widget child in Children)
            {
                child.App = value;
            }

            OnAttachedChanged();
        }
    }

    protected virtual void OnAttachedChanged()
    {
    }

    protected virtual void OnThemeChanged(Theme theme)
    {
    }

    private void ApplyTheme(Theme theme)
    {
        float scale = theme.Metrics.Scale;
        bool changed = !Same(_appliedScale, scale);
        _appliedScale = scale;
        // A widget whose lengths are all in px is unaffected by a scale change, so only unit-based
        // widgets re-measure.
        if (changed && HasUnitLength)
        {
            // Unit lengths are sizes: a changed scale re-derives them in `Width`/`Height`/`Margin`.
            InvalidateOwnSize();
        }

        OnThemeChanged(theme);
    }

    protected Theme Theme => App?.Theme ?? DetachedTheme;
    protected FontStack Fonts => App?.Fonts ?? DetachedFonts.Value;
    protected Localization Strings => App?.Localization ?? Localization.Shared;
    protected Palette Palette => Theme.Colors;
    protected Metrics Metrics => Theme.Metrics;

    /// <summary>The margin, scaled to the surface.</summary>
    public Thickness Margin
    {
        get => _marginUnits?.Scale(Metrics.Scale) ?? _margin;
        set
        {
            Thickness before = Margin;
            _marginUnits = null;
            _margin = value;
            // The compare is on scaled values, so switching from units to an equal px margin
            // triggers no layout.
            if (before != Margin)
            {
                InvalidateOwnSize();
            }
        }
    }

    public Thickness Padding
    {
        get => _paddingUnits?.Scale(Metrics.Scale) ?? _padding;
        set
        {
            Thickness before = Padding;
            _paddingUnits = null;
            _padding = value;
            if (before != Padding)
            {
                // Padding changes only the content box, so this widget re-measures; unlike Margin,
                // it may stop at a layout boundary.
                InvalidateMeasure();
            }
        }
    }

    public float Width
    {
        get => float.IsNaN(_widthUnits) ? _width : _widthUnits * Metrics.Scale;
        set
        {
            float before = Width;
            _widthUnits = float.NaN;
            _width = value;
            // `Same` treats NaN as equal to NaN, so clearing an already unset width does nothing.
            if (!Same(before, Width))
            {
                InvalidateOwnSize();
            }
        }
    }

    public float Height
    {
        get => float.IsNaN(_heightUnits) ? _height : _heightUnits * Metrics.Scale;
        set
        {
            float before = Height;
            _heightUnits = float.NaN;
            _height = value;
            if (!Same(before, Height))
            {
                InvalidateOwnSize();
            }
        }
    }

    public float MinWidth
    {
        get => float.IsNaN(_minWidthUnits) ? _minWidth : _minWidthUnits * Metrics.Scale;
        set
        {
            float before = MinWidth;
            _minWidthUnits = float.NaN;
            _minWidth = value;
            if (!Same(before, MinWidth))
            {
                InvalidateOwnSize();
            }
        }
    }

    public float MinHeight
    {
        get => float.IsNaN(_minHeightUnits) ? _minHeight : _minHeightUnits * Metrics.Scale;
        set
        {
            float before = MinHeight;
            _minHeightUnits = float.NaN;
            _minHeight = value;
            if (!Same(before, MinHeight))
            {
                InvalidateOwnSize();
            }
        }
    }

    public float MaxWidth
    {
        get => float.IsNaN(_maxWidthUnits) ? _maxWidth : _maxWidthUnits * Metrics.Scale;
        set
        {
            float before = MaxWidth;
            _maxWidthUnits = float.NaN;
            _maxWidth = value;
            if (!Same(before, MaxWidth))
            {
                InvalidateOwnSize();
            }
        }
    }

    public float MaxHeight
    {
        get => float.IsNaN(_maxHeightUnits) ? _maxHeight : _maxHeightUnits * Metrics.Scale;
        set
        {
            float before = MaxHeight;
            _maxHeightUnits = float.NaN;
            _maxHeight = value;
            if (!Same(before, MaxHeight))
            {
                InvalidateOwnSize();
            }
        }
    }

    /// <summary>The fixed width as UI units, or `NaN` if it is in px. A NaN write clears it.</summary>
    public float WidthInUnits
    {
        get => _widthUnits;
        set
        {
            float before = Width;
            _widthUnits = value;
            _width = float.NaN;
            if (!Same(before, Width))
            {
                InvalidateOwnSize();
            }
        }
    }

    public float HeightInUnits
    {
        get => _heightUnits;
        set
        {
            float before = Height;
            _heightUnits = value;
            _height = float.NaN;
            if (!Same(before, Height))
            {
                InvalidateOwnSize();
            }
        }
    }

    public float MinWidthInUnits
    {
        get => _minWidthUnits;
        set
        {
            float before = MinWidth;
            _minWidthUnits = value;
            // Writing units resets the px min to 0, the unset value, so writing NaN clears both.
            _minWidth = 0;
            if (!Same(before, MinWidth))
            {
                InvalidateOwnSize();
            }
        }
    }

    public float MinHeightInUnits
    {
        get => _minHeightUnits;
        set
        {
            float before = MinHeight;
            _minHeightUnits = value;
            _minHeight = 0;
            if (!Same(before, MinHeight))
            {
                InvalidateOwnSize();
            }
        }
    }

    public float MaxWidthInUnits
    {
        get => _maxWidthUnits;
        set
        {
            float before = MaxWidth;
            _maxWidthUnits = value;
            // The px max resets to infinity, its unset value, so writing NaN removes the limit.
            _maxWidth = float.PositiveInfinity;
            if (!Same(before, MaxWidth))
            {
                InvalidateOwnSize();
            }
        }
    }

    public float MaxHeightInUnits
    {
        get => _maxHeightUnits;
        set
        {
            float before = MaxHeight;
            _maxHeightUnits = value;
            _maxHeight = float.PositiveInfinity;
            if (!Same(before, MaxHeight))
            {
                InvalidateOwnSize();
            }
        }
    }

    /// <summary>The margin as UI units. Assigning one makes it scale with `Scale`; assigning `null` clears it.</summary>
    public Thickness? MarginInUnits
    {
        get => _marginUnits;
        set
        {
            Thickness before = Margin;
            _marginUnits = value;
            // Assigning null leaves the margin at zero, not at the px value that was set before.
            _margin = default;

            if (before != Margin)
            {
                InvalidateOwnSize();
            }
        }
    }

    public Thickness? PaddingInUnits
    {
        get => _paddingUnits;
        set
        {
            Thickness before = Padding;
            _paddingUnits = value;
            _padding = default;

            if (before != Padding)
            {
                InvalidateMeasure();
            }
        }
    }

    public HorizontalAlignment HorizontalAlignment
    {
        get => _horizontal;
        set
        {
            if (_horizontal != value)
            {
                _horizontal = value;
                InvalidateArrange();
            }
        }
    }

    public VerticalAlignment VerticalAlignment
    {
        get => _vertical;
        set
        {
            if (_vertical != value)
            {
                _vertical = value;
                InvalidateArrange();
            }
        }
    }

    public float Weight
    {
        get => _weight;
        set
        {
            if (!Same(_weight, value))
            {
                // Negative weights are stored as 0; the comparison runs on the raw value, so
                // setting -1 twice re-invalidates each time.
                _weight = MathF.Max(0, value);
                InvalidateOwnSize();
            }
        }
    }

    /// <summary>Whether the widget (and so its subtree) is laid out, drawn, and hit-tested at all.</summary>
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value)
            {
                return;
            }

            // Damage while it is still visible, so the screen clears its former bounds.
            DamageNow();
            _visible = value;
            InvalidateOwnSize();
        }
    }

    /// <summary>Whether the subtree responds to or shows interaction. A disabled subtree still draws.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled != value)
            {
                _enabled = value;
                InvalidateVisualSubtree();
            }
        }
    }

    // The opacity group spans the full VisualBounds, a shadow included — a drop shadow reaching
    // past the bounds would be clipped if it followed `Bounds` instead.
    public float Opacity
    {
        get => _opacity;
        set
        {
            float clamped = Math.Clamp(value, 0f, 1f);
            if (Same(_opacity, clamped))
            {
                return;
            }

            _opacity = clamped;
            InvalidateVisual();
        }
    }

    public string? Tooltip { get; set; }

    public Dock Dock { get; set; }

    public int GridRow { get; set; }
    public int GridColumn { get; set; }
    public int GridRowSpan { get; set; } = 1;
    public int GridColumnSpan { get; set; } = 1;

    public SizeF DesiredSize { get; private set; }

    public RectF Bounds { get; protected set; }

    public RectF ContentBounds => Bounds.Deflate(Padding);

    public virtual float VisualOverflow => 0f;
    public bool IsLayoutDirty => MeasureDirty || ArrangeDirty;

    // The rect this widget covers in damage accounting: the drawn output, which a shadow reaches
    // beyond `Bounds`.
    public RectF VisualBounds
    {
        get
        {
            float overflow = VisualOverflow;
            return overflow > 0 ? Bounds.Inflate(overflow) : Bounds;
        }
    }

    public virtual bool IsFocusable => false;

    // Written by the application only.
    public bool IsHovered { get; internal set; }
    public bool IsPressed { get; internal set; }
    public bool IsFocused { get; internal set; }
    public bool IsDropTarget { get; internal set; }

    public bool IsHitTestVisible { get; set; } = true;

    public bool IsEffectivelyEnabled
    {
        get
        {
            for (Widget? node = this; node is not null; node = node.Parent)
            {
                if (!node.Enabled)
                {
                    return false;
                }
            }

            return true;
        }
    }

    public bool IsEffectivelyVisible
    {
        get
        {
            for (Widget? node = this; node is not null; node = node.Parent)
            {
                if (!node.Visible)
                {
                    return false;
                }
            }

            return true;
        }
    }

    // True when this widget or any ancestor is folded away.
    public bool IsFoldedAway
    {
        get
        {
            for (Widget? node = this; node is not null; node = node.Parent)
            {
                if (node._foldedAway)
                {
                    return true;
                }
            }

            return false;
        }
    }

    internal void SetFoldedAway(bool value) => _foldedAway = value;

    protected float HoverAmount => HoverBlend.Value;
    protected float PressAmount => PressBlend.Value;
    protected float FocusAmount => FocusBlend.Value;

    // null = off.
    public AcceleratorTable? Accelerators { get; set; }

    public AccessibleRole Role { get => _role ?? DefaultRole; set => _role = value; }
    protected virtual AccessibleRole DefaultRole => AccessibleRole.None;

    public string? AccessibleName { get => _accessibleName ?? DefaultAccessibleName; set => _accessibleName = value; }
    protected virtual string? DefaultAccessibleName => null;

    public string? AccessibleValue { get => _accessibleValue ?? DefaultAccessibleValue; set => _accessibleValue = value; }
    protected virtual string? DefaultAccessibleValue => null;

    /// <summary>
    /// Content a widget can describe beyond its own entry, appended after this node's entry.
    /// </summary>
    protected internal virtual void DescribeContent(IList<AccessibleNode> into)
    {
    }

    public virtual AccessibleState AccessibleState
    {
        get
        {
            AccessibleState state = AccessibleState.None;

            if (!IsEffectivelyEnabled)
            {
                state |= AccessibleState.Disabled;
            }

            if (IsFocused)
            {
                state |= AccessibleState.Focused;
            }

            if (IsFocusable && IsEffectivelyEnabled && IsEffectivelyVisible && !IsFoldedAway)
            {
                state |= AccessibleState.Focusable;
            }

            if (IsDropTarget)
            {
                state |= AccessibleState.DropTarget;
            }

            return state;
        }
    }

    public virtual IReadOnlyList<Widget> Children => NoChildren;

    protected void Adopt(Widget child)
    {
        if (child is null)
        {
            return;
        }

        child.Parent = this;

        // Clearing the cached app lets `App` resolve through the new parent.
        child._app = null;

        // Only an explicit or cached app is pushed down; a parent still unresolved lets the child
        // inherit lazily on first read.
        if (_app is not null)
        {
            child.App = _app;
        }
    }

    protected void Orphan(Widget child)
    {
        if (child is null)
        {
            return;
        }

        if (ReferenceEquals(child.Parent, this))
        {
            child.Parent = null;
        }

        // The fold flag belongs to the old parent; reset it so it does not leak into a later one.
        child._foldedAway = false;

        // Clear it so a later attach resolves through the new parent.
        child.App = null;
    }

    /// <summary>Every node beneath this one, in depth-first order.</summary>
    public IEnumerable<Widget> Descendants()
    {
        foreach (Widget child in Children)
        {
            yield return child;
            foreach (Widget descendant in child.Descendants())
            {
                yield return descendant;
            }
        }
    }

    /// <summary>This node and everything beneath it, in depth-first order.</summary>
    public IEnumerable<Widget> SelfAndDescendants()
    {
        yield return this;
        foreach (Widget descendant in Descendants())
        {
            yield return descendant;
        }
    }

    /// <summary>The ancestors, nearest first, up to and including the root.</summary>
    public IEnumerable<Widget> Ancestors()
    {
        for (Widget? node = Parent; node is not null; node = node.Parent)
        {
            yield return node;
        }
    }

    // Named lookup for host code and automation, which address widgets by name rather than by walking
    // the tree.
    public T? Find<T>(string name) where T : Widget => Descendants().OfType<T>().FirstOrDefault(w => w.Name == name);

    /// <summary>The first descendant of this type, depth-first.</summary>
    public T? Find<T>() where T : Widget => Descendants().OfType<T>().FirstOrDefault();

    public T? FindAncestor<T>() where T : Widget => Ancestors().OfType<T>().FirstOrDefault();

    public void InvalidateMeasure()
    {
        MeasureDirty = true;
        ArrangeDirty = true;
        // Whatever the size does this frame, the subtree as it stands is no longer current on
        // screen; carry-forward of undamaged regions must not leave ghost pixels behind.
        DamageNow();
        // A boundary has a fixed width and height, so its own size cannot change its parent;
        // layout restarts here alone.
        if (IsLayoutBoundary)
        {
            App?.RequestLayout(this);
            return;
        }

        // A size change re-measures the ancestors, up to the nearest layout boundary.
        PropagateSizeChange();
    }

    /// <summary>
    /// Unlike `InvalidateMeasure`, this always walks up, since these properties change the size the
    /// parent sees even on a boundary.
    /// </summary>
    protected void InvalidateOwnSize()
    {
        MeasureDirty = true;
        ArrangeDirty = true;
        DamageNow();
        PropagateSizeChange();
    }

    private void PropagateSizeChange()
    {
        Widget dirty = this;
        for (Widget? ancestor = Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            dirty = ancestor;
            ancestor.MeasureDirty = true;
            ancestor.ArrangeDirty = true;
            // The walk marks the boundary itself, then stops there, and that boundary is the root
            // of the requested layout.
            if (ancestor.IsLayoutBoundary)
            {
                break;
            }
        }

        App?.RequestLayout(dirty);
    }

    /// <summary>The arrangement changed but this node's desired size did not.</summary>
    public void InvalidateArrange()
    {
        ArrangeDirty = true;
        DamageNow();

        // A parent's measure follows the child's desired size, not its arrangement, so ancestors
        // need only the arrange step: walk up until one is already marked or is a layout boundary.
        Widget dirty = this;
        for (Widget? ancestor = Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            dirty = ancestor;
            // An ancestor already marked was requested before, so the walk stops there.
            if (ancestor.ArrangeDirty || ancestor.IsLayoutBoundary)
            {
                break;
            }

            ancestor.ArrangeDirty = true;
        }

        App?.RequestLayout(dirty);
    }

    public void InvalidateVisual()
    {
        DamageNow();
    }

    /// <summary>
    /// A state blend moved: the widget's own paint changed, but not its size, so the base damages
    /// the paint only. Widgets whose size follows a blend override and call `InvalidateMeasure`.
    /// </summary>
    protected virtual void OnStateBlendChanged() => InvalidateVisual();

    public void InvalidateVisualSubtree()
    {
        // Children can draw outside this widget's own rect, so the whole subtree is damaged.
        ShadowApplication? app = App;
        // A detached widget has no surface, so nothing is damaged.
        if (app is null)
        {
            return;
        }

        RectF subtree = SubtreeVisualBoundsInSurface;
        if (subtree.IsRenderable())
        {
            app.Damage(subtree);
        }
    }

    /// <summary>
    /// `VisualBounds` united with the subtree bounds of every visible child.
    /// </summary>
    public RectF SubtreeVisualBounds
    {
        get
        {
            RectF bounds = VisualBounds;
            // A hidden widget adds no children; its own rect still counts.
            if (!_visible)
            {
                return bounds;
            }

            IReadOnlyList<Widget> children = Children;
            for (int i = 0; i < children.Count; i++)
            {
                if (!children[i].Visible)
                {
                    continue;
                }

                RectF childBounds = children[i].SubtreeVisualBounds;
                if (childBounds.IsRenderable())
                {
                    // An empty own rect gives way to the children's, so a zero-size container
                    // still reports what its children draw.
                    bounds = bounds.IsRenderable() ? bounds.Union(childBounds) : childBounds;
                }
            }

            return bounds;
        }
    }

    public RectF SubtreeVisualBoundsInSurface
    {
        get
        {
            RectF bounds = VisualBoundsInSurface;
            if (!_visible)
            {
                return bounds;
            }

            IReadOnlyList<Widget> children = Children;
            for (int i = 0; i < children.Count; i++)
            {
                if (!children[i].Visible)
                {
                    continue;
                }

                RectF childBounds = children[i].SubtreeVisualBoundsInSurface;
                if (childBounds.IsRenderable())
                {
                    bounds = bounds.IsRenderable() ? bounds.Union(childBounds) : childBounds;
                }
            }

            return bounds;
        }
    }

    private void DamageNow()
    {
        ShadowApplication? app = App;
        if (app is null)
        {
            return;
        }

        RectF bounds = VisualBoundsInSurface;
        if (bounds.IsRenderable())
        {
            app.Damage(bounds);
        }
    }

    /// <summary>Surface coordinates of this widget's visual bounds — the paint, not the layout box.</summary>
    public RectF VisualBoundsInSurface
    {
        get
        {
            RectF bounds = VisualBounds;
            return Parent is null ? bounds : Parent.MapToSurface(bounds);
        }
    }

    /// <summary>
    /// Fixed only when both width and height are set, px or units; a single fixed axis still lets
    /// the size reach the parent.
    /// </summary>
    protected virtual bool IsLayoutBoundary => !float.IsNaN(Width) && !float.IsNaN(Height);

    public SizeF Measure(SizeF available)
    {
        // Theme changes are applied here: measure is the first touch of a freshly attached subtree.
        Theme theme = Theme;
        // The theme is compared by reference, so a new Theme instance is re-applied even when its
        // values match the old one.
        if (!ReferenceEquals(_appliedTheme, theme))
        {
            _appliedTheme = theme;
            ApplyTheme(theme);
        }

        if (!_visible)
        {
            MeasureDirty = false;
            return DesiredSize = SizeF.Empty;
        }

        // The cache is reused only while the constraint moves by less than 0.01 px on each axis;
        // any larger change re-measures even when nothing is dirty.
        if (!MeasureDirty && SameSize(_lastConstraint, available))
        {
            return DesiredSize;
        }

        _lastConstraint = available;

        float fixedWidth = Width;
        float fixedHeight = Height;
        float minWidth = MinWidth;
        float minHeight = MinHeight;
        float maxWidth = MaxWidth;
        float maxHeight = MaxHeight;
        // A min above the max wins: Math.Clamp throws when min exceeds max, so the max is raised
        // to the min first.
        maxWidth = MathF.Max(maxWidth, minWidth);
        maxHeight = MathF.Max(maxHeight, minHeight);
        Thickness margin = Margin;

        // The margin is taken out before the fixed size and the limits apply; a margin wider than
        // the space leaves a zero constraint, never a negative one.
        float constraintWidth = MathF.Max(0, available.Width - margin.Horizontal);
        float constraintHeight = MathF.Max(0, available.Height - margin.Vertical);

        if (!float.IsNaN(fixedWidth))
        {
            constraintWidth = fixedWidth;
        }

        if (!float.IsNaN(fixedHeight))
        {
            constraintHeight = fixedHeight;
        }

        constraintWidth = Math.Clamp(constraintWidth, minWidth, maxWidth);
        constraintHeight = Math.Clamp(constraintHeight, minHeight, maxHeight);

        // A fixed size still goes to MeasureCore as its constraint, so children are measured
        // against the size the widget will take.
        SizeF measured = MeasureCore(new SizeF(constraintWidth, constraintHeight));

        float desiredWidth = float.IsNaN(fixedWidth) ? measured.Width : fixedWidth;
        float desiredHeight = float.IsNaN(fixedHeight) ? measured.Height : fixedHeight;

        desiredWidth = Math.Clamp(desiredWidth, minWidth, maxWidth);
        desiredHeight = Math.Clamp(desiredHeight, minHeight, maxHeight);

        MeasureDirty = false;
        // The margin is added back and the sum rounded up, e.g. a desired width of 40.2 with a
        // margin of 4 + 4 reports 49.
        SizeF result = new(
            MathF.Ceiling(desiredWidth + margin.Horizontal),
            MathF.Ceiling(desiredHeight + margin.Vertical));
        DesiredSize = result;
        return result;
    }

    public void Arrange(RectF finalRect)
    {
        if (!_visible)
        {
            // A hidden widget has empty bounds, so `HitTest` and `Draw` skip it.
            Bounds = RectF.Empty;
            ArrangeDirty = false;
            return;
        }

        float fixedWidth = Width;
        float fixedHeight = Height;
        Thickness margin = Margin;
        RectF content = finalRect.Deflate(margin);

        // Only a stretched widget without a fixed width fills the slot; any other takes its
        // desired width less the margin, capped at the slot width.
        float width = _horizontal == HorizontalAlignment.Stretch && float.IsNaN(fixedWidth)
            ? content.Width
            : MathF.Min(content.Width, float.IsNaN(fixedWidth) ? DesiredSize.Width - margin.Horizontal : fixedWidth);
        float height = _vertical == VerticalAlignment.Stretch && float.IsNaN(fixedHeight)
            ? content.Height
            : MathF.Min(content.Height, float.IsNaN(fixedHeight) ? DesiredSize.Height - margin.Vertical : fixedHeight);

        // The min is capped at the slot size here, unlike in Measure, so a widget never arranges
        // wider or taller than the rect it was given.
        float minWidth = MathF.Min(MinWidth, content.Width);
        float minHeight = MathF.Min(MinHeight, content.Height);
        width = Math.Clamp(width, minWidth, MathF.Max(MaxWidth, minWidth));
        height = Math.Clamp(height, minHeight, MathF.Max(MaxHeight, minHeight));

        float x = _horizontal switch
        {
            HorizontalAlignment.Center => content.Left + ((content.Width - width) * 0.5f),
            HorizontalAlignment.Right => content.Right - width,
            _ => content.Left,
        };

        float y = _vertical switch
        {
            VerticalAlignment.Middle => content.Top + ((content.Height - height) * 0.5f),
            VerticalAlignment.Bottom => content.Bottom - height,
            _ => content.Top,
        };

        // Bounds are snapped to pixels before the comparison, so sub-pixel jitter in the incoming
        // rect that rounds to the same pixels counts as no move.
        RectF arranged = RectF.FromXYWH(x, y, width, height).SnapToPixels();

        // Damage both rects on a real move: the old one is vacated, the new one is covered. The old
        // rect is read through `VisualBoundsInSurface` before `Bounds` changes.
        bool moved = arranged != Bounds;
        // Read here because `Bounds` is still the old rect; after the assignment this would return
        // the new one.
        RectF oldSurfaceRect = moved ? VisualBoundsInSurface : RectF.Empty;
        Bounds = arranged;
        ArrangeDirty = false;
        // Children are arranged inside the padding even when the rect did not move, since a child
        // may itself be dirty.
        ArrangeCore(Bounds.Deflate(Padding));
        // A re-arrange to the same rect stays silent.
        if (!moved)
        {
            return;
        }

        OnBoundsChanged();
        ShadowApplication? app = App;
        if (app is null)
        {
            return;
        }

        if (oldSurfaceRect.IsRenderable())
        {
            app.Damage(oldSurfaceRect);
        }

        RectF newSurfaceRect = VisualBoundsInSurface;
        if (newSurfaceRect.IsRenderable())
        {
            app.Damage(newSurfaceRect);
        }
    }

    protected virtual void ArrangeCore(RectF content)
    {
    }

    protected virtual void OnBoundsChanged()
    {
    }

    /// <summary>
    /// Advances animated state; returns true if anything is still moving.
    /// </summary>
    public virtual bool Update(float deltaSeconds)
    {
        Motion motion = Theme.Motion;
        // Hover eases out on a disabled widget even while the pointer stays over it.
        bool animating = HoverBlend.Step(IsHovered && IsEffectivelyEnabled, deltaSeconds, motion.StateSpeed);
        // Press settles 1.6 times faster than hover and focus; at a StateSpeed of 10 it steps at
        // 16.
        animating |= PressBlend.Step(IsPressed, deltaSeconds, motion.StateSpeed * 1.6f);
        animating |= FocusBlend.Step(IsFocused, deltaSeconds, motion.StateSpeed);

        // Restyle on every step while a blend is still settling.
        if (animating)
        {
            OnStateBlendChanged();
        }

        bool childAnimating = false;
        IReadOnlyList<Widget> children = Children;
        for (int i = 0; i < children.Count; i++)
        {
            // Hidden children are not stepped, so their blends hold their values until they are
            // shown again.
            if (children[i].Visible)
            {
                childAnimating |= children[i].Update(deltaSeconds);
            }
        }

        return animating || childAnimating;
    }

    public void Draw(ShadowPainter painter)
    {
        if (!_visible || Bounds.IsEmpty)
        {
            return;
        }

        // Culled by visual bounds, so a shadow reaching into view still draws.
        if (painter.IsCulled(VisualBounds))
        {
            return;
        }

        // A translucent subtree draws as one group at its visual bounds, then composites once at
        // alpha, so overlapping children do not show through each other.
        if (_opacity < 0.999f)
        {
            painter.PushOpacity(_opacity, VisualBounds);
            DrawSelfAndChildren(painter);
            painter.PopOpacity();
            return;
        }

        DrawSelfAndChildren(painter);
    }

    private void DrawSelfAndChildren(ShadowPainter painter)
    {
        DrawCore(painter);
        DrawChildren(painter);
        DrawAfterChildren(painter);
        if (IsDropTarget)
        {
            DrawDropAffordance(painter);
        }

        // Independent of `IsDropTarget`: both may be drawn.
        if (IsDragTarget)
        {
            DrawDragAffordance(painter);
        }
    }

    /// <summary>Drop-target affordance; override to restyle it.</summary>
    protected virtual void DrawDropAffordance(ShadowPainter painter) => painter.DrawDropTargetRing(Bounds);

    protected virtual void DrawCore(ShadowPainter painter)
    {
    }

    protected virtual void DrawAfterChildren(ShadowPainter painter)
    {
    }

    protected virtual void DrawChildren(ShadowPainter painter)
    {
        IReadOnlyList<Widget> children = Children;
        for (int i = 0; i < children.Count; i++)
        {
            children[i].Draw(painter);
        }
    }

    public virtual bool IsInteractive => false;

    /// <summary>
    /// Whether this widget should win the pointer once hit testing found it. Defaults to
    /// `IsInteractive`.
    /// </summary>
    public virtual bool ConsumesPointer => IsInteractive;
    public virtual bool ConsumesKeyboard => false;
    public virtual bool WantsTabKey => false;
    public virtual ITextInputMethodClient? InputMethodClient => null;

    public virtual bool HitTest(Vector2 point)
    {
        // A hidden or hit-test-invisible widget is never hit.
        return _visible && IsHitTestVisible && Bounds.Contains(point);
    }

    public virtual Widget? Pick(Vector2 point)
    {
        // `HitTest` is virtual; the explicit visibility test keeps hidden widgets out of hit
        // testing even when an override ignores it.
        if (!_visible || !HitTest(point))
        {
            return null;
        }

        IReadOnlyList<Widget> children = Children;
        // Children are tried last to first: later children draw on top, so the topmost one under
        // the point wins.
        for (int i = children.Count - 1; i >= 0; i--)
        {
            Widget? hit = children[i].Pick(point);
            if (hit is not null)
            {
                return hit;
            }
        }

        // A non-interactive widget under the point returns null, so the pick carries on to the
        // next sibling and its parent falls through, not this node.
        return IsInteractive && IsEffectivelyEnabled ? this : null;
    }

    /// <summary>This widget's rect in surface (drop root / viewport content) coordinates.</summary>
    public RectF SurfaceBounds => Parent is null ? Bounds : Parent.MapToSurface(Bounds);

    /// <summary>A surface-space point expressed in this widget's coordinates (e.g. canvas coordinates below a drawing area).</summary>
    public Vector2 PointFromSurface(Vector2 surfacePoint) => Parent is null ? surfacePoint : Parent.MapFromSurface(surfacePoint);

    /// <summary>A rect in this widget's coordinates expressed in surface (drop root / viewport content) coordinates.</summary>
    public RectF RectToSurface(RectF rect) => Parent is null ? rect : Parent.MapToSurface(rect);

    // Override on any widget that transforms its children (scroll content, canvases, transforms)
    // so hit testing and events compose with rendering instead of guessing around it.
    protected internal virtual RectF MapToSurface(RectF childRect) => Parent is null ? childRect : Parent.MapToSurface(childRect);

    /// <summary>The inverse of `MapToSurface` — override alongside it on a transforming widget.</summary>
    protected internal virtual Vector2 MapFromSurface(Vector2 surfacePoint) => Parent is null ? surfacePoint : Parent.MapFromSurface(surfacePoint);

    public virtual void OnPointerEnter(ShadowContext context)
    {
    }

    public virtual void OnPointerLeave(ShadowContext context)
    {
    }

    public virtual void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
    }

    public virtual void OnPointerMove(Vector2 point, ShadowContext context)
    {
    }

    public virtual void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
    {
    }

    /// <summary>
    /// A pointer contact resumed over this widget; return true to claim it.
    /// </summary>
    public virtual bool OnPointerResumed(Vector2 point, int contactId, ShadowContext context) => false;

    public virtual bool OnScroll(float delta, float deltaHorizontal, ShadowContext context) => false;

    public virtual void OnKeyDown(KeyStroke key, ShadowContext context)
    {
    }

    public virtual void OnTextInput(string text, ShadowContext context)
    {
    }

    /// <summary>
    /// Handler for OS files dropped over this widget; `position` is in surface space.
    /// </summary>
    public Func<string[], Vector2, ShadowContext, bool>? FilesDropped { get; set; }

    public virtual bool AcceptsFileDrop => FilesDropped is not null;

    public virtual bool OnFilesDropped(string[] paths, Vector2 position, ShadowContext context) => FilesDropped?.Invoke(paths, position, context) ?? false;

    // Handlers for drags; left unset, the widget is not a drag target.

    public Func<DragSession, DragEffects>? DragOver { get; set; }
    public Func<DragSession, bool>? Dropped { get; set; }

    public virtual bool AcceptsDrag => DragOver is not null;

    public virtual DragEffects OnDragOver(DragSession session) => DragOver?.Invoke(session) ?? DragEffects.None;

    public virtual bool OnDrop(DragSession session) => Dropped?.Invoke(session) ?? false;

    public virtual void OnDragLeave(DragSession session)
    {
    }

    /// <summary>
    /// Set while this widget is the current drag target.
    /// </summary>
    public bool IsDragTarget { get; internal set; }

    protected virtual void DrawDragAffordance(ShadowPainter painter) => painter.DrawDropTargetRing(Bounds);

    public Func<Vector2, ShadowContext, bool>? ContextMenuRequested { get; set; }

    public virtual bool OnContextMenuRequested(Vector2 point, ShadowContext context) => ContextMenuRequested?.Invoke(point, context) ?? false;

    // Hit testing for drops: unlike `Pick` it ignores `IsInteractive`, so the deepest enabled,
    // visible widget under the point receives the drop.
    public virtual Widget? PickForDrop(Vector2 point)
    {
        if (!_visible || !HitTest(point))
        {
            return null;
        }

        IReadOnlyList<Widget> children = Children;
        for (int i = children.Count - 1; i >= 0; i--)
        {
            Widget? hit = children[i].PickForDrop(point);
            if (hit is not null)
            {
                return hit;
            }
        }

        // A disabled widget is never a drop target, and a hit on it yields null, so an enabled
        // ancestor does not receive the drop either.
        return IsEffectivelyEnabled ? this : null;
    }

    public virtual void OnFocusChanged(bool focused)
    {
        // An override must call the base, or `IsFocused` stays stale and the focus blend never
        // moves.
        IsFocused = focused;
        InvalidateVisual();
    }

    public virtual CursorSpec CursorAt(Vector2 point) => Cursor;

    /// <summary>
    /// Copies animation and layout results to a replacement widget so it does not flicker or jump;
    /// the dirty flags are left set, so it still lays out.
    /// </summary>
    protected internal virtual void AdoptStateFrom(Widget previous)
    {
        HoverBlend = previous.HoverBlend;
        PressBlend = previous.PressBlend;
        FocusBlend = previous.FocusBlend;
        Bounds = previous.Bounds;
        DesiredSize = previous.DesiredSize;
    }

    /// <summary>
    /// Plain float equality fails for NaN, which marks unset lengths here.
    /// </summary>
    private static bool Same(float a, float b) => a.Equals(b) || (float.IsNaN(a) && float.IsNaN(b));

    private static bool SameSize(SizeF a, SizeF b) => MathF.Abs(a.Width - b.Width) < 0.01f && MathF.Abs(a.Height - b.Height) < 0.01f;

    public override string ToString()
    {
        string type = GetType().Name;
        // An empty name prints the type alone, as null does.
        return Name is { Length: > 0 } name ? $"{type} '{name}'" : type;
    }
}

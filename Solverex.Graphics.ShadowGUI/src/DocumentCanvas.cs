using System.Globalization;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
///     A surface onto which an application paints a document of its own world. The
///     canvas owns nothing of that world: it knows document points, a zoom from
///     document units to logical points, and its own position.
///
///     The registration contract — origin, zoom and document size — that every
///     document painter agrees on is exactly what the canvas manages. From that, and
///     from no other source, it derives the scroll extents, the visible document
///     rectangle, the content-transform matrix and document/surface mapping. The
///     host is never expected to re-derive any of it.
///
///     - Content is painted inside a clip of the content area, under the document
///       transform, so a child a document paints — a line, a marker, a floating strip —
///       can never draw past the canvas.
///     - Panning, zooming, centring, and fitting go through this one set of semantics
///       rather than being re-implemented per host.
///     - A host's document is optional: the canvas is useful on its own, drawing a grid
///       and receiving pointer input to build one.
/// </summary>
public class DocumentCanvas : Widget
{
    private Vector2 _origin;
    private float _zoom = 1f;
    private float _minZoom = 0.1f;
    private float _maxZoom = 8f;
    private SizeF _documentSize = SizeF.Empty;
    private Widget? _content;
    private Widget[] _children = Array.Empty<Widget>();
    private bool _panning;
    private Vector2 _panFrom, _panOrigin;
    private bool _center;
    private bool _constrain;
    private float _overscroll;

    /// <summary>
    ///     Zoom factor applied per mouse wheel notch. Values above one zoom in.
    /// </summary>
    public float ZoomStep { get; set; } = 1.15f;

    RectF _contentRect = RectF.FromXYWH(0, 0, 200, 40);

    /// <summary>
    ///     The pointer button that pans the viewport. Middle by default; 
    ///     set <see cref="PanWithLeftButton" /> as well for a left-pan interaction.
    /// </summary>
    public PointerButton PanButton { get; set; } = PointerButton.Middle;

    /// <summary>
    ///     Ctrl + wheel zooms about the pointer when true; otherwise the wheel pans the
    ///     document on both axes.
    /// </summary>
    public bool ZoomOnScroll { get; set; } = true;

    /// <summary>
    ///     The wheel pans the document when true. A host that wants only Ctrl+wheel
    ///     zooming turns this off.
    /// </summary>
    public bool ScrollOnWheel { get; set; } = true;

    public DocumentCanvas()
    {
    }

    /// <summary>
    ///     The document point shown at the top left of the content area, in
    ///     document units. Scrolling changes only this.
    /// </summary>
    public Vector2 Origin
    {
        get => _origin;
        set => SetViewport(value, _zoom);
    }

    /// <summary>
    ///     Logical points per document unit. One document unit spans this many
    ///     logical points on screen: a value of two shows the document twice as
    ///     large, and a value below one shows it smaller.
    /// </summary>
    public float Zoom
    {
        get => _zoom;
        set => SetViewport(_origin, value);
    }

    public float MinZoom
    {
        get => _minZoom;
        set
        {
            // The floor of 0.001 keeps the zoom positive, because every conversion between
            // document and screen divides by it.
            _minZoom = MathF.Max(0.001f, value);
            Zoom = CoerceZoom(_zoom);
        }
    }

    public float MaxZoom
    {
        get => _maxZoom;
        set
        {
            // The maximum is never allowed below the minimum. Setting Zoom afterwards re-clamps
            // the current zoom into the new range and notifies listeners if it changed.
            _maxZoom = MathF.Max(_minZoom, value);
            Zoom = CoerceZoom(_zoom);
        }
    }

    /// <summary>
    ///     The size of the document, in document units. The canvas clamps its
    ///     scroll range to it and uses it for fitting; it says nothing about what
    ///     is painted, which the host may draw to any extent it likes.
    ///
    ///     Setting it while <see cref="ConstrainPan" /> is on repairs the scroll
    ///     position — and keeps the document in view, because the document is why
    ///     one is being repaired: resizing the document (a new file, a media
    ///     resampled into it) would otherwise strand the viewport where it was,
    ///     showing a region that may no longer exist.
    /// </summary>
    public SizeF DocumentSize
    {
        get => _documentSize;
        set
        {
            SizeF previous = _documentSize;
            bool changed = !previous.Equals(value);
            _documentSize = value;
            // The resting-origin shift is applied before the clamp. A centred document that grows
            // or shrinks then keeps its place relative to the view, rather than being clamped from
            // where it used to rest.
            if (changed && _constrain)
                _origin = CoerceOrigin(FollowResize(previous, value), _zoom);
            InvalidateVisual();
            if (changed) DocumentSizeChanged?.Invoke();
        }
    }

    public event Action? ViewportChanged;

    public event Action? DocumentSizeChanged;

    /// <summary>
    ///     The rectangle of the document currently inside the content area, in
    ///     document units. This is what the host is asked to draw — and therefore
    ///     what it should paint: a region outside it is invisible, because
    ///     the content is clipped.
    /// </summary>
    public RectF VisibleDocumentRect =>
        RectF.FromXYWH(EffectiveOrigin.X,
            EffectiveOrigin.Y,
            Bounds.Width / _zoom,
            Bounds.Height / _zoom);

    /// <summary>
    ///     Whether a document smaller than the content area is centred instead of
    ///     being pinned to the top-left.
    ///
    ///     This is the difference between the two ways canvases are used. A
    ///     scrolling view (a continuous timeline) wants it off: there is
    ///     nothing to centre, and the scrollable range must stay anchored to the
    ///     top-left or scrolling would land somewhere different on every size.
    ///     A bounded image viewer wants it on: the picture is the point, and
    ///     leaving it in the corner with empty space beside it reads as broken.
    /// </summary>
    public bool CenterWhenSmaller
    {
        get => _center;
        set
        {
            if (_center == value) return;
            _center = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    ///     Whether panning stops at the edges of the document, so the view never
    ///     shows empty space beyond it.
    ///
    ///     This is not the same as the scroll maximum: with the default zoom the
    ///     document is usually no larger than the content area, so a viewer that
    ///     only limited the origin would do nothing at all — dragging would move
    ///     nothing and the image would never meet the edge of the view.
    /// </summary>
    public bool ConstrainPan
    {
        get => _constrain;
        set
        {
            if (_constrain == value) return;
            _constrain = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    ///     How far past the document's edge panning may go, in content areas.
    /// </summary>
    /// <remarks>
    ///     Strict by default: at zero, a document larger than the content area is
    ///     panned within itself, and a smaller one stays at its resting place.
    ///
    ///     Raise it to let dragging past the edge reveal the surround. 1 lets an
    ///     edge of the document be pulled all the way to the opposite edge of the
    ///     content area, so every part of it can be brought to any part of the
    ///     viewport; larger values let it be pulled off the opposite side as well.
    /// </remarks>
    public float Overscroll
    {
        get => _overscroll;
        set
        {
            float clamped = MathF.Max(0f, value);
            if (_overscroll == clamped) return;
            _overscroll = clamped;
            InvalidateVisual();
        }
    }

    /// <summary>
    ///     The horizontal range of the document origin.
    /// </summary>
    /// <remarks>
    ///     Its minimum is zero — the document's left edge at the viewport's left
    ///     edge — and its maximum puts the document's right edge against the
    ///     viewport's. A document smaller than the viewport has a single-point
    ///     range at its resting origin, so scrolling along it is a no-op. Both
    ///     ends are widened by <see cref="Overscroll" />.
    /// </remarks>
    public (float Minimum, float Maximum) HorizontalOriginRange =>
        OriginRange(_documentSize.Width, Bounds.Width / _zoom);

    /// <summary>
    ///     The vertical range of the document origin. See
    ///     <see cref="HorizontalOriginRange" />.
    /// </summary>
    public (float Minimum, float Maximum) VerticalOriginRange =>
        OriginRange(_documentSize.Height, Bounds.Height / _zoom);

    /// <summary>
    ///     The origin a document smaller than the visible extent assumes when it
    ///     is centered: the half-way pull of <see cref="CenterWhenSmaller" />,
    ///     negative because the visible extent is larger than the document, which
    ///     pulls the document's left/top edge past the area's — the empty space
    ///     then sits equally on both sides. Zero when no centering is wanted or a
    ///     dimension is degenerate.
    /// </summary>
    float RestingOrigin(float document, float visible)
    {
        // Returns zero unless the document is strictly smaller than the visible extent and
        // centring is on; the negated comparisons also send a NaN size to zero. Example: document
        // 100, visible 300 gives (100 - 300) * 0.5 = -100, so 100 units of empty space sit on each
        // side.
        if (!(document > 0) || !(visible > 0) || !(document < visible) || !_center)
            return 0;
        return (document - visible) * 0.5f;
    }

    /// <summary>
    ///     How the origin follows a document resize: the change in the resting
    ///     origin is added to it, so a centered document stays centered. An axis
    ///     with no size before or after the resize, or no visible extent, keeps
    ///     its origin.
    /// </summary>
    Vector2 FollowResize(SizeF previous, SizeF current)
    {
        float Follow(float origin, float was, float now, float visible)
        {
            // Each axis is checked on its own, so a document that gains a height while its width
            // stays zero still follows the resize on the height axis.
            if (!(was <= 0) && !(now <= 0) && !(visible <= 0))
                return origin + RestingOrigin(now, visible) - RestingOrigin(was, visible);
            return origin;
        }
        float visibleWidth = Bounds.Width / _zoom;
        float visibleHeight = Bounds.Height / _zoom;
        return new Vector2(
            Follow(_origin.X, previous.Width, current.Width, visibleWidth),
            Follow(_origin.Y, previous.Height, current.Height, visibleHeight));
    }

    (float Minimum, float Maximum) OriginRange(float document, float visible)
    {
        float low, high;
        if (document <= 0)
        {
            low = high = 0;
        }
        else if (document >= visible)
        {
            low = 0;
            high = document - visible;
        }
        else
        {
            // Smaller than the viewport: before overscroll exactly one position
            // is reachable — the resting origin.
            low = high = RestingOrigin(document, visible);
        }
        // The slack is measured in visible extents at the current zoom. Example: overscroll 0.5
        // with 400 units visible widens both ends of the range by 200.
        float slack = _overscroll * MathF.Max(0, visible);
        return (low - slack, high + slack);
    }

    /// <summary>
    ///     The origin actually applied: the requested one pulled inside its range
    ///     when constraining or centering. This is what every derived value reads,
    ///     so nothing can place the view outside what <see cref="SetViewport" /> allows.
    /// </summary>
    Vector2 EffectiveOrigin => CoerceOrigin(_origin, _zoom);

    Vector2 CoerceOrigin(Vector2 origin, float zoom)
    {
        if (!_constrain && !_center)
            return origin;
        return new Vector2(
            CoerceAxis(origin.X, _documentSize.Width, Bounds.Width / zoom),
            CoerceAxis(origin.Y, _documentSize.Height, Bounds.Height / zoom));
    }

    /// <summary>
    ///     An axis pulled into its range. A document no larger than the viewport
    ///     is pulled rather than clamped: its range is a single origin, and a
    ///     clamp would snap it to whichever end the viewport was dragged past,
    ///     detaching it from the panel. With constraint off and centering on, the
    ///     same pull holds the document at its resting place; a larger document
    ///     then moves freely.
    /// </summary>
    float CoerceAxis(float origin, float document, float visible)
    {
        if (document <= 0 || visible <= 0)
            return origin;
        // With constraint off and centring on, only a document smaller than the viewport is held
        // at its resting place; a larger one passes through unchanged.
        if (!_constrain && document >= visible)
            return origin;
        (float low, float high) = OriginRange(document, visible);
        // The upper bound is raised to at least low so that Math.Clamp never receives a maximum
        // below its minimum, which would throw.
        return Math.Clamp(origin, low, MathF.Max(low, high));
    }

    float CoerceZoom(float zoom) => Math.Clamp(zoom, _minZoom, MathF.Max(_minZoom, _maxZoom));

    /// <summary>
    ///     Set the viewport directly. The single place the origin and zoom change,
    ///     so the scroll view receives one notification and one repaint instead of
    ///     one of each per property.
    /// </summary>
    public void SetViewport(Vector2 origin, float zoom)
    {
        zoom = CoerceZoom(zoom);
        // The origin is stored already coerced only while panning is constrained. With centring
        // alone, the raw request is kept and EffectiveOrigin pulls it into range on every read, so
        // the stored origin can differ from the one applied.
        if (_constrain)
            origin = CoerceOrigin(origin, zoom);
        // The zoom is compared within 1e-6 so that a rounding difference does not raise a repaint
        // and a ViewportChanged event when nothing has visibly moved.
        if (_origin == origin && MathF.Abs(_zoom - zoom) < 1e-6f) return;
        _origin = origin;
        _zoom = zoom;
        InvalidateVisual();
        ViewportChanged?.Invoke();
    }

    /// <summary>
    ///     Scroll by a distance in document units.
    /// </summary>
    public void ScrollBy(Vector2 documentDelta) => Origin = _origin + documentDelta;

    /// <summary>
    ///     Change the zoom keeping the document point under the given surface
    ///     point fixed — zooming about the pointer rather than the corner.
    /// </summary>
    public void ZoomAtSurfacePoint(float zoom, Vector2 surfacePoint)
    {
        zoom = CoerceZoom(zoom);
        Vector2 anchor = SurfaceToDocument(surfacePoint);
        RectF bounds = Bounds;
        // Uses the base mapping, not the override, so the pointer is measured in this widget's own
        // local space rather than in document space.
        Vector2 local = base.MapFromSurface(surfacePoint) - bounds.TopLeft;
        // Subtracting the pointer offset scaled by the new zoom leaves the anchor point under the
        // pointer. Example: anchor 50, offset 100 and zoom 2 give origin 50 - 100 / 2 = 0.
        SetViewport(anchor - local / zoom, zoom);
    }

    public void ZoomIn()
    {
        RectF bounds = Bounds;
        ZoomAtSurfacePoint(_zoom * ZoomStep, RectToSurface(bounds).Center);
    }

    public void ZoomOut()
    {
        RectF bounds = Bounds;
        ZoomAtSurfacePoint(_zoom / ZoomStep, RectToSurface(bounds).Center);
    }

    public void ResetZoom()
    {
        RectF bounds = Bounds;
        ZoomAtSurfacePoint(1f, RectToSurface(bounds).Center);
    }

    /// <summary>
    ///     Zoom so the whole width of the document fits the area, keeping the
    ///     vertical scroll. Does nothing until both the document and the area have
    ///     a size. Pass <paramref name="padding" /> to leave a margin, in logical
    ///     points, on either side.
    /// </summary>
    public void FitWidth(float padding = 0f)
    {
        if (_documentSize.Width <= 0 || Bounds.Width <= 0) return;
        // The available width is kept at no less than one point, so padding wider than the area
        // still gives a small positive zoom instead of zero or a negative one.
        float zoom = CoerceZoom(MathF.Max(1f, Bounds.Width - padding * 2) / _documentSize.Width);
        // A negative origin of padding/zoom document units moves the document right by padding
        // logical points, leaving that margin on the left.
        SetViewport(new Vector2(-padding / zoom, _origin.Y), zoom);
    }

    /// <summary>
    ///     Zoom so the whole document fits the area in both directions and
    ///     centre it there. The zoom is the smaller of the two fits, so nothing is
    ///     cut off, and <paramref name="maximumZoom" /> stops a small document from
    ///     being scaled until one pixel of it fills a display.
    /// </summary>
    public void FitDocument(float padding = 0f, float maximumZoom = float.PositiveInfinity)
    {
        if (_documentSize.Width <= 0 || _documentSize.Height <= 0) return;
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;
        float zoom = CoerceZoom(MathF.Min(
            MathF.Min(MathF.Max(1f, Bounds.Width - padding * 2) / _documentSize.Width,
                MathF.Max(1f, Bounds.Height - padding * 2) / _documentSize.Height),
            maximumZoom));
        Vector2 center = new(_documentSize.Width * 0.5f, _documentSize.Height * 0.5f);
        // Places the document centre at the area centre: the origin is the centre minus half the
        // area, converted to document units.
        SetViewport(center - new Vector2(Bounds.Width, Bounds.Height) / (2 * zoom), zoom);
    }

    /// <summary>
    ///     Centre the document in the area at the current zoom. Unlike
    ///     <see cref="FitDocument" /> it does not change the zoom, so the scale an
    ///     editor depends on survives.
    /// </summary>
    public void CenterDocument()
    {
        if (_documentSize.Width <= 0 || _documentSize.Height <= 0) return;
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;
        // When the document is smaller than the area at the current zoom this origin is negative.
        // Constraint or centring may then move it to the resting origin.
        Origin = new Vector2((_documentSize.Width - Bounds.Width / _zoom) * 0.5f,
            (_documentSize.Height - Bounds.Height / _zoom) * 0.5f);
    }

    /// <summary>
    ///     Scroll the minimum needed to bring a document-space rectangle inside
    ///     the visible area, leaving <paramref name="margin" /> — in logical
    ///     points — between it and the nearest viewport edge. Does nothing when
    ///     the rectangle is already visible, and scrolls only as far as needed
    ///     once a side is reached: the geometry is never resized.
    /// </summary>
    public void BringIntoView(RectF documentRect, float margin = 0f)
    {
        // The margin is given in logical points and converted to document units before the visible
        // rectangle is deflated.
        RectF visible = VisibleDocumentRect.Deflate(margin / _zoom);
        // A margin that swallows the whole view leaves nothing to scroll into, so the method
        // returns without moving.
        if (!visible.IsRenderable()) return;
        // The calculation starts from the applied origin, not the stored one, because the visible
        // rectangle was derived from the applied origin.
        float x = EffectiveOrigin.X, y = EffectiveOrigin.Y;
        if (documentRect.Right > visible.Right) x += documentRect.Right - visible.Right;
        // The left and top checks come after the right and bottom ones. A rectangle larger than
        // the view therefore ends with its left and top edges shown.
        if (documentRect.Left < visible.Left) x -= visible.Left - documentRect.Left;
        if (documentRect.Bottom > visible.Bottom) y += documentRect.Bottom - visible.Bottom;
        if (documentRect.Top < visible.Top) y -= visible.Top - documentRect.Top;
        Origin = new Vector2(x, y);
    }

    /// <summary>
    /// Child rectangles are in document units; the document matrix maps them into local space, and
    /// RectToSurface then maps them on to the surface.
    /// </summary>
    protected internal override RectF MapToSurface(RectF childRect) => RectToSurface(DocumentToLocalMatrix.MapRect(childRect));

    /// <summary>
    /// Children receive document points, which matches the points that Pick and PickForDrop hand
    /// down to them.
    /// </summary>
    protected internal override Vector2 MapFromSurface(Vector2 surfacePoint) => SurfaceToDocument(surfacePoint);

    public Vector2 SurfaceToDocument(Vector2 surfacePoint)
    {
        RectF bounds = Bounds;
        return EffectiveOrigin + (base.MapFromSurface(surfacePoint) - bounds.TopLeft) / _zoom;
    }

    public Vector2 DocumentToSurface(Vector2 documentPoint)
    {
        // The inverse of SurfaceToDocument. The point is shifted by the applied origin, scaled by
        // the zoom and offset by the bounds, giving local coordinates.
        Vector2 local = (documentPoint - EffectiveOrigin) * _zoom +
                        Bounds.TopLeft;
        RectF localRect = RectF.FromXYWH(local.X, local.Y, 0, 0);
        return RectToSurface(localRect).TopLeft;
    }

    /// <summary>
    ///     The matrix the content transform applies, from document units into this
    ///     widget's local coordinates. A document painter whose extent is a document
    ///     rectangle can hand its <see cref="RectF" /> through this one matrix itself,
    ///     rather than mapping its corners one at a time by hand and reconstructing a
    ///     rectangle from the results.
    /// </summary>
    public Matrix3x3 DocumentToLocalMatrix =>
        Matrix3x3.CreateTranslation(Bounds.Left, Bounds.Top) *
        Matrix3x3.CreateScale(_zoom, _zoom) * Matrix3x3.CreateTranslation(-EffectiveOrigin.X, -EffectiveOrigin.Y);

    /// <summary>
    ///     Paints the document, after the surround and inside the content clip,
    ///     under the content transform — so it paints in document coordinates, and
    ///     receives the visible document rectangle.
    /// </summary>
    public Action<ShadowPainter, RectF>? DrawDocument { get; set; }

    ColorElement? _surround;

    /// <summary>
    ///     The colour painted in the part of the content area the document does not
    ///     cover. Empty by default, which shows whatever lies beneath the canvas;
    ///     an image viewer sets a dark one so a centered picture is seen as a
    ///     framed object rather than as one without edges.
    ///
    ///     It is painted in the content bounds, so with bounds inset by a panel's
    ///     padding, the frame stops at the padding instead of flooding it.
    /// </summary>
    public ColorElement? SurroundColor
    {
        get => _surround;
        set
        {
            if (_surround.Equals(value)) return;
            _surround = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    ///     Paints over the content after it and its children, inside the content
    ///     clip but not under the document transform — for something that must sit
    ///     above the content itself, such as a selection's border and handles. It
    ///     receives the content area.
    /// </summary>
    public Action<ShadowPainter, RectF>? DrawOverlay { get; set; }

    /// <summary>
    ///     A child widget shown in document coordinates. It is measured and arranged
    ///     into <see cref="ContentRect" />, drawn under the document transform and
    ///     confined to the content area by a clip, so it cannot paint outside it.
    /// </summary>
    public Widget? Content
    {
        get => _content;
        set
        {
            if (_content == value) return;
            Orphan(_content);
            _content = value;
            _children = value is null ? Array.Empty<Widget>() : new[] { value };
            Adopt(value);
            InvalidateArrange();
        }
    }

    /// <summary>
    ///     The rectangle, in document coordinates, that <see cref="Content" /> is
    ///     measured and arranged into.
    /// </summary>
    public RectF ContentRect
    {
        get => _contentRect;
        set
        {
            if (_contentRect != value)
            {
                _contentRect = value;
                InvalidateArrange();
            }
        }
    }

    public override IReadOnlyList<Widget> Children => _children;

    /// <summary>
    ///     A layout boundary: a change inside arranges the canvas, not the owning
    ///     window.
    /// </summary>
    protected override bool IsLayoutBoundary => true;

    public override bool IsInteractive => true;
    public override bool IsFocusable => true;

    public override bool ConsumesPointer => false;

    protected override SizeF MeasureCore(SizeF available)
    {
        // Content is measured unconstrained here. ArrangeCore measures it again at the ContentRect
        // size before arranging it.
        _content?.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
        // Falls back to 320 by 240 when the parent offers unbounded space, so the canvas never
        // reports an infinite size.
        return new SizeF(float.IsInfinity(available.Width) ? 320 : available.Width,
            float.IsInfinity(available.Height) ? 240 : available.Height);
    }

    protected override void ArrangeCore(RectF content)
    {
        if (_content is null)
            return;
        _content.Measure(new SizeF(_contentRect.Width, _contentRect.Height));
        _content.Arrange(_contentRect);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        RectF area = ContentBounds;
        if (!area.IsRenderable())
            return;
        // The clip is drawn without antialiasing so that its edges are sharp against the content
        // area.
        painter.PushClip(area, antialias: false);
        if (_surround is { } surround)
            painter.FillRect(area, surround);
        painter.PushTransform(DocumentToLocalMatrix);
        DrawDocument?.Invoke(painter, VisibleDocumentRect);
        // The transform is restored before the clip is popped, so the pushes and pops stay
        // strictly nested.
        painter.Restore();
        painter.PopClip();
    }

    protected override void DrawChildren(ShadowPainter painter)
    {
        if (_children.Length == 0)
            return;
        RectF area = ContentBounds;
        if (!area.IsRenderable())
            return;
        painter.PushClip(area, antialias: false);
        painter.PushTransform(DocumentToLocalMatrix);
        for (int i = 0; i < _children.Length; i++)
            _children[i].Draw(painter);
        painter.Restore();
        painter.PopClip();
    }

    protected override void DrawAfterChildren(ShadowPainter painter)
    {
        if (DrawOverlay is null)
            return;
        RectF area = ContentBounds;
        if (!area.IsRenderable())
            return;
        painter.PushClip(area, antialias: false);
        DrawOverlay(painter, area);
        painter.PopClip();
    }

    public bool PanWithLeftButton { get; set; }

    /// <summary>
    ///     Whether a pan gesture is in progress. Public so a host can distinguish
    ///     dragging the document from dragging its own widget by the same grip.
    /// </summary>
    public bool IsPanning => _panning;

    // The content transform moves every descendant by the scroll, so their own
    // geometry is not where the pointer lands: hit testing passes down into the
    // mapped space. The canvas itself answers for the space, so its pan gesture
    // still applies outside a child. A drop has the same answer as a press: the
    // child is where it has drawn itself.
    public override Widget? PickForDrop(Vector2 point)
    {
        // Hit testing uses surface coordinates. Children are then tested with the point mapped
        // into document space, topmost first.
        if (!Visible || !HitTest(point)) return null;
        Vector2 document = SurfaceToDocument(point);
        for (int i = _children.Length - 1; i >= 0; i--)
        {
            Widget? reached = _children[i].PickForDrop(document);
            if (reached is not null) return reached;
        }
        return IsEffectivelyEnabled ? this : null;
    }

    public override Widget? Pick(Vector2 point)
    {
        if (!Visible || !HitTest(point))
            return null;
        Vector2 document = SurfaceToDocument(point);
        for (int i = _children.Length - 1; i >= 0; i--)
        {
            Widget? reached = _children[i].Pick(document);
            if (reached is not null)
                return reached;
        }
        return IsInteractive && IsEffectivelyEnabled ? this : null;
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (!(button == PanButton || (PanWithLeftButton && button == PointerButton.Left)))
            return;
        _panning = true;
        _panFrom = point;
        // The starting origin is saved so that every move is computed from the press point.
        // Rounding and coercion errors therefore do not build up over a drag.
        _panOrigin = _origin;
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        if (!_panning)
            return;
        Vector2 deviceDelta = point - _panFrom;
        // The pointer moves in logical points, so dividing by the zoom makes the document follow
        // the pointer exactly at any zoom level.
        Vector2 documentDelta = deviceDelta / _zoom;
        Origin = _panOrigin - documentDelta;
    }

    public override void OnPointerUp(Vector2 point, PointerButton button, bool inside,
        ShadowContext context) => _panning = false;

    public override bool OnScroll(float delta, float deltaHorizontal, ShadowContext context)
    {
        if (ZoomOnScroll && context.Input.CommandModifier)
        {
            // A positive wheel delta zooms in by ZoomStep for each notch; fractional deltas from
            // precision devices scale smoothly through Pow.
            ZoomAtSurfacePoint(_zoom * MathF.Pow(ZoomStep, delta),
                context.Input.PointerPosition);
            return true;
        }

        if (!ScrollOnWheel)
            return false;

        // The theme's step is given in logical points and is divided by the zoom, so one notch
        // scrolls the same distance on screen at any zoom.
        float step = Theme.Metrics.ScrollStep / _zoom;
        Origin = _origin + new Vector2(-deltaHorizontal * step, -delta * step);
        return true;
    }

    public override CursorSpec CursorAt(Vector2 point) => _panning ? CursorKind.SizeAll : Cursor;

    protected override AccessibleRole DefaultRole => AccessibleRole.Document;
    protected override string? DefaultAccessibleValue =>
        ((int)MathF.Round(_zoom * 100)).ToString(CultureInfo.InvariantCulture) + "%";
}

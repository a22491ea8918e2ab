using System;
using System.Collections.Generic;
using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A pane for anything that draws a whole scene — 3D viewers, simulations, an interactive prototype in the
/// middle of a Canvas-rendered UI. It owns nothing of the scene: an <see cref="IViewportImageSource">image
/// source</see> hands the widget frames to draw; a <see cref="IViewportNativeSource">native source</see> gets
/// a punched hole the host fills with its own surface, when the host offers that surface kind. The widget
/// turns pointer and keys into viewport-local coordinates and the rest is the source's.
/// </summary>
public class Viewport3D : Widget
{
    private IViewportSource? _source;
    private PixelImage? _image;     // the last frame the image source produced — the pane between polls
    private bool _isActive;
    // Gesture state for DragStart/DragMove/DragEnd.
    private bool _dragging;
    private bool _pressed;
    private PointerButton _dragButton;
    private Vector2 _pressSurfacePoint;   // in surface pixels, for the threshold test
    private Vector2 _dragOrigin;          // in viewport-local points, where the press landed
    private Vector2 _dragPoint;           // last reported point, to form the per-move delta
    private string _label = string.Empty;

    /// <summary>The size used when the layout box in hand is unbounded.</summary>
    public SizeF PreferredSize { get; set; } = new(320, 240);

    /// <summary>The hairline drawn around the pane when it is neither active nor focused.</summary>
    public bool ShowBorder { get; set; } = true;

    public Viewport3D(IViewportSource? source = null) => _source = source;

    /// <summary>What the pane shows and what the pointer does to it. Swapping it drops any frame from the
    /// old source.</summary>
    public IViewportSource? Source
    {
        get => _source;
        set
        {
            if (ReferenceEquals(_source, value)) return;
            _source = value;
            // The old source's frame is dropped so the new source's pane never shows a stale
            // image. The pane stays sunken until the next successful poll.
            _image = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// The viewports among <paramref name="widget"/>'s visible subtree whose resolved surface is
    /// <paramref name="kind"/> — the set of holes the host fills with that surface. <paramref name="into"/>
    /// is cleared first so a per-frame caller brings no garbage.
    /// </summary>
    public static void CollectNativePanes(Widget widget, ViewportSurfaceKind kind, List<Viewport3D> into)
    {
        ArgumentNullException.ThrowIfNull(widget);
        ArgumentNullException.ThrowIfNull(into);
        into.Clear();
        Collect(widget, kind, into);
    }

    private static void Collect(Widget widget, ViewportSurfaceKind kind, List<Viewport3D> into)
    {
        // A hidden subtree is skipped whole — it paints nothing, so it punches nothing.
        if (!widget.Visible) return;
        if (widget is Viewport3D v)
        {
            if (v.ResolvedSurface == kind) into.Add(v);
            // A viewport's subtree is never searched, so a viewport nested inside another never
            // adds a second hole.
            return; // a viewport's subtree is its surface's to fill; never punch inside a hole.
        }
        IReadOnlyList<Widget> children = widget.Children;
        for (int i = 0; i < children.Count; i++) Collect(children[i], kind, into);
    }

    /// <summary>The last frame an image source produced. Null until one has arrived.</summary>
    public PixelImage? CurrentImage => _image;

    /// <summary>
    /// True while the effective surface is a native one the host composites into the punched interior.
    /// </summary>
    public bool IsNativeInterior => ResolvedSurface != ViewportSurfaceKind.Image;

    /// <summary>
    /// What the viewport draws with — the source's <see cref="IViewportNativeSource.NativeSurface">choice</see>
    /// when it names one the host offered, an image otherwise. Resolving in one place keeps the punch and the
    /// draw branch from disagreeing — a mismatch would leave a hole filled with nothing.
    /// </summary>
    public ViewportSurfaceKind ResolvedSurface
    {
        get
        {
            // Only a native source can pick a native surface. A missing host, or a host that does
            // not offer the kind asked for, falls back to Image, so the source must still be able
            // to supply frames.
            if (_source is not IViewportNativeSource s) return ViewportSurfaceKind.Image;
            ViewportSurfaceKind kind = s.NativeSurface;
            IReadOnlyList<ViewportSurfaceKind> offered = App?.Host?.NativeViewportSurfaces ?? Array.Empty<ViewportSurfaceKind>();
            for (int i = 0; i < offered.Count; i++) if (offered[i] == kind) return kind;
            return ViewportSurfaceKind.Image;
        }
    }

    /// <summary>How a frame is resampled when drawn into the interior. Ignored on the native path.</summary>
    public SamplingMode Sampling { get; set; }

    /// <summary>Text laid over the top-left corner of the pane.</summary>
    public string Label
    {
        get => _label;
        set
        {
            // Assigning null stores an empty string, so the label is never null, and Length checks
            // elsewhere need no null test.
            string next = value ?? string.Empty;
            if (_label == next) return;
            _label = next;
            InvalidateVisual();
        }
    }

    /// <summary>A host overlay for the current frame, drawn after the pane and before the edge, clipped to
    /// the interior. Called with the drawn interior in element coordinates.</summary>
    public Action<ShadowPainter, RectF>? Overlay { get; set; }

    /// <summary>
    /// Whether this pane is the active one; it is then drawn with the focus edge and reported as selected.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Called on every <see cref="Update"/> with its delta. Return whether to request another frame; the
    /// widget invalidates when it does, not unconditionally.
    /// </summary>
    public Func<float, bool>? Tick { get; set; }

    /// <summary>Any button down, at a point in viewport-local points (0,0 at the top left of
    /// <see cref="ContentBounds"/>).</summary>
    public Action<Vector2, PointerButton, ShadowContext>? PointerDown { get; set; }

    /// <summary>Every move reported to this widget, in viewport-local points.</summary>
    public Action<Vector2, ShadowContext>? PointerMove { get; set; }

    /// <summary>Button up, at a point in viewport-local points, with <c>inside</c> telling whether the
    /// pointer is over the bounds then.</summary>
    public Action<Vector2, PointerButton, bool, ShadowContext>? PointerUp { get; set; }

    /// <summary>Vertical and horizontal scroll deltas. Return true when handled; unhandled, the gesture
    /// passes outward.</summary>
    public Func<float, float, ShadowContext, bool>? Scroll { get; set; }

    /// <summary>A key while this viewport has focus.</summary>
    public Action<KeyStroke, ShadowContext>? KeyDown { get; set; }

    /// <summary>
    /// The start of a drag, once the pointer has moved past the drag threshold with a button held. Press
    /// and release still travel through <see cref="PointerDown"/> and <see cref="PointerUp"/>.
    /// </summary>
    public Action<ViewportDrag, ShadowContext>? DragStart { get; set; }

    /// <summary>Moves of the gesture until it ends, with the delta since the last move.</summary>
    public Action<ViewportDrag, ShadowContext>? DragMove { get; set; }

    /// <summary>The release of the gesture.</summary>
    public Action<ViewportDrag, ShadowContext>? DragEnd { get; set; }

    public override bool IsInteractive => true;
    public override bool IsFocusable => true;
    /// <summary>
    /// Pointer input is not consumed here, and the handlers below forward it to the callbacks.
    /// </summary>
    public override bool ConsumesPointer => false;
    protected override bool IsLayoutBoundary => true;

    /// <summary>The interior in whole surface pixels.</summary>
    public RectI SurfacePixelBounds
    {
        get
        {
            // The rectangle is snapped first, and rounding then turns the snapped edges into
            // integers. Right and bottom are clamped to left and top so the width and height are
            // never negative.
            RectF surface = RectExtensions.SnapToPixels(RectToSurface(ContentBounds));
            // A non-renderable interior, such as one that is empty or collapsed, gives an all-zero
            // rectangle. PollImage then sees a width of zero and asks for no frame.
            if (!RectExtensions.IsRenderable(surface)) return new RectI(0, 0, 0, 0);
            int left = (int)MathF.Round(surface.Left);
            int top = (int)MathF.Round(surface.Top);
            return new RectI(left, top, Math.Max(left, (int)MathF.Round(surface.Right)),
                                        Math.Max(top, (int)MathF.Round(surface.Bottom)));
        }
    }

    /// <summary>
    /// <see cref="SurfacePixelBounds"/> re-expressed for a bottom-left origin surface whose height is
    /// <paramref name="surfaceHeight"/>, same width and left edge.
    /// </summary>
    public RectI PixelBoundsFromBottom(int surfaceHeight)
    {
        RectI b = SurfacePixelBounds;
        // The top-origin bottom edge becomes the bottom-origin bottom edge. For example, with a
        // surface height of 600 and b spanning top 100 to bottom 300, the result spans 300 to 500,
        // and the height of 200 is kept.
        int bottom = surfaceHeight - b.Bottom;
        return new RectI(b.Left, bottom, b.Right, bottom + (b.Bottom - b.Top));
    }

    /// <summary>A point converted from surface pixels into viewport-local points, origin at the
    /// interior's top-left — what <see cref="PointerDown"/>/<see cref="PointerMove"/> report.</summary>
    public Vector2 LocalPoint(Vector2 surfacePoint) => PointFromSurface(surfacePoint) - ContentBounds.TopLeft;

    protected override AccessibleRole DefaultRole => AccessibleRole.Canvas;
    // The label names the pane when there is one; the tooltip otherwise.
    protected override string DefaultAccessibleName => _label.Length > 0 ? _label : Tooltip;

    // The active pane is reported as selected — see <see cref="IsActive"/>.
    public override AccessibleState AccessibleState =>
        _isActive ? base.AccessibleState | Solverex.Graphics.ShadowGUI.AccessibleState.Selected : base.AccessibleState;

    protected internal override void DescribeContent(IList<AccessibleNode> into)
    {
        RectI pixels = SurfacePixelBounds;
        (AccessibleRole role, string name, string value) = _source switch
        {
            IViewportImageSource => _image is null
                ? (AccessibleRole.Image, "Rendered image", "no frame yet")
                : (AccessibleRole.Image, "Rendered image", $"{_image.Columns}×{_image.Rows}"),
            IViewportNativeSource => (AccessibleRole.Canvas, "Native surface", $"{pixels.Width}×{pixels.Height}"),
            _ => (AccessibleRole.Canvas, "Empty viewport", "no source"),
        };
        into.Add(new AccessibleNode(role, name, value, Solverex.Graphics.ShadowGUI.AccessibleState.None,
            RectToSurface(ContentBounds), "Viewport3D"));
    }

    protected override SizeF MeasureCore(SizeF available)
    {
        // An infinite available size falls back to PreferredSize. The Max calls keep a negative
        // available size from producing a negative measure.
        float width = float.IsFinite(available.Width) ? available.Width : PreferredSize.Width;
        float height = float.IsFinite(available.Height) ? available.Height : PreferredSize.Height;
        return new SizeF(MathF.Max(width, 0), MathF.Max(height, 0));
    }

    public override bool Update(float deltaSeconds)
    {
        bool stale = base.Update(deltaSeconds);
        // Tick sets stale only when it returns true. A null Tick or a false result leaves
        // base.Update to decide.
        if (Tick?.Invoke(deltaSeconds) == true)
        {
            InvalidateVisual();   // asked, never unconditional
            stale = true;
        }
        // A new frame invalidates the visual but does not set stale. Only base.Update and Tick
        // drive the returned value.
        if (_source is IViewportImageSource source && PollImage(source, deltaSeconds)) InvalidateVisual();
        return stale;
    }

    private bool PollImage(IViewportImageSource source, float deltaSeconds)
    {
        RectI pixels = SurfacePixelBounds;
        // No request is made for a zero-area pane, so the source is never asked for a 0×N frame.
        if (pixels.Width <= 0 || pixels.Height <= 0) return false;
        PixelImage? frame = source.RenderViewport(this, pixels.Width, pixels.Height, deltaSeconds);
        if (frame is null) return false; // nothing new — the pane keeps what it has
        _image = frame;
        return true;
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        RectF interior = ContentBounds;
        if (!interior.IsRenderable()) return;
        // The clip covers the pane, the caption and the overlay. The edge is drawn after PopClip
        // so a stroke near the border is not cut off by it.
        painter.PushClip(interior);
        // This branch calls the same ResolvedSurface that CollectNativePanes uses, so every pane
        // that punches a hole is also in the host's set.
        if (IsNativeInterior)
        {
            PunchHole(painter, interior);
        }
        else if (_image is { } image)
        {
            // A frame of another size is stretched across the interior.
            painter.DrawImage(image, interior, opacity: 1, sampling: Sampling);
        }
        else
        {
            painter.FillRect(interior, painter.Colors.SurfaceSunken); // nothing yet
        }
        if (_label.Length > 0) DrawCaption(painter, interior);
        Overlay?.Invoke(painter, interior);
        painter.PopClip();
        DrawEdge(painter, interior);
    }

    /// <summary>
    /// A zero-alpha fill with source blending, so the interior becomes transparent for the host's native
    /// surface. The edge the caller draws afterward sits on top of it.
    /// </summary>
    private static void PunchHole(ShadowPainter painter, RectF interior)
    {
        Paint paint = new()
        {
            Color = new ColorElement(0, 0, 0, 0),
            BlendMode = BlendMode.Src,
            IsAntialias = false,
        };
        painter.Canvas.DrawRect(interior.SnapToPixels(), paint);
    }

    // The label, on a rounded scrim panel over the pane's top-left corner.
    private void DrawCaption(ShadowPainter painter, RectF interior)
    {
        Font font = painter.Fonts.Get(TextScale.Caption);
        float gap = painter.Metrics.GapSmall;
        float panelWidth = painter.MeasureText(_label, font) + gap * 2;
        // The width is capped at the interior minus both gaps. A long label is then cut off by the
        // clip, and a pane narrower than two gaps gives a zero-width panel that is skipped.
        RectF panel = RectF.FromXYWH(interior.Left + gap, interior.Top + gap, MathF.Min(panelWidth, MathF.Max(0, interior.Width - gap * 2)), painter.Metrics.ControlHeightSmall);
        if (!panel.IsRenderable()) return;
        painter.FillRoundRect(panel, new CornerRadius(painter.Metrics.RadiusSmall), painter.Colors.Scrim);
        painter.DrawText(_label, panel.Deflate(gap, 0), font, painter.Colors.TextInverse, HorizontalAlignment.Left, VerticalAlignment.Middle);
    }

    /// <summary>
    /// The focus edge while active or focused; otherwise the hairline border when <see cref="ShowBorder"/>.
    /// </summary>
    private void DrawEdge(ShadowPainter painter, RectF interior)
    {
        if (_isActive || IsFocused)
        {
            float width = painter.Metrics.FocusWidth;
            // Inset by half the stroke so the whole line falls inside the interior.
            painter.StrokeRect(interior.Deflate(width / 2), painter.Colors.Primary, width);
        }
        else if (ShowBorder)
        {
            float width = painter.Metrics.Hairline;
            painter.StrokeRect(interior.Deflate(width / 2), painter.Colors.Border, width);
        }
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        _pressed = true;
        _dragging = false;
        _dragButton = button;
        _pressSurfacePoint = point; // test against the surface-pixel threshold in ShadowContext
        _dragOrigin = _dragPoint = LocalPoint(point);
        PointerDown?.Invoke(_dragOrigin, button, context);
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        Vector2 local = LocalPoint(point);
        PointerMove?.Invoke(local, context);
        // PointerMove fires on every move, pressed or not; only the drag tracking below needs a
        // held button.
        if (!_pressed) return;

        if (!_dragging)
        {
            // In surface pixels. See ShadowContext.DragThresholdPassed.
            if (!context.DragThresholdPassed(_pressSurfacePoint)) return;
            _dragging = true;
            // The baseline moves to where the threshold was crossed, so the first DragMove delta
            // counts only movement after DragStart. The distance covered inside the dead zone is
            // reported once, as current minus origin in DragStart.
            _dragPoint = local;
            DragStart?.Invoke(new ViewportDrag(_dragButton, _dragOrigin, local, Vector2.Zero), context);
            return;
        }

        // For example, a previous point of (10,10) and a local point of (13,8) give a delta of
        // (3,-2).
        Vector2 delta = local - _dragPoint;
        _dragPoint = local;
        DragMove?.Invoke(new ViewportDrag(_dragButton, _dragOrigin, local, delta), context);
    }

    public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
    {
        // Press state is cleared before the callbacks run, so a PointerUp or DragEnd handler that
        // starts a new press sees a clean gesture rather than one half torn down.
        Vector2 local = LocalPoint(point);
        // DragEnd fires only for a gesture that crossed the threshold; a plain click gets
        // PointerUp alone. It reports the release button, which may differ from the button that
        // began the drag.
        bool wasDragging = _dragging;
        // The delta is taken against the last reported point before that point is overwritten, so
        // the final DragEnd carries the last stretch of movement and never a zero step.
        Vector2 delta = local - _dragPoint;
        _pressed = false;
        _dragging = false;
        _dragPoint = local;
        PointerUp?.Invoke(local, button, inside, context);
        if (wasDragging)
            DragEnd?.Invoke(new ViewportDrag(button, _dragOrigin, local, delta), context);
    }

    public override bool OnScroll(float delta, float deltaHorizontal, ShadowContext context)
        => Scroll?.Invoke(delta, deltaHorizontal, context) ?? false;

    public override void OnKeyDown(KeyStroke key, ShadowContext context) => KeyDown?.Invoke(key, context);
}

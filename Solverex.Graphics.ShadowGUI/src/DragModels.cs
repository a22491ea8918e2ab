using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The payload of a drag-and-drop operation — an ordered set of typed representations of the same
/// thing, so a source can offer a value in the formats it can supply and a target can take the
/// richest one it understands.
/// </summary>
/// <remarks>
/// <para>
/// The mime-keyed shape is not incidental vocabulary: ShadowGUI spans a desktop, pointer-driven
/// tools and (with session injection) a remote runtime, so "what may be dropped here" cannot be
/// resolved by inspecting types that live on the source end of a wire. A drop target inspects
/// offered <i>formats</i> and asks for the one it prefers; that question stays answerable across
/// the boundary, and the answer stays small.
/// </para>
/// <para>
/// Values are shared, not copied — the same way <see cref="EventData"/> is — so a large payload can
/// be offered to several formats without being materialised once per format.
/// </para>
/// </remarks>
public sealed class DragData
{
    private readonly Dictionary<string, object> _values = new();
    /// <summary>
    /// Keeps insertion order, which the dictionary does not guarantee. `Formats` reports this list.
    /// </summary>
    private readonly List<string> _order = new();

    public DragData() { }

    /// <summary>
    /// Through `Set`, so a null or empty format and a null value throw here as well.
    /// </summary>
    public DragData(string format, object value) => Set(format, value);

    /// <summary>The formats on offer, most richly described first as they were added.</summary>
    public IReadOnlyList<string> Formats => _order;

    /// <summary>Offers a representation. A later value for the same format replaces the earlier one in place.</summary>
    public DragData Set(string format, object value)
    {
        ArgumentException.ThrowIfNullOrEmpty(format);
        ArgumentNullException.ThrowIfNull(value);
        // A repeated format keeps its original position in `Formats`. Only its value is replaced.
        if (!_values.ContainsKey(format)) _order.Add(format);
        _values[format] = value;
        return this;
    }

    /// <summary>Offers a typed representation under its full type name — the convention for in-process drags.</summary>
    public DragData Set<T>(T value) => Set(typeof(T).FullName ?? typeof(T).Name, value!);

    public bool Contains(string format) => _values.ContainsKey(format);
    /// <summary>
    /// Uses the same key `Set&lt;T&gt;` writes, so it only finds values offered under that exact
    /// type argument.
    /// </summary>
    public bool Contains<T>() => _values.ContainsKey(typeof(T).FullName ?? typeof(T).Name);

    public object? Get(string format) => _values.GetValueOrDefault(format);

    public bool TryGet<T>(string format, out T value)
    {
        // A value that exists but is not a `T` reports false. It is indistinguishable from an
        // absent format.
        if (_values.TryGetValue(format, out var raw) && raw is T typed) { value = typed; return true; }
        value = default!; return false;
    }

    public bool TryGet<T>(out T value) => TryGet(typeof(T).FullName ?? typeof(T).Name, out value);

    /// <summary>Plain text, the lingua franca — every drag source can offer this and a target can always fall back to it.</summary>
    public string? Text
    {
        get => TryGet<string>("text/plain", out var text) ? text : null;
        // Assigning null leaves any existing text in place. There is no removal.
        set { if (value is not null) Set("text/plain", value); }
    }

    public override string ToString() => $"DragData({string.Join(", ", _order)})";
}

// DragEffects is built from DragDrop.cs; this second copy stays out of the build.
#if SHADOWGUI_DUPLICATES
/// <summary>
/// What a drag-and-drop operation <i>is allowed to do</i>, and what a target chose to make it do.
/// </summary>
/// <remarks>
/// Flags, after the platform every one of these comes from: the source offers <i>the set of
/// operations that would be valid</i>, the target picks <i>one</i> — and having picked one it has to
/// apply <i>that</i> one and nothing broader. A target that inspects the pointer and neglects to
/// propagate the effect is the classic bug in this arrangement, because it then performs whatever
/// the source happened to default to.
/// </remarks>
[Flags]
public enum DragEffects
{
    None = 0,

    /// <summary>The payload leaves the source and arrives at the target.</summary>
    Move = 1 << 0,

    /// <summary>The target receives its own copy; the source is unchanged.</summary>
    Copy = 1 << 1,

    /// <summary>The target receives a reference to the source's value, not a copy of it.</summary>
    Link = 1 << 2,
}
#endif

/// <summary>
/// One gesture in flight: it exists from the moment the pointer has travelled far enough to call a
/// press a drag, until it is delivered or abandoned. Visible — <see cref="Position"/> is where the
/// drag image is drawn, which is why a drag begins with a <i>threshold</i> rather than the instant
/// the button goes down.
/// </summary>
public sealed class DragSession
{
    /// <summary>Logical pixels of movement before a press becomes a drag (Qt's <c>startDragDistance</c> equivalent).</summary>
    public const float DefaultThreshold = 4f;

    internal DragSession(Widget source, DragData data, DragEffects allowed, DragImage? image, Vector2 origin)
    {
        Source = source;
        Data = data;
        // An empty allowed set is widened to `Copy`, so a session always permits some operation,
        // and `Resolve` can succeed for a target that accepts copy.
        Allowed = allowed == DragEffects.None ? DragEffects.Copy : allowed;
        Image = image;
        Origin = origin;
        Position = origin;
    }

    /// <summary>The widget the gesture started on. It may already have been removed from the tree — that is the point, and why this is a reference and not an <c>ancestors</c> search.</summary>
    public Widget Source { get; }

    public DragData Data { get; }

    /// <summary>What the source <i>is willing</i> to have happen to the payload. The operation actually performed is <see cref="Effect"/>, and is always within this.</summary>
    public DragEffects Allowed { get; }

    public DragImage? Image { get; }

    /// <summary>Surface position where the pointer went down.</summary>
    public Vector2 Origin { get; }

    /// <summary>Current surface position — where the drag image, and the cursor, are.</summary>
    public Vector2 Position { get; internal set; }

    /// <summary>The widget beneath the pointer and willing to take the drop, or <c>null</c> over an area where it will not be taken.</summary>
    public Widget? Target { get; internal set; }

    /// <summary>What the current <see cref="Target"/> said it will do, or <see cref="DragEffects.None"/> when there is none.</summary>
    public DragEffects Effect { get; internal set; }

    /// <summary>What the modifier keys currently <i>ask</i> for — <see cref="Effect"/> is the negotiated outcome, which may differ.</summary>
    public DragEffects Requested { get; internal set; }

    /// <summary>True once the drag was ended by escape or by <see cref="Cancel"/> rather than by a drop.</summary>
    public bool IsCancelled { get; private set; }

    public bool IsFinished { get; internal set; }

    /// <summary>Ends the drag without a drop, from inside a <see cref="Widget.DragStarted"/> handler or a source's own control flow.</summary>
    public void Cancel() => IsCancelled = true;

    /// <summary>
    /// What the current modifier keys ask an effect of, Qt-style: on the Command-key platform,
    /// Option copies, Command moves and the two together link (Finder's convention); elsewhere
    /// Control copies, Shift moves, Control+Shift links.
    /// </summary>
    public static DragEffects RequestedBy(InputState input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (Platform.UsesCommandKey)
        {
            // The combined chord must be tested first. Otherwise the single-modifier checks below
            // would match it and it could never yield `Link`.
            if (input.Alt && input.Super) return DragEffects.Link;
            if (input.Alt) return DragEffects.Copy;
            if (input.Super) return DragEffects.Move;
            return DragEffects.None;
        }
        // Same ordering rule: Control+Shift is checked before Control or Shift alone.
        if (input.Control && input.Shift) return DragEffects.Link;
        if (input.Control) return DragEffects.Copy;
        if (input.Shift) return DragEffects.Move;
        return DragEffects.None;
    }

    /// <summary>
    /// The operation to perform, given what the source allows and what the target accepts: the
    /// intersection when it is non-empty — preferring what was <i>asked</i> for — otherwise whatever
    /// both are willing to do. <see cref="DragEffects.None"/> is no valid operation for this target.
    /// </summary>
    public static DragEffects Resolve(DragEffects allowed, DragEffects accepted, DragEffects requested)
    {
        var intersection = allowed & accepted;
        // None means this target cannot take the drop with any effect the source permits.
        if (intersection == DragEffects.None) return DragEffects.None;
        // The requested value is returned whole, not masked by the intersection.
        if ((intersection & requested) != 0) return requested;
        // Falls back in the order Move, then Copy, then Link. Example: allowed Move|Copy, accepted
        // Copy|Link, nothing requested → intersection Copy → Copy.
        return (intersection & DragEffects.Move) != 0 ? DragEffects.Move
            : (intersection & DragEffects.Copy) != 0 ? DragEffects.Copy
            : DragEffects.Link;
    }

    /// <summary>The cursor the gesture shows — a drop affordance, because a drag cursor that did not reflect the drop would be worse than none.</summary>
    public CursorSpec Cursor => (Effect switch
    {
        DragEffects.None => CursorKind.NotAllowed,
        DragEffects.Copy => CursorKind.Hand,
        DragEffects.Link => CursorKind.Hand,
        _ => CursorKind.SizeAll, // move
    });

    /// <summary>Screen bounds of the drag image, for invalidation and damage.</summary>
    internal RectF GhostBounds(ShadowContext context)
    {
        // No image means no ghost to repaint. An empty rect contributes no damage.
        if (Image is null) return RectF.Empty;
        var size = Image.MeasuredSize(context);
        // The image's top-left is the pointer minus the hotspot. With the default hotspot (-10,
        // -6) and the pointer at (100, 50), the image starts at (110, 56), below and right of the
        // cursor. A zero-sized image gives no bounds.
        return size.Width > 0 && size.Height > 0 ? RectF.FromXYWH(Position.X - Image.Hotspot.X, Position.Y - Image.Hotspot.Y, size.Width, size.Height)
            : RectF.Empty;
    }

    public override string ToString() => $"Drag from {Source} → {Target?.ToString() ?? "nothing"} ({Effect})";
}

/// <summary>
/// What follows the pointer while a drag is in flight.
/// </summary>
/// <remarks>
/// In a toolkit drawn into a canvas there is no operating-system surface to host a real drag image;
/// the framework's own answer is a widget of its own, elevated above the rest of the tree the same
/// way popups and tooltips are (ShadowGUI's Windows-of-shared-surface convention, rather than Qt's
/// separate transparent windows). <see cref="DragImage"/> describes that widget: its logical size,
/// where the cursor grips it — and <see cref="Label"/>, the common case, an untyped text plate
/// measured by whichever painter draws it.
/// </remarks>
public sealed class DragImage
{
    private readonly Action<ShadowPainter, RectF>? _paint;

    /// <summary>
    /// Only the two factories call this, and both supply a paint delegate. That is what lets `Draw`
    /// dereference it without a check.
    /// </summary>
    private DragImage(SizeF size, Action<ShadowPainter, RectF>? paint)
    {
        Size = size;
        _paint = paint;
    }

    /// <summary>Logical size the drawing needs. A <see cref="Label"/> is (0,0) here — it is sized by its text at draw time.</summary>
    public SizeF Size { get; }

    /// <summary>Where the cursor grips the image, in its own logical coordinates (negative x/y reach left of and above the grip). Conventionally just up-and-left of centre, so the gesture remains visible across the image.</summary>
    public Vector2 Hotspot { get; init; } = new(-10, -6);

    /// <summary>
    /// Below 1, so the drop target stays visible through the image.
    /// </summary>
    public float Opacity { get; init; } = 0.85f;

    /// <summary>A drag image painted by the source widget itself — "write what you would have drawn under the pointer" (the same contract as <see cref="PreviewAction.Paint"/>).</summary>
    public static DragImage Painted(SizeF size, Action<ShadowPainter, RectF> paint)
        => new(size, paint ?? throw new ArgumentNullException(nameof(paint)));

    /// <summary>
    /// The image you get when you do not write one: the dragged widget's own text on a raised,
    /// shadowed plate — what people think of as "the thing they grabbed". Sized by its text, so it
    /// is the one image that needs measuring before it draws; see <see cref="MeasuredSize"/>.
    /// </summary>
    public static DragImage Label(string text, Icon icon = Icon.None)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Size stays empty here because the text width depends on the font, known only at measure
        // time. `MeasureLabel` carries what is needed to compute it.
        return new DragImage(SizeF.Empty, (painter, area) =>
        {
            var colors = painter.Colors;
            var m = painter.Metrics;
            var shape = new CornerRadius(m.RadiusSmall);
            painter.DrawShadow(area, shape, m.ShadowPopup, colors.Shadow);
            painter.FillRoundRect(area, shape, colors.SurfaceRaised);
            painter.StrokeRoundRect(area, shape, colors.BorderStrong, m.BorderWidth);
            // Insets of 1.5 gaps on each side total 3 gaps. `MeasuredSize` adds exactly that, so
            // the measured width fits the painted text.
            var inner = area.Deflate(m.GapSmall * 1.5f, 0);
            if (icon != Icon.None)
            {
                var size = m.IconSize;
                painter.DrawIcon(icon, RectF.FromXYWH(inner.Left, inner.MidY - size * 0.5f, size, size), colors.TextMuted);
                // The icon takes its own width plus one gap from the left of the text area. The
                // same amount is added in `MeasuredSize`.
                inner = RectF.FromLTRB(inner.Left + size + m.GapSmall, inner.Top, inner.Right, inner.Bottom);
            }
            painter.DrawText(text, inner, painter.Fonts.Get(TextScale.Body), colors.Text,
                HorizontalAlignment.Left, VerticalAlignment.Middle, 0f, true);
        }) { MeasureLabel = (text, icon) };
    }

    internal (string Text, Icon Icon)? MeasureLabel { get; init; }

    /// <summary>Resolves <see cref="Label"/> into a concrete size; a painted image sizes itself.</summary>
    internal SizeF MeasuredSize(ShadowContext context)
    {
        // Only `Label` sets `MeasureLabel`. A painted image reports the size it was given.
        if (MeasureLabel is not { } label) return Size;
        var (text, icon) = label;
        var m = context.Metrics;
        var font = context.Fonts.Get(TextScale.Body);
        // Example: text 80 wide, gap 4, icon 16 → 80 + 12 + 20 = 112. Rounding up keeps the plate
        // from clipping the last glyph.
        var width = context.Fonts.MeasureWidth(text, font) + m.GapSmall * 3 + (icon != Icon.None ? m.IconSize + m.GapSmall : 0);
        return new SizeF(MathF.Ceiling(width), MathF.Round(m.ControlHeight));
    }

    /// <summary>Renders at <see cref="Opacity"/> — an image of the thing the drag puts down, not a second opaque object on top of the drop target.</summary>
    internal void Draw(ShadowPainter painter, RectF area)
    {
        painter.PushOpacity(Opacity, area.Inflate(24)); // bounded by the damage, like any group
        // Painting happens between push and pop. A throwing paint delegate would leave the opacity
        // pushed.
        _paint!(painter, area);
        painter.PopOpacity();
    }
}

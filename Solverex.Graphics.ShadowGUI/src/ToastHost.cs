using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Transient notifications that appear in a corner of the surface and retire on their own.
/// </summary>
public sealed class ToastHost
{
    /// <summary>
    /// The owning application supplies the input clock, the theme, the surface bounds and the
    /// repaint requests.
    /// </summary>
    private readonly ShadowApplication _app;
    private readonly List<Entry> _entries = new();
    /// <summary>
    /// This is the padded area of the last drawn stack. Damage repaints it so toasts that moved or
    /// vanished leave no trace.
    /// </summary>
    private RectF _lastDamage;

    /// <summary>
    /// How many toasts may be visible at once.  Additional notifications retire the oldest so
    /// a burst can't cover the whole surface.
    /// </summary>
    public int MaximumVisible { get; set; } = 4;

    internal ToastHost(ShadowApplication app) => _app = app;

    public ToastPosition Position { get; set; }

    /// <summary>True while at least one toast still needs time to appear, last, or retire.</summary>
    public bool WantsAnotherFrame { get; private set; }

    public float NextFrameDelay { get; private set; }

    public int Count => _entries.Count;

    /// <param name="seconds">
    /// How long the toast stays before it retires, including its slide in and out.  Leave unset
    /// to use <see cref="Motion.ToastSeconds"/>; warnings and errors get a little more time of their own.
    /// </param>
    public void Show(string message, ToastKind kind = ToastKind.Info, float? seconds = null)
    {
        // Blank or whitespace-only messages are dropped with no toast and no repaint.
        if (string.IsNullOrWhiteSpace(message))
            return;

        // The expiry is absolute, on the same clock Update reads. For example, a theme default of
        // 3 becomes 5.4 for warnings and errors.
        double life = seconds ?? _app.Theme.Motion.ToastSeconds;

        // Warnings and errors get a little more time.  Applied only to the theme default so an
        // explicit duration is honoured exactly.
        if (!seconds.HasValue && kind is ToastKind.Error or ToastKind.Warning)
            life *= 1.8;

        _entries.Add(new Entry
        {
            Message = message,
            Kind = kind,
            ExpiresAt = _app.Input.Time + life
        });

        // Overflow retires the oldest toast so it fades out instead of vanishing. An oldest entry
        // that is already retiring is removed at once. One newly marked stops the loop, so the
        // list can briefly exceed MaximumVisible while fades finish.
        while (_entries.Count > MaximumVisible)
        {
            Entry oldest = _entries[0];
            if (oldest.Retiring)
            {
                _entries.RemoveAt(0);
                continue;
            }
            oldest.Retiring = true;
            break;
        }

        // This forces an immediate frame so the new toast starts sliding in. Update then
        // recomputes both values.
        WantsAnotherFrame = true;
        NextFrameDelay = 0f;
        Damage();
    }

    public void Clear()
    {
        if (_entries.Count == 0)
            return;
        _entries.Clear();
        Damage();
    }

    /// <summary>
    /// Advances every toast by one frame and returns whether more frames are needed.
    /// </summary>
    internal bool Update(float deltaSeconds)
    {
        if (_entries.Count == 0)
        {
            WantsAnotherFrame = false;
            NextFrameDelay = 0f;
            return false;
        }

        bool moving = false;
        double now = _app.Input.Time;

        // Walks backwards so RemoveAt(i) does not skip the entry that shifts into slot i.
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            Entry e = _entries[i];

            // Expiry only starts the retire. The entry stays in the list until its appear blend
            // has faded.
            if (!e.Retiring && now >= e.ExpiresAt)
                e.Retiring = true;

            moving |= e.Appear.Step(!e.Retiring, deltaSeconds, StateBlend.SpeedForSeconds(_app.Theme.Motion.PopupSeconds));

            // An entry is removed once it has faded to 1% or below, without waiting for an exact
            // zero.
            if (e.Retiring && e.Appear.Value <= 0.01f)
                _entries.RemoveAt(i);
        }

        // This also repaints when the last toast goes, so its final frame is erased.
        if (moving || _entries.Count == 0)
            Damage();

        WantsAnotherFrame = moving || _entries.Count > 0;
        NextFrameDelay = 0f;

        // When everything is resting, sleep until the soonest expiry rather than polling.
        if (!moving && _entries.Count > 0)
        {
            double soonest = double.PositiveInfinity;
            for (int i = 0; i < _entries.Count; i++)
                if (!_entries[i].Retiring)
                    soonest = Math.Min(soonest, _entries[i].ExpiresAt);

            // This is infinite when every remaining toast is retiring, and the delay then stays 0.
            if (double.IsFinite(soonest))
                NextFrameDelay = (float)Math.Max(0.0, soonest - now);
        }

        return WantsAnotherFrame;
    }

    internal void Draw(ShadowPainter painter, RectF area, ShadowContext context)
    {
        if (_entries.Count == 0)
            return;

        Metrics m = context.Metrics;
        Font font = context.Fonts.Get(TextScale.Body, FontWeight.Normal);

        const float Margin = 16f;
        const float Gap = 8f;
        const float MaximumWidth = 400f;

        // The width is capped at 400 but shrinks on narrow surfaces; a 300-wide area leaves 268.
        float width = MathF.Min(MaximumWidth, area.Width - Margin * 2f);
        bool fromBottom = Position is ToastPosition.BottomLeft or ToastPosition.BottomCenter or ToastPosition.BottomRight;
        float anchor = fromBottom ? area.Bottom - Margin : area.Top + Margin;

        RectF dirty = RectF.Empty;

        // Newest first, nearest the anchor; older toasts stack outwards from it.
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            Entry e = _entries[i];
            float t = Easing.CubicOut(e.Appear.Value);
            if (t <= 0.001f)
                continue;

            float textWidth = context.Fonts.MeasureWidth(e.Message, font, 0f);
            const float horizontalPad = 26f;
            // The box fits the text plus 54 of padding, up to width; 200 of text gives 254.
            float w = MathF.Min(width, textWidth + horizontalPad + 28f);
            float h = MathF.Max(38f, MathF.Ceiling(font.Metrics.LineHeight) + 20f);

            float x = Position switch
            {
                ToastPosition.BottomLeft or ToastPosition.TopLeft => area.Left + Margin,
                ToastPosition.BottomCenter or ToastPosition.TopCenter => area.MidX - w * 0.5f,
                _ => area.Right - Margin - w
            };

            float y = fromBottom ? anchor - h : anchor;
            // This is the starting offset of the slide. Side-anchored toasts enter from their own
            // edge, bottom-centre from below and top-centre from above.
            float slide = Position switch
            {
                ToastPosition.BottomLeft or ToastPosition.TopLeft => -40f,
                ToastPosition.BottomCenter => 30f,
                ToastPosition.TopCenter => -30f,
                _ => 40f
            };

            bool horizontal = Position is not (ToastPosition.BottomCenter or ToastPosition.TopCenter);
            // The offset shrinks to zero as t reaches 1. At t = 0.5 a right-side toast sits 20 to
            // the right of its resting place.
            float off = slide * (1f - t);
            RectF rect = RectExtensions.SnapToPixels(RectF.FromXYWH(
                x + (horizontal ? off : 0f),
                y + (horizontal ? 0f : off),
                w, h));

            e.Bounds = rect;
            // Each rect is padded by 30 on every side so drawing that spills past the box, such as
            // the shadow, falls inside the next repaint.
            dirty = dirty.IsRenderable() ? dirty.Union(rect.Inflate(30f)) : rect.Inflate(30f);

            var (accent, soft, glyph) = Style(e.Kind, context.Colors);
            var corner = new CornerRadius(m.Radius);

            painter.DrawShadow(rect, corner, m.ShadowPopup, Colors.Fade(context.Colors.Shadow, t));
            painter.FillRoundRect(rect, corner, Colors.Fade(context.Colors.SurfaceRaised, t));
            painter.StrokeRoundRect(rect, corner, Colors.Fade(context.Colors.Border, t), m.BorderWidth);

            // Status is carried a second time as a coloured stripe down the leading edge, so it
            // is legible in a glance even without reading the glyph.  Only its leading corners
            // are rounded; its trailing (right) edge stays square.
            RectF stripe = RectF.FromXYWH(rect.Left, rect.Top, 3f, rect.Height);
            painter.FillRoundRect(stripe, CornerRadius.LeftSide(m.Radius), Colors.Fade(accent, t));

            // Icon sits in its own slot, between the stripe and the text.
            RectF slot = RectF.FromXYWH(rect.Left + 12f, rect.MidY - 8f,
                                        16f, 16f);
            painter.DrawIcon(glyph, slot, Colors.Fade(accent, t));

            RectF textRect = RectF.FromLTRB(
                slot.Right + 8f, rect.Top + 4f,
                rect.Right - 12f, rect.Bottom - 4f);
            painter.DrawText(e.Message, textRect, font, Colors.Fade(context.Colors.Text, t),
                HorizontalAlignment.Left, VerticalAlignment.Middle, 0f,
                true);

            // The advance scales with t, so the toasts beyond close the gap smoothly as one fades.
            float advance = (h + Gap) * t;
            anchor += fromBottom ? -advance : advance;
        }

        _lastDamage = dirty;
    }

    private static (ColorElement accent, ColorElement soft, Icon glyph) Style(ToastKind kind, Palette colors) => kind switch
    {
        ToastKind.Success => (colors.Success, colors.SuccessSoft, Icon.Success),
        ToastKind.Warning => (colors.Warning, colors.WarningSoft, Icon.Warning),
        ToastKind.Error => (colors.Danger, colors.DangerSoft, Icon.Error),
        _ => (colors.Info, colors.InfoSoft, Icon.Info)
    };

    /// <summary>
    /// Repaints both the previous stack and the whole corner the toasts can occupy at the current
    /// Position.
    /// </summary>
    private void Damage()
    {
        if (_lastDamage.IsRenderable())
            _app.Damage(_lastDamage);

        RectF surface = _app.SurfaceBounds;
        // 460 covers a toast of at most 400 placed 16 from the edge. The area shrinks on small
        // surfaces.
        float width = MathF.Min(460f, surface.Width);
        float height = MathF.Min(360f, surface.Height);

        RectF area = Position switch
        {
            ToastPosition.BottomLeft => RectF.FromXYWH(surface.Left, surface.Bottom - height, width, height),
            ToastPosition.TopLeft => RectF.FromXYWH(surface.Left, surface.Top, width, height),
            ToastPosition.TopRight => RectF.FromXYWH(surface.Right - width, surface.Top, width, height),
            ToastPosition.TopCenter => RectF.FromXYWH(surface.MidX - width * 0.5f, surface.Top, width, height),
            ToastPosition.BottomCenter => RectF.FromXYWH(surface.MidX - width * 0.5f, surface.Bottom - height, width, height),
            _ => RectF.FromXYWH(surface.Right - width, surface.Bottom - height, width, height)
        };

        _app.Damage(area);
    }

    /// <summary>
    /// Message, Kind and expiry are fixed at creation. Appear, Retiring and Bounds change as the
    /// toast animates.
    /// </summary>
    private sealed class Entry
    {
        public required string Message { get; init; }
        public required ToastKind Kind { get; init; }
        public required double ExpiresAt { get; init; }
        public StateBlend Appear;
        public bool Retiring;
        public RectF Bounds;
        public SmoothValue Slide;
    }
}

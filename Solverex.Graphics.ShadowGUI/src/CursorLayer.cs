using System;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// How a cursor requested — a system one, or a picture the pointer wears —
/// becomes what is on screen.
/// </summary>
public sealed class CursorLayer
{
    private readonly ShadowApplication _app;
    private ShadowCursor? _drawnCursor;
    private RectF _drawnRect;
    /// <summary>
    /// The clock follows the requested cursor, not its scaled copy, so a change of display scale
    /// does not restart the animation.
    /// </summary>
    private ShadowCursor? _clockOwner;
    private double _clock;
    private int _drawnFrame = -1;

    internal CursorLayer(ShadowApplication application) => _app = application;

    /// <summary>
    /// Whether custom cursors are considered at all. When false,
    /// custom cursors are presented through their fallback.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>The presentation used in place of each requested cursor's own, if set.</summary>
    public CursorPresentation? PresentationOverride { get; set; }

    /// <summary>
    /// The cursor this layer is currently drawing and tracking, or null when
    /// the host's native cursor speaks for the application. See also
    /// <see cref="HostCursor"/>, <see cref="DrawnFrame"/> and <see cref="DrawnBounds"/>.
    /// </summary>
    public ShadowCursor? DrawnCursor => _drawnCursor;

    /// <summary>Where the drawn cursor sits in the logical surface, or empty when none is drawn.</summary>
    public RectF DrawnBounds => _drawnCursor is null ? RectF.Empty : _drawnRect;

    /// <summary>-1 where no drawn cursor is up.</summary>
    public int DrawnFrame => _drawnCursor is null ? -1 : _drawnFrame;

    // ---- Resolution: one per frame, ahead of presentation ------------------

    /// <summary>True while the requested cursor is animated and has another frame to show.</summary>
    public bool WantsAnotherFrame { get; private set; }

    /// <summary>
    /// Seconds until the cursor's next frame is due;
    /// <see cref="float.PositiveInfinity"/> when none is.
    /// </summary>
    public float NextFrameDelay { get; private set; }

    /// <summary>
    /// The cursor animation clock, in seconds: how long the current custom
    /// cursor has been requested, restarted when a different one is.
    /// </summary>
    public double AnimationTime => _clock;

    /// <summary>
    /// Per-frame cursor work: advances the animation clock, decides whether
    /// the host presents the requested cursor or this layer draws it, and
    /// damages whatever a drawn cursor left or now covers.
    /// </summary>
    internal void RunFrame(CursorSpec desired, InputState input, float deltaSeconds)
    {
        WantsAnotherFrame = false;
        NextFrameDelay = float.PositiveInfinity;
        // With custom cursors disabled, every request goes straight to the fallback path.
        ShadowCursor? custom = Enabled ? desired.Custom : null;
        if (custom is null)
        {
            Clear();
            HostCursor = desired.Fallback;
            return;
        }
        // The scaled copy is cached inside the cursor, so asking for it every frame costs nothing
        // while the scale holds.
        ShadowCursor scaled = custom.ForScale(_app.DisplayScale);
        if (!ReferenceEquals(_clockOwner, custom))
        {
            // A different cursor than last frame's starts its own animation.
            _clockOwner = custom;
            _clock = 0;
        }
        else
            _clock += deltaSeconds;

        if (scaled.IsAnimated)
        {
            WantsAnotherFrame = true;
            float wait = scaled.SecondsUntilNextFrame(_clock);
            // Once a non-looping animation ends the wait is infinite, and no more frames are asked
            // for.
            NextFrameDelay = float.IsFinite(wait) ? wait : float.PositiveInfinity;
            if (!float.IsFinite(wait))
                WantsAnotherFrame = false;
        }

        CursorPresentation presentation = PresentationOverride ?? desired.Presentation;
        // With no host attached, the host counts as unable to show a picture cursor.
        bool hardware = ((_app.Host?.Capabilities ?? HostCapabilities.None)
            .HasFlag(HostCapabilities.CustomCursor));
        bool drawOnSurface = presentation switch
        {
            CursorPresentation.Native => !hardware,
            CursorPresentation.Drawn => true,
            _ => !hardware || scaled.IsAnimated,
        };
        if (!drawOnSurface)
        {
            // The host presents the cursor itself: hand it the still for
            // the current instant.
            Clear();
            CursorSpec staticHost = desired with
            {
                Custom = scaled.StillAt(_clock),
            };
            HostCursor = staticHost;
            return;
        }
        // A drawn cursor is shown only while the pointer is inside a focused window; otherwise the
        // native fallback takes over.
        if (!input.PointerInside || !input.WindowFocused)
        {
            Clear();
            HostCursor = desired.Fallback;
            return;
        }
        int frame = scaled.FrameIndexAt(_clock);
        // Snapping to whole pixels keeps the cursor image from resampling between positions, and
        // keeps the damage rectangles aligned.
        RectF bounds = Snap(scaled.BoundsAt(input.PointerPosition));
        // Both the old and the new rectangle are damaged only when the cursor, its frame or its
        // position has changed, so a still pointer repaints nothing.
        if (_drawnCursor is null || !ReferenceEquals(_drawnCursor, scaled) ||
            frame != _drawnFrame || bounds != _drawnRect)
        {
            if (_drawnCursor is not null)
                _app.Damage(_drawnRect);
            _app.Damage(bounds);
        }
        _drawnCursor = scaled;
        _drawnRect = bounds;
        _drawnFrame = frame;
        // The native cursor is hidden while this layer draws its own, so two never show at once.
        HostCursor = new CursorSpec(CursorKind.None);
    }

    /// <summary>
    /// Paints the drawn cursor. Nothing when no drawn cursor is up.
    /// </summary>
    internal void Draw(ShadowPainter painter)
    {
        if (_drawnCursor is null)
            return;
        // RunFrame keeps the drawn frame within this cursor's frame count, since it always comes
        // from the same scaled cursor's FrameIndexAt.
        painter.DrawImage(_drawnCursor.Frames[_drawnFrame].Image, _drawnRect);
    }

    /// <summary>
    /// Removes the drawn cursor and damages wherever it was, so the
    /// application picture shows again behind the new pointer.
    /// </summary>
    internal void Clear()
    {
        if (_drawnCursor is null)
            return;
        _app.Damage(_drawnRect);
        _drawnCursor = null;
        _drawnRect = RectF.Empty;
        _drawnFrame = -1;
    }

    /// <summary>The rectangle with its position rounded to whole pixels.</summary>
    private static RectF Snap(RectF rect) => RectF.FromXYWH(
        MathF.Round(rect.Left), MathF.Round(rect.Top), rect.Width, rect.Height);

    /// <summary>The native cursor a backend should show <i>this</i> frame — <see cref="CursorKind.None"/> under a drawn cursor, so two never show at once.</summary>
    public CursorSpec HostCursor { get; private set; } = CursorSpec.Arrow;
}

/*
 * Draws a hint card that fades in above the screen and never takes input. Update advances the
 * appear blend and damages the card's inflated bounds while it moves. Draw uses the same blend as
 * the alpha for the shadow, the card and each text row, so all three fade together. Text comes
 * from the _lines list, with one caption-height row per entry.
 */
namespace Solverex.Graphics.ShadowGUI {
    using System;
    using System.Collections.Generic;
    using Solverex.Graphics.Canvas.Primitives;
    using Solverex.Graphics.Canvas.Text;

    /// <summary>A non-interactive hint card placed off a control's bounds.</summary>
    public sealed class TooltipOverlay : Overlay {
        /// <summary>
        /// Margin around the hint's bounds that its shadow may paint into.
        /// </summary>
        private float _damageMargin = 54f;

        public TooltipOverlay(string text, RectF anchor, bool beside = false) {
            _text = text;
            _anchor = anchor;
            _beside = beside;
        }

        /// <summary>
        /// Wider than the base class's 32-unit margin; Invalidate damages this rect on every frame
        /// the fade moves.
        /// </summary>
        public override RectF DamageBounds => Bounds.Inflate(_damageMargin);

        public override bool Update(float deltaSeconds, ShadowContext context) {
            // Steps toward the on state at a fixed speed of 26; unlike WidgetOverlay, no theme
            // motion setting is read here.
            bool moving = _appear.Step(true, deltaSeconds, 26f);

            if (moving) {
                Invalidate();
            }

            return moving;
        }

        public override void Draw(ShadowPainter painter, ShadowContext context) {
            if (Bounds.IsEmpty) {
                return;
            }

            float alpha = _appear.Value;
            CornerRadius radius = new CornerRadius(context.Metrics.RadiusSmall);
            painter.DrawShadow(Bounds, radius, context.Metrics.ShadowPopup, Colors.Fade(context.Colors.Shadow, alpha), false);

            // In light themes the hint is a dark card in the text colour;
            // dark themes use the raised surface instead.
            Solverex.Multimedia.Image.ColorElement card = context.Theme.IsDark ? context.Colors.SurfaceRaised : context.Colors.Text;
            Solverex.Multimedia.Image.ColorElement ink = context.Theme.IsDark ? context.Colors.Text : context.Colors.TextInverse;
            painter.FillRoundRect(Bounds, radius, Colors.Fade(card, alpha));

            Font font = context.Fonts.Get(TextScale.Caption);
            // Rounded up so rows sit on whole units: a line height of 14.3 gives 15, so row 1
            // starts at Top + 5 + 15.
            float lineHeight = MathF.Ceiling(font.Metrics.LineHeight);

            // A single line is centred; two or more are left-aligned, each inset 8 on both sides.
            for (int index = 0; index < _lines.Count; index++) {
                painter.DrawText(_lines[index], RectF.FromXYWH(Bounds.Left + 8f, Bounds.Top + 5f + index * lineHeight,
                        Bounds.Width - 16f, lineHeight),
                    font, Colors.Fade(ink, alpha), _lines.Count == 1 ? HorizontalAlignment.Center : HorizontalAlignment.Left, VerticalAlignment.Middle, 0f, true);
            }
        }

        public override bool RouteInput(ShadowContext context) {
            // Always reports the input as unconsumed, so the screen's own router still receives
            // every press over the hint.
            return false;
        }

        private readonly string _text;
        private readonly RectF _anchor;
        private readonly bool _beside;
        private StateBlend _appear;
        private readonly List<string> _lines = new List<string>();
    }
}

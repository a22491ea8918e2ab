/*
 * Geometry helpers for layout, easing curves, per-frame smoothing values and a damage-rectangle
 * accumulator. The RectF helpers clamp so that results never get a negative width or height, and
 * DamageRegion uses RoundOutward, Intersect and IsRenderable to filter what it stores. StateBlend
 * and SmoothValue are meant to be stepped once per frame, and their Step result says whether
 * another frame is needed. DamageRegion clips against the surface size, so SetSurfaceSize must be
 * called before Add. Until then the clip area is empty and every Add is dropped.
 */
using System;
using System.Collections.Generic;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI
{
    public static class RectExtensions
    {
        /// <summary>
        /// Right and bottom are clamped to the new left and top, so an oversized thickness gives a
        /// zero-size rect rather than an inverted one. For example, 0..10 deflated by 8 on each
        /// side gives left 8 and right max(8, 2) = 8.
        /// </summary>
        public static RectF Deflate(this RectF r, Thickness t) => RectF.FromLTRB(
            r.Left + t.Left, r.Top + t.Top, MathF.Max(r.Left + t.Left, r.Right - t.Right), MathF.Max(r.Top + t.Top, r.Bottom - t.Bottom));

        public static RectF Deflate(this RectF r, float amount) => Deflate(r, new Thickness(amount));
        public static RectF Deflate(this RectF r, float horizontal, float vertical) => Deflate(r, new Thickness(horizontal, vertical));

        /// <summary>
        /// Nothing is clamped here, so a negative thickness can invert the rect.
        /// </summary>
        public static RectF Inflate(this RectF r, Thickness t) => RectF.FromLTRB(r.Left - t.Left, r.Top - t.Top, r.Right + t.Right, r.Bottom + t.Bottom);

        /// <summary>
        /// Floor and ceiling make the result cover every pixel the rect touches, even in part:
        /// 1.5..3.2 becomes 1..4.
        /// </summary>
        public static RectF RoundOutward(this RectF r) => RectF.FromLTRB(MathF.Floor(r.Left), MathF.Floor(r.Top), MathF.Ceiling(r.Right), MathF.Ceiling(r.Bottom));

        /// <summary>
        /// Each edge rounds on its own, while the Max calls keep right ≥ left and bottom ≥ top.
        /// MathF.Round rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        public static RectF SnapToPixels(this RectF r)
        {
            float l = MathF.Round(r.Left);
            float t = MathF.Round(r.Top);
            return RectF.FromLTRB(l, t, MathF.Max(l, MathF.Round(r.Right)), MathF.Max(t, MathF.Round(r.Bottom)));
        }

        /// <summary>Removes <paramref name="amount"/> from the top, returning the strip and updating <paramref name="rest"/>.</summary>
        public static RectF CutTop(this RectF r, float amount, out RectF rest)
        {
            float l = r.Left, t = r.Top, ri = r.Right, b = r.Bottom;
            // The amount is held within 0..height, and a negative height counts as 0. With top 10,
            // bottom 50 and amount 60, the strip is 10..50 and rest is a zero-height rect at 50.
            amount = Math.Clamp(amount, 0f, MathF.Max(0f, b - t));
            rest = RectF.FromLTRB(l, t + amount, ri, b);
            return RectF.FromLTRB(l, t, ri, t + amount);
        }

        public static RectF CutBottom(this RectF r, float amount, out RectF rest)
        {
            float l = r.Left, t = r.Top, ri = r.Right, b = r.Bottom;
            // Same clamp as CutTop; the strip is taken from the bottom edge and rest keeps the
            // top.
            amount = Math.Clamp(amount, 0f, MathF.Max(0f, b - t));
            rest = RectF.FromLTRB(l, t, ri, b - amount);
            return RectF.FromLTRB(l, b - amount, ri, b);
        }

        public static RectF CutLeft(this RectF r, float amount, out RectF rest)
        {
            float l = r.Left, t = r.Top, ri = r.Right, b = r.Bottom;
            // Clamped to the width, so the strip and rest always tile the original rect exactly.
            amount = Math.Clamp(amount, 0f, MathF.Max(0f, ri - l));
            rest = RectF.FromLTRB(l + amount, t, ri, b);
            return RectF.FromLTRB(l, t, l + amount, b);
        }

        public static RectF CutRight(this RectF r, float amount, out RectF rest)
        {
            float l = r.Left, t = r.Top, ri = r.Right, b = r.Bottom;
            // Mirror of CutLeft; the strip is anchored to the right edge.
            amount = Math.Clamp(amount, 0f, MathF.Max(0f, ri - l));
            rest = RectF.FromLTRB(l, t, ri - amount, b);
            return RectF.FromLTRB(ri - amount, t, ri, b);
        }

        /// <summary>The largest <paramref name="size"/> rect honoring the alignment within the region.</summary>
        public static RectF Align(this RectF r, SizeF size, HorizontalAlignment h, VerticalAlignment v)
        {
            // Stretch ignores the requested size and fills the axis. Any other alignment caps the
            // size at the region's size.
            float w = h == HorizontalAlignment.Stretch ? r.Width : MathF.Min(size.Width, r.Width);
            float hh = v == VerticalAlignment.Stretch ? r.Height : MathF.Min(size.Height, r.Height);
            // Left, Stretch and any other value fall through to the left edge.
            float x = h switch
            {
                HorizontalAlignment.Center => r.Left + (r.Width - w) * 0.5f,
                HorizontalAlignment.Right => r.Right - w,
                _ => r.Left,
            };
            float y = v switch
            {
                VerticalAlignment.Middle => r.Top + (r.Height - hh) * 0.5f,
                VerticalAlignment.Bottom => r.Bottom - hh,
                _ => r.Top,
            };
            return RectF.FromXYWH(x, y, w, hh);
        }

        public static RectF Centered(this RectF r, float width, float height)
        {
            // There is no clamp, so a size larger than r extends past its edges on both sides.
            return RectF.FromXYWH(r.MidX - width * 0.5f, r.MidY - height * 0.5f, width, height);
        }

        /// <summary>A square of side <paramref name="size"/> centered within <paramref name="r"/>.</summary>
        public static RectF CenteredSquare(this RectF r, float size) => Centered(r, size, size);

        /// <summary>Shrinks an oversized rect to fit within <paramref name="bounds"/>, keeping position where possible.</summary>
        public static RectF ConstrainWithin(this RectF r, RectF bounds)
        {
            // Each dimension shrinks only when it exceeds the bounds.
            float w = MathF.Min(r.Width, bounds.Width);
            float h = MathF.Min(r.Height, bounds.Height);
            // The upper limit is wrapped in Max because Math.Clamp throws when min > max. With
            // bounds 0..100, x 90 and width 30, x becomes 70.
            float x = Math.Clamp(r.Left, bounds.Left, MathF.Max(bounds.Left, bounds.Right - w));
            float y = Math.Clamp(r.Top, bounds.Top, MathF.Max(bounds.Top, bounds.Bottom - h));
            return RectF.FromXYWH(x, y, w, h);
        }

        /// <summary>True when the rect has drawable area and finite coordinates.</summary>
        public static bool IsRenderable(this RectF r) =>
            r.Width > 0 && r.Height > 0 && float.IsFinite(r.Left) && float.IsFinite(r.Top) && float.IsFinite(r.Right) && float.IsFinite(r.Bottom);
    }

    /// <summary>
    /// Curves map t from 0..1 to a progress value. Only ExpoOut and ElasticOut guard their ends;
    /// the others extrapolate for t outside 0..1.
    /// </summary>
    public static class Easing
    {
        public static float Linear(float t) => t;
        public static float QuadraticIn(float t) => t * t;
        public static float QuadraticOut(float t) => t * (2f - t);
        /// <summary>
        /// Both branches give 0.5 at t = 0.5, so the curve is continuous.
        /// </summary>
        public static float QuadraticInOut(float t) => t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
        public static float CubicIn(float t) => t * t * t;
        public static float CubicOut(float t) { float u = t - 1f; return u * u * u + 1f; }
        public static float CubicInOut(float t) => t < 0.5f ? 4f * t * t * t : 1f + (t - 1f) * (2f * t - 2f) * (2f * t - 2f);
        public static float SineIn(float t) => 1f - MathF.Cos(t * MathF.PI * 0.5f);
        public static float SineOut(float t) => MathF.Sin(t * MathF.PI * 0.5f);
        public static float SineInOut(float t) => -(MathF.Cos(MathF.PI * t) - 1f) * 0.5f;
        /// <summary>
        /// The raw formula gives about 0.999 at t = 1, so t ≥ 1 returns exactly 1.
        /// </summary>
        public static float ExpoOut(float t) => t >= 1f ? 1f : 1f - MathF.Pow(2f, -10f * t);

        public static float BackOut(float t)
        {
            // With u = -1 at t = 0 the result is 1 - c3 + c1 = 0, and at t = 1 it is 1. In between
            // it overshoots past 1.
            const float c1 = 1.70158f, c3 = c1 + 1f;
            float u = t - 1f;
            return 1f + c3 * u * u * u + c1 * u * u;
        }

        public static float ElasticOut(float t)
        {
            // The end guards pin the output to exactly 0 and 1.
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            return MathF.Pow(2f, -10f * t) * MathF.Sin((t * 10f - 0.75f) * (2f * MathF.PI / 3f)) + 1f;
        }
    }

    /// <summary>
    /// An exponentially eased 0..1 blend toward a target state. <b>Value type</b> so a layout node embeds it directly
    /// (no per-node, pin-blocking allocation); advanced in place by copying it out, stepping, and copying it back.
    /// </summary>
    public struct StateBlend
    {
        /// <summary>
        /// Serves as both the snap distance in Step and the residual error that SpeedForSeconds
        /// targets.
        /// </summary>
        private const float SettleThreshold = 0.001f;

        public float Value;

        /// <summary>A speed (in time-constants per second) that settles within a frame of <paramref name="seconds"/>.</summary>
        public static float SpeedForSeconds(float seconds) => -MathF.Log(SettleThreshold) / MathF.Max(SettleThreshold, seconds);

        /// <summary>Advances toward the target. Returns true while still settling.</summary>
        public bool Step(bool target, float deltaSeconds, float speed)
        {
            float goal = target ? 1f : 0f;
            // Once within the threshold, the value snaps to the goal. Step then returns true only
            // on the frame where that snap changed the value, and false afterwards.
            if (MathF.Abs(Value - goal) < SettleThreshold)
            {
                bool changed = Value != goal;
                Value = goal;
                return changed;
            }
            // The fraction 1 - exp(-speed·dt) does not depend on frame rate: two steps of dt match
            // one of 2·dt. A negative dt moves nothing, yet the call still returns true.
            float t = 1f - MathF.Exp(-MathF.Max(0.0001f, speed) * MathF.Max(0f, deltaSeconds));
            Value += (goal - Value) * t;
            return true;
        }

        public void Snap(bool target) => Value = target ? 1f : 0f;

        /// <summary>
        /// Lets a blend be passed wherever a float weight is expected.
        /// </summary>
        public static implicit operator float(StateBlend b) => b.Value;
    }

    /// <summary>
    /// A smoothly eased single value, for blending one dimension without allocating a keyframe per frame. A value
    /// type, so a node stores it by value with no allocation; advanced in place like <see cref="StateBlend"/>.
    /// </summary>
    public struct SmoothValue
    {
        public float Value;
        public float Target;

        public SmoothValue(float initial) { Value = initial; Target = initial; }

        /// <summary>Advances toward the target. Returns true while still settling.</summary>
        public bool Step(float deltaSeconds, float speed)
        {
            float delta = Target - Value;
            // The snap tolerance is a fixed 0.05 in the value's own units, not relative to the
            // target.
            if (MathF.Abs(delta) < 0.05f)
            {
                bool changed = Value != Target;
                Value = Target;
                return changed;
            }
            // Uses the same frame-rate-independent fraction as StateBlend.Step.
            Value += delta * (1f - MathF.Exp(-MathF.Max(0.0001f, speed) * MathF.Max(0f, deltaSeconds)));
            return true;
        }

        public void Snap(float value) { Value = value; Target = value; }

        public static implicit operator float(SmoothValue v) => v.Value;
    }

    /// <summary>
    /// A bounded set of damage rectangles for the partial-present path (Section 5.9). When the set overflows its
    /// capacity, the cheapest pair is merged; a rect covering most of the surface damages the whole surface.
    /// </summary>
    public sealed class DamageRegion
    {
        /// <summary>
        /// The list can briefly hold Capacity + 1 rects before one merge brings it back down.
        /// </summary>
        private const int Capacity = 8;
        private readonly List<RectF> _rects = new List<RectF>(Capacity);
        /// <summary>
        /// Union of every rect accepted since Clear. Merges never change it, since a merge's union
        /// lies within it.
        /// </summary>
        private RectF _bounds;
        private bool _full;
        private int _surfaceWidth, _surfaceHeight;

        public bool IsEmpty => !_full && _rects.Count == 0;
        public bool IsFull => _full;
        public IReadOnlyList<RectF> Rectangles => _rects;
        /// <summary>
        /// In full mode the reported bounds come from the current surface size, not from _bounds.
        /// </summary>
        public RectF Bounds => _full ? RectF.FromXYWH(0, 0, _surfaceWidth, _surfaceHeight) : _bounds;

        /// <summary>
        /// Rects already stored are neither cleared nor re-clipped.
        /// </summary>
        public void SetSurfaceSize(int width, int height)
        {
            _surfaceWidth = width;
            _surfaceHeight = height;
        }

        public void Add(RectF rect)
        {
            if (_full) return;
            // Rounding comes before clipping, so the stored rects are integer-aligned and inside
            // the surface.
            RectF clipped = rect.RoundOutward().Intersect(RectF.FromXYWH(0, 0, _surfaceWidth, _surfaceHeight));
            if (!clipped.IsRenderable()) return;

            float surfaceArea = (float)_surfaceWidth * _surfaceHeight;
            // A 90×90 rect on a 100×100 surface covers 8100 > 7500 and turns the region full.
            if (surfaceArea > 0 && clipped.Width * clipped.Height > surfaceArea * 0.75f)
            {
                AddAll();
                return;
            }

            // A rect already covered adds nothing.
            for (int i = 0; i < _rects.Count; i++)
                if (_rects[i].Contains(clipped)) return;

            // Rects the new one covers are removed, scanning backwards so RemoveAt does not shift
            // the indices still to be checked.
            for (int i = _rects.Count - 1; i >= 0; i--)
                if (clipped.Contains(_rects[i])) _rects.RemoveAt(i);

            _rects.Add(clipped);
            // After Clear the bounds are not renderable, so the first rect replaces them instead
            // of being unioned.
            _bounds = _bounds.IsRenderable() ? _bounds.Union(clipped) : clipped;

            // Each Add grows the list by at most one, so a single merge restores the limit.
            if (_rects.Count > Capacity)
                MergeCheapestPair();
        }

        public void AddAll()
        {
            // Once full, Add returns at once until Clear is called.
            _full = true;
            _rects.Clear();
            _bounds = RectF.FromXYWH(0, 0, _surfaceWidth, _surfaceHeight);
        }

        public void Clear()
        {
            _full = false;
            _rects.Clear();
            _bounds = RectF.Empty;
        }

        /// <summary>Unions the pair whose merge wastes the least area (Section 5.9.2).</summary>
        private void MergeCheapestPair()
        {
            // Checks every pair, which is 36 pairs at nine rects. Overlap is counted twice in the
            // subtraction, so the waste can be negative and overlapping pairs are preferred.
            int bestA = 0, bestB = 1;
            float bestWaste = float.PositiveInfinity;
            for (int i = 0; i < _rects.Count; i++)
                for (int j = i + 1; j < _rects.Count; j++)
                {
                    RectF a = _rects[i], b = _rects[j];
                    RectF union = a.Union(b);
                    float waste = union.Width * union.Height - a.Width * a.Height - b.Width * b.Height;
                    if (waste < bestWaste)
                    {
                        bestWaste = waste;
                        bestA = i;
                        bestB = j;
                    }
                }
            RectF merged = _rects[bestA].Union(_rects[bestB]);
            // bestB > bestA, so removing bestB first leaves index bestA valid.
            _rects.RemoveAt(bestB);
            _rects[bestA] = merged;
        }

        /// <summary>The integer-aligned bounds to upload, for the partial-present copy (Section 5.9.4).</summary>
        public RectI BoundsForUpload()
        {
            if (_surfaceWidth <= 0 || _surfaceHeight <= 0) return new RectI(0, 0, 0, 0);
            RectF b = Bounds;
            if (!b.IsRenderable()) return new RectI(0, 0, 0, 0);
            // Edges are floored and ceiled outward, then clamped to the surface. Right and bottom
            // are held at or past left and top, so the result is never inverted.
            int left = Math.Clamp((int)MathF.Floor(b.Left), 0, _surfaceWidth);
            int top = Math.Clamp((int)MathF.Floor(b.Top), 0, _surfaceHeight);
            int right = Math.Clamp((int)MathF.Ceiling(b.Right), left, _surfaceWidth);
            int bottom = Math.Clamp((int)MathF.Ceiling(b.Bottom), top, _surfaceHeight);
            return new RectI(left, top, right, bottom);
        }
    }
}

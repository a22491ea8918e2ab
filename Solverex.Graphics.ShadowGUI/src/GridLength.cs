using System;
using System.Globalization;

namespace Solverex.Graphics.ShadowGUI
{

    /// <summary>
    /// A grid track length, either fixed, proportional to remaining space (<see cref="Star"/>) or content-sized
    /// (<see cref="Auto"/>). Equality is structural, so a declared track has no per-frame allocation.
    /// </summary>
    public readonly struct GridLength : IEquatable<GridLength>
    {
        /// <summary>
        /// Auto always carries 0 as its value, so structural equality treats every Auto as the
        /// same.
        /// </summary>
        public static readonly GridLength Auto = new GridLength(GridUnit.Auto, 0f);
        /// <summary>One star unit (the common case).</summary>
        public static readonly GridLength Star = new GridLength(GridUnit.Star, 1f);

        public readonly GridUnit Unit;
        public readonly float Value;

        private GridLength(GridUnit unit, float value)
        {
            Unit = unit;
            Value = value;
        }

        /// <summary>
        /// Negative sizes are clamped to zero, so a parsed "-5" becomes a zero-pixel track.
        /// </summary>
        public static GridLength Pixels(float value) => new GridLength(GridUnit.Pixel, MathF.Max(0f, value));
        public static GridLength Units(float value) => new GridLength(GridUnit.ThemeUnit, MathF.Max(0f, value));

        /// <summary>A proportional star track, weighted against the other star tracks.</summary>
        public static GridLength Stars(float weight) => new GridLength(GridUnit.Star, MathF.Max(0f, weight));

        public bool IsAuto => Unit == GridUnit.Auto;
        public bool IsStar => Unit == GridUnit.Star;
        public bool IsFixed => Unit == GridUnit.Pixel || Unit == GridUnit.ThemeUnit;

        /// <summary>The fixed size in logical pixels, given the theme's <see cref="Theme.UnitPixels"/>.</summary>
        public float Resolve(float scale)
        {
            // Only theme units scale, so 12u at scale 4 resolves to 48 while 12 pixels stays 12.
            if (Unit == GridUnit.ThemeUnit) return Value * scale;
            return Value;
        }

        /// <summary>
        /// Parses <c>"auto"</c>, <c>"*"</c> / <c>"2*"</c>, <c>"12u"</c> or a plain pixel number.
        /// </summary>
        public static GridLength Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Auto;
            string s = text.Trim();
            if (s.Equals("auto", StringComparison.OrdinalIgnoreCase)) return Auto;
            if (s == "*") return Star;
            // A bare "*" is handled above. "2*" gives weight 2, and an unreadable weight such as
            // "x*" falls back to one star.
            if (s.EndsWith('*'))
            {
                string body = s;
                return float.TryParse(body.Substring(0, body.Length - 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float w) ? Stars(w) : Star;
            }
            // An unreadable unit count such as "xu" falls back to Auto, not to a zero-size track.
            if (s.EndsWith('u') || s.EndsWith('U'))
            {
                string body = s;
                return float.TryParse(body.Substring(0, body.Length - 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float u) ? Units(u) : Auto;
            }
            // With the invariant culture and Float style, "1.5" parses but "1,5" does not and
            // yields Auto.
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float px) ? Pixels(px) : Auto;
        }

        public bool Equals(GridLength other) => Unit == other.Unit && Value == other.Value;
        public override bool Equals(object obj) => obj is GridLength l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(Unit, Value);
        public static bool operator ==(GridLength a, GridLength b) => a.Equals(b);
        public static bool operator !=(GridLength a, GridLength b) => !a.Equals(b);

        public override string ToString() => Unit switch
        {
            GridUnit.Auto => "auto",
            GridUnit.Star => Value == 1f ? "*" : $"{Value}*",
            GridUnit.ThemeUnit => Value.ToString(CultureInfo.InvariantCulture) + "u",
            _ => Value.ToString(CultureInfo.InvariantCulture),
        };
    }
}

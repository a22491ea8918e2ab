using System;
using System.Collections.Concurrent;
using System.IO;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// The single place the retained rendering path touches the font system.
    /// 
    /// It exists to keep two things off the frame:
    /// 
    /// 1. <b>Filesystem scans and font-format parsing</b> — paid once, when the font manager indexes and registers faces.
    /// 2. <b>Whole-document glyph shaping</b> — measuring shapes the <i>entire</i> string in a single call, milliseconds
    ///    per line on a large source file, so every measurement goes through <see cref="MeasureWidth"/>'s memo.
    /// 
    /// A stack is bound to a <see cref="Typography"/> and a <see cref="FontManager"/>; <see cref="Clear"/> must follow
    /// any change of fonts so stale <see cref="Font"/>/<see cref="Typeface"/> handles are not reused.
    /// </summary>
    public sealed class FontStack
    {
        private readonly FontManager _manager;
        private Typography _typography;
        /// <summary>
        /// Incremented on every Clear, so callers holding derived layout can compare Generation to
        /// detect that fonts changed.
        /// </summary>
        private int _generation;

        private readonly ConcurrentDictionary<(FontRole Role, FontWeight Weight, FontSlant Slant, int Size), Font> _fonts
            = new ConcurrentDictionary<(FontRole, FontWeight, FontSlant, int), Font>();

        private readonly ConcurrentDictionary<(FontRole Role, FontWeight Weight, FontSlant Slant), Typeface> _typefaces
            = new ConcurrentDictionary<(FontRole, FontWeight, FontSlant), Typeface>();

        private readonly ConcurrentDictionary<(string Family, FontWeight Weight, FontSlant Slant, int Size), Font> _familyFonts
            = new ConcurrentDictionary<(string, FontWeight, FontSlant, int), Font>();

        private readonly ConcurrentDictionary<(int Font, string Text, int Tracking), float> _widths
            = new ConcurrentDictionary<(int, string, int), float>();

        public FontStack(Typography typography, FontManager manager = null)
        {
            _manager = manager ?? FontManager.Default;
            _typography = typography;
            // The indexing runs at construction so the scan happens here and not during the first
            // frame.
            _manager.EnsureSystemFontsIndexed();
        }

        public Typography Typography
        {
            get => _typography;
            set
            {
                // Reassigning the same instance keeps the caches, so setting it each frame costs
                // nothing.
                if (ReferenceEquals(_typography, value))
                    return;
                _typography = value;
                Clear();
            }
        }

        public FontManager Manager => _manager;

        /// <summary>
        /// Point the underlying <see cref="FontManager"/> at an explicit font directory so an application can ship its
        /// own faces rather than inheriting whatever the operating system happens to provide. Call before the first
        /// frame; on a mobile platform with no system font directory this is the only way to get a typeface that
        /// matches the theme.
        /// </summary>
        /// <returns>How many faces were registered.</returns>
        public int RegisterFontDirectory(string directory, bool recursive = true)
        {
            if (!Directory.Exists(directory))
                return 0;
            int count = _manager.RegisterFontDirectory(directory, recursive);
            // Only a registration that added faces flushes the caches, because a face that was
            // already resolved could now match differently.
            if (count > 0)
                Clear();
            return count;
        }

        /// <summary>Register one font file. Returns how many faces were registered; 0 if the path does not exist or the file is not a recognized font.</summary>
        public int RegisterFontFile(string path)
        {
            if (!File.Exists(path))
                return 0;
            int count = _manager.RegisterFontFile(path);
            if (count > 0)
                Clear();
            return count;
        }

        /// <summary>
        /// Register a font from memory — the path used for fonts packaged inside the application archive, where there
        /// is no file to open. <paramref name="nameHint"/> is typically the original file name.
        /// </summary>
        public int RegisterFontData(byte[] data, string nameHint = null)
        {
            ArgumentNullException.ThrowIfNull(data);
            var typeface = _manager.RegisterFontData(data, nameHint);
            if (typeface == null)
                return 0;
            // RegisterFontData reports one face whenever a typeface comes back, unlike the file
            // and directory paths, which pass on the manager's count.
            Clear();
            return 1;
        }

        /// <summary>Drop every cached handle and memoized width. Call after changing <see cref="Typography"/>.</summary>
        public void Clear()
        {
            _fonts.Clear();
            _typefaces.Clear();
            _familyFonts.Clear();
            _widths.Clear();
            _generation++;
        }

        public float SizeFor(TextScale scale)
        {
            switch (scale)
            {
                case TextScale.Caption: return _typography.Caption;
                case TextScale.Subtitle: return _typography.Subtitle;
                case TextScale.Title: return _typography.Title;
                case TextScale.Display: return _typography.Display;
                case TextScale.Code: return _typography.Code;
                default: return _typography.Body;
            }
        }

        /// <summary>
        /// Quarter-pixel size bucketing keeps derived box metrics from minting a new font for every distinct height
        /// while staying visually indistinguishable.
        /// </summary>
        public Font Get(float size, FontWeight weight = FontWeight.Normal, FontRole role = FontRole.Ui, FontSlant slant = FontSlant.Upright)
        {
            // Sizes are clamped to at least 1 and keyed in quarter points, so 13.1 and 13.2 both
            // map to bucket 53, a 13.25 font.
            int bucket = (int)MathF.Round(MathF.Max(1f, size) * 4f);
            var key = (role, weight, slant, bucket);
            if (_fonts.TryGetValue(key, out var cached))
                return cached;
            // The font is built from the bucketed size, not the requested one, so every caller
            // sharing a key gets an identical font.
            var font = new Font(ResolveTypeface(role, weight, slant), bucket / 4f)
            {
                EnableKerning = true,
                SubpixelPositioning = false,
            };
            // Two threads can both miss and build a font, and the last write wins; either font is
            // equivalent.
            _fonts[key] = font;
            return font;
        }

        /// <summary>
        /// The theme's own text font, resolved by family name through <see cref="FontManager.MatchAnyFamily"/> and
        /// memoized per (family, weight, slant, size) bucket exactly like the role-keyed
        /// <see cref="Get(float,FontWeight,FontRole,FontSlant)"/> path. A null, empty or unregistered family falls back
        /// to the role-based <see cref="Get(float,FontWeight,FontRole,FontSlant)"/>.
        /// </summary>
        public Font Get(string family, float size, FontWeight weight = FontWeight.Normal, FontSlant slant = FontSlant.Upright)
        {
            if (family == null || family.Length == 0)
                return Get(size, weight, FontRole.Ui, slant);
            int bucket = (int)MathF.Round(MathF.Max(1f, size) * 4f);
            var key = (family, weight, slant, bucket);
            if (_familyFonts.TryGetValue(key, out var cached))
                return cached;
            var typeface = _manager.MatchAnyFamily(new[] { family }, new FontStyle(weight, FontWidth.Normal, slant));
            var font = typeface != null
                ? new Font(typeface, bucket / 4f) { EnableKerning = true, SubpixelPositioning = false }
                : Get(size, weight, FontRole.Ui, slant);
            // The fallback font is memoized under the family key too, so an unregistered family is
            // not looked up again until Clear.
            _familyFonts[key] = font;
            return font;
        }

        public Font Get(TextScale scale, FontWeight weight = FontWeight.Normal, FontSlant slant = FontSlant.Upright)
        {
            return Get(SizeFor(scale), weight, scale == TextScale.Code ? FontRole.Monospace : FontRole.Ui, slant);
        }

        public Typeface ResolveTypeface(FontRole role, FontWeight weight, FontSlant slant = FontSlant.Upright)
        {
            var key = (role, weight, slant);
            // A cached null does not count as a hit, so lookup is retried.
            if (_typefaces.TryGetValue(key, out var cached) && cached != null)
                return cached;
            var style = new FontStyle(weight, FontWidth.Normal, slant);
            string[] families = role == FontRole.Monospace ? _typography.MonospaceFamilies
                : role == FontRole.Serif ? _typography.SerifFamilies : _typography.UiFamilies;
            var typeface = _manager.MatchAnyFamily(families, style)
                ?? (role == FontRole.Monospace
                    ? _manager.MatchAnyFamily(new[] { "Courier New", "Courier", "monospace" }, style) : null);
            if (typeface == null)
            {
                // Nothing matched: the index may be empty (mobile) or named differently than the typography's
                // families, in which case any face is the only sane fallback — the alternative is no text at all.
                typeface = _manager.CreateDefault(style) ?? _manager.CreateDefault()
                    ?? throw new InvalidOperationException(
                        "No usable font was found. Register one with FontStack.RegisterFontFile or FontStack.RegisterFontData before " +
                        "the first frame, or install a system font package on this machine. On Android, iOS and Mac Catalyst no " +
                        "system font directory is scanned, so an application there must ship and register its own faces (the MAUI " +
                        "host's PackagedFonts.RegisterAsync does this for MauiAsset fonts).");
            }
            _typefaces[key] = typeface;
            return typeface;
        }

        /// <summary>
        /// The exact width the text measurement reports, memoized by font, text and tracking.
        ///
        /// Keeping the text whole preserves the width exactly, which the caret needs; the work is paid once per
        /// distinct string rather than once per frame. The memo is dropped wholesale once it grows past 20,000 entries.
        /// </summary>
        public float MeasureWidth(string text, Font font, float tracking = 0f)
        {
            if (string.IsNullOrEmpty(text))
                return 0f;
            // The key uses the font's hash code, so two fonts whose hashes collide would share
            // widths. Tracking is quantised to quarter units the same way sizes are.
            var key = (font.GetHashCode(), text, (int)MathF.Round(tracking * 4f));
            if (_widths.TryGetValue(key, out var width))
                return width;
            width = font.MeasureText(text, tracking);
            // Clearing wholesale rather than evicting keeps the memo bounded, at the cost of
            // remeasuring visible lines once after a flush.
            if (_widths.Count > 20_000)
                _widths.Clear();
            _widths[key] = width;
            return width;
        }

        public float LineHeight(Font font) => font.Metrics.LineHeight * _typography.LineSpacing;

        /// <summary>
        /// A baseline that centres cap height — what looks level next to mixed-case text such as file tabs. Without a
        /// cap height in the metrics, 72% of the ascent stands in for it.
        /// </summary>
        public static float BaselineInBox(Font font, float boxHeight)
        {
            FontMetrics metrics = font.Metrics;
            // Ascent is negative in these metrics, so it is negated; an ascent of -20 gives an
            // estimated cap height of 14.4.
            float capHeight = metrics.CapHeight > 0f ? metrics.CapHeight : -metrics.Ascent * 0.72f;
            // Centring the cap height in the box puts the baseline halfway below it; a box of 24
            // with cap height 14 gives a baseline of 19.
            return MathF.Round((boxHeight + capHeight) * 0.5f);
        }

        public int Generation => _generation;
    }
}

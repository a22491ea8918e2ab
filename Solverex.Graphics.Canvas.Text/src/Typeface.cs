using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text.OpenType;
using StbTrueTypeSharp;

namespace Solverex.Graphics.Canvas.Text;

/// <summary>
/// One face of a font file: its names and style, glyph lookup, unscaled advances, kerning,
/// bounds and outlines in font units (y down), metrics, layout tables and colour glyphs.
/// Outlines, advances and kerning are read by StbTrueTypeSharp (TrueType and CFF).
/// </summary>
public sealed class Typeface : IDisposable
{
    private readonly StbTrueType.stbtt_fontinfo _font;
    private readonly Lazy<OpenTypeShaper?> _layoutEngine;
    private readonly Lazy<ColorGlyphs?> _colorGlyphs;
    private readonly int _lineGap;
    private readonly int _ascender;
    private readonly int _descender;
    private readonly int _maxAdvance;

    private Typeface(byte[] data, SfntFaceInfo faceInfo, StbTrueType.stbtt_fontinfo font)
    {
        FontData = data;
        FaceInfo = faceInfo;
        _font = font;
        _layoutEngine = new Lazy<OpenTypeShaper?>(() => OpenTypeShaper.Create(FontData, FaceInfo.Offset));
        _colorGlyphs = new Lazy<ColorGlyphs?>(() => ColorGlyphs.Load(FontData, FaceInfo.Offset, FaceInfo.UnitsPerEm, font.numGlyphs));

        // hhea: ascender, descender and line gap at 4, 6 and 8, advanceWidthMax at 10.
        if (OpenTypeFontTables.Load(data, faceInfo.Offset)?.GetTable("hhea") is { } hhea)
        {
            _ascender = hhea.ReadInt16(4);
            _descender = hhea.ReadInt16(6);
            _lineGap = hhea.ReadInt16(8);
            _maxAdvance = hhea.ReadUInt16(10);
        }
    }

    /// <summary>Loads the first face of font file bytes, or null when they hold no usable face.</summary>
    public static Typeface? FromData(byte[] data) => Create(data, 0);

    /// <summary>Loads one face of a font file; throws when the file cannot be read or the face is missing.</summary>
    public static Typeface FromFile(string path, int faceIndex)
        => Create(File.ReadAllBytes(path), faceIndex)
           ?? throw new InvalidDataException($"Face {faceIndex} of '{path}' is not a usable font.");

    private static Typeface? Create(byte[] data, int faceIndex)
    {
        var faces = SfntReader.ReadFaces(data);
        if (faceIndex < 0 || faceIndex >= faces.Count)
        {
            return null;
        }

        var info = faces[faceIndex];
        var font = StbTrueType.CreateFont(data, info.Offset);
        return font is null ? null : new Typeface(data, info, font);
    }

    /// <summary>The whole font file; <see cref="SfntFaceInfo.Offset"/> locates this face in it.</summary>
    public byte[] FontData { get; }

    public SfntFaceInfo FaceInfo { get; }

    public string FamilyName => FaceInfo.FamilyName;

    public FontStyle Style => FaceInfo.Style;

    public bool IsDisposed { get; private set; }

    /// <summary>The GSUB/GPOS shaper of this face, or null when it has neither table.</summary>
    public OpenTypeShaper? LayoutEngine => _layoutEngine.Value;

    /// <summary>COLR/CPAL layers and embedded colour bitmaps, or null when the face has none.</summary>
    public ColorGlyphs? ColorGlyphs => _colorGlyphs.Value;

    public bool HasColorGlyphs => ColorGlyphs is not null;

    /// <summary>True when the face has pair kerning (a kern table, or GPOS pair adjustments).</summary>
    public bool HasKerning => _font.kern != 0 || _font.gpos != 0;

    /// <summary>The glyph for a code point; 0 (the missing glyph) when the face has none.</summary>
    public int GetGlyphIndex(int codePoint) => StbTrueType.stbtt_FindGlyphIndex(_font, codePoint);

    public bool ContainsCodePoint(int codePoint) => GetGlyphIndex(codePoint) != 0;

    /// <summary>The scale from font units to pixels at an em size in pixels.</summary>
    public float GetScale(float size) => size / FaceInfo.UnitsPerEm;

    public unsafe float GetUnscaledAdvance(int glyph)
    {
        if (!IsGlyph(glyph))
        {
            return 0f;
        }

        int advance, leftSideBearing;
        StbTrueType.stbtt_GetGlyphHMetrics(_font, glyph, &advance, &leftSideBearing);
        return advance;
    }

    public float GetUnscaledKerning(int left, int right)
        => HasKerning && IsGlyph(left) && IsGlyph(right) ? StbTrueType.stbtt_GetGlyphKernAdvance(_font, left, right) : 0f;

    /// <summary>The glyph's bounding box in font units with y pointing down; empty for blank glyphs.</summary>
    public unsafe RectF GetUnscaledBounds(int glyph)
    {
        int x0, y0, x1, y1;
        if (!IsGlyph(glyph) || StbTrueType.stbtt_GetGlyphBox(_font, glyph, &x0, &y0, &x1, &y1) == 0)
        {
            return RectF.Empty;
        }

        return new RectF(x0, -y1, x1, -y0);
    }

    /// <summary>The glyph's outline in font units with y pointing down (non-zero winding).</summary>
    public unsafe VectorPath GetUnscaledGlyphPath(int glyph)
    {
        var path = new VectorPath();
        if (!IsGlyph(glyph))
        {
            return path;
        }

        StbTrueType.stbtt_vertex* vertices = null;
        int count = StbTrueType.stbtt_GetGlyphShape(_font, glyph, &vertices);
        for (int i = 0; i < count; i++)
        {
            var v = vertices[i];
            switch (v.type)
            {
                case StbTrueType.STBTT_vmove:
                    // Each contour ends where the next one starts; stb has already drawn it back to
                    // its first point.
                    if (i > 0) path.Close();
                    path.MoveTo(v.x, -v.y);
                    break;
                case StbTrueType.STBTT_vline:
                    path.LineTo(v.x, -v.y);
                    break;
                case StbTrueType.STBTT_vcurve:
                    path.QuadTo(v.cx, -v.cy, v.x, -v.y);
                    break;
                case StbTrueType.STBTT_vcubic:
                    path.CubicTo(v.cx, -v.cy, v.cx1, -v.cy1, v.x, -v.y);
                    break;
            }
        }

        if (count > 0) path.Close();
        StbTrueType.stbtt_FreeShape(_font, vertices);
        return path;
    }

    /// <summary>
    /// Metrics at an em size in pixels, y down (ascent negative). Line spacing comes from the
    /// typographic values when the font asks for them, else from the Windows values with the hhea
    /// line gap, else from hhea.
    /// </summary>
    public FontMetrics GetMetrics(float size)
    {
        var info = FaceInfo;
        float scale = GetScale(size);
        (int ascent, int descent, int leading) = info.UseTypographicMetrics
            ? (info.TypographicAscender, info.TypographicDescender, info.TypographicLineGap)
            : info.HasOs2Metrics && info.WindowsAscent + info.WindowsDescent > 0
                ? (info.WindowsAscent, -info.WindowsDescent, _lineGap)
                : (_ascender, _descender, _lineGap);

        // Faces without OS/2 version 2 heights measure them from the outlines of 'x' and 'H'.
        float xHeight = info.XHeight > 0 ? info.XHeight : -GetUnscaledBounds(GetGlyphIndex('x')).Top;
        float capHeight = info.CapHeight > 0 ? info.CapHeight : -GetUnscaledBounds(GetGlyphIndex('H')).Top;

        // post and OS/2 give positions above the baseline; y down turns them around. Without
        // them the underline sits a tenth of an em below the baseline and the strikeout at half
        // the x-height, both a twentieth of an em thick.
        float underlinePosition = info.HasUnderlineMetrics ? -info.UnderlinePosition : info.UnitsPerEm / 10f;
        float underlineThickness = info.HasUnderlineMetrics ? info.UnderlineThickness : info.UnitsPerEm / 20f;
        float strikeoutPosition = info.StrikeoutSize > 0 ? -info.StrikeoutPosition : -xHeight / 2f;
        float strikeoutThickness = info.StrikeoutSize > 0 ? info.StrikeoutSize : info.UnitsPerEm / 20f;

        return new FontMetrics(-ascent * scale, -descent * scale, leading * scale, xHeight * scale, capHeight * scale,
            underlinePosition * scale, underlineThickness * scale, strikeoutPosition * scale, strikeoutThickness * scale,
            _maxAdvance * scale);
    }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        IsDisposed = true;
        _font.Dispose();
    }

    private bool IsGlyph(int glyph) => glyph >= 0 && glyph < _font.numGlyphs;
}

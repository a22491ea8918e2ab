using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Graphics.Canvas.Shaders;
using Solverex.Graphics.Canvas.Filters;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Rasterization;

/// <summary>
/// Composites analytically-derived coverage spans onto a <see cref="SurfaceBuffer"/> in place.
/// </summary>
public sealed class SurfaceBlitter : ISpanBlitter
{
    /// <summary>
    /// Writes go directly into the surface rows. Spans outside the surface are cut off per row, and
    /// nothing is buffered.
    /// </summary>
    private readonly SurfaceBuffer _buffer;
    private readonly BlendMode _blendMode;
    private readonly AlphaMask _clipMask;
    private readonly ColorFilter _colorFilter;
    private readonly ShaderContext _shader;
    private readonly ColorElement _solidColor;

    /// <summary>Solid colour, no shader, filter or clip, <see cref="BlendMode.SrcOver"/>.</summary>
    private readonly bool _isSolidSourceOverFastPath;

    /// <summary>Solid colour, no shader, filter or clip, <see cref="BlendMode.Src"/>: a straight fill, pure stores.</summary>
    private readonly bool _isSolidSourceFastPath;

    /// <summary>Cached for the per-pixel inner loop so it never re-dispatches on the mode.</summary>
    private readonly bool _isSourceOver;

    // Reused per-span scratch so blitting a million-span frame never allocates.
    private ColorElement[] _scratch = Array.Empty<ColorElement>();
    private byte[] _alphaScratch = Array.Empty<byte>();

    public SurfaceBlitter(
        SurfaceBuffer buffer,
        ColorElement premultipliedColor,
        BlendMode blendMode,
        ShaderContext shader = null,
        ColorFilter colorFilter = null,
        AlphaMask clipMask = null)
    {
        _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
        _solidColor = premultipliedColor;
        _blendMode = blendMode;
        _shader = shader;
        _colorFilter = colorFilter;
        _clipMask = clipMask;

        // Without a shader the filter only ever sees the solid colour, so it is folded into it once
        // instead of being evaluated per pixel.
        if (_colorFilter != null && _shader == null)
        {
            _solidColor = _colorFilter.FilterPremultiplied(_solidColor);
            _colorFilter = null;
        }

        bool plain = _shader == null && _colorFilter == null && _clipMask == null;
        _isSolidSourceOverFastPath = plain && blendMode == BlendMode.SrcOver;
        _isSolidSourceFastPath = plain && blendMode == BlendMode.Src;
        _isSourceOver = blendMode == BlendMode.SrcOver;
    }

    public void BlitSolidRun(int y, int x, int length)
    {
        var row = _buffer.GetRow(y);
        if (row.IsEmpty)
        {
            return;
        }

        // A negative x shortens the run by the amount that lies left of the surface.
        if (x < 0)
        {
            length += x;
            x = 0;
        }

        if (x + length > row.Length)
        {
            length = row.Length - x;
        }

        if (length <= 0)
        {
            return;
        }

        var target = row.Slice(x, length);

        if (_isSolidSourceFastPath)
        {
            target.Fill(_solidColor);
            return;
        }

        if (_isSolidSourceOverFastPath)
        {
            PixelMath.SourceOverSpan(_solidColor, target);
            return;
        }

        // A uniform coverage of 255 means full coverage. This is how a solid run asks BlitGeneral
        // to apply only the clip, with no per-pixel coverage span.
        BlitGeneral(y, x, target, ReadOnlySpan<byte>.Empty, 255);
    }

    public void BlitCoverageRun(int y, int x, ReadOnlySpan<byte> coverage)
    {
        var row = _buffer.GetRow(y);
        if (row.IsEmpty)
        {
            return;
        }

        // Clip the coverage run to the surface row, discarding the clipped coverage with it.
        var skip = 0;
        var length = coverage.Length;
        if (x < 0)
        {
            // For coverage, the skipped prefix has to be dropped too, so the remaining values
            // still line up with their pixels.
            skip = -x;
            length -= skip;
            x = 0;
        }

        if (x + length > row.Length)
        {
            length = row.Length - x;
        }

        if (length <= 0)
        {
            return;
        }

        var target = row.Slice(x, length);
        var coverageSpan = coverage.Slice(skip, length);

        if (_isSolidSourceOverFastPath)
        {
            if (_solidColor.Alpha == 0)
            {
                // Transparent ink leaves the destination untouched.
                return;
            }

            PixelMath.SourceOverSpan(_solidColor, coverageSpan, target);
            return;
        }

        // A uniform coverage of 0 here is a marker meaning the per-pixel span should be used. It
        // does not mean zero coverage.
        BlitGeneral(y, x, target, coverageSpan, default);
    }

    private void BlitGeneral(int y, int x, Span<ColorElement> target, ReadOnlySpan<byte> coverage, byte uniformCoverage)
    {
        var clipCoverage = default(ReadOnlySpan<byte>);

        if (_clipMask != null)
        {
            var mask = _clipMask.GetRow(y);
            if (mask.IsEmpty)
            {
                return;
            }

            var bounds = _clipMask.Bounds;
            var start = Math.Max(x, bounds.Left);
            var end = Math.Min(x + target.Length, bounds.Right);
            if (end <= start)
            {
                return;
            }

            if (!coverage.IsEmpty)
            {
                // Trimming to the mask bounds moves target, coverage and x together so they stay
                // aligned with each other.
                coverage = coverage.Slice(start - x, end - start);
            }

            target = target.Slice(start - x, end - start);
            clipCoverage = mask.Slice(start - bounds.Left, end - start);
            x = start;
        }

        Span<ColorElement> shaded = default;
        if (_shader != null)
        {
            shaded = EnsureColorScratch(target.Length);
            _shader.Shade(x, y, shaded);

            // Behind a shader the filter varies per pixel and cannot be hoisted.
            if (_colorFilter != null)
            {
                _colorFilter.FilterPremultipliedSpan(shaded);
            }
        }

        // Combine the per-pixel coverage, the uniform coverage and the clip coverage into one span.
        // An empty result means full coverage everywhere.
        var spanCoverage = uniformCoverage == 255 ? clipCoverage
            : clipCoverage.IsEmpty ? (uniformCoverage == 0 ? coverage : Uniform(uniformCoverage, target.Length))
            : uniformCoverage == 0 ? Merge(coverage, clipCoverage, target.Length)
            : Merge(Uniform(uniformCoverage, target.Length), clipCoverage, target.Length);

        if (_isSourceOver)
        {
            if (_shader != null)
            {
                if (spanCoverage.IsEmpty)
                {
                    PixelMath.SourceOverSpan(shaded, target);
                }
                else
                {
                    PixelMath.SourceOverSpan(shaded, spanCoverage, target);
                }

                return;
            }

            // Solid ink: the span routines take the colour directly.
            if (spanCoverage.IsEmpty)
            {
                PixelMath.SourceOverSpan(_solidColor, target);
            }
            else
            {
                PixelMath.SourceOverSpan(_solidColor, spanCoverage, target);
            }

            return;
        }

        // Without a clip mask, or for a mode whose transparent-source result is the destination
        // unchanged, the whole span is scaled by its coverage and blended in one span call.
        var independent = Blender.IsTransparentSourceIdentity(_blendMode);
        if (clipCoverage.IsEmpty | independent)
        {
            var source = shaded;
            if (_shader == null)
            {
                // Scaling works in place on the scratch span. The solid colour is copied into it
                // first so _solidColor itself is never changed.
                source = EnsureColorScratch(target.Length);
                source.Fill(_solidColor);
            }

            if (!spanCoverage.IsEmpty)
            {
                PixelMath.ScalePremultipliedSpan(source, spanCoverage);
            }

            Blender.BlendSpan(_blendMode, source, target);
            return;
        }

        for (var i = 0; i < target.Length; i++)
        {
            // In this loop clipCoverage is non-empty, so spanCoverage is non-empty too. The
            // fallback to 255 only keeps the loop sound.
            var cov = spanCoverage.IsEmpty ? (byte)255 : spanCoverage[i];

            // Pixels the clip mask excludes keep their destination.
            if (clipCoverage[i] == 0)
            {
                continue;
            }

            var src = _shader != null ? shaded[i] : _solidColor;
            if (cov != 255)
            {
                // Scale the source by its coverage, then let the mode combine it with the destination.
                src = PixelMath.ScalePremultiplied(src, cov);
            }

            target[i] = Blender.Blend(_blendMode, src, target[i]);
        }
    }

    private ReadOnlySpan<byte> Uniform(byte value, int length)
    {
        var buffer = EnsureAlphaScratch(length);
        buffer.Fill(value);
        return buffer;
    }

    // The result is written into the upper half of the scratch, so it never overlaps a Uniform() run
    // held in the lower half that may be one of the operands.
    private ReadOnlySpan<byte> Merge(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second, int length)
    {
        // Asking for twice the length keeps the output out of the lower half, where a Uniform
        // operand may be held.
        var buffer = EnsureAlphaScratch(length * 2).Slice(length, length);
        PixelMath.MultiplyAlphaSpan(first, second, buffer);
        return buffer;
    }

    private Span<ColorElement> EnsureColorScratch(int length)
    {
        if (_scratch.Length < length)
        {
            // The minimum size avoids many tiny reallocations from short spans. The scratch only
            // grows and is kept for reuse.
            _scratch = new ColorElement[Math.Max(length, 64)];
        }

        return _scratch.AsSpan(0, length);
    }

    private Span<byte> EnsureAlphaScratch(int length)
    {
        if (_alphaScratch.Length < length)
        {
            _alphaScratch = new byte[Math.Max(length, 128)];
        }

        return _alphaScratch.AsSpan(0, length);
    }
}

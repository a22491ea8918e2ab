/*
 * Generates four-channel Perlin noise, either turbulence or fractal, for each device pixel. The
 * constructor validates frequencies, clamps octaves and seeds a shared lattice permutation and
 * four per-channel unit gradient tables from one linear congruential sequence. Each Context maps a
 * pixel into local space and, when a tile size is set, adjusts frequencies and builds stitching
 * periods. Turbulence then sums Noise2 over the octaves for each channel. The sums become bytes,
 * which are premultiplied and scaled by paint alpha.
 */
using System;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Multimedia.Image;
using static System.MathF;

namespace Solverex.Graphics.Canvas.Shaders;

/// <summary>
/// Generates coherent turbulence noise in local coordinates.
/// </summary>
/// <remarks>
/// Each channel is produced independently. Directly supplying no tile size gives
/// an infinite pattern; supplying a size requests and resolves seamless stitching.
/// </remarks>
public sealed class PerlinNoiseShader : Shader
{
    private const int BSize = 256;
    private const int BM = 255;
    private const int PerlinN = 4096;
    private const int RandM = 2147483647;
    private const int RandA = 16807;
    private const int RandQ = 127773;
    private const int RandR = 2836;

    /// <summary>
    /// The lattice holds 2 × 256 + 2 entries; the upper part mirrors the lower, so the lookups
    /// _lattice[i + y] with i and y up to 255 stay in range.
    /// </summary>
    private readonly int[] _lattice = new int[BSize + BSize + 2];
    /// <summary>
    /// One gradient table per channel, storing x and y components interleaved.
    /// </summary>
    private readonly double[][] _gradients = new double[4][];

    /// <summary>
    /// Width and Height are the tile's period in lattice cells at the current octave. WrapX and
    /// WrapY are the offset coordinates at which Noise2 folds lattice indices back by one period.
    /// </summary>
    private struct Stitch
    {
        public int Width;
        public int Height;
        public int WrapX;
        public int WrapY;
        public Stitch(int width, int height, int wrapX, int wrapY)
        {
            Width = width; Height = height; WrapX = wrapX; WrapY = wrapY;
        }
    }

    private sealed class Context : ShaderContext
    {
        private readonly PerlinNoiseShader _shader;
        private readonly Matrix3x3 _mapping;
        private readonly byte _paintAlpha;
        private readonly double _frequencyX;
        private readonly double _frequencyY;
        private readonly Stitch? _stitch;

        internal Context(PerlinNoiseShader shader, Matrix3x3 mapping, byte paintAlpha)
        {
            _shader = shader;
            _mapping = mapping;
            _paintAlpha = paintAlpha;
            _frequencyX = shader.BaseFrequencyX;
            _frequencyY = shader.BaseFrequencyY;
            var tile = shader.TileSize;
            if (!tile.IsEmpty)
            {
                _frequencyX = FitFrequency(_frequencyX, tile.Width);
                _frequencyY = FitFrequency(_frequencyY, tile.Height);
                // Example: tile width 100 at frequency 0.05 gives a period of 5 cells, and WrapX
                // becomes 4096 + 5.
                int width = (int)(tile.Width * _frequencyX + 0.5);
                int height = (int)(tile.Height * _frequencyY + 0.5);
                _stitch = new Stitch(width, height, PerlinN + width, PerlinN + height);
            }
        }

        public override void Shade(int x, int y, Span<ColorElement> output)
        {
            bool fractal = _shader.Type == PerlinNoiseType.FractalNoise;
            for (int column = 0; column < output.Length; column++)
            {
                var point = _mapping.MapPoint(x + column + 1f, y + 1f);
                byte red = ToByte(_shader.Turbulence(0, point, _frequencyX, _frequencyY, _stitch), fractal);
                byte green = ToByte(_shader.Turbulence(1, point, _frequencyX, _frequencyY, _stitch), fractal);
                byte blue = ToByte(_shader.Turbulence(2, point, _frequencyX, _frequencyY, _stitch), fractal);
                byte alpha = ToByte(_shader.Turbulence(3, point, _frequencyX, _frequencyY, _stitch), fractal);
                output[column] = PixelMath.ScalePremultiplied(
                    PixelMath.Premultiply(new ColorElement(red, green, blue, alpha)), _paintAlpha);
            }
        }

        /// <summary>
        /// Fractal sums are mapped from −1..1 onto 0..255, so −1 gives 0, 0 gives 127 and 1 gives
        /// 255. Turbulence sums are non-negative and are scaled directly; both results are clamped
        /// to 0..255.
        /// </summary>
        private static byte ToByte(double sum, bool fractal)
            => (byte)Math.Clamp((int)(fractal ? (sum * 255 + 255) / 2 : sum * 255), 0, BM);

        /// <summary>
        /// Adjusts a requested base frequency to a nearby non-zero integer
        /// number of periods over the supplied tile.
        /// </summary>
        private static double FitFrequency(double frequency, double period)
        {
            if (frequency == 0) return 0;
            // Example: period 100 and frequency 0.043 give lower 0.04 and upper 0.05. The ratio
            // 1.075 is smaller than 1.163, so 0.04 is chosen. When the frequency is below one
            // period per tile, lower is 0 and upper is used.
            double lower = Math.Floor(period * frequency) / period;
            double upper = Math.Ceiling(period * frequency) / period;
            return lower > 0 && frequency / lower < upper / frequency ? lower : upper;
        }
    }

    public PerlinNoiseShader(PerlinNoiseType type,
                             float baseFrequencyX,
                             float baseFrequencyY,
                             int octaves,
                             float seed,
                             SizeF tileSize = default)
    {
        if (baseFrequencyX < 0 || baseFrequencyY < 0)
        {
            throw new ArgumentOutOfRangeException(
                baseFrequencyX < 0 ? nameof(baseFrequencyX) : nameof(baseFrequencyY),
                "Frequencies cannot be negative.");
        }

        Type = type;
        BaseFrequencyX = baseFrequencyX;
        BaseFrequencyY = baseFrequencyY;
        // Octaves are clamped to 0..255; zero octaves yields a sum of 0 for every channel.
        Octaves = Math.Clamp(octaves, 0, BM);
        Seed = seed;
        TileSize = tileSize;
        // The seed is truncated to an integer before seeding.
        Initialise((int)seed);
    }

    public PerlinNoiseType Type { get; }
    public float BaseFrequencyX { get; }
    public float BaseFrequencyY { get; }
    public int Octaves { get; }
    public float Seed { get; }
    public SizeF TileSize { get; }

    public override ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha)
        => new Context(this, deviceToLocal, paintAlpha);

    // A fixed 256-entry permutation and a double gradient field per channel
    // are used by all noise types.

    private static int SetupSeed(int seed)
    {
        // Non-positive seeds are folded into the positive range: 0 becomes 1 and −5 becomes 6.
        if (seed <= 0)
            seed = -(seed % (RandM - 1)) + 1;
        if (seed > RandM - 1)
            seed = RandM - 1;
        return seed;
    }

    private static int Random(int seed)
    {
        // Computes 16807 × seed modulo 2^31 − 1 by splitting the seed with RandQ and RandR, so the
        // intermediate product stays within int range. A non-positive result is lifted by adding
        // the modulus.
        int result = RandA * (seed % RandQ) - RandR * (seed / RandQ);
        if (result <= 0)
            result += RandM;
        return result;
    }

    private void Initialise(int seed)
    {
        seed = SetupSeed(seed);
        double[][] gradients = _gradients;
        int i;

        for (int channel = 0; channel < 4; channel++)
            gradients[channel] = new double[2 * (BSize + BSize + 2)];

        for (int channel = 0; channel < 4; channel++)
        {
            double[] gradient = gradients[channel];
            for (i = 0; i < BSize; i++)
            {
                _lattice[i] = i;
                for (int axis = 0; axis < 2; axis++)
                    gradient[i * 2 + axis] = ((seed = Random(seed)) % (BSize * 2) - BSize) / (double)BSize;

                double length = Math.Sqrt(gradient[i * 2] * gradient[i * 2]
                                          + gradient[i * 2 + 1] * gradient[i * 2 + 1]);
                if (length > 0)
                {
                    gradient[i * 2] /= length;
                    gradient[i * 2 + 1] /= length;
                }
            }
        }

        // Shuffles the permutation by swapping each entry from 255 down to 1 with a randomly
        // chosen index, continuing the same seed sequence used for the gradients.
        for (i = BM; i > 0; i--)
        {
            int t = _lattice[i];
            int j = (seed = Random(seed)) % BSize;
            _lattice[i] = _lattice[j];
            _lattice[j] = t;
        }

        // Copies the first 258 entries into the upper part so indices from 256 to 513 repeat the
        // lower table.
        for (i = 0; i < BSize + 2; i++)
        {
            _lattice[BSize + i] = _lattice[i];
            for (int channel = 0; channel < 4; channel++)
            {
                gradients[channel][(BSize + i) * 2] = gradients[channel][i * 2];
                gradients[channel][(BSize + i) * 2 + 1] = gradients[channel][i * 2 + 1];
            }
        }
    }

    private double Noise2(int channel, double vx, double vy, in Stitch? stitch)
    {
        // Shifts coordinates by 4096 so the wrap thresholds are compared against offset values;
        // the fractional parts are unaffected.
        double cx = vx + PerlinN;
        int flooredX = (int)Math.Floor(cx);
        int x0 = flooredX;
        int x1 = x0 + 1;
        double fracX = cx - flooredX;
        double fracXMinus1 = fracX - 1.0;

        double cy = vy + PerlinN;
        int flooredY = (int)Math.Floor(cy);
        int y0 = flooredY;
        int y1 = y0 + 1;
        double fracY = cy - flooredY;
        double fracYMinus1 = fracY - 1.0;

        if (stitch is { } data)
        {
            // Past the tile edge, a lattice column folds back by one period, so the right edge
            // reuses the gradients at the left edge.
            if (x0 >= data.WrapX) x0 -= data.Width;
            if (x1 >= data.WrapX) x1 -= data.Width;
            if (y0 >= data.WrapY) y0 -= data.Height;
            if (y1 >= data.WrapY) y1 -= data.Height;
        }

        // Masking to 0..255 selects entries from the base table.
        x0 &= BM;
        x1 &= BM;
        y0 &= BM;
        y1 &= BM;

        // The permutation is applied twice, first on x and then offset by y, to choose a gradient
        // index for each of the four cell corners.
        int i = _lattice[x0];
        int j = _lattice[x1];
        int b00 = _lattice[i + y0];
        int b10 = _lattice[j + y0];
        int b01 = _lattice[i + y1];
        int b11 = _lattice[j + y1];

        // Smoothstep weights 3t² − 2t³ give interpolation with zero slope at cell boundaries.
        double sx = fracX * fracX * (3 - 2 * fracX);
        double sy = fracY * fracY * (3 - 2 * fracY);

        var q = _gradients[channel];
        // Each corner contributes the dot product of its gradient with the offset from that corner
        // to the sample point.
        double raw0 = fracX * q[b00 * 2] + fracY * q[b00 * 2 + 1];
        double raw1 = fracXMinus1 * q[b10 * 2] + fracY * q[b10 * 2 + 1];
        double low = raw0 + sx * (raw1 - raw0);

        raw0 = fracX * q[b01 * 2] + fracYMinus1 * q[b01 * 2 + 1];
        raw1 = fracXMinus1 * q[b11 * 2] + fracYMinus1 * q[b11 * 2 + 1];
        double high = raw0 + sx * (raw1 - raw0);

        return low + sy * (high - low);
    }

    /// <summary>
    /// Each octave doubles the sample coordinates and halves the amplitude. Fractal noise sums
    /// signed values, while turbulence sums absolute values.
    /// </summary>
    private double Turbulence(int channel, Vector2 point, double frequencyX, double frequencyY, Stitch? stitch)
    {
        bool fractal = Type == PerlinNoiseType.FractalNoise;
        double sum = 0;
        double x = point.X * frequencyX;
        double y = point.Y * frequencyY;
        double ratio = 1;

        for (int octave = 0; octave < Octaves; octave++)
        {
            double noise = Noise2(channel, x, y, stitch);
            sum += (fractal ? noise : Math.Abs(noise)) / ratio;

            x *= 2;
            y *= 2;
            ratio *= 2;
            if (stitch is { } data)
                stitch = new Stitch(data.Width * 2, data.Height * 2,
                                    2 * data.WrapX - PerlinN, 2 * data.WrapY - PerlinN);
        }
        return sum;
    }
}

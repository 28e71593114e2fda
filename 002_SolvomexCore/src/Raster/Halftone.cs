using System;

namespace Solvomex.Core.Raster;

/// <summary>
/// Tone controls (white/black points and a darkness control) and ordered
/// dithering with the 32x32 <see cref="BlueNoise"/> table, tiled on demand.
/// </summary>
/// <remarks>
/// Bit written per pixel: 1 where the tone-mapped value exceeds the
/// screen threshold (paper), 0 where it is at/below it (print dot).
/// </remarks>
public sealed class Halftone
{
    /// <summary>
    /// Exponent step of the darkness control: the normalized tone curve is
    /// raised to the power 2^(darkness × DarknessStep), so positive darkness
    /// darkens the output.
    /// </summary>
    public const double DarknessStep = 0.16;

    public int WhitePoint { get; }
    public int BlackPoint { get; }
    public int Darkness { get; }

    private readonly byte[] _tone = new byte[256];

    public Halftone(int whitePoint = 247, int blackPoint = 0, int darkness = 0)
    {
        if (whitePoint is < 1 or > 255) throw new ArgumentOutOfRangeException(nameof(whitePoint));
        if (blackPoint < 0 || blackPoint >= whitePoint) throw new ArgumentOutOfRangeException(nameof(blackPoint));
        if (darkness is < -5 or > 5) throw new ArgumentOutOfRangeException(nameof(darkness));

        WhitePoint = whitePoint;
        BlackPoint = blackPoint;
        Darkness = darkness;

        double range = whitePoint - blackPoint;
        for (int v = 0; v < 256; v++)
        {
            if (v >= whitePoint) _tone[v] = 255;
            else if (v <= blackPoint) _tone[v] = 0;
            else _tone[v] = (byte)Math.Round((v - blackPoint) * 255.0 / range);
        }

        if (darkness != 0)
        {
            double gamma = Math.Pow(2.0, darkness * DarknessStep);
            for (int v = 0; v < 256; v++)
                _tone[v] = (byte)Math.Round(255.0 * Math.Pow(_tone[v] / 255.0, gamma));
        }
    }

    /// <summary>The exact 256-entry tone curve (pixel value in, mapped value out).</summary>
    public ReadOnlySpan<byte> ToneCurve => _tone;

    /// <summary>
    /// Tone-maps and halftones one pixel row into a 1-bit-per-pixel buffer
    /// (MSB first, 1 = paper, 0 = print dot). The screen is tiled from the
    /// blue-noise table; <paramref name="y"/> keeps the tiling phase continuous.
    /// </summary>
    public void DitherRow(ReadOnlySpan<byte> gray, int width, int y, Span<byte> bits)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (gray.Length < width) throw new ArgumentException("row shorter than width", nameof(gray));
        int stride = (width + 7) >> 3;
        if (bits.Length < stride) throw new ArgumentException("bit buffer too small", nameof(bits));

        ReadOnlySpan<byte> noiseRow = BlueNoise.Table.Slice((y & (BlueNoise.N - 1)) * BlueNoise.N, BlueNoise.N);
        ReadOnlySpan<byte> tone = _tone;

        int x = 0;
        for (int b = 0; b < stride; b++)
        {
            uint v = 0;
            int limit = Math.Min(8, width - x);
            for (int i = 0; i < limit; i++, x++)
            {
                int t = tone[gray[x]];
                int n = noiseRow[x & (BlueNoise.N - 1)];
                uint bit = (uint)((n - t) >>> 31); // 1 where t > n: paper
                v = (v << 1) | bit;
            }
            if (limit < 8)
                v = (v << (8 - limit)) | ((1u << (8 - limit)) - 1u); // pad final partial byte with paper (1)
            bits[b] = (byte)v;
        }
    }

    /// <summary>
    /// Tone-maps and halftones a whole packed-gray plane (stride = srcStride).
    /// Returns a newly allocated 1-bpp buffer of <c>((width+7)/8) * height</c> bytes.
    /// </summary>
    public byte[] DitherImage(ReadOnlySpan<byte> gray, int width, int height, int srcStride)
    {
        int stride = (width + 7) >> 3;
        byte[] output = new byte[stride * height];
        for (int y = 0; y < height; y++)
            DitherRow(gray.Slice(y * srcStride, srcStride), width, y,
                      output.AsSpan(y * stride, stride));
        return output;
    }
}

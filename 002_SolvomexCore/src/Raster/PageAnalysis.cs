using System;

namespace Solvomex.Core.Raster;

/// <summary>
/// Page content classification: detects content that is inked up to the
/// page edges.
/// </summary>
public static class PageAnalysis
{
    /// <summary>Pixel value below which a pixel counts as ink (not paper).</summary>
    public const byte InkThreshold = 240;

    /// <summary>
    /// True when any pixel darker than <see cref="InkThreshold"/> lies within an
    /// <paramref name="edgeMm"/>-wide band along the four edges of the gray plane.
    /// Pages too small to hold two such bands count as not full-bleed.
    /// </summary>
    public static bool IsFullBleed(ReadOnlySpan<byte> gray, int width, int height,
                                   int stride, double edgeMm = 3.0)
    {
        int e = Math.Max(1, DeviceGrid.MmToPx(edgeMm));
        if (width <= 2 * e || height <= 2 * e) return false;

        for (int y = 0; y < e; y++)
        {
            if (HasInk(gray.Slice(y * stride, width)) ||
                HasInk(gray.Slice((height - 1 - y) * stride, width))) return true;
        }
        for (int y = e; y < height - e; y++)
        {
            var row = gray.Slice(y * stride, width);
            if (HasInk(row.Slice(0, e)) || HasInk(row.Slice(width - e, e))) return true;
        }
        return false;
    }

    private static bool HasInk(ReadOnlySpan<byte> px)
    {
        foreach (byte v in px)
            if (v < InkThreshold) return true;
        return false;
    }
}

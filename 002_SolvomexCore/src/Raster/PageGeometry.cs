using System;

namespace Solvomex.Core.Raster;

/// <summary>
/// Image size of one page: width in pixels and height in rows at 600 dpi,
/// together with the physical sheet size it was derived from.
/// </summary>
/// <param name="WidthPx">Image width in pixels (a multiple of 8).</param>
/// <param name="Rows">Page height in rows (≤ 7100).</param>
/// <param name="SheetWidthMm">Physical sheet width in millimetres.</param>
/// <param name="SheetHeightMm">Physical sheet height in millimetres.</param>
public sealed record PageGeometry(int WidthPx, int Rows,
                                  double SheetWidthMm, double SheetHeightMm)
{
    /// <summary>Bytes per print line.</summary>
    public int Stride => WidthPx / 8;

    /// <summary>
    /// Band-loss allowance in pixels, deducted from the image width of
    /// non-A4 pages in <see cref="ForPage"/>.
    /// </summary>
    public const int BandLossPx = 225;

    public static PageGeometry ForPage(double wPt, double hPt)
    {
        double shortPt = Math.Min(wPt, hPt), longPt = Math.Max(wPt, hPt);
        if (Math.Abs(shortPt - 595.3) < 3 && Math.Abs(longPt - 841.9) < 3) return A4; // A4 in points
        int wpx = Math.Clamp(((int)Math.Round(shortPt / 72.0 * DeviceGrid.Dpi) - BandLossPx) / 8 * 8, 8, DeviceGrid.WidthPx);
        int rows = Math.Clamp((int)Math.Floor(longPt / 72.0 * DeviceGrid.Dpi), 8, DeviceGrid.MaxRows);
        return new PageGeometry(wpx, rows, shortPt / 72.0 * 25.4, longPt / 72.0 * 25.4);
    }

    /// <summary>A4 page geometry.</summary>
    public static PageGeometry A4 { get; } = new(
        WidthPx: DeviceGrid.WidthPx, Rows: DeviceGrid.A4HeightPx,
        SheetWidthMm: DeviceGrid.A4WidthMm, SheetHeightMm: DeviceGrid.A4HeightMm);
}

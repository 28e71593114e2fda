using System;

namespace Solvomex.Core.Raster;

/// <summary>
/// Physical constants of the NP-2900w imaging pipeline
/// (600 dpi, 4736 px wide / 592 bytes per line, A4 height 7015 px).
/// </summary>
public static class DeviceGrid
{
    /// <summary>Native dots per inch of the printer's imaging engine.</summary>
    public const int Dpi = 600;

    /// <summary>Printable width in pixels (4736 px ≈ 7.89 in ≈ 200.49 mm).</summary>
    public const int WidthPx = 4736;

    /// <summary>
    /// Bytes per print line: 592 bytes = 4736 bits, i.e. exactly one bit
    /// per imaging dot.
    /// </summary>
    public const int Stride = 592;

    /// <summary>Printable height of an A4 page in pixels (7015 px ≈ 296.97 mm).</summary>
    public const int A4HeightPx = 7015;

    /// <summary>Largest page height in print-lines.</summary>
    public const int MaxRows = 7100;

    /// <summary>Largest number of bytes per line.</summary>
    public const int MaxBytesPerLine = 5120;

    /// <summary>Imaging width in millimetres at 600 dpi.</summary>
    public const double WidthMm = WidthPx * 25.4 / Dpi;

    /// <summary>A4 page width in millimetres.</summary>
    public const double A4WidthMm = 210.0;

    /// <summary>A4 page height in millimetres.</summary>
    public const double A4HeightMm = 297.0;

    /// <summary>
    /// Converts millimetres to pixels at 600 dpi with round-half-to-even.
    /// </summary>
    public static int MmToPx(double mm) => (int)Math.Round(mm * Dpi / 25.4);
}

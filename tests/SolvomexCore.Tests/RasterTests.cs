using Solvomex.Core.Job;
using Solvomex.Core.Raster;
using Solvomex.Core.Render;
using Xunit;

namespace Solvomex.Core.Tests;

public class RasterTests
{
    const int SheetW = 4961, SheetH = 7016; // A4 at 600 dpi, as PdfiumDocument renders it

    static GrayPage Sheet(int x0, int y0, int w, int h)
    {
        var px = new byte[SheetW * SheetH];
        Array.Fill(px, (byte)255);
        for (int y = y0; y < y0 + h; y++) Array.Fill(px, (byte)0, y * SheetW + x0, w);
        return new GrayPage(SheetW, SheetH, SheetW, px);
    }

    static bool Dot(byte[] bits, int x) => (bits[x >> 3] & (0x80 >> (x & 7))) == 0;

    /* The print job's path: a black block on the sheet comes out as dots exactly where the
     * printable origin and the calibration shifts put it (shifts are whole pixels: 30 and -15). */
    [Fact]
    public void SheetRasterPutsBlockAtShiftedDevicePosition()
    {
        var placement = PlacementSettings.Default with { ShiftXMm = 1.27, ShiftYMm = -0.635 };
        var raster = new SheetRaster(Sheet(1000, 2000, 100, 100), PageGeometry.A4, new Halftone(), placement, true, 5);
        Assert.Equal((7015, 4736, 592), (raster.Rows, raster.WidthPx, raster.Stride));
        int dx = 1000 - (137 - 30), dy = 2000 - (7 + 15);
        var bits = new byte[DeviceGrid.Stride];
        int dots = 0;
        for (int r = 0; r < raster.Rows; r++)
        {
            raster.Row(r, bits);
            for (int x = 0; x < DeviceGrid.WidthPx; x++)
            {
                if (bits[x >> 3] == 0xFF || !Dot(bits, x)) continue;
                Assert.True(x >= dx && x < dx + 100 && r >= dy && r < dy + 100, $"dot at {x},{r}");
                dots++;
            }
        }
        Assert.Equal(100 * 100, dots);
    }

    /* A full-bleed page prints 1:1 unless borderless fit is on; then the whole page is shrunk
     * into the printable area less the 5 mm margin, centred, leaving white all round. */
    [Fact]
    public void FullBleedPageFitsInsideMarginOnlyWhenFitIsOn()
    {
        var page = Sheet(0, 0, SheetW, SheetH);
        var zero = PlacementSettings.Default with { ShiftYMm = 0 };
        var bits = new byte[DeviceGrid.Stride];

        new SheetRaster(page, PageGeometry.A4, new Halftone(), zero, false, 5).Row(3500, bits);
        Assert.All(bits, b => Assert.Equal(0, b));

        var fit = new SheetRaster(page, PageGeometry.A4, new Halftone(), zero, true, 5);
        int m = DeviceGrid.MmToPx(5); // 118; page scale (4736 - 2m) / 4961 sets the width
        fit.Row(3500, bits);
        Assert.False(Dot(bits, m - 2));
        Assert.True(Dot(bits, m + 1) && Dot(bits, 2368) && Dot(bits, 4736 - m - 2));
        Assert.False(Dot(bits, 4736 - m + 1));
        int top = (int)((7015 - SheetH * (4736 - 2.0 * m) / SheetW) / 2); // 325
        fit.Row(top - 2, bits);
        Assert.All(bits, b => Assert.Equal(255, b));
        fit.Row(top + 2, bits);
        Assert.True(Dot(bits, 2368));
    }

    /* Darkness other than 0 thickens (+) or thins (-) strokes by a pixel each side; 0 keeps them. */
    [Theory]
    [InlineData(0, 2, 2)]
    [InlineData(5, 2, 4)]
    [InlineData(-5, 3, 1)]
    public void DarknessChangesStrokeWidth(int darkness, int line, int expected)
    {
        var placement = PlacementSettings.Default with { ShiftYMm = 0 };
        var raster = new SheetRaster(Sheet(2000, 1000, line, 2000), PageGeometry.A4, new Halftone(247, 0, darkness), placement, true, 5);
        var bits = new byte[DeviceGrid.Stride];
        for (int r = 0; r < 1500; r++) raster.Row(r, bits);
        int dots = Enumerable.Range(0, DeviceGrid.WidthPx).Count(x => Dot(bits, x));
        Assert.Equal(expected, dots);
    }
}

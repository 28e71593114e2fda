using Solvomex.Core.Raster;
using Solvomex.Core.Render;

namespace Solvomex.Core.Job;

/* Draw the sheet SheetRender places, at whatever halftone the user chose,
 * and box-average it down to at most maxHeight rows. */
public static class SheetPreview
{
    public static SheetImage Make(PdfiumDocument doc, int page, PhotoPaper paper, PageTurn turn,
                                  Halftone halftone, PlacementSettings placement, bool fullBleedFit,
                                  double fullBleedMarginMm, bool antialiasText, int maxHeight,
                                  CancellationToken ct)
    {
        (GrayPage gp, PageGeometry g) = SheetRender.Render(doc, page, paper, turn, antialiasText);
        ct.ThrowIfCancellationRequested();
        SheetImage img = OnPaper(new SheetRaster(gp, g, halftone, placement, fullBleedFit, fullBleedMarginMm), g, maxHeight, ct);
        return img with { FullBleed = PageAnalysis.IsFullBleed(gp.Pixels, gp.Width, gp.Height, gp.Stride, 3.0) };
    }

    /// <summary>The printed darkness of a sheet, built from the rows of
    /// <paramref name="raster"/> and box-averaged to at most <paramref name="maxHeight"/> rows.</summary>
    public static SheetImage OnPaper(SheetRaster raster, PageGeometry geometry, int maxHeight,
                                     CancellationToken ct)
    {
        if (maxHeight < 1)
            throw new ArgumentOutOfRangeException(nameof(maxHeight));
        int w = Math.Max(1, (int)Math.Round(geometry.SheetWidthMm / 25.4 * DeviceGrid.Dpi));
        int h = Math.Max(1, (int)Math.Round(geometry.SheetHeightMm / 25.4 * DeviceGrid.Dpi));
        int scale = Math.Max(1, (h + maxHeight - 1) / maxHeight);
        int outW = (w + scale - 1) / scale, outH = (h + scale - 1) / scale;
        var sums = new int[outW * outH];
        int sourceX0 = raster.Placer.SourceXAtDevice0, sourceY0 = raster.Placer.SourceYAtDevice0;
        /* Output column of each source column, or -1 where the source column is
         * off the sheet entirely -- computed once rather than once per row,
         * since it has nothing to do with the row. */
        var ox = new int[raster.WidthPx];
        for (int sx = 0; sx < ox.Length; sx++)
        {
            int gx = sx + sourceX0;
            ox[sx] = gx < 0 || gx >= w ? -1 : gx / scale;
        }
        var bits = new byte[DeviceGrid.Stride];
        for (int row = 0; row < raster.Rows; row++)
        {
            int gy = row + sourceY0;
            if (gy >= h) break;
            if ((row & 0xFF) == 0) ct.ThrowIfCancellationRequested();
            if (gy < 0) continue;
            raster.Row(row, bits);
            /* ...and the sum within a sheet row becomes a table lookup. */
            int sumBase = gy / scale * outW;
            for (int b = 0; b < raster.Stride; b++)
            {
                byte q = bits[b];
                if (q == 0xFF) continue; /* nothing to add, so nothing to track */
                for (int k = 0; k < 8; k++)
                {
                    if ((q & (0x80 >> k)) != 0) continue; /* 1 is white */
                    int c = ox[b * 8 + k];
                    if (c >= 0) sums[sumBase + c]++;
                }
            }
        }
        var px = new byte[outW * outH];
        for (int oy = 0; oy < outH; oy++)
        {
            int n = Math.Min(scale, h - oy * scale);
            for (int oxx = 0; oxx < outW; oxx++)
            {
                int srcW = Math.Min(scale, w - oxx * scale);
                int total = n * srcW;
                px[oy * outW + oxx] = (byte)(255 - (255 * sums[oy * outW + oxx] + total / 2) / total);
            }
        }
        return new SheetImage(outW, outH, px, geometry.SheetWidthMm, geometry.SheetHeightMm);
    }
}

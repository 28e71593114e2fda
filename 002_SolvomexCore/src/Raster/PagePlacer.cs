/*
 * Puts a rendered gray sheet on the device grid and halftones it a row at a time.
 * Device pixel (x, row) shows sheet pixel (x + SourceXAtDevice0, row + SourceYAtDevice0):
 * the printable origin less the printer's calibration shift, so a positive shift moves
 * the print right/down. Actual samples the sheet 1:1; Fit scales the whole page (aspect
 * kept, nearest pixel) into the printable area less the full-bleed margin on every side,
 * centred on it.
 */
using System;

namespace Solvomex.Core.Raster;

public sealed class PagePlacer
{
    /// <summary>Where each device column and row takes its page pixel from.</summary>
    public sealed class Layout
    {
        /// <summary>Page column per device column, -1 = off the page (paper).</summary>
        internal readonly int[] Columns;
        readonly double _scale, _top;
        readonly int _height;

        internal Layout(int[] columns, double scale, double top, int height)
        {
            Columns = columns;
            _scale = scale;
            _top = top;
            _height = height;
        }

        /// <summary>Page row shown at sheet row <paramref name="sheetY"/>, -1 = off the page.</summary>
        internal int SourceRow(int sheetY)
        {
            int y = (int)Math.Floor((sheetY + 0.5 - _top) / _scale);
            return y >= 0 && y < _height ? y : -1;
        }
    }

    readonly PlacementSettings _placement;

    internal Halftone Halftone { get; }
    public int OutputRows { get; }
    public int WidthPx { get; }
    public int Stride { get; }
    public int SourceXAtDevice0 { get; }
    public int SourceYAtDevice0 { get; }

    public PagePlacer(Halftone halftone, PlacementSettings placement, PageGeometry geometry)
    {
        Halftone = halftone;
        _placement = placement;
        WidthPx = geometry.WidthPx;
        Stride = geometry.Stride;
        OutputRows = geometry.Rows;
        SourceXAtDevice0 = DeviceGrid.MmToPx(placement.PrintableLeftMm - placement.ShiftXMm);
        SourceYAtDevice0 = DeviceGrid.MmToPx(placement.PrintableTopMm - placement.ShiftYMm);
    }

    public Layout Plan(int pageWidthPx, int pageHeightPx, PlaceMode mode, double fullBleedMarginMm)
    {
        double scale = 1, left = 0, top = 0;
        if (mode == PlaceMode.Fit)
        {
            int m = DeviceGrid.MmToPx(fullBleedMarginMm);
            scale = Math.Min((WidthPx - 2.0 * m) / pageWidthPx, (OutputRows - 2.0 * m) / pageHeightPx);
            left = DeviceGrid.MmToPx(_placement.PrintableLeftMm) + (WidthPx - pageWidthPx * scale) / 2;
            top = DeviceGrid.MmToPx(_placement.PrintableTopMm) + (OutputRows - pageHeightPx * scale) / 2;
        }
        var columns = new int[WidthPx];
        for (int x = 0; x < WidthPx; x++)
        {
            int px = (int)Math.Floor((x + SourceXAtDevice0 + 0.5 - left) / scale);
            columns[x] = px >= 0 && px < pageWidthPx ? px : -1;
        }
        return new Layout(columns, scale, top, pageHeightPx);
    }

    /// <summary>Device row <paramref name="row"/> as 1-bit paper/dot bits (MSB first, 1 = paper);
    /// <paramref name="scratch"/> holds the placed gray row (at least <see cref="WidthPx"/> bytes).</summary>
    public void ProduceRow(byte[] pixels, int stride, Layout layout, int row, Span<byte> bits, byte[] scratch)
    {
        Place(pixels, stride, layout, row, scratch);
        Halftone.DitherRow(scratch, WidthPx, row, bits);
    }

    /// <summary>The gray values of device row <paramref name="row"/>, white off the page.</summary>
    internal void Place(byte[] pixels, int stride, Layout layout, int row, Span<byte> gray)
    {
        int y = layout.SourceRow(row + SourceYAtDevice0);
        int[] cols = layout.Columns;
        for (int x = 0; x < WidthPx; x++)
            gray[x] = y < 0 || cols[x] < 0 ? (byte)255 : pixels[y * stride + cols[x]];
    }
}

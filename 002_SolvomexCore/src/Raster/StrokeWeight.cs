/*
 * The darkness setting's stroke weight: each placed gray pixel moves towards the darkest
 * (darkness > 0, thicker strokes) or lightest (darkness < 0, thinner strokes) pixel of its
 * 3x3 neighbourhood by |darkness|/5, then the row is halftoned as PagePlacer.ProduceRow does.
 * Flat areas keep their tone; only edges move.
 */
using System;

namespace Solvomex.Core.Raster;

public sealed class StrokeWeight
{
    readonly PagePlacer _placer;
    readonly byte[] _pixels;
    readonly int _stride;
    readonly PagePlacer.Layout _layout;
    readonly int _darkness;
    readonly byte[][] _rows = { new byte[DeviceGrid.WidthPx], new byte[DeviceGrid.WidthPx], new byte[DeviceGrid.WidthPx] };
    readonly int[] _rowOf = { int.MinValue, int.MinValue, int.MinValue };
    readonly byte[] _band = new byte[DeviceGrid.WidthPx];
    readonly byte[] _out = new byte[DeviceGrid.WidthPx];

    public StrokeWeight(PagePlacer placer, byte[] pixels, int stride, PagePlacer.Layout layout, int darkness)
    {
        _placer = placer;
        _pixels = pixels;
        _stride = stride;
        _layout = layout;
        _darkness = darkness;
    }

    public void ProduceRow(int row, Span<byte> bits)
    {
        byte[] a = Placed(row - 1), b = Placed(row), c = Placed(row + 1);
        int w = _placer.WidthPx, k = Math.Abs(_darkness);
        bool thicken = _darkness > 0;
        for (int x = 0; x < w; x++)
            _band[x] = thicken ? Math.Min(a[x], Math.Min(b[x], c[x])) : Math.Max(a[x], Math.Max(b[x], c[x]));
        for (int x = 0; x < w; x++)
        {
            int e = _band[x];
            if (x > 0) e = thicken ? Math.Min(e, _band[x - 1]) : Math.Max(e, _band[x - 1]);
            if (x < w - 1) e = thicken ? Math.Min(e, _band[x + 1]) : Math.Max(e, _band[x + 1]);
            _out[x] = (byte)(b[x] + (e - b[x]) * k / 5);
        }
        _placer.Halftone.DitherRow(_out, w, row, bits);
    }

    /// <summary>Device row <paramref name="row"/> placed, kept for the two rows after it.</summary>
    byte[] Placed(int row)
    {
        int i = (row % 3 + 3) % 3;
        if (_rowOf[i] != row)
        {
            _placer.Place(_pixels, _stride, _layout, row, _rows[i]);
            _rowOf[i] = row;
        }
        return _rows[i];
    }
}

using Solvomex.Core.Raster;
using Solvomex.Core.Render;

namespace Solvomex.Core.Job;

/// <summary>One sheet, already in frame space, produced a raster row at a time.</summary>
/// <remarks>Rows are produced one at a time into a reused scratch buffer, so
/// <paramref name="page"/> must stay rendered for <see cref="Row"/> to be called.</remarks>
public sealed class SheetRaster
{
    public PagePlacer Placer { get; }
    readonly GrayPage _gp;
    readonly PagePlacer.Layout _layout;
    readonly StrokeWeight? _weight;
    readonly byte[] _scratch = new byte[4096 + 640];

    public SheetRaster(GrayPage page, PageGeometry geometry, Halftone halftone,
                       PlacementSettings placement, bool fullBleedFit, double fullBleedMarginMm)
    {
        _gp = page;
        Placer = new PagePlacer(halftone, placement, geometry);
        _layout = Placer.Plan(page.Width, page.Height,
                              JobText.ModeFor(page, fullBleedFit),
                              fullBleedMarginMm);
        _weight = halftone.Darkness == 0
                      ? null
                      : new StrokeWeight(Placer, page.Pixels, page.Stride, _layout, halftone.Darkness);
    }

    public int Rows => Placer.OutputRows;
    public int WidthPx => Placer.WidthPx;
    public int Stride => Placer.Stride;

    public void Row(int row, Span<byte> bits)
    {
        if (_weight is null)
            Placer.ProduceRow(_gp.Pixels, _gp.Stride, _layout, row, bits, _scratch);
        else
            _weight.ProduceRow(row, bits);
    }
}

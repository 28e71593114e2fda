using Solvomex.Core.Raster;
using Solvomex.Core.Render;

namespace Solvomex.Core.Job;

/// <summary>
/// One page, brought onto the paper sheet. A page that is the paper prints
/// at true size; any other page is fit onto the paper face: aspect
/// preserved, never cropped, centered on both axes on white.
/// </summary>
public static class SheetRender
{
    /// <returns>the grayscale page AND the printer COORDINATE CONTRACT for it.
    /// Every page crosses the boundary WITH its geometry; callers that say
    /// WHERE the ink meets paper must ask for the contract too.</returns>
    public static (GrayPage Gray, PageGeometry Geometry) Render(PdfiumDocument doc, int page,
        PhotoPaper? paper, PageTurn turn, bool antialiasText)
    {
        var (wPt, hPt) = doc.GetPageSizePt(page);
        var plan = SheetPlan.For(wPt, hPt, paper, turn);
        if (plan.Actual)
        {
            // actual size: one render
            var gray = doc.RenderGray(page, DeviceGrid.Dpi, antialiasText, plan.Rotate);
            return (gray, plan.Geometry);
        }
        // any other page renders at the scale that fits the sheet,
        // then is centered on a white sheet
        var dpi = Math.Max(1, (int)Math.Floor(DeviceGrid.Dpi * plan.Scale));
        var small = doc.RenderGray(page, dpi, antialiasText, plan.Rotate);
        var sw = (int)Math.Round(plan.SheetWPt / 72 * DeviceGrid.Dpi);
        var sh = (int)Math.Round(plan.SheetHPt / 72 * DeviceGrid.Dpi);
        var pixels = new byte[sw * sh];
        Array.Fill(pixels, (byte)255);
        var x = Math.Max(0, (sw - small.Width) / 2);
        var y = Math.Max(0, (sh - small.Height) / 2);
        var w = Math.Min(small.Width, sw);
        var h = Math.Min(small.Height, sh);
        for (var r = 0; r < h; r++)
            Buffer.BlockCopy(small.Pixels, r * small.Stride, pixels, (y + r) * sw + x, w);
        return (new GrayPage(sw, sh, sw, pixels), plan.Geometry);
    }
}

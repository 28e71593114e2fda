namespace Solvomex.Core.Job;

/// <summary>One sheet's darkness as it will print: 0 black through 255 white, row-major,
/// top-left first.</summary>
public sealed record SheetImage(
    int Width,
    int Height,
    byte[] Pixels,
    double SheetWidthMm,
    double SheetHeightMm,
    bool FullBleed = false)
{
    /* Box-average down so the image is at most maxHeight rows tall. */
    public SheetImage Shrink(int maxHeight)
    {
        int scale = Math.Max(1, (Height + maxHeight - 1) / maxHeight);
        if (scale == 1) return this;
        int w = (Width + scale - 1) / scale, h = (Height + scale - 1) / scale;
        var outp = new byte[w * h];
        for (int oy = 0; oy < h; oy++)
        for (int ox = 0; ox < w; ox++)
        {
            int sum = 0, n = 0;
            for (int y = oy * scale; y < Math.Min(Height, oy * scale + scale); y++)
            for (int x = ox * scale; x < Math.Min(Width, ox * scale + scale); x++)
            {
                sum += Pixels[y * Width + x];
                n++;
            }
            outp[oy * w + ox] = (byte)((sum + n / 2) / n);
        }
        return new SheetImage(w, h, outp, SheetWidthMm, SheetHeightMm, FullBleed);
    }
}

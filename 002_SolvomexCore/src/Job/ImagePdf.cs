using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Solvomex.Core.Job;

/// <summary>Grayscale image, one byte per pixel, rows from the top.</summary>
public sealed record GrayImage(int Width, int Height, byte[] Pixels);

/// <summary>Builds a PDF with one grayscale, Flate-compressed image per page.</summary>
public static class ImagePdf
{
    /// <summary>Margin around each image, in millimetres.</summary>
    public const double MarginMm = 5;

    /// <summary>Fits an image into a box, keeping its aspect ratio, centred. Auto rotates when the
    /// orientations of image and box differ; Portrait and Landscape force the choice.
    /// Returns the placement; throws when a size is not positive.</summary>
    public static (bool rotated, double x, double y, double w, double h) Fit(
        int iw, int ih, double boxX, double boxY, double boxW, double boxH,
        PageTurn turn = PageTurn.Auto)
    {
        if (iw <= 0 || ih <= 0 || boxW <= 0 || boxH <= 0) throw new ArgumentOutOfRangeException(nameof(iw));
        var rotated = turn switch
        {
            PageTurn.Portrait => false,
            PageTurn.Landscape => true,
            _ => iw > ih != boxW > boxH && iw != ih,
        };
        var (fw, fh) = rotated ? (ih, iw) : (iw, ih);
        double scale = Math.Min(boxW / fw, boxH / fh);
        double w = fw * scale, h = fh * scale;
        return (rotated, boxX + (boxW - w) / 2, boxY + (boxH - h) / 2, w, h);
    }

    /// <summary>One page per image, sized to the paper. Throws when an image has fewer than
    /// Width * Height pixels.</summary>
    public static byte[] Build(IReadOnlyList<GrayImage> images, PhotoPaper paper,
        PageTurn turn = PageTurn.Auto, CompressionLevel level = CompressionLevel.Optimal)
    {
        if (images.Count == 0) throw new ArgumentException("no pictures", nameof(images));
        var ms = new System.IO.MemoryStream();
        var offsets = new List<long>();
        void W(string s)
        {
            var b = Encoding.ASCII.GetBytes(s);
            ms.Write(b, 0, b.Length);
        }
        void Begin(int n) { while (offsets.Count < n) offsets.Add(0); offsets[n - 1] = ms.Position; W($"{n} 0 obj\n"); }

        W("%PDF-1.4\n");
        ms.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }); // binary marker comment
        int n = images.Count;
        int Pg(int i) => 3 + 3 * i;
        int Content(int i) => 4 + 3 * i;
        int Img(int i) => 5 + 3 * i;

        Begin(1); W("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Begin(2); W($"<< /Type /Pages /Count {n} /Kids [" + string.Join(" ", Enumerable.Range(0, n).Select(i => $"{Pg(i)} 0 R")) + "] >>\nendobj\n");

        double m = MarginMm / 25.4 * 72.0;
        for (int i = 0; i < n; i++)
        {
            var im = images[i];
            if (im.Width <= 0 || im.Height <= 0 || im.Pixels.Length < im.Width * im.Height)
                throw new ArgumentException($"picture {i + 1} is not {im.Width} x {im.Height} gray pixels");
            var (rotated, x, y, w, h) = Fit(im.Width, im.Height, m, m, paper.WidthPt - 2 * m, paper.HeightPt - 2 * m, turn);
            // A rotated image is turned a quarter turn to fill the fitted box.
            string place = rotated
                ? $"0 {Sc(-h)} {Sc(w)} 0 {Sc(x)} {Sc(y + h)}"
                : $"{Sc(w)} 0 0 {Sc(h)} {Sc(x)} {Sc(y)}";
            string content = $"q {place} cm /Im0 Do Q\n";

            Begin(Pg(i)); W($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Sc(paper.WidthPt)} {Sc(paper.HeightPt)}] /Resources << /XObject << /Im0 {Img(i)} 0 R >> >> /Contents {Content(i)} 0 R >>\nendobj\n");
            Begin(Content(i)); W($"<< /Length {content.Length} >>\nstream\n{content}endstream\nendobj\n");

            byte[] img;
            using (var f = new System.IO.MemoryStream())
            {
                using (var z = new ZLibStream(f, level, leaveOpen: true))
                    z.Write(im.Pixels, 0, im.Width * im.Height); // FlateDecode expects a zlib stream
                img = f.ToArray();
            }
            Begin(Img(i)); W($"<< /Type /XObject /Subtype /Image /Width {im.Width} /Height {im.Height} /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode /Length {img.Length} >>\nstream\n");
            ms.Write(img, 0, img.Length);
            W("\nendstream\nendobj\n");
        }

        long xref = ms.Position;
        int total = offsets.Count + 1;
        W($"xref\n0 {total}\n0000000000 65535 f \n");
        foreach (long o in offsets) W(o.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        W($"trailer\n<< /Size {total} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }

    internal static string Sc(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

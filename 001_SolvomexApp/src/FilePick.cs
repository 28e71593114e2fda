/*
 * What was picked for Print a file: one PDF, one Word or Excel file (converted by the App before it
 * gets here), or one or more pictures. Read sorts the files and says when they cannot be printed;
 * BuildPdf turns the pictures into gray pages on the chosen paper through ImagePdf.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Solvomex.Core.Job;
using Solvomex.Core.Office;
using Solvomex.Core.Render;
using Solvomex.Core.Service;

namespace Solvomex.App;

public sealed class FilePick
{
    static readonly string[] PictureExt = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>The name the job is shown under.</summary>
    public string Name { get; set; } = "";
    public string[] Files { get; init; } = [];
    /// <summary>A lang.ini key saying why nothing can be printed; null when the pick is printable.</summary>
    public string? Error { get; set; }
    /// <summary>The conversion an Office file came from, so it can be laid out again (set by the App).</summary>
    public OfficeSession? Office { get; set; }
    public OfficeLayoutInfo? OfficeInfo { get; set; }

    /// <summary>The PDF's bytes when a PDF was picked (an Office file arrives as its PDF).</summary>
    public byte[]? Pdf { get; private set; }
    /// <summary>Pages of the PDF, or the number of pictures.</summary>
    public int Pages { get; private set; }

    public bool IsPdf => Pdf is not null;
    public bool IsOffice => Office is not null;

    public static FilePick Read(string[] files)
    {
        var pick = new FilePick { Name = files.Length == 1 ? Path.GetFileName(files[0]) : string.Join(", ", files.Select(Path.GetFileName)), Files = files };
        try
        {
            if (files.Length == 1 && Path.GetExtension(files[0]).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var bytes = File.ReadAllBytes(files[0]);
                using (var doc = new PdfiumDocument(bytes)) pick.Pages = doc.PageCount;
                pick.Pdf = bytes;
            }
            else if (files.Length > 0 && files.All(f => PictureExt.Contains(Path.GetExtension(f).ToLowerInvariant())))
            {
                foreach (var f in files) _ = Frame(f).PixelWidth;     // each one must at least open
                pick.Pages = files.Length;
            }
            else
                pick.Error = files.Any(OfficeDoc.IsOffice) ? "file.office.one" : "file.mixed";
            if (pick.Error is null && pick.Pages < 1) pick.Error = "file.unreadable";
        }
        catch (Exception e)
        {
            Log.Warn($"print a file: {pick.Name}: {e.Message}");
            pick.Error = "file.unreadable";
        }
        return pick;
    }

    /// <summary>The pictures as a PDF, one page each, on the paper and turned as asked.</summary>
    public byte[] BuildPdf(PhotoPaper paper, PageTurn turn) => ImagePdf.Build(Files.Select(Gray).ToList(), paper, turn);

    static BitmapSource Frame(string file)
    {
        using var s = File.OpenRead(file);
        return BitmapDecoder.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
    }

    static GrayImage Gray(string file)
    {
        var gray = new FormatConvertedBitmap(Frame(file), PixelFormats.Gray8, null, 0);
        var px = new byte[gray.PixelWidth * gray.PixelHeight];
        gray.CopyPixels(px, gray.PixelWidth, 0);
        return new GrayImage(gray.PixelWidth, gray.PixelHeight, px);
    }
}

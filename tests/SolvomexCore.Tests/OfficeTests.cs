/*
 * Runs real LibreOffice conversions through OfficeConverter and checks the PDFs by rendering them
 * with PdfiumDocument and looking for dark pixels where text should or should not be. The
 * constructor makes SOLVOMEX_LIBREOFFICE point at a folder with program/soffice.exe, linking an
 * installed soffice there when needed. It also gives each test its own LibreOffice profile, and
 * Dispose hands the temp folder to OfficeConverter.CleanUp. ImagePdfTests checks ImagePdf.Build
 * alone, without LibreOffice, and shares only the Dark helper.
 */
using System.IO.Compression;
using System.Text;
using Solvomex.Core.Job;
using Solvomex.Core.Office;
using Solvomex.Core.Render;
using Xunit;

namespace Solvomex.Core.Tests;

/// <summary>"Print a file" for Word and Excel files: LibreOffice run for real, the way App.PrepareOfficeAsync runs it.</summary>
public class OfficeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and profile.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("office-").FullName;

    public OfficeTests()
    {
        // The program starts <SOLVOMEX_LIBREOFFICE>/program/soffice.exe: here a folder whose soffice.exe is Debian's soffice.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SOLVOMEX_LIBREOFFICE")) || !OfficeConverter.Available)
        {
            // Splits PATH on ':', the separator off Windows, and takes the first folder that holds
            // a soffice file. If none is found, the throw fails every test in the class during
            // construction.
            var soffice = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
                .Select(d => Path.Combine(d, "soffice")).FirstOrDefault(File.Exists)
                ?? throw new InvalidOperationException("LibreOffice is not installed: no soffice on PATH (apt-get install libreoffice-writer-nogui libreoffice-calc-nogui)");
            // A fixed folder under the temp path, reused across runs and instances.
            var lo = Path.Combine(Path.GetTempPath(), "solvomex-tests-libreoffice");
            var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(lo, "program")).FullName, "soffice.exe");
            // The old link is removed first because CreateSymbolicLink fails when the path already
            // exists.
            File.Delete(exe);
            File.CreateSymbolicLink(exe, soffice);
            // Process-wide, so OfficeConverter finds the link. Later instances skip this block
            // unless the variable is empty or OfficeConverter.Available is false.
            Environment.SetEnvironmentVariable("SOLVOMEX_LIBREOFFICE", lo);
        }
        // A profile of the test's own. Off Windows the profile URL ends in an encoded backslash ("profile%5C"),
        // so LibreOffice keeps its profile in "profile\": linked to the folder the macro is written into.
        OfficeConverter.ProfileDir = Path.Combine(_dir, "profile");
        // The link below is the folder path plus a literal backslash, which off Windows is just
        // one more character in a file name.
        Directory.CreateDirectory(OfficeConverter.ProfileDir);
        if (!OperatingSystem.IsWindows())
            File.CreateSymbolicLink(OfficeConverter.ProfileDir + "\\", OfficeConverter.ProfileDir);
    }

    public void Dispose() => OfficeConverter.CleanUp(_dir);

    /// <summary>A two-page Word document: a large "HELLO" at the top of page one, a page break, "TWO".</summary>
    string Docx()
    {
        // Writes the smallest package the document needs: content types, the root relationships
        // and the document part.
        var path = Path.Combine(_dir, "letter.docx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Put(string name, string xml)
        {
            // UTF8Encoding(false) writes the XML without a byte order mark.
            using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            w.Write(xml);
        }
        Put("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        Put("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        // w:sz counts half-points, so 96 gives a 48 pt HELLO. The page break sits before TWO,
        // which is why the docx case expects two PDF pages.
        Put("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
            + "<w:p><w:r><w:rPr><w:b/><w:sz w:val=\"96\"/></w:rPr><w:t>HELLO</w:t></w:r></w:p>"
            + "<w:p><w:r><w:br w:type=\"page\"/><w:t>TWO</w:t></w:r></w:p></w:body></w:document>");
        return path;
    }

    /// <summary>
    /// WaitAsync caps each layout at five minutes, so a hung LibreOffice throws TimeoutException
    /// instead of hanging the run. The token still goes to LayoutAsync itself.
    /// </summary>
    static async Task<OfficeConverter.Result> Layout(OfficeSession s, CancellationToken ct = default) =>
        await s.LayoutAsync(OfficeOptions.Default, ct).WaitAsync(TimeSpan.FromMinutes(5));

    /// <summary>
    /// Coordinates are fractions of the page, with the end exclusive. On a page 595 pixels wide, x
    /// from 0.2 to 0.3 scans columns 119 to 177. It returns on the first pixel darker than 128 of
    /// 255, and rows are indexed by Stride, not Width.
    /// </summary>
    internal static bool Dark(GrayPage p, double x0, double y0, double x1, double y1)
    {
        for (int y = (int)(y0 * p.Height); y < (int)(y1 * p.Height); y++)
            for (int x = (int)(x0 * p.Width); x < (int)(x1 * p.Width); x++)
                if (p.Pixels[y * p.Stride + x] < 128) return true;
        return false;
    }

    [Theory]
    [InlineData("docx")]
    [InlineData("csv")]
    public async Task OfficeFileBecomesPdfWithItsText(string kind)
    {
        // The CSV is two rows of plain text, so HELLO is its first cell, just as it opens the
        // docx.
        string file = kind == "docx" ? Docx() : Path.Combine(_dir, "stock.csv");
        if (kind == "csv") File.WriteAllText(file, "HELLO,WORLD\n12345,67890\n");

        // Opening can fail with openError as the reason, which becomes the assertion message.
        using var session = OfficeConverter.Shared.Open(file, out var openError);
        Assert.True(session != null, openError);
        var r = await Layout(session!);
        Assert.True(r.Pdf != null, r.ErrorKey);

        using var pdf = new PdfiumDocument(File.ReadAllBytes(r.Pdf!));
        Assert.Equal(kind == "docx" ? 2 : 1, pdf.PageCount);
        // Page 0 is rendered at 72 dpi, one pixel per point.
        var page = pdf.RenderGray(0, 72);
        // The band from 3% to 20% of the height, across the left 40% of the width, must hold the
        // first text.
        Assert.True(Dark(page, 0, 0.03, 0.4, 0.2), "no text at the top left of page 1");
        // For both kinds, the middle right of the page must stay blank.
        Assert.False(Dark(page, 0.55, 0.45, 0.95, 0.85), "marks where the page should be empty");

        if (kind == "csv")
        {
            // A CSV lays out as Calc with a single sheet named "document" spanning one page.
            var info = Assert.IsType<OfficeLayoutInfo>(r.Info);
            var sheet = Assert.Single(info.Sheets!);
            Assert.Equal((OfficeKind.Calc, "document", 1), (info.Kind, sheet.Name, sheet.Pages));
            // PageSheets with no selection must map the PDF's pages rather than return null.
            Assert.NotNull(info.PageSheets(null, pdf.PageCount));
        }
    }

    [Fact]
    public async Task UnreadableFileEndsWithItsKey()
    {
        string file = Path.Combine(_dir, "broken.xlsx");
        // The file begins with the ZIP local file header signature, so opening it succeeds
        // (asserted below), and only the layout finds it is not a workbook.
        File.WriteAllBytes(file, Encoding.ASCII.GetBytes("PK\x03\x04 not a workbook"));
        using var session = OfficeConverter.Shared.Open(file, out var openError);
        Assert.True(session != null, openError);
        var r = await Layout(session!);
        // A failed conversion must not be reported as canceled.
        Assert.Equal((null, "file.office.failed", false), (r.Pdf, r.ErrorKey, r.Canceled));
    }

    [Fact]
    public async Task CanceledConversionStopsLibreOffice()
    {
        using var session = OfficeConverter.Shared.Open(Docx(), out _);
        // Cancellation fires after 500 ms, well before Layout's five-minute cap.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var r = await Layout(session!, cts.Token);
        Assert.True(r.Canceled);
        // soffice starts soffice.bin under it: nothing started on this profile may be left running.
        var profile = OfficeDoc.ProfileUrl(OfficeConverter.ProfileDir);
        // Only numeric /proc entries are processes. A process that exits between listing and
        // reading throws IOException on cmdline and is counted as gone.
        IEnumerable<string> Left() => Directory.EnumerateDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _))
            .Where(d => { try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(profile); } catch (IOException) { return false; } });
        // A killed process may take a moment to leave /proc.
        for (var i = 0; i < 50 && Left().Any(); i++) await Task.Delay(100);
        Assert.Empty(Left());
    }
}

/// <summary>"Print a file" for pictures: the gray image made into a PDF page.</summary>
public class ImagePdfTests
{
    [Fact]
    public void PictureBecomesOnePagePdfWithItsDarkAreaInPlace()
    {
        // 200 x 300 white, the top left 100 x 100 black: on A4 it fills the height, top left stays top left.
        var px = new byte[200 * 300];
        // White is 255; the loop below blacks out the first 100 bytes of each of the first 100
        // rows.
        Array.Fill(px, (byte)255);
        for (int y = 0; y < 100; y++) Array.Fill(px, (byte)0, y * 200, 100);

        // Build takes a list of images and a paper size, and this list has one image.
        using var pdf = new PdfiumDocument(ImagePdf.Build([new GrayImage(200, 300, px)], PhotoPaper.A4));
        Assert.Equal(1, pdf.PageCount);
        var page = pdf.RenderGray(0, 72);
        // Filling A4's 297 mm height makes the picture about 198 mm wide. Its black block, half
        // the width by a third of the height, covers 0.2 to 0.3 across and 0.1 to 0.2 down
        // wherever the spare 12 mm of width goes. A vertical flip would move it to 0.8 to 0.9
        // down; a mirror would move it to the right half.
        Assert.True(OfficeTests.Dark(page, 0.2, 0.1, 0.3, 0.2), "the dark area is not at the top left");
        Assert.False(OfficeTests.Dark(page, 0.2, 0.8, 0.3, 0.9), "dark at the bottom left: the picture is upside down");
        Assert.False(OfficeTests.Dark(page, 0.7, 0.1, 0.8, 0.2), "dark at the top right: the picture is mirrored");
    }

    [Fact]
    public void LandscapePictureTurnedOnPortraitPaperKeepsItsProportions()
    {
        // 600 x 400 white with a black 200 x 200 square in the middle: turned on A4, the square stays square.
        var px = new byte[600 * 400];
        Array.Fill(px, (byte)255);
        // Rows 100 to 299 and columns 200 to 399: the square sits exactly in the middle.
        for (int y = 100; y < 300; y++) Array.Fill(px, (byte)0, y * 600 + 200, 200);

        using var pdf = new PdfiumDocument(ImagePdf.Build([new GrayImage(600, 400, px)], PhotoPaper.A4));
        var page = pdf.RenderGray(0, 72);
        // The bounds start inverted, so the first dark pixel sets all four and right stays -1 if
        // there is none.
        int left = page.Width, right = -1, top = page.Height, bottom = -1;
        for (int y = 0; y < page.Height; y++)
            for (int x = 0; x < page.Width; x++)
                if (page.Pixels[y * page.Stride + x] < 128)
                    (left, right, top, bottom) = (Math.Min(left, x), Math.Max(right, x), Math.Min(top, y), Math.Max(bottom, y));
        Assert.True(right > left, "no square on the page");
        // The square's width and height in pixels may differ by at most 2, so a turn that
        // stretched one axis fails.
        Assert.InRange((right - left) - (bottom - top), -2, 2);
    }
}

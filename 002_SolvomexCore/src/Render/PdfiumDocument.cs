/*
 * Opens a PDF held in memory with PDFium through P/Invoke and renders single pages as 8-bit
 * grayscale rasters. The constructor pins the caller's byte array and keeps it pinned until
 * Dispose, so the loaded document can keep reading from that memory. All native calls, including
 * the one-time library initialisation, run inside a single static lock shared by every instance.
 * Each method loads a page, measures or renders it and closes it again, so no page handle outlives
 * a call. PDFium failures surface as PdfiumException carrying the library's last error code.
 */
using System.Runtime.InteropServices;

namespace Solvomex.Core.Render;

/// <summary>A PDFium failure, with PDFium's own error code.</summary>
public sealed class PdfiumException : System.Exception
{
    public uint Code { get; }

    /// <summary>
    /// The message is the description of the code plus any context in parentheses. For example,
    /// code 6 with "page 3" gives "pdfium: page not found or content error (page 3)".
    /// </summary>
    public PdfiumException(uint code, string? what = null)
        : base(Describe(code) + (what is null ? "" : $" ({what})"))
    {
        Code = code;
    }

    private static string Describe(uint code)
    {
        // Codes outside 0 to 6 fall through to a generic message that includes the number.
        return code switch
        {
            0 => "pdfium: unknown failure",
            1 => "pdfium: unknown error",
            2 => "pdfium: file not found or could not be opened",
            3 => "pdfium: not a PDF or file is corrupt",
            4 => "pdfium: password required or incorrect",
            5 => "pdfium: unsupported security scheme",
            6 => "pdfium: page not found or content error",
            _ => $"pdfium: error {code}",
        };
    }
}

/// <summary>
/// A PDF document opened from memory through PDFium, reached by direct P/Invoke. Every
/// call into the library is made under <see cref="Gate"/>. Callers check
/// <see cref="IsAvailable"/> before using it.
/// </summary>
public sealed class PdfiumDocument : System.IDisposable
{
    /// <summary>True when the PDFium library that <see cref="PdfiumDocument"/> needs can be loaded.</summary>
    public static bool IsAvailable()
    {
        // Any exception thrown while probing counts as unavailable, the same as a failed load.
        try
        {
            return NativeLibrary.TryLoad("pdfium", typeof(PdfiumDocument).Assembly, null, out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// One lock serialises native access across all documents, and s_init is read and written only
    /// while it is held.
    /// </summary>
    private static readonly object Gate = new();
    private static bool s_init;

    private System.Runtime.InteropServices.GCHandle _pin;
    private nint _doc;
    private bool _disposed;

    public int PageCount { get; }

    public PdfiumDocument(byte[] pdf, string? password = null)
    {
        if (pdf is null || pdf.Length == 0)
        {
            throw new System.ArgumentException("empty PDF", nameof(pdf));
        }

        // Initialisation and loading share the lock, so two documents opened at once cannot both
        // initialise the library.
        lock (Gate)
        {
            EnsureInit();

            // The library reads the buffer for the life of the document.
            _pin = System.Runtime.InteropServices.GCHandle.Alloc(pdf, System.Runtime.InteropServices.GCHandleType.Pinned);
            _doc = Native.FPDF_LoadMemDocument(_pin.AddrOfPinnedObject(), pdf.Length, password);
            // A failed constructor never reaches Dispose, so the pin has to be released here
            // before throwing.
            if (_doc == System.IntPtr.Zero)
            {
                var err = Native.FPDF_GetLastError();
                _pin.Free();
                throw new PdfiumException(err);
            }

            // The page count is read once at load time and not refreshed afterwards.
            PageCount = Native.FPDF_GetPageCount(_doc);
        }
    }

    /// <summary>MediaBox in points.</summary>
    public (double WidthPt, double HeightPt) GetPageSizePt(int index)
    {
        ThrowIfDisposed();
        lock (Gate)
        {
            // A bad index yields a zero handle, which is reported with the index in the message.
            var page = Native.FPDF_LoadPage(_doc, index);
            if (page == System.IntPtr.Zero)
            {
                throw new PdfiumException(Native.FPDF_GetLastError(), $"page {index}");
            }

            try
            {
                // Sizes come back in points, 1/72 inch. The page is closed in finally even if a
                // read throws.
                return (Native.FPDF_GetPageWidthF(page), Native.FPDF_GetPageHeightF(page));
            }
            finally
            {
                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// One 8-bit grayscale page at <paramref name="dpi"/>, white behind it.
    /// <para>
    /// <paramref name="rotate"/> <c>null</c> turns the page a quarter when it's wider than
    /// it is tall; <c>false</c>/<c>true</c> force it.
    /// </para>
    /// <para>
    /// Renders with PDFium's own <c>FPDF_GRAYSCALE</c>. Unless <paramref name="antialiasText"/>
    /// is set, text and path smoothing are turned off.
    /// </para>
    /// </summary>
    public GrayPage RenderGray(int index, int dpi, bool antialiasText = false, bool? rotate = null)
    {
        ThrowIfDisposed();
        if (dpi <= 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(dpi));
        }

        lock (Gate)
        {
            var page = Native.FPDF_LoadPage(_doc, index);
            if (page == System.IntPtr.Zero)
            {
                throw new PdfiumException(Native.FPDF_GetLastError(), $"page {index}");
            }

            try
            {
                var wPt = Native.FPDF_GetPageWidthF(page);
                var hPt = Native.FPDF_GetPageHeightF(page);

                // A landscape page is turned a quarter unless told otherwise.
                var rotateTurn = rotate ?? wPt > hPt;
                // Points are converted to pixels at the given dpi. For example, 612x792 pt at 300
                // dpi gives 2550x3300 px. Max(1, ...) keeps at least one pixel for very small
                // pages.
                var wPx = System.Math.Max(1, (int)System.Math.Round(wPt / 72.0 * dpi));
                var hPx = System.Math.Max(1, (int)System.Math.Round(hPt / 72.0 * dpi));

                // The page as it's drawn - the width is what the raster has to be wide
                // to include, whichever way it's turned.
                var w = rotateTurn ? hPx : wPx;
                // A quarter turn swaps the axes. A 792x612 pt page at 300 dpi measures 3300x2550
                // px, so the turned raster is 2550 wide and 3300 tall.
                var h = rotateTurn ? wPx : hPx;
                var stride = w; // GRAY: 1 byte per pixel, no row padding needed

                // checked makes an oversized raster throw OverflowException instead of wrapping to
                // a wrong length.
                var pixels = new byte[checked(stride * h)];
                // PDFium writes straight into this managed array, so it stays pinned until the
                // bitmap is destroyed. The inner finally runs before the outer one, which keeps
                // that order.
                var pin = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    var bmp = Native.FPDFBitmap_CreateEx(w, h, Native.FPDFBitmap_Gray, pin.AddrOfPinnedObject(), stride);
                    if (bmp == System.IntPtr.Zero)
                    {
                        // No PDFium error code is read here, so code 0 stands for the failure.
                        throw new PdfiumException(0, "bitmap");
                    }

                    try
                    {
                        // The raster is filled white first, so areas the page leaves unpainted
                        // come out white.
                        Native.FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFFu);
                        var flags = Native.FPDF_ANNOT
                            | Native.FPDF_PRINTING
                            | Native.FPDF_GRAYSCALE;
                        if (!antialiasText)
                        {
                            flags |= Native.FPDF_RENDER_NO_SMOOTHTEXT
                                | Native.FPDF_RENDER_NO_SMOOTHPATH;
                        }

                        // A rotate value of 1 asks PDFium for a quarter turn. w and h already hold
                        // the swapped size.
                        Native.FPDF_RenderPageBitmap(bmp, page, 0, 0, w, h, rotateTurn ? 1 : 0, flags);
                    }
                    finally
                    {
                        Native.FPDFBitmap_Destroy(bmp);
                    }
                }
                finally
                {
                    pin.Free();
                }

                // By this point the array is unpinned and the bitmap destroyed, so the returned
                // page owns the only reference PDFium had.
                return new GrayPage(w, h, stride, pixels) { Rotated = rotateTurn };
            }
            finally
            {
                Native.FPDF_ClosePage(page);
            }
        }
    }

    private static void EnsureInit()
    {
        // Only called while Gate is held, which makes the unsynchronised flag check sufficient.
        if (s_init)
        {
            return;
        }

        Native.FPDF_InitLibrary();
        s_init = true;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new System.ObjectDisposedException(nameof(PdfiumDocument));
        }
    }

    public void Dispose()
    {
        // Repeat calls return early. Because _disposed is set before the lock, later calls are
        // refused by ThrowIfDisposed.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        lock (Gate)
        {
            if (_doc != System.IntPtr.Zero)
            {
                Native.FPDF_CloseDocument(_doc);
                _doc = System.IntPtr.Zero;
            }

            // FPDF_DestroyLibrary is left out: other documents share this library instance.
        }

        // The pin is freed only after the document is closed, because the document reads the
        // buffer until then.
        if (_pin.IsAllocated)
        {
            _pin.Free();
        }
    }

    private static class Native
    {
        private const string Lib = "pdfium";

        public const int FPDFBitmap_Gray = 1;
        public const int FPDF_ANNOT = 0x01;
        public const int FPDF_PRINTING = 0x800;
        public const int FPDF_RENDER_NO_SMOOTHTEXT = 0x1000;
        public const int FPDF_RENDER_NO_SMOOTHPATH = 0x4000;
        public const int FPDF_GRAYSCALE = 0x08;

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_InitLibrary();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_DestroyLibrary();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint FPDF_LoadMemDocument(nint data, int size, [MarshalAs(UnmanagedType.LPStr)] string? password);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint FPDF_GetLastError();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FPDF_GetPageCount(nint doc);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint FPDF_LoadPage(nint doc, int index);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern float FPDF_GetPageWidthF(nint page);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern float FPDF_GetPageHeightF(nint page);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_ClosePage(nint page);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_CloseDocument(nint doc);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDFBitmap_Destroy(nint bitmap);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    }
}

// A stand-in for the printer's page decoder, for tests: turns the page data of one NPL page (a zlib
// stream of line records: repeat count, for enc 3 a reference byte, then a PackBits-coded line) into
// a 1-bit image, and saves/loads it as a PBM (P4) file, where a set bit is black.
using System.IO.Compression;
using System.Text;
using Solvomex.Core.Npl;

namespace PrinterStandIn;

public sealed class PageImage
{
    public int Width { get; }
    public int Height { get; }
    public int Stride => (Width + 7) / 8;
    private readonly byte[] _bits;   // rows of Stride bytes, MSB first, 1 = black (PBM order)

    private PageImage(int width, int height, byte[] bits) { Width = width; Height = height; _bits = bits; }

    public bool IsBlack(int x, int y) => (_bits[y * Stride + x / 8] & (0x80 >> (x & 7))) != 0;

    /// <summary>The share of black pixels in a box (clipped to the image), 0..1.</summary>
    public double BlackShare(int x0, int y0, int w, int h)
    {
        int black = 0, all = 0;
        for (var y = Math.Max(0, y0); y < Math.Min(Height, y0 + h); y++)
            for (var x = Math.Max(0, x0); x < Math.Min(Width, x0 + w); x++, all++)
                if (IsBlack(x, y)) black++;
        return all == 0 ? 0 : (double)black / all;
    }

    /// <summary>Decodes a page as PAGE_BEGIN announced it. Throws InvalidDataException on data
    /// that does not make exactly that page.</summary>
    public static PageImage Decode(int widthPx, int rows, byte enc, int codedLength, byte[] zlib)
    {
        if (enc is not (NplSpec.EncZlib or NplSpec.EncV32Zlib))
            throw new InvalidDataException($"page encoding {enc} is not one this printer takes");
        var raw = new MemoryStream();
        using (var z = new ZLibStream(new MemoryStream(zlib), CompressionMode.Decompress)) z.CopyTo(raw);
        if (raw.Length != codedLength)
            throw new InvalidDataException($"page data is {raw.Length} bytes, PAGE_BEGIN said {codedLength}");
        var src = raw.GetBuffer();
        int bpl = (widthPx + 7) / 8, at = 0, row = 0;
        var plane = new byte[rows * bpl];   // device bits: 1 = paper, 0 = dot
        var line = new byte[bpl];
        while (row < rows)
        {
            if (at >= raw.Length) throw new InvalidDataException($"page data ends at row {row} of {rows}");
            int count = src[at++] + 1;
            int reference = enc == NplSpec.EncV32Zlib ? src[at++] : 0;
            at = UnpackBits(src, at, (int)raw.Length, line);
            if (reference == NplSpec.V32Span)
            {
                if (row < NplSpec.V32Span) throw new InvalidDataException($"row {row} refers to a row above the page");
                for (var i = 0; i < bpl; i++) line[i] ^= plane[(row - NplSpec.V32Span) * bpl + i];
            }
            else if (reference != 0) throw new InvalidDataException($"row {row}: unknown reference {reference}");
            if (row + count > rows) throw new InvalidDataException($"page data runs past row {rows}");
            for (var k = 0; k < count; k++) line.CopyTo(plane, (row + k) * bpl);
            row += count;
        }
        if (at != raw.Length) throw new InvalidDataException("page data goes on after the last row");
        for (var i = 0; i < plane.Length; i++) plane[i] = (byte)~plane[i];
        return new PageImage(widthPx, rows, plane);
    }

    // PackBits: n < 128 repeats the next byte n+1 times, n > 128 copies 257-n bytes, 128 is nothing.
    private static int UnpackBits(byte[] src, int at, int end, byte[] dst)
    {
        int o = 0;
        while (o < dst.Length)
        {
            if (at >= end) throw new InvalidDataException("a line ends early");
            int n = src[at++];
            if (n == 128) continue;
            int len = n < 128 ? n + 1 : 257 - n;
            if (o + len > dst.Length || at + (n < 128 ? 1 : len) > end)
                throw new InvalidDataException("a line runs past its length");
            if (n < 128) { Array.Fill(dst, src[at++], o, len); }
            else { Buffer.BlockCopy(src, at, dst, o, len); at += len; }
            o += len;
        }
        return at;
    }

    public void Save(string path)
    {
        using var f = File.Create(path);
        f.Write(Encoding.ASCII.GetBytes($"P4\n{Width} {Height}\n"));
        f.Write(_bits);
    }

    public static PageImage Load(string path)
    {
        var b = File.ReadAllBytes(path);
        int at = 0;
        string Token()
        {
            while (char.IsWhiteSpace((char)b[at]) || b[at] == '#')
                if (b[at] == '#') while (b[at] != '\n') at++; else at++;
            var s = at;
            while (!char.IsWhiteSpace((char)b[at])) at++;
            return Encoding.ASCII.GetString(b, s, at - s);
        }
        if (Token() != "P4") throw new InvalidDataException(path + " is not a PBM (P4) file");
        int w = int.Parse(Token()), h = int.Parse(Token());
        at++;   // the one whitespace byte before the bits
        return new PageImage(w, h, b.AsSpan(at, (w + 7) / 8 * h).ToArray());
    }
}

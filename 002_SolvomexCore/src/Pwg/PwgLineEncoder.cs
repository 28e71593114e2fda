namespace Solvomex.Core.Pwg;

/// <summary>
/// The PackBits coding of one raster line, as PWG raster codes its lines (without the line-repeat
/// byte, which the caller writes): a control byte n of 0..127 repeats the next byte n+1 times, and
/// 129..255 takes the next 257-n bytes (2..128) as they are.
/// </summary>
public static class PwgLineEncoder
{
    /// <summary>The longest a coded line of this length can get: one control byte per 128 literals.</summary>
    public static int MaxEncodedLength(int bytesPerLine) => bytesPerLine + (bytesPerLine + 127) / 128;

    /// <summary>Codes <paramref name="line"/> into <paramref name="dst"/> and returns the bytes written.</summary>
    public static int Encode(ReadOnlySpan<byte> line, Span<byte> dst)
    {
        int i = 0, o = 0;
        while (i < line.Length)
        {
            int run = 1;
            while (i + run < line.Length && run < 128 && line[i + run] == line[i]) run++;
            if (run > 1)
            {
                dst[o++] = (byte)(run - 1);
                dst[o++] = line[i];
                i += run;
                continue;
            }
            // Literals until three equal bytes start a run, at most 128; a lone byte is a run of one.
            int start = i++;
            while (i < line.Length && i - start < 128
                   && !(i + 2 < line.Length && line[i] == line[i + 1] && line[i] == line[i + 2])) i++;
            int n = i - start;
            dst[o++] = n == 1 ? (byte)0 : (byte)(257 - n);
            line.Slice(start, n).CopyTo(dst[o..]);
            o += n;
        }
        return o;
    }
}

namespace Solvomex.Core.Npl;

/// <summary>One zlib-compressed page as carried in an NPL RstF variable block: its width in pixels,
/// row count, coded length, the compressed bytes and the encoding in use (Enc, 1 by default).</summary>
public sealed record NplPage(int WidthPx, int Rows, int CodedLength, byte[] Zlib, byte Enc = 1);

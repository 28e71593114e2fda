using System;

namespace Solvomex.Core.Render;

public sealed class GrayPage
{
    /// <summary>The page as given.</summary>
    public int Width { get; }

    public int Height { get; }

    public int Stride { get; }

    /// <summary>Top row first.</summary>
    public byte[] Pixels { get; }

    /// <summary>Whether the page was rendered turned a quarter.</summary>
    public bool Rotated { get; init; }

    public GrayPage(int width, int height, int stride, byte[] pixels)
    {
        Width = width;
        Height = height;
        Stride = stride;
        Pixels = pixels;
    }

    public System.ReadOnlySpan<byte> Row(int y)
    {
        return Pixels.AsSpan(y * Stride, Width);
    }
}

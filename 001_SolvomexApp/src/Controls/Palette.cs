/*
 * Keeps the App's named colours as fixed RGB values and turns them into brushes; each Brush call
 * returns a new SolidColorBrush, so one caller changing or animating its brush never affects
 * another.
 */
using System.Windows.Media;

namespace Solvomex.App.Controls;

/// <summary>The App's named colours (the same values the XAML and the banners use).</summary>
public static class Palette
{
    public static readonly Color Good = Color.FromRgb(0x2E, 0x9E, 0x44);
    public static readonly Color Bad = Color.FromRgb(0xC0, 0x39, 0x2B);
    public static readonly Color Busy = Color.FromRgb(0xE8, 0x8A, 0x1A);
    public static readonly Color AmberText = Color.FromRgb(0xA8, 0x5A, 0x00);
    public static readonly Color Info = Color.FromRgb(0x2B, 0x6C, 0xB0);
    public static readonly Color Purple = Color.FromRgb(0x93, 0x27, 0x8F);
    public static readonly Color Deep = Color.FromRgb(0x5E, 0x18, 0x5B);
    public static readonly Color Muted = Color.FromRgb(0x6B, 0x61, 0x70);
    public static readonly Color Gray = Color.FromRgb(0x9A, 0x9A, 0x9A);
    public static readonly Color Line = Color.FromRgb(0xE6, 0xDC, 0xE7);
    public static readonly Color Tint = Color.FromRgb(0xF6, 0xEC, 0xF6);

    /// <summary>
    /// Opaque brush; the alpha overload below keeps the colour's RGB and replaces only the alpha,
    /// so 0 is invisible and 255 opaque.
    /// </summary>
    public static SolidColorBrush Brush(Color c) => new(c);

    /// <summary>The colour with the given opacity (0–255).</summary>
    public static SolidColorBrush Brush(Color c, byte alpha) => new(Color.FromArgb(alpha, c.R, c.G, c.B));
}

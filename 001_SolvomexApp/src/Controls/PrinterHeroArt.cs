/*
 * Holds fixed values for drawing the printer picture: camera focal length and centre point, tray
 * length and paper width, two clip polygons written as space-separated x,y pairs, and the power
 * light's x,y position.
 */
namespace Solvomex.App.Controls;

/// <summary>
/// Camera intrinsics and the two SVG clip polygons.
/// </summary>
internal static partial class PrinterHeroArt
{
    /// <summary>
    /// Focal pairs with CenterX and CenterY, which give the image centre point.
    /// </summary>
    public const double Focal = 578.434865;
    public const double CenterX = 130.162802;
    public const double CenterY = 60.518081;

    public const double TrayLength = 154;
    public const double PaperWidth = 210;

    /// <summary>
    /// Silhouette of the paper-output-tray plate.
    /// </summary>
    public const string TrayClip =
        "-20.00,84.92 75.61,107.64 75.24,95.99 172.01,117.85 171.70,130.47 300.00,160.96 300.00,180.00 -20.00,180.00";

    /// <summary>
    /// Silhouette of the front upper-cover plate.
    /// </summary>
    public const string CoverClip =
        "-20.00,25.47 300.00,80.23 300.00,-20.00 -20.00,-20.00";

    // The power-indicator LED.
    public const double LedX = 202.27;
    public const double LedY = 57.25;
}

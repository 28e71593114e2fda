/*
 * The flip prompt's art for DuplexStage: the printer's body and cover as SVG path data, and the
 * camera and planes its 3-D sheets are posed in. The drawn art is not in the repo, so the shape
 * lists are empty placeholders; the camera looks down at the printer from the front left so the
 * cover (top) and tray (front) planes land inside the 460x330 stage.
 */
namespace Solvomex.App.Controls;

internal static class DuplexArt
{
    public static readonly (string Fill, string Data)[] BodyFills = [];
    public static readonly (double Width, bool Dash, string Data)[] BodyLines = [];
    public static readonly (string Fill, string Data)[] CoverFills = [];
    public static readonly (double Width, bool Dash, string Data)[] CoverLines = [];

    /// <summary>Camera: the eye and its unit axes (Forward into the screen, Right, Up).</summary>
    public static readonly double[] Eye = [-420, 1250, 900];
    public static readonly double[] Forward = [0.278653, -0.829325, -0.484326];
    public static readonly double[] Right = [-0.947922, -0.318502, 0];
    public static readonly double[] Up = [0.154259, -0.459103, 0.874888];

    /// <summary>The cover the stack rests on: its lower edge, the way up it, and its outward normal.</summary>
    public static readonly double[] CoverStart = [0, -30, 190];
    public static readonly double[] CoverUp = [0, -0.5, 0.866025];
    public static readonly double[] CoverAway = [0, 0.866025, 0.5];

    /// <summary>The input tray: its inner edge, the way out of the printer, and its upward normal.</summary>
    public static readonly double[] TrayStart = [0, 70, 60];
    public static readonly double[] TrayOut = [0, 1, 0];
    public static readonly double[] TrayUp = [0, 0, 1];
}

namespace Solvomex.Core.Raster;

/// <summary>
/// Image placement controls passed to the backend as job options.
/// </summary>
public sealed record PlacementSettings
{
    /// <summary>Left edge of the printable region in millimetres.</summary>
    public double PrintableLeftMm { get; init; } = 5.8;
    public double PrintableTopMm { get; init; } = 0.3;

    /// <summary>Vertical shift in millimetres.</summary>
    public double ShiftYMm { get; init; } = 2.0;

    /// <summary>Horizontal shift in millimetres.</summary>
    public double ShiftXMm { get; init; } = 0.0;

    /// <summary>Bitmap height in rows; defaults to the A4 height.</summary>
    public int PageRows { get; init; } = DeviceGrid.A4HeightPx;

    public static PlacementSettings Default { get; } = new();
}

/*
 * Declares two placement modes; Actual is zero and so is the default.
 */
namespace Solvomex.Core.Raster;

public enum PlaceMode
{
    Actual,
    Fit,
}

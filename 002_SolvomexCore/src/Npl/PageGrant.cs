/*
 * Declares five PageGrant values; Go is zero and so is the default.
 */
namespace Solvomex.Core.Npl;

public enum PageGrant
{
    Go,

    Done,

    Refused,

    Silent,

    Again,
}

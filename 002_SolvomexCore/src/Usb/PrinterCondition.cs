/*
 * Declares printer conditions; Ready is zero and so is the default value.
 */
namespace Solvomex.Core.Usb;

public enum PrinterCondition
{
    Ready,
    Printing,
    Warming,
    PaperOut,
    PaperReloaded,
    Jam,
    CoverOpen,
    NoCartridge,
    ServiceError,
    Updating,
    Unsupported,
}

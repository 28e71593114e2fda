using Solvomex.Core.Raster;
using Solvomex.Core.Render;
using Solvomex.Core.Usb;

namespace Solvomex.Core.Job;

/// <summary>
/// Small words the job thread, the hand thread and the tray all say, in one place so a
/// sheet that came out, a page held, and "HAND ME PAPER" can never be worded three ways.
/// </summary>
public static class JobText
{
    /// <summary>
    /// Who asked for the job: the signed-in account, then the computer.
    /// </summary>
    public static string RequestingUserName =>
        Environment.UserName + " @ " + Environment.MachineName;

    /// <summary>
    /// How to place a page on the sheet: full-bleed fit when the page is
    /// essentially one photograph reaching the edges, actual size for anything else. The
    /// service's print job and a local proof of the same file must share this one decision.
    /// </summary>
    public static PlaceMode ModeFor(GrayPage grayscale, bool fullBleedFit) =>
        fullBleedFit
        && PageAnalysis.IsFullBleed(grayscale.Pixels, grayscale.Width, grayscale.Height, grayscale.Stride, 3d)
            ? PlaceMode.Fit : PlaceMode.Actual;

    public static string HoldSentence(int hold) => hold switch
    {
        2 => "Out of paper - load paper, then press the key on the printer",
        3 => "Paper jam - clear it and close the cover",
        4 => "The cover is open",
        5 => "The toner cartridge is missing",
        6 or 1 => "The printer is getting ready",
        _ => "The printer is holding this job - check the printer",
    };

    /// <summary>
    /// The printer's own words (print_condition) for a print-enable
    /// reason: the same word the USB line reads, and what the hand thread
    /// turns into the card - so those say the PRINTER's words, once.
    /// Hold 1 is warming: the printer is getting ready. Unknown
    /// holds have no printer-sourced words (null) - the printer is holding
    /// this job, and that is what the caller falls back to saying.
    /// </summary>
    public static PrinterCondition? ConditionOfHold(int hold) => hold switch
    {
        2 => PrinterCondition.PaperOut,
        3 => PrinterCondition.Jam,
        4 => PrinterCondition.CoverOpen,
        5 => PrinterCondition.NoCartridge,
        1 or 6 => PrinterCondition.Warming,
        _ => null,
    };
}

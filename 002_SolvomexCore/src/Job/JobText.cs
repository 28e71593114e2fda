using Solvomex.Core.Raster;
using Solvomex.Core.Render;
using Solvomex.Core.Usb;

namespace Solvomex.Core.Job;

/// <summary>The text and placement decisions shared by the job updaters.</summary>
public static class JobText
{
    /// <summary>The offering user's id — Environment.UserName + " @ " + Environment.MachineName.</summary>
    public static string RequestingUserName => Environment.UserName + " @ " + Environment.MachineName;

    /// <summary>The placement for a rendered page: full-bleed pages go Fit when fitting is requested,
    /// everything else Actual. Full bleed is judged with a 3% tolerance.</summary>
    public static PlaceMode ModeFor(GrayPage g, bool fullBleedFit) =>
        fullBleedFit && PageAnalysis.IsFullBleed(g.Pixels, g.Width, g.Height, g.Stride, 3d)
            ? PlaceMode.Fit : PlaceMode.Actual;

    /// <summary>A hold wire code's user-facing sentence.</summary>
    public static string HoldSentence(int hold) => hold switch
    {
        2 => "Out of paper - load paper, then press the key on the printer",
        3 => "Paper jam - clear it and close the cover",
        4 => "The cover is open",
        5 => "The toner cartridge is missing",
        6 => "The printer is getting ready",
        1 => "The printer is getting ready",
        _ => "The printer is holding this job - check the printer",
    };

    /// <summary>The wire hold code -> the condition its sentence describes
    /// (codes 1 and 6 both map to Warming; unknown codes give null).</summary>
    public static PrinterCondition? ConditionOfHold(int hold) => hold switch
    {
        2 => PrinterCondition.PaperOut,
        3 => PrinterCondition.Jam,
        4 => PrinterCondition.CoverOpen,
        5 => PrinterCondition.NoCartridge,
        6 or 1 => PrinterCondition.Warming,
        _ => null,
    };
}

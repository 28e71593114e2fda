/*
 * Reads a printer condition from the board's status, in the order MachineState.From reads it: an
 * update first, then the machine fault, then a job on the engine. A board with nothing to report
 * is Ready.
 */
using Solvomex.Core.Discovery;
using Solvomex.Core.Service;

namespace Solvomex.Core.Usb;

public static class PrinterConditions
{
    /// <summary>The engine status while a sheet is being printed (see NplPrintJob.WaitForSheetOutAsync).</summary>
    private const ushort EnginePrinting = 0x4541;

    public static PrinterCondition? Of(BoardInfo b)
    {
        if (b.Updating) return PrinterCondition.Updating;
        switch ((MachineFault)b.MachineFault)
        {
            case MachineFault.Service or MachineFault.NoPath: return PrinterCondition.ServiceError;
            case MachineFault.NoModel: return PrinterCondition.Unsupported;
            case MachineFault.Jam: return PrinterCondition.Jam;
            case MachineFault.Door: return PrinterCondition.CoverOpen;
            case MachineFault.Toner: return PrinterCondition.NoCartridge;
            case MachineFault.Paper: return PrinterCondition.PaperOut;
            case MachineFault.Resuming: return PrinterCondition.PaperReloaded;
            case MachineFault.Warmup: return PrinterCondition.Warming;
        }
        // The USB hold, or a job in the printer, keeps the printer from taking another; an
        // engine that is not ready yet reads as warming up, and a sheet still going out as printing.
        if (b.UsbOnEngine) return PrinterCondition.Printing;
        return (BoardJobPhase)b.JobPhase switch
        {
            BoardJobPhase.Receiving or BoardJobPhase.Printing or BoardJobPhase.Waiting or BoardJobPhase.Held
                => PrinterCondition.Printing,
            BoardJobPhase.NotReady => PrinterCondition.Warming,
            _ => b.EngineStatus == EnginePrinting ? PrinterCondition.Printing : PrinterCondition.Ready,
        };
    }
}

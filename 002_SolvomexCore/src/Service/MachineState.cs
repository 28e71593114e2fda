using Solvomex.Core.Discovery;

namespace Solvomex.Core.Service;

/// <summary>One machine status.
/// <see cref="Severity"/> drives colours/icons; <see cref="CanPrint"/> is
/// true only when the machine is ready for a job.</summary>
public sealed record MachineState(
    Severity Severity, string Key, bool CanPrint,
    MachineFault Fault,
    BoardJobPhase Phase)
{
    /// <summary>Updating now; Percent carries progress.</summary>
    public const string OtaKey = "state.ota";

    /// <summary>Updated; the board awaits a restart.</summary>
    public const string OtaRestartKey = "state.otarestart";

    /// <summary>Progress during OtaKey.</summary>
    public int Percent { get; init; }

    /// <summary>
    /// Maps the board's status to a machine state.  Updating is checked
    /// first, then faults, then the job phase.
    /// </summary>
    public static MachineState From(BoardInfo b)
    {
        var fault = (MachineFault)b.MachineFault;
        var phase = (BoardJobPhase)b.JobPhase;
        if (b.Updating)
            return new(Severity.Busy, OtaKey, false, fault, phase)
                   { Percent = (int)b.OtaPercent };

        switch (fault)
        {
            case MachineFault.Service:
                return new(Severity.Error, "state.service", false, fault, phase);
            case MachineFault.NoPath:
                return new(Severity.Error, "state.nopath", false, fault, phase);
            case MachineFault.NoModel:
                return new(Severity.Error, "state.nomodel", false, fault, phase);
            case MachineFault.Jam:
                return new(Severity.Attention, "state.jam", false, fault, phase);
            case MachineFault.Door:
                return new(Severity.Attention, "state.door", false, fault, phase);
            case MachineFault.Toner:
                return new(Severity.Attention, "state.toner", false, fault, phase);
            case MachineFault.Paper:
                return new(Severity.Attention, "state.paper", false, fault, phase);
            case MachineFault.Resuming:
                return new(Severity.Info, "state.resuming", false, fault, phase);
            case MachineFault.Warmup:
                return new(Severity.Info, "state.warmup", false, fault, phase);
        }
        if (b.UsbOnEngine)
            return new(Severity.Busy, "state.usb", false, fault, phase);
        switch (phase)
        {
            case BoardJobPhase.Receiving:
                return new(Severity.Busy, "state.receiving", false, fault, phase);
            case BoardJobPhase.Printing:
                return new(Severity.Busy, "state.printing", false, fault, phase);
            case BoardJobPhase.Waiting:
                return new(Severity.Busy, "state.waiting", false, fault, phase);
            case BoardJobPhase.Held:
                return new(Severity.Attention, "state.held", false, fault, phase);
            case BoardJobPhase.NotReady:
                return new(Severity.Info, "state.notready", false, fault, phase);
        }
        return new(Severity.Ok, "state.ready", true, fault, phase);
    }

    /// <summary>No path to the board at all.</summary>
    public static MachineState Offline { get; } =
        new(Severity.Error, "state.offline", false, MachineFault.None, BoardJobPhase.Idle);

    /// <summary>After a completed update, until the board is restarted;
    /// never reports readiness.</summary>
    public static MachineState AfterUpdate { get; } =
        new(Severity.Busy, OtaRestartKey, false, MachineFault.None, BoardJobPhase.Idle);
}

namespace Solvomex.Core.Discovery;

/// <summary>One entry in the printer's queue.</summary>
public sealed record QueuedJob(
    string User,
    string Name,
    uint Pages,
    bool Usb = false,
    uint Id = 0,
    uint Tag = 0,
    bool OnPc = false,
    bool Remote = false);

namespace Solvomex.Core.Service;

/// <summary>What was announced: finished jobs, the board's fault
/// transitions, and a recovered link to a remembered board.</summary>
public enum NoticeKind { Finished, FaultRaised, FaultCleared, LinkRecovered }

/// <summary>Notice states: Open = still needs attention; Superseded =
/// resolved by a later event; Cleared = the condition was removed;
/// Accepted = the user dismissed it explicitly.  Read is a flag, not
/// a state.</summary>
public enum NoticeState { Open, Superseded, Cleared, Accepted }
public sealed record Notice(long Id, DateTime At,
                            NoticeKind Kind, string JobId,
                            string JobName, string Serial,
                            string PrinterName, string Key,
                            bool Partial = false)
{
    /// <summary>Seen: shown to the user once.  Independent of read and
    /// of state.</summary>
    public bool Seen   { get; init; }
    /// <summary>Read: the "I have dealt with this" flag.</summary>
    public bool Read   { get; init; }
    /// <summary>The notice's state.</summary>
    public NoticeState State { get; init; } = NoticeState.Open;
    /// <summary>When the case left the Open state.</summary>
    public DateTime? ResolvedAt { get; init; }
}

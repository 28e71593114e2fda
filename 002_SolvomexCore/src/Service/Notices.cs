namespace Solvomex.Core.Service;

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

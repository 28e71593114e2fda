namespace Solvomex.Core.Job;

/// <summary>Outcome of a print job.</summary>
public sealed record JobResult(JobOutcome Outcome, string Message,
    int PagesSent, int PagesPrinted,
    int? JobId, long WireBytes, TimeSpan Elapsed)
{
    /// <summary>Refusal code reported by the printer.</summary>
    public ushort RefusalCode { get; init; }

    /// <summary>Send rate in bytes per second, or null when not measured.</summary>
    public double? SendRate { get; init; }
}

using Solvomex.Core.Usb;

namespace Solvomex.Core.Job;

/// <summary>Progress report of a running print job.</summary>
public sealed record JobProgress(string Phase, int Page, int Pages, long WireBytes,
    string? Message = null, int Printed = 0, string? StateKey = null,
    PrinterCondition? Condition = null, uint BoardId = 0);

/// <summary>Rendering the document failed.</summary>
public sealed class RenderFailedException(Exception inner)
    : Exception("render failed: " + inner.Message, inner);

/// <summary>Reports on the calling thread, without posting to a synchronization context.</summary>
public sealed class ImmediateProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

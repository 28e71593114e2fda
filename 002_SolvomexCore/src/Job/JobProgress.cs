/*
 * An immutable progress snapshot of a print job, pairing page counts and bytes sent with the
 * printer's hold condition.
 */
using Solvomex.Core.Usb;

namespace Solvomex.Core.Job;

/// <summary>One tick of a print job's progress. <see cref="Page"/> is the 1-based page now going to
/// the printer, out of <see cref="Pages"/>; <see cref="Printed"/> counts the pages that actually came out.
/// <see cref="Condition"/>, when set, says why the printer is held, and <see cref="StateKey"/> is the key
/// that condition was read under. <see cref="BoardId"/> is the printer's number for this job
/// (0 until the printer has accepted one). <see cref="FlipSeconds"/> is the duplex flip tray's state as the printer
/// reports it.</summary>
public sealed record JobProgress(string Phase, int Page, int Pages, long WireBytes, string? Message = null,
    int Printed = 0, string? StateKey = null, PrinterCondition? Condition = null, uint BoardId = 0)
{
    /// <summary>
    /// This sits outside the positional list, so it stays 0 unless it is set in an initializer or a
    /// with expression.
    /// </summary>
    public int FlipSeconds { get; init; }
}

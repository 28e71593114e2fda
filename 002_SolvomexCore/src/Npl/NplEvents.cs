using System.Collections.Generic;

namespace Solvomex.Core.Npl;

/// <summary>
/// Reply to a job-grant request: granted, wait and retry, or refused.
/// </summary>
public abstract record NplGrant
{
    /// <summary>The request was granted for the given job.</summary>
    public sealed record Ok(uint JobId) : NplGrant;

    /// <summary>
    /// No slot is free yet; retry after <see cref="RetryMs"/>. Ticket and Position describe the
    /// client's place in the queue.
    /// </summary>
    public sealed record Wait(uint Ticket, int Position, int RetryMs) : NplGrant;

    /// <summary>Refused outright, with a code and a message.</summary>
    public sealed record No(ushort Code, string Message) : NplGrant;
}

/// <summary>
/// One job phase event: phase, sheets out, pages, hold and message.
/// </summary>
public sealed record NplJobEvent(uint JobId, int Phase, int SheetsOut, int Pages, int Hold, string Message);

/// <summary>
/// One job close event: outcome, sheets out, end word and message.
/// </summary>
public sealed record NplJobDone(uint JobId, int Outcome, int SheetsOut, string End, string Message);

/// <summary>
/// One duplex event: state, token, fronts, seconds left, gate, skipped count and the skipped
/// page numbers.
/// </summary>
public sealed record NplDupEvent(uint JobId, int State, uint Token, int Fronts, int SecondsLeft,
    bool Gate, int Skipped, IReadOnlyList<int> SkipPages);

/// <summary>
/// Reply to a firmware command: success flag, result code, message and version.
/// </summary>
public sealed record NplFwResult(bool Ok, string Code, string Message, string Version);

/// A pending job as INFO_QUEUE carries it.
public sealed record NplQueueItem(uint Tag, int Pages, bool Usb);

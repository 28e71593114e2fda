using System.Text.Json.Serialization;

namespace Solvomex.Core.Npl;

/// Grant token obtained before starting.
public abstract record NplGrant
{
    public sealed record Ok(uint JobId) : NplGrant;
    public sealed record Wait(uint Ticket, int Position, int RetryMs) : NplGrant;
    public sealed record No(ushort Code, string Message) : NplGrant;
}

/// Progress event emitted by the helper.
public sealed record NplJobEvent(
    uint JobId,
    int Phase,
    int SheetsOut,
    int Pages,
    int Hold,
    string Message);

/// Terminal event emitted by the helper.
public sealed record NplJobDone(
    uint JobId,
    int Outcome,
    int SheetsOut,
    string End,
    string Message);

/// A firmware operation result.
public sealed record NplFwResult(bool Ok, string Code, string Message, string Version);

/// A pending job as reported by QLIST.
public sealed record NplQueueItem(uint Tag, int Pages, bool Usb);

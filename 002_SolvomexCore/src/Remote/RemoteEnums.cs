/*
 * Declares remote verdicts, device kinds and health grades; the first two are byte-backed, so each
 * value takes one byte.
 */
namespace Solvomex.Core.Remote;

public enum RemoteVerdict : byte
{
    Ok,
    Joined,
    Expired,
    Unknown,
    BadInvite,
    Full,
    Blocked,
    Off,
    NoTime,
}

public enum RemoteKind : byte
{
    Other,
    IPhone,
    Android,
    Windows,
    Mac,
}

public enum HealthGrade
{
    Unknown,
    Good,
    Slow,
    Poor,
    Down,
}

namespace Solvomex.Core.Npl;

/// <summary>
/// A neighbor, and how many seconds ago it was last seen.
/// </summary>
public sealed record RmSeen(byte[] Fp, int AgoS);

/// <summary>
/// How this node's connection does: round-trip times, uptime and drops.
/// </summary>
public sealed record RmHealth(
    int?   RttMs,
    int?   AvgMs,
    int?   MaxMs,
    uint   UpSince,
    int    Drops,
    uint   LastDrop,
    byte   LastWhy,
    string Door,
    string Colo);

/// <summary>
/// A session, as the acceptor sees it: whoever it is, what kind of entry it
/// is, and until when it holds.
/// </summary>
public sealed record RmDevice(
    byte[] Fp,
    string Name,
    byte   Kind,
    uint   Until,
    uint   Added,
    uint   Last);

/// <summary>
/// One snapshot of a relay.
///
/// <see cref="Seen"/> is null when it could not be read, and then
/// <see cref="Connected"/> is undefined too rather than guessed.
///
/// A record, so two snapshots can be compared with == when deciding whether the
/// screen needs painting at all.
/// </summary>
public sealed record RmInfo(
    bool             On,
    byte             Link,
    uint             Now,
    string           Id,
    IReadOnlyList<RmDevice>  Devices,
    int              Blocked,
    IReadOnlyList<RmLogLine> Log,
    uint             Joins,
    IReadOnlyList<RmJoin>    LastJoins)
{
    /// <summary>
    /// Seen this recently, in seconds, a neighbor counts as "connected".
    /// </summary>
    public const int ConnectedWithin = 150;

    public required RmHealth Health
    {
        get; init;
    }

    public IReadOnlyList<RmSeen>?     Seen        { get; init; }

    /// <summary>
    /// Whether the device was seen within <see cref="ConnectedWithin"/> and is
    /// not blocked; null when nothing is known about who was seen.
    /// </summary>
    public bool? Connected(byte[] fp) =>
        Seen is { } seen
            ? !IsBlocked(fp) && seen.Any(s => s.Fp.AsSpan().SequenceEqual(fp) && s.AgoS <= ConnectedWithin)
            : null;

    public IReadOnlyList<byte[]>?    BlockedDevices
    {
        get; init;
    }

    public bool CanUnblock =>
        BlockedDevices is not null;

    /// <summary>
    /// Is there an entry for this device on the blocklist.
    /// </summary>
    public bool IsBlocked(byte[] fp) =>
        BlockedDevices is { } b && b.Any(x => x.AsSpan().SequenceEqual(fp));
}

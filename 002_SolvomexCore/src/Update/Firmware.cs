/*
 * Declares firmware output line kinds, offer kinds, update routes, over-the-air result codes and
 * upload stages. OtaCode holds plain string constants rather than enum values. In each enum the
 * first member is zero.
 */
namespace Solvomex.Core.Update;

public enum FirmwareLineKind
{
    Progress,
    OtherUpdating,
    CheckingRelease,
    Done,
    Copied,
    Failed,
    Offered,
    UpToDate,
    DriveFound,
    Plain,
}

/// <summary>
/// Unknown is zero, so an unset offer reads as Unknown.
/// </summary>
public enum FirmwareOfferKind
{
    Unknown,
    UpToDate,
    Network,
    CableOnce,
    CableOnly,
}

public enum FirmwareVia
{
    /// <summary>Over the printer cable.</summary>
    Cable,

    /// <summary>Over the network.</summary>
    Network,
}

public static class OtaCode
{
    public const string Ok = "ok";
    public const string Auth = "auth";
    public const string Busy = "busy";
    public const string Updating = "updating";
    public const string Length = "length";
    public const string Size = "size";
    public const string Image = "image";
    public const string Chip = "chip";
    public const string Model = "model";
    public const string Older = "older";
    public const string Corrupt = "corrupt";
    public const string Incomplete = "incomplete";
    public const string Flash = "flash";
    public const string Memory = "memory";
    public const string Rollback = "rollback";
    public const string Timeout = "timeout";
    public const string Unreachable = "unreachable";

    /// <summary>
    /// Its text is noota rather than a spelling of its name, so compare against the constant and
    /// not against the name written out.
    /// </summary>
    public const string NotCapable = "noota";

    public const string Cable = "cable";

    public const string Current = "current";

    public const string Connection = "connection";

    public const string Protocol = "protocol";
}

/// <summary>
/// Members run Checking, Uploading, Verifying and Restarting, numbered 0 to 3 in that order.
/// </summary>
public enum OtaStage
{
    Checking,
    Uploading,
    Verifying,
    Restarting,
}

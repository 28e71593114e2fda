/*
 * Declares states for board jobs, queued jobs, machine faults, notices, print
 * routes, severities and window handling. Each enum's first member is zero, so an unset field
 * reads as that member.
 */
namespace Solvomex.Core.Service;

public enum BoardJobPhase
{
    Idle,
    Receiving,
    Printing,
    Waiting,
    Held,
    NotReady,
}

public enum JobState
{
    Queued,
    Rendering,
    Sending,
    Printing,
    Held,
    Printed,
    Failed,
    Canceled,
}

public enum MachineFault
{
    None,
    Service,
    NoPath,
    Jam,
    Door,
    Toner,
    Paper,
    Resuming,
    Warmup,
    NoModel,
    Unknown,
    Sleep,
}

public enum NoticeKind
{
    Printed,
    Failed,
    NeedsHand,
    RemoteJoined,
}

public enum NoticeState
{
    None,
    Open,
    Resolved,
}

public enum PrintRoute
{
    Wifi,
    Usb,
}

/// <summary>
/// Values rise from Ok at 0 to Error at 4.
/// </summary>
public enum Severity
{
    Ok,
    Busy,
    Info,
    Attention,
    Error,
}

public enum WindowAction
{
    None,
    ShowPassive,
    ShowActive,
    ReturnToTray,
}

public enum WindowPlace
{
    Tray,
    Taskbar,
    Shown,
}

namespace Solvomex.Core.Service;

/// <summary>
/// What the status window does around jobs.
/// <para>
/// A job brings the window up without activating it. A window the driver brought up is
/// returned to the tray once no job is active, it's on the status tab and the pointer
/// has stayed off it for <see cref="HideAfter"/>. One the person brought up or touched
/// themselves stays, and so does one pinned by a failure.
/// </para>
/// </summary>
public sealed class StatusWindowPolicy
{
    /// <summary>
    /// How long the window stays up once nothing's printing and the pointer isn't over it.
    /// </summary>
    public static readonly System.TimeSpan HideAfter = System.TimeSpan.FromSeconds(2);

    private System.DateTime? _deadline;

    /// <summary>
    /// Whether what's on screen is the driver's, not something a person asked for. It's
    /// what sets the hiding timer off.
    /// </summary>
    public bool DriverOwned { get; private set; }

    /// <summary>
    /// Set once the window is shown for a failure: from then on the timer doesn't hide it.
    /// <see cref="UserHid"/> is what clears it.
    /// </summary>
    public bool FailurePinned { get; private set; }

    /// <summary>
    /// What the hiding timer has left in it - <c>null</c> while no deadline is running.
    /// </summary>
    public int? SecondsLeft(System.DateTime now)
    {
        return _deadline is { } d ? System.Math.Max(0, (int)System.Math.Ceiling((d - now).TotalSeconds)) : null;
    }

    /// <summary>A job was seen.</summary>
    public WindowAction JobStarted(WindowPlace place)
    {
        _deadline = null;
        if (place == WindowPlace.Shown)
        {
            // Deliberately not activated: a job arriving must not take the keyboard from
            // whatever's being typed elsewhere.
            return WindowAction.None;
        }

        DriverOwned = true;
        return WindowAction.ShowPassive;
    }

    /// <summary>
    /// Something went wrong or needs a person. <paramref name="failed"/> pins the window
    /// (<see cref="FailurePinned"/>).
    /// </summary>
    public WindowAction NeedsPerson(WindowPlace place, bool failed)
    {
        _deadline = null;
        if (failed)
        {
            FailurePinned = true;
        }

        if (place != WindowPlace.Shown)
        {
            DriverOwned = true;
        }

        return WindowAction.ShowActive;
    }

    /// <summary>A person used the window: it's theirs now and isn't hidden by the timer.</summary>
    public void UserTouched()
    {
        DriverOwned = false;
        _deadline = null;
    }

    /// <summary>The person hid it themselves. Nothing of the driver's left to take down.</summary>
    public void UserHid()
    {
        DriverOwned = false;
        FailurePinned = false;
        _deadline = null;
    }

    /// <summary>
    /// The timer's turn. Only ever hides what the driver brought up - a window someone
    /// brought up stays until they say otherwise (<see cref="UserHid"/>).
    /// </summary>
    public WindowAction Tick(System.DateTime now, WindowPlace place, bool jobsActive, bool onStatusTab, bool mouseOver)
    {
        if (place != WindowPlace.Shown)
        {
            if (DriverOwned)
            {
                UserHid();
            }

            return WindowAction.None;
        }

        if (!DriverOwned || FailurePinned || jobsActive || !onStatusTab)
        {
            _deadline = null;
            return WindowAction.None;
        }

        if (mouseOver || _deadline is null)
        {
            // The countdown starts again once the pointer has left.
            _deadline = now + HideAfter;
            return WindowAction.None;
        }

        if (now < _deadline.Value)
        {
            return WindowAction.None;
        }

        DriverOwned = false;
        _deadline = null;
        return WindowAction.ReturnToTray;
    }
}

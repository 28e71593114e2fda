/*
 * Turns periodic printer readings into a one-sheet-at-a-time animation. Read counts newly
 * delivered sheets as owed exits and drops the sheet inside on a fault, while At is called each
 * frame. Both run Step, which first lets an owed sheet leave and then feeds a new one, so the
 * scene advances between readings. Times are caller-supplied seconds.
 */
namespace Solvomex.Core.Service;

// One read of the printer, reduced to what the scene tracker needs.
public readonly record struct PaperReading(string Job, uint SheetsOut, uint Sheets, bool Running, MachineFault Fault);

// What the HUD's paper scene is told each frame: how far a sheet is through the
// feed (a fraction), how long one has been leaving, and whether the printer is
// jammed or out of paper.
public readonly record struct PaperScene(double? Feed, double? Out, bool Stuck, bool TrayEmpty);

// Turns the printer's sheet counters into one sheet fed in and sent out at a time.
public sealed class PaperTrack
{
    public const double FeedSeconds = 1.2;

    // The time a sheet sits inside between the feed ending and the exit beginning.
    public const double InsideSeconds = 0.4;

    public const double ExitSeconds = 1.2;

    public const double OutSeconds = 2.6;

    // The gap after a sheet leaves before the next may be fed.
    public const double NextAfter = 0.4;

    // Sheets owed to the scene never pile up beyond this.
    public const int MaxOwed = 2;

    /// <summary>
    /// Null until the first reading, so the first Read always takes the new-job branch.
    /// </summary>
    string? _job;
    uint _seen;
    bool _inside;
    double _feedAt;
    int _owed;
    double? _outAt;
    PaperReading _r;

    public void Read(PaperReading r, double now)
    {
        // A new job starts from where the printer is, never by playing back what it
        // printed before we were watching.
        if (_job is null || r.Job != _job)
        {
            _job = r.Job;
            // Starts from the current counter, so sheets already out are not owed.
            _seen = r.SheetsOut;
            _inside = false;
            _owed = 0;
        }

        // One owed sheet per sheet the printer actually delivered.
        else if (r.SheetsOut > _seen)
        {
            // For example, _seen 3 and SheetsOut 7 give four new sheets, capped to two owed. A
            // lower count is ignored, and _seen keeps the higher value.
            _owed = Math.Min(MaxOwed, _owed + (int)(r.SheetsOut - _seen));
            _seen = r.SheetsOut;
        }

        // A fault stops the sheet that was inside.
        if (r.Fault is MachineFault.Paper or MachineFault.Jam or MachineFault.Door or MachineFault.Toner
            or MachineFault.Service or MachineFault.Unknown or MachineFault.NoModel)
            _inside = false;

        _r = r;
        Step(now);
    }

    public PaperScene At(double now)
    {
        Step(now);

        double? feed = null;
        if (_inside && now - _feedAt < FeedSeconds) feed = Math.Max(0, now - _feedAt) / FeedSeconds;
        double? outgoing = _outAt is { } o && now - o < OutSeconds ? Math.Max(0, now - o) : null;

        // Feed is a fraction from 0 to 1: a sheet fed at 10.0 and drawn at 10.6 gives 0.5. Out is
        // seconds since the exit began, and it is null after 2.6.
        return new PaperScene(feed, outgoing, _r.Fault == MachineFault.Jam, _r.Fault == MachineFault.Paper);
    }

    void Step(double now)
    {
        // An owed sheet leaves once the previous exit is done and the sheet inside
        // has finished its feed and its time inside.
        if (_owed > 0 && (_outAt is not { } last || now >= last + ExitSeconds))
        {
            // A sheet fed at 10.0 may leave from 11.6, after its 1.2 seconds of feed and 0.4
            // seconds inside.
            if (!_inside || now >= _feedAt + FeedSeconds + InsideSeconds)
            {
                _owed--;
                _inside = false;
                _outAt = now;
            }
        }

        // While the printer runs a job with sheets still to come and nothing owed,
        // feed the next sheet in.
        var stopped = _r.Fault is not (MachineFault.None or MachineFault.Warmup or MachineFault.Sleep);
        // Sleep does not stop feeding. A Sheets value of zero sets no limit, and the next feed
        // waits until 0.4 seconds after the last exit began.
        if (!_inside && _owed == 0 && _r.Running && !stopped && _r.Job.Length > 0
            && (_r.Sheets == 0 || _seen < _r.Sheets)
            && (_outAt is not { } outAt || now >= outAt + NextAfter))
        {
            _inside = true;
            _feedAt = now;
        }
    }
}

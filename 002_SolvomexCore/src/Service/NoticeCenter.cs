/*
 * Files job and board events as notices in one list kept newest first, guarded by a single lock.
 * Once Attach subscribes them, OnJob and OnBoard insert notices at the front, settle open ones
 * through Resolve and cap the list with Trim. The user-facing marks, Remove and Clear all go
 * through Mutate. Changed is raised only after the lock is released, and only when something
 * changed, so a handler can call All or the counts without blocking.
 */
namespace Solvomex.Core.Service;

// The bell. An event keeps the same JobRecord.Id across every update, so the centre
// files it once, and the badges count what has not been seen or read.
public sealed class NoticeCenter
{
    // The newest fifty; open notices are the last to be trimmed.
    public const int Keep = 50;

    /// <summary>
    /// Guards _all, _alive and _next; every read and change of them happens inside it.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Newest first: new notices go in at index zero, so the end of the list holds the oldest.
    /// </summary>
    readonly List<Notice> _all = new();

    // Live jobs that have not yet reached a terminal state this session. A job's id
    // leaves the set when it finishes, so a terminal event files at most one notice.
    readonly HashSet<string> _alive = new();

    /// <summary>
    /// Maps a serial to the name shown on a notice; it is called while the lock is held.
    /// </summary>
    readonly Func<string, string> _printerName;
    /// <summary>
    /// The last id handed out; it is pre-incremented, so the first notice gets 1 and ids never
    /// repeat within one centre.
    /// </summary>
    long _next;

    public NoticeCenter(Func<string, string> printerName) => _printerName = printerName;

    public event Action? Changed;

    // Says whether the page is watching the given printer; a notice for it is
    // filed already read and seen.
    public Func<string, bool>? Watching { get; set; }

    public Func<DateTime> Now { get; set; } = () => DateTime.Now;

    public NoticeCenter Attach(PrintService svc, PrinterDirectory? printers = null)
    {
        svc.JobChanged += OnJob;

        // A board that reports its fault cleared settles the open hand notices.
        if (printers is not null) printers.Seen += OnBoard;
        return this;
    }

    public int Unseen
    {
        get { lock (_gate) return _all.Count(n => !n.Seen); }
    }

    public int Unread
    {
        get { lock (_gate) return _all.Count(n => !n.Read); }
    }

    // ---------------------------------------------------------------- events

    public IReadOnlyList<Notice> All()
    {
        // Returns a copy, so callers can enumerate without holding the lock while notices keep
        // arriving.
        lock (_gate) return _all.ToList();
    }

    // Opening the flyout is looking at the pile — everything counted is seen.
    // Reading is its own act: only the row the user OPENED clears.
    public void MarkAllSeen() => Mutate(() =>
    {
        var any = false;
        for (var i = 0; i < _all.Count; i++)
            if (!_all[i].Seen) { _all[i] = _all[i] with { Seen = true }; any = true; }
        return any;
    });

    public void MarkRead(long id) => Mutate(() =>
    {
        var i = _all.FindIndex(n => n.Id == id);
        if (i < 0 || _all[i].Read) return false;
        // Reading implies seeing, so Unseen drops along with Unread.
        _all[i] = _all[i] with { Read = true, Seen = true };
        return true;
    });

    public void MarkAllRead() => Mutate(() =>
    {
        var any = false;
        for (var i = 0; i < _all.Count; i++)
            if (!_all[i].Read) { _all[i] = _all[i] with { Read = true, Seen = true }; any = true; }
        return any;
    });

    public void Remove(long id) => Mutate(() => _all.RemoveAll(n => n.Id == id) > 0);

    // Open notices survive a clear of the pile.
    public void Clear() => Mutate(() => _all.RemoveAll(n => n.State != NoticeState.Open) > 0);

    /// <summary>
    /// Runs the change under the lock and raises Changed outside it, only when the change returns
    /// true; a mark that alters nothing raises nothing.
    /// </summary>
    void Mutate(Func<bool> change)
    {
        var fire = false;
        lock (_gate) fire = change();
        if (fire) Changed?.Invoke();
    }

    // -------------------------------------------------------------- arriving

    // Only the states a person must physically go to the machine for.
    public static bool NeedsHand(string key) => key is
        "state.paper" or "state.jam" or "state.door"
        or "state.toner" or "state.service";

    public void OnJob(JobRecord r)
    {
        // Serials are compared upper-cased here, in OnRemoteJoined and in OnBoard, so sources that
        // differ only in case still match.
        var sn = r.PrinterSerial.ToUpperInvariant();
        var changed = false;
        Notice? fresh = null;

        lock (_gate)
        {
            if (!r.IsTerminal)
            {
                _alive.Add(r.Id);

                // A job that is live again is no longer failed; one open hand notice
                // per printer and state.
                changed |= ResolveFailure(r.Id);
                if (NeedsHand(r.StateKey) && sn.Length > 0)
                {
                    // A repeat update in the same state, such as a jam reported on every poll,
                    // finds the open notice and files nothing new.
                    if (!_all.Any(n => n is not null && n.Kind == NoticeKind.NeedsHand
                            && n.State == NoticeState.Open && n.Serial == sn && n.Key == r.StateKey))
                        fresh = Make(NoticeKind.NeedsHand, r, sn, r.StateKey) with { State = NoticeState.Open };
                }

                // Back to printing: whatever needed a hand has been fixed.
                else if (r.State == JobState.Printing && sn.Length > 0) changed |= ResolveHand(sn);
            }
            else
            {
                // A finished document proves the printer is fine again.
                if (r.State == JobState.Printed && sn.Length > 0) changed |= ResolveHand(sn);

                // "Dismissed" is withdrawn intent, not a failure: there is nothing left
                // to fix, so an open failure for this job is settled.
                if (r.MessageKey == "job.dismissed") changed |= ResolveFailure(r.Id);

                // A terminal job never seen live this session files nothing, and a second terminal
                // update for the same id finds it already removed.
                if (_alive.Remove(r.Id))
                {
                    // Printed files a settled notice. A failure files an open one, except
                    // job.partial, which files as Printed flagged Partial; an empty message key
                    // falls back to job.failed. Any other terminal state files nothing.
                    if (r.State == JobState.Printed)
                        fresh = Make(NoticeKind.Printed, r, sn, "");
                    else if (r.State == JobState.Failed)
                        fresh = r.MessageKey == "job.partial"
                            // Part of the document went through before the printer failed;
                            // the bell must not call that nothing-went-through.
                            ? Make(NoticeKind.Printed, r, sn, "") with { Partial = true }
                            : Make(NoticeKind.Failed, r, sn, r.MessageKey.Length > 0 ? r.MessageKey : "job.failed")
                                with { State = NoticeState.Open };
                }
            }

            if (fresh is not null)
            {
                // The printer on screen: the person has already seen this event.
                if (Watching?.Invoke(sn) == true) fresh = fresh with { Read = true, Seen = true };
                // Inserted before Trim, so the cap counts the new notice: with fifty-one notices,
                // the oldest one that is not open is dropped.
                _all.Insert(0, fresh);
                Trim();
                changed = true;
            }
        }

        if (changed) Changed?.Invoke();
    }

    // Another device joined a printer: one entry naming the device and for how long.
    public void OnRemoteJoined(string serial, string deviceName, string forHowLong)
    {
        var sn = serial.ToUpperInvariant();
        Mutate(() =>
        {
            // Not tied to any job, since the job id is empty, and always filed unread, even for a
            // watched printer.
            _all.Insert(0, new Notice(++_next, Now(), NoticeKind.RemoteJoined, "",
                deviceName, sn, _printerName(sn), forHowLong, false));
            Trim();
            return true;
        });
    }

    // A board that reports no fault, or is only warming up, settles the open hand
    // notices for its printer.
    public void OnBoard(Solvomex.Core.Discovery.BoardInfo b)
    {
        // A board mid-update is skipped, and its fault reading settles nothing.
        if (b.Updating) return;

        var fault = (MachineFault)b.MachineFault;
        if (fault is not (MachineFault.None or MachineFault.Warmup)) return;

        bool changed;
        lock (_gate) changed = ResolveHand(b.Serial.ToUpperInvariant());
        if (changed) Changed?.Invoke();
    }

    bool ResolveHand(string sn) => Resolve(n => n.Kind == NoticeKind.NeedsHand && n.Serial == sn);
    bool ResolveFailure(string jobId) => Resolve(n => n.Kind == NoticeKind.Failed && n.JobId == jobId);

    bool Resolve(Func<Notice, bool> which)
    {
        var any = false;
        for (var i = 0; i < _all.Count; i++)
        {
            // Only open notices change, so a resolved one keeps its first ResolvedAt.
            if (_all[i].State != NoticeState.Open || !which(_all[i])) continue;
            _all[i] = _all[i] with
            {
                State = NoticeState.Resolved,
                ResolvedAt = Now(),
                Read = true,
                Seen = true,
            };
            any = true;
        }
        return any;
    }

    // The newest fifty; the oldest notice that is not open goes first.
    void Trim()
    {
        while (_all.Count > Keep)
        {
            // FindLastIndex searches from the oldest end. When all fifty-one notices are open, the
            // very oldest goes anyway.
            var i = _all.FindLastIndex(n => n.State != NoticeState.Open);
            _all.RemoveAt(i < 0 ? _all.Count - 1 : i);
        }
    }

    /// <summary>
    /// Must run under the lock, since it advances _next.
    /// </summary>
    Notice Make(NoticeKind kind, JobRecord r, string sn, string key) =>
        new(++_next, Now(), kind, r.Id, r.Name, sn, _printerName(r.PrinterSerial), key, false);
}

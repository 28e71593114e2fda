/*
 * Fills the jobs page from three sources: the host's job store, the printer's own reading
 * (network, remote session or USB cable) and the config. Service events arrive off the UI thread
 * and are posted to the dispatcher, where Render redraws the hero, the facts columns and the
 * queue. LiveJob picks the one job the hero shows and RenderHero ranks the printer's state against
 * it; RenderQueue leaves that job out and lists the board's queue followed by local jobs the board
 * does not report. Detach must run before the page is dropped, since the constructor subscribes to
 * service and App events.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Solvomex.App.Controls;
using Solvomex.Core.Discovery;
using Solvomex.Core.Job;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;
using Solvomex.Core.Usb;

namespace Solvomex.App.Pages;

public partial class JobsPage : UserControl
{
    private readonly App _app;
    /// <summary>
    /// The three handlers are kept as fields so Detach can remove the very delegates that were
    /// added; a new lambda there would not match and would leave the page subscribed.
    /// </summary>
    private readonly Action<JobRecord> _onJob;
    private readonly Action<MachineState, BoardInfo?> _onState;
    private readonly Action<UsbState> _onUsb;

    /// <summary>
    /// Offline until the constructor copies the service's current state; afterwards only the
    /// StateChanged handler writes it, on the dispatcher thread.
    /// </summary>
    private MachineState _state = MachineState.Offline;
    private BoardInfo? _board;
    /// <summary>
    /// The last queue signature drawn; RenderQueue rebuilds the rows only when the new one differs.
    /// </summary>
    private string _queueSig = "";
    /// <summary>
    /// Id of the job the hero's Cancel button cancels, set by RenderHero; null when no progress row
    /// is shown, so a click then does nothing.
    /// </summary>
    private string? _cancelId;

    // Cache the bar's gradient and only rebuild it when colour or motion
    // change, so the moving state keeps one long-running animation alive.
    private Color? _barAccent;
    private bool _barSheen;

    public JobsPage(App app)
    {
        _app = app;
        InitializeComponent();
        QueueLabel.Text = L10n.T("status.queue");
        QueueNote.Visibility = Visibility.Collapsed;
        // So you can print a file without first clicking a printer.
        FileButtonText.Text = L10n.T("file.title");
        // Same call as File_Click: a click on the printer art opens the print-a-file flow with
        // both further arguments null.
        Art.MouseLeftButtonUp += (_, _) =>
            _app.PrintFile(Window.GetWindow(this), null, null);

        EmptyText.Text = L10n.T("status.queue.empty");
        CancelBtn.Content = L10n.T("job.cancel");
        // Reads _cancelId at click time, so the button acts on the job the latest render showed.
        CancelBtn.Click += (_, _) =>
        {
            if (_cancelId != null) _app.Service.Cancel(_cancelId);
        };

        // The service's events fire off-thread; the page is WPF. Marshal to
        // the dispatcher rather than mutating controls from a watcher thread.
        _onJob = _ => Dispatcher.BeginInvoke(Render);
        // Both readings are stored before Render so the hero and facts see the same state and
        // board pair.
        _onState = (s, b) => Dispatcher.BeginInvoke(() =>
        {
            _state = s;
            _board = b;
            Render();
        });
        _app.Service.JobChanged += _onJob;
        _app.Service.StateChanged += _onState;

        _onUsb = _ => Dispatcher.BeginInvoke(Render);
        _app.Service.UsbChanged += _onUsb;

        // The clip is rebuilt on every resize so the list's rounded 12-pixel corners follow the
        // frame's new size.
        ListFrame.SizeChanged += (_, e) => ListFrame.Clip =
            new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 12, 12);

        // Printers that need their setup refreshed are named here, where the
        // user already looks when a job goes wrong.
        UpdateNoteText.Text = L10n.T("status.update.note");
        UpdateNoteButton.Content = L10n.T("status.update.button");

        _app.PrintersChecked += ShowUpdateNote;
        // Run once now so the note is right before the first PrintersChecked event.
        ShowUpdateNote();

        // Seeds the page from the service's current readings so it is not blank until the first
        // event.
        _state = _app.Service.State;
        _board = _app.Service.Printer;
        Render();
    }

    private void ShowUpdateNote() => UpdateNote.Visibility = _app.PrintersNeedUpdate
        ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The button stays disabled while setup runs so it cannot be started twice, and finally
    /// re-enables it even when setup throws.
    /// </summary>
    private async void UpdatePrinters_Click(object sender, RoutedEventArgs e)
    {
        UpdateNoteButton.IsEnabled = false;
        try
        {
            await _app.RunSetupAsync("--install");
        }
        finally
        {
            UpdateNoteButton.IsEnabled = true;
        }
    }

    private void File_Click(object sender, MouseButtonEventArgs e) =>
        _app.PrintFile(Window.GetWindow(this), null, null);

    private void File_Hover(object sender, MouseEventArgs e)
    {
        // Decides by IsMouseOver rather than by which event fired, so one handler serves both
        // entering and leaving.
        FileButton.Background = FileButton.IsMouseOver
            ? (Brush)FindResource("B.Wash")
            : Brushes.White;
    }

    // Detach from the service's events before the page is discarded.
    public void Detach()
    {
        _app.Service.JobChanged -= _onJob;
        _app.Service.StateChanged -= _onState;
        _app.Service.UsbChanged -= _onUsb;
        _app.PrintersChecked -= ShowUpdateNote;
    }

    // "You" is decided on the requesting account.
    private static string Me => JobText.RequestingUserName;

    // The account may arrive as is, cut to its first 63 bytes when it is
    // longer, or as the device name derived from it.
    private static bool IsMe(string user)
    {
        // An empty user never counts as this account, even when the requesting name is empty too.
        if (user.Length == 0) return false;
        if (string.Equals(user, Me, StringComparison.Ordinal)) return true;
        // A cut between characters keeps 60 to 63 of the 63 bytes.
        if (System.Text.Encoding.UTF8.GetByteCount(Me) > 63 && System.Text.Encoding.UTF8.GetByteCount(user) >= 60
            && Me.StartsWith(user, StringComparison.Ordinal)) return true;
        // Last chance: the user may be the device name RemoteWire derives from this account.
        return string.Equals(user, RemoteWire.DeviceName(Me), StringComparison.Ordinal);
    }

    // Who owns a job. For your own job the person is not the point.
    private static string Who(string user, string ip) =>
        user.Length > 0 ? (IsMe(user) ? L10n.T("status.you") : user)
                        : (ip.Length > 0 ? ip : "?");

    /// <summary>
    /// Each part reads _state and _board afresh; RenderQueue calls LiveJob again to leave out the
    /// job the hero already shows.
    /// </summary>
    private void Render()
    {
        RenderHero();
        RenderFacts(_board);
        RenderQueue();
    }

    // ---- the decision, shared by the hero and the queue ---------------

    /// <summary>
    /// The code hint under a state's message, with the wait window filled in.
    /// Only machine states own a hint.
    /// </summary>
    private string? Hint(string stateKey) =>
        stateKey.StartsWith("state.", StringComparison.Ordinal)
            ? L10n.TryT("hint." + stateKey["state.".Length..]) is { } h
                ? string.Format(L10n.Culture, h, _app.Config.WaitForPrinterMinutes)
                : null
            : null;

    // A job left in the store from an earlier printer must not speak for this one.
    private bool Here(JobRecord j) => j.PrinterSerial.Length != 12
        || j.PrinterSerial.Equals(_app.Config.PrinterSerial, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first job, in the order Store.All returns, that belongs to this printer and is still
    /// held, receiving, waiting or printing; later live jobs are ignored here.
    /// </summary>
    private JobRecord? LocalLive() => _app.Service.Store.All()
        .FirstOrDefault(j => Here(j) && j.State is
            JobState.Held or JobState.Receiving or JobState.Waiting or JobState.Printing);

    // The network reading, or the cable's when there is none.
    private BoardInfo? Board() => _board ?? _app.Service.Usb.Board;

    // A remote printer is "here" when the session says so, or when nothing
    // else answers and the bound printer is in the remote book.
    private bool Cloud() => _board?.ViaRemote == true
        || (_board is null && !_app.Service.Usb.Connected && _app.Config.HasPrinter
            && RemoteBook.All().Any(p =>
                p.Serial.Equals(_app.Config.PrinterSerial, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Why a remote printer is offline — only once it knows. Absence of an
    /// entry, or of a look, leaves the generic "offline" answer standing.
    /// </summary>
    private string? CloudWhy()
    {
        // Checks run in order: no entry gives null, a lost entry means removed, an expired one
        // expired, and only then does the last look's failure decide.
        var serial = _app.Config.PrinterSerial;
        var entry = _app.Service.RemoteEntry(serial);
        if (entry == null) return null;
        if (entry.Lost) return "hero.cloud.removed";
        if (entry.Expired(DateTimeOffset.UtcNow)) return "hero.cloud.expired";
        // A refusal for expiry or for being disabled maps to those texts, any other refusal to
        // removed, offline to gone or offline by how long it has been away, any other exception to
        // no server, and no look or no failure to null.
        return _app.Service.LastLook(serial)?.Why switch
        {
            RemoteRefusedException { Welcome: { Verdict: RemoteVerdict.Expired } } => "hero.cloud.expired",
            RemoteRefusedException { Welcome: { Verdict: RemoteVerdict.Disabled } } => "hero.cloud.off",
            RemoteRefusedException => "hero.cloud.removed",
            RemoteOfflineException => RemoteText.LongGone(entry) ? "hero.cloud.gone" : "hero.cloud.offline",
            { } => "hero.cloud.noserver",
            _ => null,
        };
    }

    /// <summary>
    /// The job in flight, from whichever side knows it best. A USB job is in
    /// the host store; a job from any other computer is in the board's own
    /// account.
    /// </summary>
    private Live? LiveJob()
    {
        // Discarding board below affects only this method; RenderHero and RenderFacts still read
        // _board themselves.
        var board = Board();
        var local = LocalLive();

        // A remote reading of our own job is dropped when a direct job is in
        // flight here, or when the store already holds that job as finished.
        if (board is { ViaRemote: true, JobPhase: not 0, JobRemote: true } && IsMe(board.JobUser))
        {
            if (local is { Route: PrintRoute.Direct })
                board = null;
            else if (board.JobId != 0 && _app.Service.Store.All()
                         .Any(j => j.Remote && j.BoardId == board.JobId && j.IsTerminal))
                board = null;
        }

        // A USB job that has printed nothing yet while the board reports a
        // different job leaves the board's reading in charge.
        var cable = local is { Route: PrintRoute.Usb, PagesPrinted: 0 }
                 and not { State: JobState.Held }
            && board is { JobPhase: not 0 }
            && (local.BoardId == 0 || board.JobId != local.BoardId);

        // A USB job speaks for the hero unless cable holds. Example: a USB job with no page
        // printed, not held, local BoardId 3 while the board reports job 7 in a non-zero phase,
        // gives cable true and the board's job is shown instead.
        if (local is { Route: PrintRoute.Usb } && !cable)
        {
            var you = L10n.T("status.you");
            var doc = local.Name + "  ·  USB";
            // Counts are clamped to zero before the uint cast so a negative value never wraps to a
            // huge page count.
            var codeS = local.StateKey; var done = (uint)Math.Max(0, local.PagesPrinted);
            var pagesS = (uint)Math.Max(0, local.Pages);

            // A held USB job: the state's short text or a generic held title, Error mode only for
            // state.service, and the state's hint (else the job's message) as the hold text.
            if (local.State == JobState.Held)
            {
                var t = codeS.Length > 0 ? Short(L10n.T(codeS)) : L10n.F("status.live.held", you);
                return new(t, you, doc, done, pagesS, false,
                    codeS == "state.service" ? HeroMode.Error : HeroMode.Attention, local,
                    codeS.Length > 0 ? Hint(codeS) ?? local.Message : local.Message, true);
            }

            // A state key without a hold shows in Waiting mode, with the state's hint as the hold
            // text.
            if (codeS.Length > 0)
                return new(Short(L10n.T(codeS)), you, doc, done, pagesS, false, HeroMode.Waiting, local, Hint(codeS));

            // The cable is silent and nothing says held: the bar is there.
            return new(L10n.F("status.live.printing", you),
                you, doc, done, pagesS, false, HeroMode.Printing, local, null);
        }

        // Phase 0 is the bare idle and never reads as a job.
        if (board is { JobPhase: not 0 })
        {
            // The board's job counts as ours when its id equals the local record's board id, when
            // its user is this account, or when it names no user while a direct job here is
            // printing, waiting or held.
            var remoteJob = (local is { BoardId: not 0 } && board.JobId == local.BoardId || IsMe(board.JobUser))
                || (board.JobUser.Length == 0 && local is { Route: PrintRoute.Direct }
                    && local.State is JobState.Printing or JobState.Waiting or JobState.Held);
            var who = remoteJob ? L10n.T("status.you") : Who(board.JobUser, board.JobOwner);
            // Rendering and Printing read as printing, Reconfirming as waiting, SessionError as
            // held in Attention mode, and any other phase as not ready in Waiting mode.
            var phase = (BoardJobPhase)board.JobPhase;
            var title = phase switch
            {
                BoardJobPhase.Rendering or BoardJobPhase.Printing => L10n.F("status.live.printing", who),
                BoardJobPhase.Reconfirming => L10n.F("status.live.waiting", who),
                BoardJobPhase.SessionError => L10n.F("status.live.held", who),
                _ => L10n.F("status.live.notready", who),
            };
            var mode = phase is BoardJobPhase.Rendering or BoardJobPhase.Printing ? HeroMode.Printing
                     : phase is BoardJobPhase.SessionError ? HeroMode.Attention
                     : HeroMode.Waiting;

            // The board's document name, else the local record's name when the job is ours, else
            // nothing.
            var docK = board.JobName.Length > 0 ? board.JobName : (remoteJob && local is not null) ? local.Name : "";
            // A job that reached the printer through the remote route but is read over the local
            // network gets the remote label, alone when there is no name.
            if (board.JobRemote && !board.ViaRemote)
                docK = docK.Length > 0 ? $"{docK}  ·  " + L10n.T("spec.link.remote") : L10n.T("spec.link.remote");
            // The printer's own page count, else the one this PC recorded.
            var pages = board.JobPages > 0 ? board.JobPages
                : remoteJob ? (uint)Math.Max(0, local?.Pages ?? 0) : 0u;
            // The board's JobPage is the done count; the local record (for cancelling) and its
            // message (as hold text) are passed only for a job that is ours.
            return new(title, who, docK, board.JobPage, pages, false, mode,
                remoteJob ? local : null, remoteJob ? local?.Message : null);
        }

        // No job on the board: the printer is off, or this host owns no printer.
        if (local is { State: JobState.Receiving or JobState.Printing })
            return new(L10n.F("status.live.printing", L10n.T("status.you")), L10n.T("status.you"),
                local.Name, (uint)Math.Max(0, local.PagesPrinted), (uint)Math.Max(0, local.Pages), false,
                HeroMode.Printing, local, null);

        // With no board job, a waiting local job still shows as printing and a held one as
        // Attention with its message.
        if (local is { State: JobState.Waiting or JobState.Held })
        {
            var held = local.State == JobState.Held;
            var you = L10n.T("status.you");
            return new(L10n.F(held ? "status.live.held" : "status.live.printing", you), you,
                local.Name, (uint)Math.Max(0, local.PagesPrinted), (uint)Math.Max(0, local.Pages), false,
                held ? HeroMode.Attention : HeroMode.Printing, local, local.Message);
        }

        return null;   // shown as a queue row instead
    }

    /// <summary>
    /// Receiving and Waiting share the info colour; Offline and any mode not listed fall to gray.
    /// </summary>
    private static Color AccentOf(HeroMode m) => m switch
    {
        HeroMode.Ready => Palette.Good,
        HeroMode.Receiving => Palette.Info,
        HeroMode.Printing => Palette.Purple,
        HeroMode.Waiting => Palette.Info,
        HeroMode.Attention => Palette.Busy,
        HeroMode.Error => Palette.Bad,
        _ => Palette.Gray,
    };

    // Grey for an idle state, not plum.
    private static Color TitleOf(HeroMode m) => m switch
    {
        HeroMode.Ready => Color.FromRgb(0x1F, 0x7A, 0x34),
        HeroMode.Receiving or HeroMode.Waiting => Color.FromRgb(0x1F, 0x55, 0x8E),
        HeroMode.Printing => Palette.Deep,
        HeroMode.Attention => Palette.AmberText,
        HeroMode.Error => Palette.Bad,
        _ => Color.FromRgb(0x55, 0x55, 0x55),
    };

    /// <summary>
    /// The branches form a priority list: a live USB job, then the cable speaking for an offline
    /// network, no bound printer, firmware update, a known remote outage, plain offline, a fault
    /// needing action or service, any live job, ready, and finally the remaining severities.
    /// </summary>
    private void RenderHero()
    {
        var s = _state;
        var usb = _app.Service.Usb;

        // One reasoning, both modes — see LiveJob. With no printer bound only
        // a cable job can be live.
        var job = _app.Config.HasPrinter || LocalLive() is { Route: PrintRoute.Usb } ? LiveJob() : null;
        // A live job whose cancelable record went over USB wins over every printer state below.
        var usbLive = job is { Cancelable.Route: PrintRoute.Usb };
        HeroMode m;
        string title, sub;
        bool held = false;

        if (usbLive)
        {
            (m, title, sub) = (job!.Mode, job.Title, job.Doc);
        }
        else if (s.Key == "state.offline" && usb.Connected)
        {
            // The cable speaks for the printer when the network does not.
            var fault = usb.Board is { } ub ? MachineState.From(ub) : null;
            // The cable's own fault is shown only when the cable does not already need a hand and
            // the fault needs action or service; the subtitle joins the hint and the job line,
            // dropping whichever is empty.
            if (!usb.NeedsHand && fault?.Severity is Severity.Action or Severity.Service
                && fault.Fault != MachineFault.None)
            {
                (m, title, sub) = (fault.Severity == Severity.Service ? HeroMode.Error : HeroMode.Attention,
                    Short(L10n.T(fault.Key)), string.Join("\n", new[]
                    {
                        Hint(fault.Key) ?? "",
                        job == null ? "" : L10n.F("status.job.of", job.Who) + (job.Doc.Length > 0 ? " — " + job.Doc : ""),
                    }.Where(x => x.Length > 0)));
                // held hides the separate hold text and stops the bar's sheen, since the title
                // already names the fault.
                held = true;
            }
            else if (job is not null && !usb.NeedsHand)
                (m, title, sub) = (job.Mode, job.Title, job.Doc);
            else
                (m, title, sub) = UsbHero(usb, "hero.ready.usb.nowifi");
        }
        else if (!_app.Config.HasPrinter)
        {
            (m, title, sub) = (HeroMode.Offline, L10n.T("job.noprinter"), "");
        }
        else if (s.Key is "state.ota" or "state.otarestart")
        {
            (m, title, sub) = (HeroMode.Waiting, L10n.State(s), Hint(s.Key) ?? "");
        }
        else if (s.Key == "state.offline" && Cloud() && CloudWhy() is { } cloudWhy)
        {
            // Why the remote link is down, when that is known.
            (m, sub) = (HeroMode.Offline, "");
            // A text with ' – ' splits into title and subtitle: 'Link expired – ask for a new one'
            // gives title 'Link expired' and the rest, passed through RemoteText.Cap, as subtitle;
            // with no separator, or one at the very start, the whole text is the title.
            var why = L10n.T(cloudWhy);
            var cut = why.IndexOf(" – ", StringComparison.Ordinal);
            (title, sub) = cut > 0
                ? (why[..cut], RemoteText.Cap(why[(cut + 3)..]))
                : (why, "");
        }
        else if (s.Key == "state.offline")
        {
            (m, title, sub) = (HeroMode.Offline, L10n.T(s.Key),
                usb.OtherPrinter ? L10n.F("hint.offline.otherusb", OtherLabel(usb)) : Hint(s.Key) ?? "");
        }
        else if (s.Severity is Severity.Action or Severity.Service && s.Fault != MachineFault.None)
        {
            (m, title, sub) = (s.Severity == Severity.Service ? HeroMode.Error : HeroMode.Attention,
                Short(L10n.T(s.Key)), string.Join("\n", new[]
                {
                    Hint(s.Key) ?? "",
                    job == null ? "" : L10n.F("status.job.of", job.Who) + (job.Doc.Length > 0 ? " — " + job.Doc : ""),
                }.Where(x => x.Length > 0)));
            // Same as the cable fault above: the title already names the fault, so the hold text
            // is hidden and the bar does not sweep.
            held = true;
        }
        else if (job is not null)
        {
            (m, title, sub) = (job.Mode, job.Title, job.Doc);
            // A held job without a reason of its own still gets the held hint.
            if (job.Mode == HeroMode.Attention && string.IsNullOrEmpty(job.Hold)
                && Hint("state.held") is { } heldHint)
                sub = sub.Length > 0 ? sub + "\n" + heldHint : heldHint;
        }
        else if (s.Severity == Severity.Ready)
        {
            // The ready subtitle is chosen in order: a remote session with no ready cable, a ready
            // cable, a connected but not ready cable with its state, another printer on the cable,
            // and plain Wi-Fi.
            m = HeroMode.Ready;
            (title, sub) = _board is { ViaRemote: true } && !usb.Ready
                    ? (L10n.T("hero.ready.remote"), L10n.T("hero.route.remote"))
                : usb.Ready ? (L10n.T("hero.ready"), "")
                : usb.Connected ? (L10n.T("hero.ready.wifi"), "USB · " + Short(L10n.T(usb.Key)))
                : usb.OtherPrinter ? (L10n.T("hero.ready.wifi"), L10n.F("hero.usb.otherprinter", OtherLabel(usb)))
                : (L10n.T("hero.ready.wifi"), "");
        }
        else
        {
            // Busy reads as printing, Service as error, Action as attention, and any other
            // severity as waiting, each with the state's short text and hint.
            var mode = s.Severity switch
            {
                Severity.Busy => HeroMode.Printing,
                Severity.Service => HeroMode.Error,
                Severity.Action => HeroMode.Attention,
                _ => HeroMode.Waiting,
            };
            (m, title, sub) = (mode, Short(L10n.T(s.Key)), Hint(s.Key) ?? "");
        }

        // The art takes the mode and its accent; the same accent below colours the hero background
        // and the bar.
        Art.Set(m, AccentOf(m));

        var live = _board;
        var local = LocalLive();

        // The network link is live when a printer is bound and answering.
        var wifiLive = _app.Config.HasPrinter && s.Key != "state.offline";
        // No board reading counts as phase 0, the idle phase.
        var phase = (BoardJobPhase)(live?.JobPhase ?? 0);
        var directLocal = local is { Route: PrintRoute.Direct, State: JobState.Receiving or JobState.Printing };
        // Wi-Fi is busy when the board renders or prints a job that did not come by USB, or when a
        // direct job of ours is receiving or printing.
        var wifiBusy = wifiLive
            && (phase is BoardJobPhase.Rendering or BoardJobPhase.Printing && live?.JobVia != "usb" || directLocal);

        // The cable's markers, while the cable holds the printer's attention.
        var cableMarkers = usb.Connected
            && (local is { Route: PrintRoute.Usb } || (live is { JobPhase: not 0 } && live.JobVia == "usb"));

        // Under a remote session the board's phase is ignored: only a direct local job, now
        // including a waiting one, marks the link busy.
        var cloud = Cloud();
        if (cloud)
            wifiBusy = wifiLive && local is { Route: PrintRoute.Direct,
                State: JobState.Receiving or JobState.Printing or JobState.Waiting };

        // A remote job seen over the local network.
        var bareCloudCable = !cloud && wifiLive
            && live is { ViaRemote: false, JobRemote: true } && live.JobPhase != 0;
        // Here the board's phase alone decides, replacing the value worked out above.
        if (bareCloudCable)
            wifiBusy = phase is BoardJobPhase.Rendering or BoardJobPhase.Printing;

        Art.SetLinks(wifiLive, wifiBusy, usb.Connected, cableMarkers, cloud, bareCloudCable);
        // Three tips: the network link (remote, direct access point, or Wi-Fi with SSID, signal
        // and IP), the cable, and a third only for a remote job seen over the local network.
        Art.SetLinkTips(
            wifiLive && live is not null
                ? live.ViaRemote ? L10n.T("spec.link.remote")
                : live.ViaDirectAp ? L10n.T("spec.link.direct") + " · " + live.Ip
                : $"Wi-Fi · {live.Ssid} · {live.Rssi} dBm · {live.Ip}"
                : "Wi-Fi · " + L10n.T(_app.Config.HasPrinter ? "wifi.notconnected" : "job.noprinter"),
            usb.Connected ? "USB · " + (usb.Name.Length > 0 ? usb.Name : usb.Serial) + " · " + Short(L10n.T(usb.Key))
                : usb.OtherPrinter ? "USB · " + L10n.F("spec.usb.other", OtherLabel(usb))
                : "USB · " + L10n.T("usb.notconnected"),
            bareCloudCable ? L10n.F("queue.remote", Who(live!.JobUser, live.JobOwner)) + " · LANTEBEX Cloud" : null);

        var c = AccentOf(m);
        // A vertical wash of the accent, from alpha 0x1C at the top to 0x06 at the bottom.
        Hero.Background = new LinearGradientBrush(Color.FromArgb(0x1C, c.R, c.G, c.B),
                                                  Color.FromArgb(0x06, c.R, c.G, c.B), 90);

        StateTitle.Text = title;
        StateTitle.ToolTip = title;   // a long message clips to the panel width
        StateTitle.Foreground = Palette.Brush(TitleOf(m));
        StateSub.Text = sub;
        StateSub.Visibility = sub.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The progress row appears only for a job that asks for a bar; every Live built in this
        // file does.
        if (job is { Bar: true })
        {
            ProgressRow.Visibility = Visibility.Visible;
            // Example: Done 3 and Total 8 give 0.375; a Total of 0 gives 0 and draws the bar as
            // indeterminate.
            var fraction = job.Total > 0 ? Math.Clamp(job.Done / (double)job.Total, 0, 1) : 0;
            // The sheen moves only for a printing or receiving job and never while a fault holds
            // the hero.
            SetBar(fraction, job.Indeterminate || job.Total == 0, c,
                job.Mode is HeroMode.Printing or HeroMode.Receiving && !held);
            // Pages done of total when the total is known, the single page number when only done
            // is known, else no text.
            PagesText.Text = job.Total > 0 ? L10n.F("status.pages", job.Done, job.Total)
                : job.Done > 0 ? L10n.F("status.page.n", job.Done) : "";
            PagesText.Visibility = PagesText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            _cancelId = job.Cancelable?.Id;
            CancelBtn.Visibility = job.Cancelable == null ? Visibility.Collapsed : Visibility.Visible;
            // Disabled while the job's message is job.canceling, so a second cancel is not sent.
            CancelBtn.IsEnabled = job.Cancelable != null && job.Cancelable.MessageKey != "job.canceling";
            HoldText.Text = job.Hold ?? "";
            // A held state already says what happened.
            HoldText.Visibility = held || string.IsNullOrEmpty(job.Hold) ? Visibility.Collapsed : Visibility.Visible;
        }
        else
        {
            // Clearing _cancelId makes the hidden Cancel button's handler do nothing.
            ProgressRow.Visibility = Visibility.Collapsed;
            HoldText.Visibility = Visibility.Collapsed;
            _cancelId = null;
        }
    }

    /// <summary>
    /// Keeps the text before the first ' – ', so 'Paper jam – open the cover' gives 'Paper jam'; a
    /// separator at the very start, or none, leaves the text whole.
    /// </summary>
    private static string Short(string s)
    {
        var i = s.IndexOf(" – ", StringComparison.Ordinal);
        return i > 0 ? s[..i] : s;
    }

    private void SetBar(double fraction, bool indeterminate, Color accent, bool moving)
    {
        // The two star columns carry the value. While indeterminate the bar
        // is drawn full and faded.
        var shown = indeterminate ? 1.0 : fraction;
        // Star widths are floored at 0.0001 so neither column collapses to zero: 0.375 gives
        // 0.375* done and 0.625* rest, and an indeterminate bar 1* and 0.0001*.
        BarDoneCol.Width = new(Math.Max(shown, 0.0001), GridUnitType.Star);
        BarRestCol.Width = new(Math.Max(1 - shown, 0.0001), GridUnitType.Star);
        // A zero fraction hides the fill so the floored sliver is not drawn.
        BarFill.Visibility = shown <= 0 ? Visibility.Collapsed : Visibility.Visible;
        BarFill.Opacity = indeterminate ? 0.45 : 1;

        // Widths and opacity above are set on every call; the brushes are rebuilt only when accent
        // or motion change, since a new brush would restart the sweep.
        if (_barAccent == accent && _barSheen == moving)
            return;
        _barAccent = accent;
        _barSheen = moving;

        // The track is the accent at alpha 34 of 255.
        BarTrack.Background = Palette.Brush(accent, 34);

        // The cache key is (accent, motion) and nothing else. While printing
        // a sheen sweeps across the fill; otherwise it is a static gradient.
        var sheen = Lighten(accent, 0.45);
        LinearGradientBrush solid() => new()
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
        };

        if (moving)
        {
            var b = solid();
            b.GradientStops.Add(new GradientStop(accent, 0.0));
            b.GradientStops.Add(new GradientStop(accent, 0.38));
            b.GradientStops.Add(new GradientStop(sheen, 0.50));
            b.GradientStops.Add(new GradientStop(accent, 0.62));
            b.GradientStops.Add(new GradientStop(accent, 1.0));
            // The relative transform moves the gradient by whole fill widths: from -1 to 1 over
            // 1.8 s, repeating, so the light band at 0.38–0.62 enters from the left and leaves on
            // the right.
            var t = new TranslateTransform(-1, 0);
            b.RelativeTransform = t;
            t.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-1, 1, TimeSpan.FromSeconds(1.8))
                { RepeatBehavior = RepeatBehavior.Forever });
            BarFill.Background = b;
        }
        else
        {
            var b = solid();
            b.GradientStops.Add(new GradientStop(Lighten(accent, 0.2), 0));
            b.GradientStops.Add(new GradientStop(accent, 1));
            BarFill.Background = b;
        }
    }

    /// <summary>
    /// Moves each channel the fraction k toward 255 and truncates: a channel of 100 with k 0.45
    /// becomes 100 + 155 × 0.45 = 169.75, stored as 169.
    /// </summary>
    private static Color Lighten(Color c, double k) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * k), (byte)(c.G + (255 - c.G) * k), (byte)(c.B + (255 - c.B) * k));

    /// <summary>
    /// Both columns are cleared first; with no printer bound they stay empty and the cable fact is
    /// not added.
    /// </summary>
    private void RenderFacts(BoardInfo? b)
    {
        FactsLeft.Children.Clear();
        FactsRight.Children.Clear();
        var cfg = _app.Config;
        var usb = _app.Service.Usb;
        var good = Color.FromRgb(0x1F, 0x7A, 0x34);
        var muted = Color.FromRgb(0x8A, 0x80, 0x8C);
        var amber = Color.FromRgb(0xE8, 0x8A, 0x1A);

        var usbFact = usb.Connected
            ? (usb.PortBusy ? Fact(L10n.T("fact.usb"), L10n.T("usb.inuse"), amber, true)
                            : Fact(L10n.T("fact.usb"), L10n.T("spec.usb.connected"), good, true))
            : usb.OtherPrinter
                ? Fact(L10n.T("fact.usb"), L10n.F("spec.usb.other", OtherLabel(usb)),
                    Color.FromRgb(0xE8, 0x8A, 0x1A), true)
                : Fact(L10n.T("fact.usb"), L10n.T("usb.notconnected"), muted, true);

        if (!cfg.HasPrinter)
            return;

        // The name comes from Printers.NameOf with the network reading, or the cable's when there
        // is none.
        FactsLeft.Children.Add(Fact(L10n.T("fact.printer"), _app.Printers.NameOf(cfg.PrinterSerial, b ?? usb.Board), Palette.Deep));
        var seen = b ?? usb.Board;
        if (seen is not null)
        {
            FactsLeft.Children.Add(Fact(L10n.T("fact.pages"), PageCount(seen.PagesPrinted), null));
            if (seen.Firmware.Length > 0) FactsLeft.Children.Add(Fact(L10n.T("fact.firmware"), "v" + seen.Firmware, null));
        }

        // Under a remote session the right column shows the link and the entry's line instead of
        // Wi-Fi and USB.
        if (Cloud())
        {
            // The link's grade, or "printing" while the link is busy.
            var look = _app.Service.Link(cfg.PrinterSerial);
            // Off when the session has no reading, otherwise the last link look's grade, or
            // Unknown without a look.
            var grade = b is null ? HealthGrade.Off : look?.Grade ?? HealthGrade.Unknown;
            // Unknown gets no grade text; a busy link with a reading shows printing, coloured good
            // like Unknown, while any other grade takes its own colour.
            var gradeText = b is not null && look is { Busy: true } ? L10n.T("state.printing")
                : grade != HealthGrade.Unknown ? RemoteText.Grade(grade) : "";
            FactsRight.Children.Add(Fact(L10n.T("fact.link"),
                "LANTEBEX Cloud" + (gradeText.Length > 0 ? "  ·  " + gradeText : ""),
                grade == HealthGrade.Unknown || gradeText == L10n.T("state.printing")
                    ? good : RemoteText.GradeColor(grade), true));
            if (_app.Service.RemoteEntry(cfg.PrinterSerial) is { } me)
            {
                // LeftLine gives both the text and the colour of this fact.
                var (left, tone) = RemoteText.LeftLine(me);
                FactsRight.Children.Add(Fact(L10n.T("fact.left"), left, tone, true));
            }
            return;
        }

        // The Wi-Fi fact shows the printer's IP when the network reading exists.
        FactsRight.Children.Add(b != null ? Fact(L10n.T("fact.wifi"), b.Ip, good, true)
                                          : Fact(L10n.T("fact.wifi"), L10n.T("wifi.notconnected"), muted, true));
        FactsRight.Children.Add(usbFact);
    }

    internal static string OtherLabel(UsbState u) => u.OtherName;

    /// <summary>
    /// A cable-first reading of the state, used wherever the cable is all
    /// there is: no printer bound, or the network link is down.
    /// </summary>
    private (HeroMode m, string title, string sub) UsbHero(UsbState usb, string? readySubKey)
    {
        // Checked in order: ready, sleeping (shown as error), needs a hand (error when toner is
        // empty, otherwise attention, with hint), then printing or warming as printing and
        // anything else as waiting.
        if (usb.Ready)
            return (HeroMode.Ready, L10n.T("hero.ready.usb"), readySubKey is { } k ? L10n.T(k) : "");
        if (usb.Condition is { } cond && cond == PrinterCondition.Sleeping)
            return (HeroMode.Error, Short(L10n.T(usb.Key)), "");
        if (usb.NeedsHand)
            return (usb.Condition == PrinterCondition.TonerEmpty
                ? HeroMode.Error : HeroMode.Attention,
                Short(L10n.T(usb.Key)), Hint(usb.Key) ?? "");
        return (usb.Printing || usb.Condition == PrinterCondition.Warming
                ? HeroMode.Printing : HeroMode.Waiting,
            Short(L10n.T(usb.Key)), "");
    }

    /// <summary>
    /// The label is upper-cased in the App's culture; the value trims with an ellipsis inside the
    /// 210-pixel width.
    /// </summary>
    private static StackPanel Fact(string label, string value, Color? valueColor, bool right = false)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 9), MaxWidth = 210 };
        if (right) sp.HorizontalAlignment = HorizontalAlignment.Right;
        sp.Children.Add(new TextBlock
        {
            Text = label.ToUpper(L10n.Culture), FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush(Color.FromRgb(0x8A, 0x80, 0x8C)),
            TextWrapping = TextWrapping.NoWrap,
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
        });
        sp.Children.Add(new TextBlock
        {
            Text = value, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush(valueColor ?? Color.FromRgb(0x2A, 0x2A, 0x2A)),
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
            ToolTip = value,   // an IP can be longer than the narrowest panel
            Margin = new Thickness(0, 1, 0, 0),
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
        });
        return sp;
    }

    // ---- queue ----------------------------------------------------------

    private void RenderQueue()
    {
        // One store snapshot serves both the matching and the orphan pass.
        var store = _app.Service.Store.All();
        var b = Board();

        var lines = new List<QLine>();
        var matched = new HashSet<string>();

        // The hero's job is not repeated as a queue row.
        var liveCancelable = LiveJob()?.Cancelable;
        // Pre-marking its id keeps both the board loop and the orphan pass from claiming it.
        if (liveCancelable is not null) matched.Add(liveCancelable.Id);

        // Only unfinished jobs for this printer take part.
        var active = store.Where(j => !j.IsTerminal && Here(j)).ToList();
        int n = 0;

        if (b != null)
        {
            foreach (var q in b.Queue)
            {
                // A board row takes the first unclaimed local job with the same non-zero board id
                // or the same non-zero tag, so each local job backs at most one row.
                var rec = active.FirstOrDefault(j => !matched.Contains(j.Id)
                    && ((q.Id != 0 && j.BoardId == q.Id) || (q.Tag != 0 && j.Tag == q.Tag)));
                if (rec != null) matched.Add(rec.Id);

                // A row is mine when a local job backs it or the board's user is this account.
                var mine = rec != null || IsMe(q.User);
                var name = rec is null ? q.Name
                    : rec.Route == PrintRoute.Usb ? rec.Name + "  ·  USB"
                    : rec.Remote ? rec.Name + "  ·  " + L10n.T("route.remote.short")
                    : rec.Name;
                // The local job's message is the row tag unless it is empty, job.inline or
                // job.canceling, which all read as queued.
                var tag = rec?.MessageKey is { Length: > 0 } and not ("job.inline" or "job.canceling")
                    ? L10n.T(rec.MessageKey)
                    : L10n.T("job.queued");
                var who = mine ? L10n.T("status.you")
                    : q.Remote ? L10n.F("queue.remote", Who(q.User, "")) : Who(q.User, "");

                // Numbers keep counting into the orphan rows, so the badges run from 1 over the
                // whole list.
                lines.Add(new(++n, who, name, q.Pages, tag, mine, rec,
                    rec?.MessageKey == "job.canceling"));
            }
        }

        // Jobs the board does not list beyond those it reports.
        int boardShown = b?.Queue.Count ?? 0;
        // Jobs the board counts but does not list: QueueTotal 7 with 4 listed gives 3; a smaller
        // total gives 0, not a negative.
        int moreRemote = b == null ? 0 : Math.Max(0, b.QueueTotal - boardShown);

        // Local jobs the board has not listed: those up to Receiving in state order, or USB jobs
        // printing or waiting, oldest first.
        var orphans = active
            .Where(j => (j.State <= JobState.Receiving
                    || j.Route == PrintRoute.Usb && j.State is JobState.Printing or JobState.Waiting)
                && !matched.Contains(j.Id))
            .OrderBy(j => j.Created).ToList();

        foreach (var j in orphans)
        {
            // A printing or waiting job reads as waiting here; others show their message or the
            // local label.
            var tag = j.State is JobState.Printing or JobState.Waiting ? L10n.T("state.waiting")
                    : j.MessageKey.Length > 0 ? L10n.T(j.MessageKey) : L10n.T("status.local");
            var name = j.Route == PrintRoute.Usb ? j.Name + "  ·  USB" : j.Name;

            lines.Add(new(++n, L10n.T("status.you"), name, (uint)Math.Max(0, j.Pages),
                tag, true, j, j.MessageKey == "job.canceling"));
        }

        // The signature must move whenever a cell above would change, or the
        // queue freezes on its last rendering.
        var sig = string.Join("|", lines.Select(l =>
            $"{l.N}/{l.Who}/{l.Name}/{l.Pages}/{l.Tag}/{l.Cancelable?.Id}/{l.Canceling}")) + "#" + moreRemote + "#" + L10n.Culture.Name;

        // The count is updated on every call, even when the rows are left as they are.
        QueueCountText.Text = (lines.Count + moreRemote).ToString();
        QueueCount.Visibility = lines.Count + moreRemote > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (sig == _queueSig) return;
        _queueSig = sig;

        List.Children.Clear();
        foreach (var l in lines) List.Children.Add(QueueRow(l));
        if (moreRemote > 0)
        {
            List.Children.Add(new TextBlock
            {
                Text = L10n.F("status.more", moreRemote),
                Style = (Style)FindResource("Muted"),
                Margin = new Thickness(46, 2, 0, 8),
            });
        }
        // The empty placeholder shows only when there are no rows and no 'more' line.
        Empty.Visibility = List.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Own jobs rest on the tint with a stronger border; every card takes the same hover colour and
    /// returns to its rest colour on leave.
    /// </summary>
    internal static Border Card(UIElement content, bool mine)
    {
        var rest = mine ? Palette.Brush(Palette.Tint) : Brushes.White;
        var hover = Palette.Brush(Color.FromRgb(0xF4, 0xEC, 0xF4));
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 6),
            BorderBrush = Palette.Brush(mine ? Color.FromRgb(0xE3, 0xCF, 0xE2) : Palette.Line),
            Background = rest,
            Padding = new Thickness(12, 9, 12, 9),
            MinHeight = 50,
            Child = content,
        };
        card.MouseEnter += (_, _) => card.Background = hover;
        card.MouseLeave += (_, _) => card.Background = rest;
        return card;
    }

    /// <summary>
    /// Exactly 1 takes the singular text; 0 and anything above 1 take the formatted one.
    /// </summary>
    private static string PageCount(uint n) => n == 1 ? L10n.T("status.pages.one") : L10n.F("status.pages.n", n);

    internal static Border Badge(string text, Color fill, Color ink) => new()
    {
        Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
        Background = Palette.Brush(fill), VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock
        {
            Text = text, FontSize = 12, FontWeight = FontWeights.Bold,
            Foreground = Palette.Brush(ink),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
        },
    };

    /// <summary>
    /// Three columns shared by row builders: 38 pixels for the badge, the rest for the text, and
    /// what the end needs for the pill and button.
    /// </summary>
    internal static Grid RowGrid()
    {
        var g = new Grid { VerticalAlignment = VerticalAlignment.Center };
        g.ColumnDefinitions.Add(new() { Width = new GridLength(38) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        return g;
    }

    private UIElement QueueRow(QLine l)
    {
        var g = RowGrid();
        // Own jobs get the purple badge with white text.
        var fill = l.Mine ? Palette.Purple : Color.FromRgb(0xEF, 0xE9, 0xF0);
        var ink = l.Mine ? Colors.White : Palette.Deep;
        var badge = Badge(l.N.ToString(), fill, ink);
        Grid.SetColumn(badge, 0);
        g.Children.Add(badge);

        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        var nameLine = new TextBlock { FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        nameLine.Inlines.Add(new Run(l.Who) { FontWeight = FontWeights.SemiBold });
        if (l.Name.Length > 0)
        {
            nameLine.Inlines.Add(new Run("  —  ") { Foreground = Palette.Brush(Palette.Muted) });
            nameLine.Inlines.Add(new Run(l.Name));
        }
        // The width column ellipsises the line; the whole document name
        // should still be one hover away.
        nameLine.ToolTip = l.Name.Length > 0 ? l.Name : (object?)null;
        mid.Children.Add(nameLine);
        if (l.Pages > 0)
            mid.Children.Add(new TextBlock { Text = PageCount(l.Pages), Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 1, 0, 0) });
        Grid.SetColumn(mid, 1);
        g.Children.Add(mid);

        var end = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        end.Children.Add(Pill(l.Tag, Palette.Gray));
        // The button captures the row's job, so it cancels that job even after the list has moved
        // on; it is disabled while a cancel is under way.
        if (l.Cancelable is { } job)
        {
            var cb = new Button { Content = L10n.T("job.cancel"), Style = (Style)FindResource("Small"),
                Margin = new Thickness(8, 0, 0, 0), IsEnabled = !l.Canceling };
            cb.Click += (_, _) => _app.Service.Cancel(job.Id);
            end.Children.Add(cb);
        }
        Grid.SetColumn(end, 2);
        g.Children.Add(end);
        return Card(g, l.Mine);
    }

    /// <summary>
    /// The pill is the colour at alpha 31 behind and 102 on the border, with the text in the full
    /// colour.
    /// </summary>
    public static Border Pill(string text, Color c) => new()
    {
        CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 3, 10, 3),
        Background = Palette.Brush(c, 31), BorderBrush = Palette.Brush(c, 102), BorderThickness = new Thickness(1),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush(c), TextWrapping = TextWrapping.NoWrap },
    };

    /// <summary>
    /// Done and Total are page counts; Cancelable is the local record the hero may cancel, Hold the
    /// text under the bar, and Indeterminate forces a full faded bar.
    /// </summary>
    private sealed record Live(string Title, string Who, string Doc, uint Done, uint Total, bool Indeterminate,
        HeroMode Mode, JobRecord? Cancelable, string? Hold, bool Bar = true);
    /// <summary>
    /// N is the badge number; Canceling disables the row's cancel button.
    /// </summary>
    private sealed record QLine(int N, string Who, string Name, uint Pages, string Tag, bool Mine,
        JobRecord? Cancelable, bool Canceling);
}

/*
 * Turns the printer service's state, board reports, USB status and job store into the home page.
 * Each service or app event posts Render to the dispatcher, and Render redraws the hero, the facts
 * and the queue in that order. LiveJob boils the current job down to one Live record; both
 * RenderHero and RenderQueue use it, so the progress row and the queue treat the same job the same
 * way. Shared fields link the steps: _state and _board are set by StateChanged, _cancelId is set
 * by RenderHero and read by the Cancel and Continue buttons, and _queueSig lets RenderQueue skip
 * rebuilds. The constructor subscribes to service events, so the owner must call Detach when the
 * page goes away.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Solvomex.Core.Discovery;
using Solvomex.Core.Job;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;
using Solvomex.Core.Usb;
using Solvomex.App.Controls;

namespace Solvomex.App.Pages;

/// <summary>
/// The home page: hero (state + printer art), a progress bar for what's printing, and the queue with who sent what.
/// </summary>
public partial class JobsPage : System.Windows.Controls.UserControl
{
    /// <summary>What the live job amounts to, read by both the hero and the queue so they can't disagree.</summary>
    private sealed record Live(string Title, string Who, string Doc, uint Done, uint Total, bool Indeterminate, HeroMode Mode, JobRecord? Cancelable, string? Hold,
        bool Bar = true, string Key = "", bool Engine = false);

    /// <summary>One row of the queue.</summary>
    private sealed record QLine(int N, string Who, string Name, uint Pages, string Tag, bool Mine, JobRecord? Cancelable, bool Canceling);

    /// <summary>
    /// The host app: the service, the config, the printers list and the print and setup actions all
    /// come through it.
    /// </summary>
    private readonly App _app;
    /// <summary>
    /// The three handlers are kept in fields so Detach can remove the very delegates that were
    /// added; writing a new lambda there would leave the originals subscribed.
    /// </summary>
    private readonly Action<JobRecord> _onJob;
    private readonly Action<MachineState, BoardInfo?> _onState;
    private readonly Action<UsbState> _onUsb;
    /// <summary>
    /// Starts as Offline; the constructor overwrites it with the service's current state before the
    /// first Render.
    /// </summary>
    private MachineState _state = MachineState.Offline;
    /// <summary>
    /// Board report over Wi-Fi or the remote service; null when there is none, and Board() then
    /// falls back to the USB board.
    /// </summary>
    private BoardInfo? _board;
    /// <summary>
    /// Id of the job the hero's Cancel and Continue buttons act on. RenderHero sets it only while
    /// the progress row is shown and clears it otherwise, so a click with no job does nothing.
    /// </summary>
    private string? _cancelId;
    /// <summary>
    /// Signature of the last queue that was built; an empty string never equals a real signature,
    /// which always has "#" parts, so the first RenderQueue always builds.
    /// </summary>
    private string _queueSig = "";
    /// <summary>
    /// Accent and sheen flag the bar brush was last built with; null forces the first SetBar to
    /// build a brush.
    /// </summary>
    private System.Windows.Media.Color? _barAccent;
    private bool _barSheen;

    /// <summary>
    /// Text is set before handlers are attached, and the service state is copied just before the
    /// first Render, so the page paints the current state at once instead of waiting for the next
    /// event.
    /// </summary>
    public JobsPage(App app)
    {
        _app = app;
        InitializeComponent();
        QueueLabel.Text = L10n.T("status.queue");
        QueueNote.Visibility = Visibility.Collapsed;
        FileButtonText.Text = L10n.T("file.title");
        // Clicking the printer art does the same as the file button: opens the print-file flow for
        // the owning window.
        Art.MouseLeftButtonUp += (_, _) => _app.PrintFile(Window.GetWindow(this));
        EmptyText.Text = L10n.T("status.queue.empty");
        CancelBtn.Content = L10n.T("job.cancel");
        // Reads _cancelId at click time, so it cancels whichever job the last render put in the
        // hero.
        CancelBtn.Click += (_, _) => { if (_cancelId is { } id) _app.Service.Cancel(id); };
        ContinueBtn.Content = L10n.T("dup.go")!;
        // The button is disabled only when ContinueDuplex reports success; RenderHero turns it
        // back on only when a new flip appears (the hidden-to-visible check below), so later
        // renders don't re-enable a spent button.
        ContinueBtn.Click += (_, _) => { if (_cancelId is { } id && _app.Service.ContinueDuplex(id)) ContinueBtn.IsEnabled = false; };
        TrayBtn.Content = L10n.T("tray.ok");
        TrayBtn.Click += async (_, _) => await TrayOkAsync();
        // BeginInvoke queues the work on the UI thread whatever thread raises the event, so Render
        // and the fields it touches are only used there.
        _onJob = _ => Dispatcher.BeginInvoke(Render);
        // _state and _board are assigned inside the queued callback, not in the event, so they too
        // only change on the UI thread.
        _onState = (s, b) => Dispatcher.BeginInvoke(() => { _state = s; _board = b; Render(); });
        _app.Service.JobChanged += _onJob;
        _app.Service.StateChanged += _onState;
        _onUsb = _ => Dispatcher.BeginInvoke(Render);
        _app.Service.UsbChanged += _onUsb;
        // A Border's CornerRadius doesn't clip its content, so the list is clipped by hand to a
        // rounded rectangle of the new size, matching the XAML radius of 12.
        ListFrame.SizeChanged += (_, e) => ListFrame.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 12, 12);
        UpdateNoteText.Text = L10n.T("status.update.note");
        UpdateNoteButton.Content = L10n.T("status.update.button");
        // Subscribed first and then called once, so the note is right both now and after each
        // later check.
        _app.PrintersChecked += ShowUpdateNote;
        ShowUpdateNote();
        // Seeded from the service so the first Render doesn't show the Offline default while a
        // real state is known.
        _state = _app.Service.State;
        _board = _app.Service.Printer;
        Render();
    }

    /// <summary>Shown while the installed printers need an update. Re-read on every check, not once at construction:
    /// the page is built before the check finishes.</summary>
    private void ShowUpdateNote()
    {
        // Only the visibility changes here; the note's text and button caption are set once in the
        // constructor.
        UpdateNote.Visibility = _app.PrintersNeedUpdate ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// async void because it is an event handler. The button stays disabled while setup runs so it
    /// can't be started twice; the finally re-enables it even if setup throws, and the exception
    /// still propagates.
    /// </summary>
    private async void UpdatePrinters_Click(object? sender, RoutedEventArgs e)
    {
        UpdateNoteButton.IsEnabled = false;
        try { await _app.RunSetupAsync("--install"); }
        finally { UpdateNoteButton.IsEnabled = true; }
    }

    private void File_Click(object? sender, MouseButtonEventArgs e) => _app.PrintFile(Window.GetWindow(this));

    /// <summary>
    /// One handler serves both MouseEnter and MouseLeave; it reads IsMouseOver rather than which
    /// event fired, so both cases share one line.
    /// </summary>
    private void File_Hover(object? sender, MouseEventArgs e)
        => FileButton.Background = FileButton.IsMouseOver ? (System.Windows.Media.Brush)FindResource("B.Wash") : System.Windows.Media.Brushes.White;

    /// <summary>We subscribe to the service, so whoever leaves this page has to let us go — an un-detached subscriber
    /// is one more dead callback per navigation.</summary>
    public void Detach()
    {
        // Removes the same instances added in the constructor; the ShowUpdateNote method group
        // makes an equal delegate, since delegates compare by target and method.
        _app.Service.JobChanged -= _onJob;
        _app.Service.StateChanged -= _onState;
        _app.Service.UsbChanged -= _onUsb;
        _app.PrintersChecked -= ShowUpdateNote;
    }

    private static string Me => JobText.RequestingUserName;

    /// <summary>Whether a user name on the machine is ours: as sent, cut short at 63 bytes, or as the remote device name.</summary>
    private static bool IsMe(string user)
    {
        // An empty user name never matches, so a job with no reported sender is never counted as
        // ours here.
        if (user.Length == 0) return false;
        if (string.Equals(user, Me, StringComparison.Ordinal)) return true;
        // The prefix test applies only when our name is over 63 UTF-8 bytes: the printer's cut,
        // between characters, leaves a leading part of ours of 60 to 63 bytes.
        if (Encoding.UTF8.GetByteCount(Me) > 63 && Encoding.UTF8.GetByteCount(user) >= 60
            && Me.StartsWith(user, StringComparison.Ordinal)) return true;
        return string.Equals(user, RemoteWire.DeviceName(Me), StringComparison.Ordinal);
    }

    private static string Who(string user, string ip)
        => user.Length > 0 ? (IsMe(user) ? L10n.T("status.you")! : user) : ip.Length > 0 ? ip : "?";

    /// <summary>
    /// Each part rebuilds from the current fields and service data; the facts panel takes _board
    /// directly, while hero and queue go through Board(), which also uses the USB board.
    /// </summary>
    private void Render()
    {
        RenderHero();
        RenderFacts(_board);
        RenderQueue();
    }

    /// <summary>The hint under a state, with the wait for the printer filled in.</summary>
    private string? Hint(string stateKey)
        => stateKey.StartsWith("state.", StringComparison.Ordinal) && L10n.TryT("hint." + stateKey[6..]) is { } hint
            ? string.Format(L10n.Culture, hint, _app.Config.WaitForPrinterMinutes)
            : null;

    /// <summary>Only this printer's work. Across several printers the hero would otherwise show one printer's job under a
    /// label that claims another.</summary>
    private bool Here(JobRecord j) => j.PrinterSerial.Length != 12 || j.PrinterSerial.Equals(_app.Config.PrinterSerial, StringComparison.OrdinalIgnoreCase);

    /// <summary>Our own job that hasn't finished.</summary>
    private JobRecord? LocalLive()
        => _app.Service.Store.All().FirstOrDefault(j => Here(j) && j.State is JobState.Rendering or JobState.Sending or JobState.Printing or JobState.Held);

    /// <summary>
    /// The Wi-Fi or remote board wins; the USB board is used only when no other board has been
    /// reported.
    /// </summary>
    private BoardInfo? Board() => _board ?? _app.Service.Usb.Board;

    /// <summary>The printer is reached through the remote service rather than on the local network.</summary>
    private bool Cloud() => (_board?.ViaRemote ?? false)
    || (_board is null && !_app.Service.Usb.Connected && _app.Config.HasPrinter
        && RemoteBook.All().Any(p => p.Serial.Equals(_app.Config.PrinterSerial, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Why the remote service is not giving us this printer. Null when there is nothing to say yet.</summary>
    private string? CloudWhy()
    {
        // The service's remote entry is checked first, then the last lookup failure, so a lost or
        // expired entry is reported even if the last lookup succeeded.
        var serial = _app.Config.PrinterSerial;
        var entry = _app.Service.RemoteEntry(serial);
        // With no remote entry there is no reason to give, and the hero falls back to the plain
        // offline text.
        if (entry is null) return null;
        if (entry.Lost) return "hero.cloud.removed";
        if (entry.Expired(DateTimeOffset.UtcNow)) return "hero.cloud.expired";
        // Switch arms match top to bottom, so the two verdict-specific refusals must come before
        // the bare RemoteRefusedException. A null LastLook or null Why both land on the null arm;
        // any other exception type counts as no server.
        return _app.Service.LastLook(serial)?.Why switch
        {
            RemoteRefusedException { Welcome.Verdict: RemoteVerdict.Expired } => "hero.cloud.expired",
            RemoteRefusedException { Welcome.Verdict: RemoteVerdict.Off } => "hero.cloud.off",
            RemoteRefusedException => "hero.cloud.removed",
            RemoteOfflineException => RemoteText.LongGone(entry) ? "hero.cloud.gone" : "hero.cloud.offline",
            null => null,
            _ => "hero.cloud.noserver",
        };
    }

    /// <summary>
    /// Order of preference: our USB job unless it is queued behind another, then the job the board
    /// reports, then our local job in Rendering/Sending, flipping, or Printing/Held. Null means
    /// nothing is live, and RenderHero then falls back to the machine's state.
    /// </summary>
    private Live? LiveJob()
    {
        // Board() may be the USB board, so a USB-only machine can still report a job below.
        var b = Board();
        var local = LocalLive();
        // A remote board job of ours: our own Wi-Fi record speaks for it, or it already finished under a reused id.
        if (b is { ViaRemote: true, JobPhase: not 0, JobRemote: true } && IsMe(b.JobUser))
        {
            // Clearing b hands the job to our local record, or to nothing when it finished, so a
            // board report doesn't show a second copy of the same job.
            if (local is { Route: PrintRoute.Wifi }) b = null;
            else if (b.JobId != 0 && _app.Service.Store.All().Any(j => j.Remote && j.BoardId == b.JobId && j.IsTerminal)) b = null;
        }

        // Our USB job has not started and the machine is busy with another one: the machine's job leads.
        var usbQueued = local is { Route: PrintRoute.Usb, PagesPrinted: 0 } && local.State != JobState.Held && b is { JobPhase: not 0 } && (local.BoardId == 0 || b.JobId != local.BoardId);

        // usbQueued is true when our USB job has printed nothing, isn't Held, and the board
        // reports an active job that isn't linked to ours (BoardId 0 or a different JobId).
        // Example: our job has BoardId 7 and the board reports JobId 9; then the board's job
        // leads.
        if (local is { Route: PrintRoute.Usb } && !usbQueued)
        {
            var who = L10n.T("status.you")!;
            var usbDoc = local.Name + "  ·  USB";
            var stateKey = local.StateKey;
            // Negative counts are clamped before the uint cast; a negative int cast to uint would
            // wrap to a value near 4 billion.
            var usbDone = (uint)Math.Max(0, local.PagesPrinted);
            var usbTotal = (uint)Math.Max(0, local.Pages);
            // A flip comes before the Held check, so a duplex job waiting for the stack to be
            // turned shows the flip text and hint.
            if (local.Flipping)
                return new Live(L10n.F("status.live.flip", who)!, who, usbDoc, usbDone, usbTotal,
                    false, HeroMode.Attention, local, Hint("state.flip"), Key: "L:" + local.Id);
            // A Held job names its state key's fault when it has one and shows "held"
            // otherwise; only "state.service" makes it an error. The sub line prefers the hint for
            // the key, then the job's own message.
            if (local.State == JobState.Held)
                return new Live(stateKey.Length > 0 ? Short(L10n.T(stateKey)!) : L10n.F("status.live.held", who)!, who, usbDoc, usbDone, usbTotal,
                    false, stateKey == "state.service" ? HeroMode.Error : HeroMode.Attention, local,
                    stateKey.Length > 0 ? Hint(stateKey) ?? local.Message : local.Message, Key: "L:" + local.Id);
            // Any other state key (for example warming up) shows as Waiting with the key's hint.
            if (stateKey.Length > 0)
                return new Live(Short(L10n.T(stateKey)!), who, usbDoc, usbDone, usbTotal,
                    false, HeroMode.Waiting, local, Hint(stateKey), Key: "L:" + local.Id);
            // Engine is true only in the Printing state, so Rendering or Sending never reads as
            // the engine running.
            return new Live(L10n.F("status.live.printing", who)!, who, usbDoc, usbDone, usbTotal,
                false, HeroMode.Printing, local, null, Key: "L:" + local.Id, Engine: local.State == JobState.Printing);
        }

        // The job the machine reports, whoever sent it.
        if (b is { JobPhase: not 0 })
        {
            // && binds tighter than ||: ours if our BoardId equals the board's JobId, or the
            // board's user is us, or the board names no user while our Wi-Fi job is Sending,
            // Printing or Held.
            var mine = local is { BoardId: not 0 } && b.JobId == local.BoardId || IsMe(b.JobUser)
                || (b.JobUser.Length == 0 && local is { Route: PrintRoute.Wifi } && local.State is JobState.Sending or JobState.Printing or JobState.Held);
            var whoJ = mine ? L10n.T("status.you")! : Who(b.JobUser, b.JobOwner);
            // JobPhase is numeric on the board; 0 was ruled out above, and unknown values fall to
            // the "not ready" title.
            var phase = (BoardJobPhase)b.JobPhase;
            // The board has no phase for the flip gate; our own record knows when our job waits there.
            var flip = mine && local is { Flipping: true };
            string title = phase switch
            {
                _ when flip => L10n.F("status.live.flip", whoJ)!,
                BoardJobPhase.Receiving or BoardJobPhase.Printing => L10n.F("status.live.printing", whoJ)!,
                BoardJobPhase.Waiting => L10n.F("status.live.waiting", whoJ)!,
                BoardJobPhase.Held => L10n.F("status.live.held", whoJ)!,
                _ => L10n.F("status.live.notready", whoJ)!,
            };
            // Receiving and Printing count as printing, Held and a flip need attention, and
            // everything else is Waiting.
            HeroMode mode = flip ? HeroMode.Attention : phase is BoardJobPhase.Receiving or BoardJobPhase.Printing ? HeroMode.Printing
                : phase is BoardJobPhase.Held ? HeroMode.Attention : HeroMode.Waiting;
            // The board's job name wins; only for our job does the local name fill in a blank.
            string doc = b.JobName.Length > 0 ? b.JobName : mine && local is not null ? local.Name : "";
            // A job that came through the remote service while we are on the local network says so.
            if (b.JobRemote && !b.ViaRemote) doc = doc.Length > 0 ? doc + "  ·  " + L10n.T("spec.link.remote") : L10n.T("spec.link.remote")!;
            // Same rule for the page total: the board's count, else ours for our own job, else 0,
            // which later makes the bar indeterminate.
            int pages = b.JobPages > 0 ? (int)b.JobPages : mine && local is not null ? Math.Max(0, local.Pages) : 0;
            // Our own job: never fewer pages than we already counted.
            uint page = mine && local is { BoardId: not 0 } && local.BoardId == b.JobId ? Math.Max(b.JobPage, (uint)Math.Max(0, local.PagesPrinted)) : b.JobPage;
            // While the machine is resuming or warming up, Engine stays false even in the Printing
            // phase.
            var fault = (MachineFault)b.MachineFault;
            // A flip always gets the flip hint; otherwise only our own job brings a hold message,
            // from the local record.
            string? hold = flip ? Hint("state.flip") : mine ? local?.Message : null;
            // Our job is keyed by its local id, so the key stays the same whether the local record
            // or the board reports it; any other job gets a key built from serial, job id, owner
            // and user, so two board jobs get different keys.
            return new Live(title, whoJ, doc, page, (uint)Math.Max(0, pages), false,
                mode, mine ? local : null, hold,
                Key: mine && local is not null ? "L:" + local.Id : $"B:{b.Serial}/{b.JobId}/{b.JobOwner}/{b.JobUser}",
                Engine: phase == BoardJobPhase.Printing && fault is not (MachineFault.Resuming or MachineFault.Warmup));
        }

        // From here on the board reports no active job, so only our local record is left to speak.
        if (local is { State: JobState.Rendering or JobState.Sending })
        {
            var who = L10n.T("status.you")!;
            return new Live(L10n.F("status.live.printing", who)!, who, local.Name, (uint)Math.Max(0, local.PagesPrinted), (uint)Math.Max(0, local.Pages),
                false, HeroMode.Printing, local, null, Key: "L:" + local.Id);
        }

        // A flip reported by our own record, with no board job to show it.
        if (local is { Flipping: true })
        {
            var who = L10n.T("status.you")!;
            return new Live(L10n.F("status.live.flip", who)!, who, local.Name, (uint)Math.Max(0, local.PagesPrinted), (uint)Math.Max(0, local.Pages),
                false, HeroMode.Attention, local, Hint("state.flip"), Key: "L:" + local.Id);
        }

        // Held is shown as held (Attention, no Engine); Printing as printing with Engine set.
        // The local message becomes the hold text.
        if (local is { State: JobState.Printing or JobState.Held })
        {
            bool held = local.State == JobState.Held;
            var who = L10n.T("status.you")!;
            return new Live(L10n.F(held ? "status.live.held" : "status.live.printing", who)!, who, local.Name,
                (uint)Math.Max(0, local.PagesPrinted), (uint)Math.Max(0, local.Pages), false,
                held ? HeroMode.Attention : HeroMode.Printing, local, local.Message, Key: "L:" + local.Id, Engine: !held);
        }
        // Nothing of ours is running and the machine reports no job.
        return null;
    }

    /// <summary>What the printer art shows of the paper: the live job's page counts and the fault that holds it.</summary>
    private Solvomex.Core.Service.PaperReading PaperOf(Live? live, HeroMode mode)
    {
        // An offline printer shows no paper and no fault, whatever the board last said.
        if (mode == HeroMode.Offline) return new Solvomex.Core.Service.PaperReading("", 0, 0, false, MachineFault.None);
        // A USB job knows its own fault; otherwise the board says.
        var held = live?.Cancelable is { Route: PrintRoute.Usb } job
            ? FaultOf(job.StateKey)
            : Board() is { } b ? (MachineFault)b.MachineFault : MachineFault.None;
        // With no live job the reading still carries the fault, so the art can show a jam or open
        // door while idle.
        return live is null
            ? new Solvomex.Core.Service.PaperReading("", 0, 0, false, held)
            : new Solvomex.Core.Service.PaperReading(live.Key, live.Done, live.Total, live.Engine, held);
    }

    /// <summary>The fault a job's state key names.</summary>
    private static MachineFault FaultOf(string stateKey) => stateKey switch
    {
        "state.jam" => MachineFault.Jam,
        "state.paper" => MachineFault.Paper,
        "state.door" => MachineFault.Door,
        "state.toner" => MachineFault.Toner,
        "state.service" => MachineFault.Service,
        "state.resuming" => MachineFault.Resuming,
        "state.warmup" => MachineFault.Warmup,
        "state.nomodel" => MachineFault.NoModel,
        _ => MachineFault.None
    };

    /// <summary>
    /// Offline and any other mode get gray.
    /// </summary>
    private static System.Windows.Media.Color AccentOf(HeroMode m) => m switch
    {
        HeroMode.Ready => Palette.Good,
        HeroMode.Receiving => Palette.Info,
        HeroMode.Printing => Palette.Purple,
        HeroMode.Waiting => Palette.Info,
        HeroMode.Attention => Palette.Busy,
        HeroMode.Error => Palette.Bad,
        _ => Palette.Gray
    };

    /// <summary>
    /// Ready and Receiving/Waiting use fixed darker shades instead of Palette.Good and Palette.Info
    /// so the title text stays readable; the bright accent goes only to the art, bar and wash.
    /// </summary>
    private static System.Windows.Media.Color TitleOf(HeroMode m) => m switch   // deep text, bright fills only as a strip
    {
        HeroMode.Ready => System.Windows.Media.Color.FromRgb(31, 122, 52),
        HeroMode.Receiving or HeroMode.Waiting => System.Windows.Media.Color.FromRgb(31, 85, 142),
        HeroMode.Printing => Palette.Deep,
        HeroMode.Attention => Palette.AmberText,
        HeroMode.Error => Palette.Bad,
        _ => System.Windows.Media.Color.FromRgb(85, 85, 85)
    };

    /// <summary>
    /// The if/else chain picks mode, title and sub with the first match winning; then the art,
    /// links, background, text, progress row and tray button are set from the result.
    /// </summary>
    private void RenderHero()
    {
        var st = _state;
        var usb = _app.Service.Usb;
        // LiveJob runs only when a printer is configured, or when a USB job of ours is live
        // without one.
        var job = _app.Config.HasPrinter || LocalLive() is { Route: PrintRoute.Usb } ? LiveJob() : null;
        bool fault = false;
        HeroMode mode;
        string title, sub;
        // A USB job of ours outranks everything below, including machine faults and the offline
        // state.
        if (job is { Cancelable.Route: PrintRoute.Usb })
            (mode, title, sub) = (job.Mode, job.Title, job.Doc);

        // No Wi-Fi, but a USB printer is there: its own board decides.
        else if (st.Key == "state.offline" && usb.Connected)
        {
            // MachineState.From turns the raw USB board into the same kind of state the Wi-Fi path
            // gives, so the severity test below works the same.
            var b = usb.Board;
            var usbState = b is null ? null : MachineState.From(b);
            // When the USB printer needs a hand, this branch is skipped and UsbHero gives the
            // fault with its hint.
            if (!usb.NeedsHand && usbState is { Severity: Severity.Error or Severity.Attention } && usbState.Fault != MachineFault.None)
            {
                mode = usbState.Severity == Severity.Attention ? HeroMode.Attention : HeroMode.Error;
                title = Short(L10n.T(usbState.Key)!);
                // The sub line names the held job, for example "job of you — report.pdf".
                var who = job is null ? "" : L10n.F("status.job.of", job.Who)! + (job.Doc.Length > 0 ? " — " + job.Doc : "");
                // Empty parts are dropped before the join, so a fault with no hint and no job
                // shows no stray newline.
                sub = string.Join("\n", new[] { Hint(usbState.Key) ?? "", who }.Where(x => x.Length > 0));
                // fault turns off the bar's sheen and hides the hold text further down.
                fault = true;
            }
            else if (job is not null && !usb.NeedsHand) (mode, title, sub) = (job.Mode, job.Title, job.Doc);
            else (mode, title, sub) = UsbHero(usb, "hero.ready.usb.nowifi");
        }
        else if (!_app.Config.HasPrinter)
            (mode, title, sub) = (HeroMode.Offline, L10n.T("job.noprinter")!, "");

        // A firmware update is running: the printer is taken, not off.
        else if (st.Key is "state.ota" or "state.otarestart")
            (mode, title, sub) = (HeroMode.Waiting, L10n.State(st), Hint(st.Key) ?? "");

        // The remote service has told us why this printer is not available.
        else if (st.Key == "state.offline" && Cloud() && CloudWhy() is { } cw)
        {
            // Remote messages are split at the first " – ": the part before becomes the title, the
            // part after goes through RemoteText.Cap as the sub. cut > 0 keeps text that starts
            // with the separator whole as the title.
            mode = HeroMode.Offline;
            var text = L10n.T(cw)!;
            var cut = text.IndexOf(" – ", StringComparison.Ordinal);
            (title, sub) = cut > 0 ? (text[..cut], RemoteText.Cap(text[(cut + 3)..])) : (text, "");
        }

        else if (st.Key == "state.offline")
            (mode, title, sub) = (HeroMode.Offline, L10n.T(st.Key)!, usb.OtherPrinter ? L10n.F("hint.offline.otherusb", OtherLabel(usb))! : Hint(st.Key) ?? "");

        // A fault on the machine gets the last word over any job.
        else if (st.Severity is Severity.Error or Severity.Attention && st.Fault != MachineFault.None)
        {
            // Attention means the user can clear it; Error is shown as an error.
            mode = st.Severity == Severity.Attention ? HeroMode.Attention : HeroMode.Error;
            title = Short(L10n.T(st.Key)!);
            var who = job is null ? "" : L10n.F("status.job.of", job.Who)! + (job.Doc.Length > 0 ? " — " + job.Doc : "");
            sub = string.Join("\n", new[] { Hint(st.Key) ?? "", who }.Where(x => x.Length > 0));
            fault = true;
        }
        else if (job is not null)
        {
            (mode, title, sub) = (job.Mode, job.Title, job.Doc);
            // An attention job with no hold text of its own gets the generic held hint appended
            // under its document name.
            if (job.Mode == HeroMode.Attention && string.IsNullOrEmpty(job.Hold) && Hint("state.held") is { } heldHint)
                sub = sub.Length > 0 ? sub + "\n" + heldHint : heldHint;
        }
        else if (st.Severity == Severity.Ok)
        {
            // Ready states the route: remote when the board came that way and USB isn't ready, USB
            // when it is ready, Wi-Fi otherwise, with USB trouble or another USB printer in the
            // sub line.
            mode = HeroMode.Ready;
            if (_board is { ViaRemote: true } && !usb.Ready) (title, sub) = (L10n.T("hero.ready.remote")!, L10n.T("hero.route.remote")!);
            else if (usb.Ready) (title, sub) = (L10n.T("hero.ready")!, "");
            else if (usb.Connected) (title, sub) = (L10n.T("hero.ready.wifi")!, "USB · " + Short(L10n.T(usb.Key)!));
            else if (usb.OtherPrinter) (title, sub) = (L10n.T("hero.ready.wifi")!, L10n.F("hero.usb.otherprinter", OtherLabel(usb))!);
            else (title, sub) = (L10n.T("hero.ready.wifi")!, "");
        }
        else
        {
            // Any severity not handled above maps to Waiting.
            mode = st.Severity switch
            {
                Severity.Busy => HeroMode.Printing,
                Severity.Error => HeroMode.Error,
                Severity.Attention => HeroMode.Attention,
                _ => HeroMode.Waiting,
            };
            title = Short(L10n.T(st.Key)!);
            sub = Hint(st.Key) ?? "";
        }

        // The accent drives the art, the background wash and the bar, so all three share one
        // colour per mode.
        var accent = AccentOf(mode);
        Art.Set(mode, accent);
        // PaperOf gets the same Live as the hero text, so the art and the title agree on the job.
        Art.SetPaper(PaperOf(job, mode));
        var board = _board;
        var local = LocalLive();
        // sent means the Wi-Fi side counts as up: a printer is configured and the state isn't
        // offline.
        bool sent = _app.Config.HasPrinter && st.Key != "state.offline";
        var phase = (BoardJobPhase)(board?.JobPhase ?? 0);
        bool mineHere = local is { Route: PrintRoute.Wifi, State: JobState.Rendering or JobState.Sending };
        // The pattern binds before && and || last: busy when the board prints a job that didn't
        // come over USB, or when our own Wi-Fi job is Rendering or Sending.
        bool wifiBusy = sent && (phase is BoardJobPhase.Receiving or BoardJobPhase.Printing && board?.JobVia != "usb" || mineHere);
        bool usbBusy = usb.Connected && (local is { Route: PrintRoute.Usb } || board is { JobPhase: not 0, JobVia: "usb" });
        bool cloud = Cloud();
        // Through the remote service the board's phase is ignored and only our own Wi-Fi job marks
        // the link busy.
        if (cloud)
            wifiBusy = sent && local is { Route: PrintRoute.Wifi, State: JobState.Rendering or JobState.Sending or JobState.Printing };
        // A job that reached the machine through the remote service while we talk to it locally
        // lights the remote link instead.
        bool remoteJob = !cloud && sent && board is { ViaRemote: false, JobRemote: true, JobPhase: not 0 };
        if (remoteJob)
            wifiBusy = phase is BoardJobPhase.Receiving or BoardJobPhase.Printing;
        // The Wi-Fi tooltip shows route, SSID, signal and IP only when there is a board; the third
        // tooltip exists only for a remote job.
        Art.SetLinks(sent, wifiBusy, usb.Connected, usbBusy, cloud, remoteJob);
        Art.SetLinkTips(
            sent && board is not null
                ? board.ViaRemote ? L10n.T("spec.link.remote")! : board.ViaDirectAp ? L10n.T("spec.link.direct")! + " · " + board.Ip : $"Wi-Fi · {board.Ssid} · {board.Rssi} dBm · {board.Ip}"
                : "Wi-Fi · " + L10n.T(_app.Config.HasPrinter ? "wifi.notconnected" : "job.noprinter")!,
            usb.Connected ? $"USB · {(usb.Name.Length > 0 ? usb.Name : usb.Serial)} · {Short(L10n.T(usb.Key)!)}" : usb.OtherPrinter ? $"USB · {L10n.F("spec.usb.other", OtherLabel(usb))}" : "USB · " + L10n.T("usb.notconnected"),
            remoteJob ? L10n.F("queue.remote", Who(board!.JobUser, board.JobOwner)) + " · LANTEBEX Cloud" : null);

        // Wash uses the state colour at low alpha — same hue family, never a flat colour that could clash.
        Hero.Background = new System.Windows.Media.LinearGradientBrush(
            System.Windows.Media.Color.FromArgb(28, accent.R, accent.G, accent.B),
            System.Windows.Media.Color.FromArgb(6, accent.R, accent.G, accent.B), 90);
        // The tooltip repeats the title because the title is trimmed with an ellipsis on one line.
        StateTitle.Text = title;
        StateTitle.ToolTip = title;
        StateTitle.Foreground = Palette.Brush(TitleOf(mode));
        StateSub.Text = sub;
        // An empty sub is collapsed so it leaves no gap under the title.
        StateSub.Visibility = sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The progress row, Cancel, Continue and hold text all come from the same Live record.
        if (job is { Bar: true })
        {
            ProgressRow.Visibility = Visibility.Visible;
            // Example: Done 3 of Total 10 gives 0.3; Done 12 of 10 clamps to 1; Total 0 gives 0
            // and, on the next line, an indeterminate bar.
            double fraction = job.Total > 0 ? Math.Clamp(job.Done / (double)job.Total, 0, 1) : 0;
            // The sheen runs only while printing or receiving and never over a fault.
            SetBar(fraction, job.Indeterminate || job.Total == 0, accent, job.Mode is HeroMode.Printing or HeroMode.Receiving && !fault);
            // With a total it shows "done of total"; without one, just the page number once a page
            // is done; otherwise nothing, and the text is collapsed.
            PagesText.Text = job.Total > 0 ? L10n.F("status.pages", job.Done, job.Total)! : job.Done > 0 ? L10n.F("status.page.n", job.Done)! : "";
            PagesText.Visibility = PagesText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _cancelId = job.Cancelable?.Id;
            CancelBtn.Visibility = job.Cancelable is null ? Visibility.Collapsed : Visibility.Visible;
            // One click starts it for real: after that the button means nothing, and looking usable would be a lie.
            CancelBtn.IsEnabled = job.Cancelable is not null && job.Cancelable.MessageKey != "job.canceling";

            // The Continue button follows the job's Flipping flag.
            bool tray = job.Cancelable?.Flipping == true;
            if (tray && ContinueBtn.Visibility != Visibility.Visible) ContinueBtn.IsEnabled = true;   // a fresh flip gets a usable button
            ContinueBtn.Visibility = tray ? Visibility.Visible : Visibility.Collapsed;
            // A fault hides the hold text, since the fault's hint is already in the sub line.
            HoldText.Text = job.Hold ?? "";
            HoldText.Visibility = !fault && job.Hold is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            ProgressRow.Visibility = Visibility.Collapsed;
            HoldText.Visibility = Visibility.Collapsed;
            ContinueBtn.Visibility = Visibility.Collapsed;
            // Clearing the id makes any Cancel or Continue click that still arrives do nothing.
            _cancelId = null;
        }

        // The paper confirmation is offered when either board raises the tray gate, but never
        // through the remote service.
        var trayGate = !Cloud() && (_board?.TrayGate == true || usb.Board?.TrayGate == true);
        TrayBtn.Visibility = trayGate ? Visibility.Visible : Visibility.Collapsed;
        // Re-enabling only while hidden means a click that disabled it holds until the gate goes
        // down.
        if (!trayGate) TrayBtn.IsEnabled = true;            // the next time the gate comes up the button must not be spent
    }

    /// <summary>
    /// Needs a 12-character serial, the same length Here uses for a real serial; otherwise it
    /// returns without touching the button.
    /// </summary>
    private async Task TrayOkAsync()
    {
        var serial = _app.Config.PrinterSerial;
        if (serial.Length != 12) return;
        TrayBtn.IsEnabled = false;
        try
        {
            // Task.Run keeps the service call off the UI thread; the lambda reads _board when it
            // runs.
            await Task.Run(() => _app.Service.TrayOkAsync(serial, _board));
        }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidDataException or OperationCanceledException or SocketException)
        {
            Log.Warn("tray: could not tell printer " + serial + " the paper is out - " + e.Message);
            TrayBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Keeps the text before the first " – ", so "A – B" gives "A"; a separator at the very start
    /// leaves the string whole.
    /// </summary>
    private static string Short(string s)
    {
        var i = s.IndexOf(" – ", StringComparison.Ordinal);
        return i > 0 ? s[..i] : s;
    }

    /// <summary>
    /// The bar is two star columns: 0.3 gives 0.3* done and 0.7* rest. Both are floored at 0.0001
    /// so neither width is zero. Indeterminate fills the full width at lower opacity.
    /// </summary>
    private void SetBar(double fraction, bool indeterminate, System.Windows.Media.Color accent, bool moving)
    {
        double f = indeterminate ? 1 : fraction;
        BarDoneCol.Width = new GridLength(Math.Max(f, 0.0001), GridUnitType.Star);
        BarRestCol.Width = new GridLength(Math.Max(1 - f, 0.0001), GridUnitType.Star);
        // A fraction of 0 hides the fill so no 0.0001* sliver shows.
        BarFill.Visibility = f <= 0 ? Visibility.Collapsed : Visibility.Visible;
        BarFill.Opacity = indeterminate ? 0.45 : 1;
        // The brush is rebuilt only when accent or motion changes; rebuilding on every render
        // would create a new transform and restart the sweep from the left.
        if (_barAccent == accent && _barSheen == moving) return;
        _barAccent = accent;
        _barSheen = moving;
        // The track is the accent at alpha 34, so it stays in the same hue as the fill.
        BarTrack.Background = Palette.Brush(accent, 34);
        var edge = Lighten(accent, 0.45);
        var g = new System.Windows.Media.LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        if (moving)
        {
            // A bright band sweeps across for as long as the job is moving, so the bar says "alive" even between page counts.
            g.GradientStops.Add(new System.Windows.Media.GradientStop(accent, 0));
            g.GradientStops.Add(new System.Windows.Media.GradientStop(accent, 0.38));
            g.GradientStops.Add(new System.Windows.Media.GradientStop(edge, 0.50));
            g.GradientStops.Add(new System.Windows.Media.GradientStop(accent, 0.62));
            g.GradientStops.Add(new System.Windows.Media.GradientStop(accent, 1));
            // The translate uses the brush's relative space, so -1 to 1 moves the band from one
            // bar-width left of the fill to one bar-width right, every 1.8 seconds, forever.
            var tr = new System.Windows.Media.TranslateTransform(-1, 0);
            g.RelativeTransform = tr;
            tr.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(-1, 1, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        }
        else { g.GradientStops.Add(new System.Windows.Media.GradientStop(Lighten(accent, 0.2), 0)); g.GradientStops.Add(new System.Windows.Media.GradientStop(accent, 1)); }
        BarFill.Background = g;
    }

    /// <summary>
    /// Moves each channel the fraction k toward 255 and truncates. Example: R 100 with k 0.45 gives
    /// 100 + 155 × 0.45 = 169.75, stored as 169.
    /// </summary>
    private static System.Windows.Media.Color Lighten(System.Windows.Media.Color c, double k)
        => System.Windows.Media.Color.FromRgb((byte)(c.R + (255 - c.R) * k), (byte)(c.G + (255 - c.G) * k), (byte)(c.B + (255 - c.B) * k));

    /// <summary>
    /// Both columns are cleared and refilled on each render. The USB fact is built first but added
    /// only at the end of the local-network path, so it isn't shown without a printer or through
    /// the remote service.
    /// </summary>
    private void RenderFacts(BoardInfo? b)
    {
        FactsLeft.Children.Clear();
        FactsRight.Children.Clear();
        var cfg = _app.Config;
        var usb = _app.Service.Usb;
        var green = System.Windows.Media.Color.FromRgb(31, 122, 52);
        var gray = System.Windows.Media.Color.FromRgb(138, 128, 140);   // MutedSoft
        var amber = Palette.Busy;
        var usbFact = usb.Connected
            ? usb.PortBusy ? Fact(L10n.T("fact.usb")!, L10n.T("usb.inuse")!, amber, right: true)
                           : Fact(L10n.T("fact.usb")!, L10n.T("spec.usb.connected")!, green, right: true)
            : usb.OtherPrinter
                ? Fact(L10n.T("fact.usb")!, L10n.F("spec.usb.other", OtherLabel(usb))!, amber, right: true)
                : Fact(L10n.T("fact.usb")!, L10n.T("usb.notconnected")!, gray, right: true);
        // Without a configured printer both columns stay empty.
        if (!cfg.HasPrinter) return;

        // The name comes from the Wi-Fi/remote board or, failing that, the USB board.
        FactsLeft.Children.Add(Fact(L10n.T("fact.printer")!, _app.Printers.NameOf(cfg.PrinterSerial, b ?? usb.Board), Palette.Deep));
        var fb = b ?? usb.Board;
        if (fb is not null)
        {
            // Lifetime page count and firmware need a board; firmware is skipped when the board
            // reports an empty version.
            FactsLeft.Children.Add(Fact(L10n.T("fact.pages")!, PageCount(fb.PagesPrinted), null));
            if (fb.Firmware.Length > 0) FactsLeft.Children.Add(Fact(L10n.T("fact.firmware")!, "v" + fb.Firmware, null));
        }
        // Through the remote service: the link's health and what is left of the lease.
        if (Cloud())
        {
            var link = _app.Service.Link(cfg.PrinterSerial);
            // No board means no server; a board but no link record counts as reachable.
            var grade = b is null ? HealthGrade.Down : (link?.Grade ?? HealthGrade.Unknown);
            // A busy link reads as printing; a reachable link adds no suffix; any other grade adds
            // the grade's text.
            var via = b is not null && link?.Busy == true ? L10n.T("state.printing")! : (grade == HealthGrade.Unknown ? "" : RemoteText.Grade(grade)!);
            FactsRight.Children.Add(Fact(L10n.T("fact.link")!, "LANTEBEX Cloud" + (via.Length > 0 ? "  ·  " + via : ""), grade == HealthGrade.Unknown || via == L10n.T("state.printing") ? green : RemoteText.GradeColor(grade), right: true));
            // Lease time left shows only when the service holds a remote entry for this serial.
            if (_app.Service.RemoteEntry(cfg.PrinterSerial) is { } lent)
            {
                var (line, col) = RemoteText.LeftLine(lent);
                FactsRight.Children.Add(Fact(L10n.T("fact.left")!, line, col, right: true));
            }
            // The return keeps the Wi-Fi and USB facts out of the remote layout.
            return;
        }
        // Wi-Fi shows the board's IP in green when a board exists, "not connected" in gray
        // otherwise.
        FactsRight.Children.Add(b is not null ? Fact(L10n.T("fact.wifi")!, b.Ip, green, right: true) : Fact(L10n.T("fact.wifi")!, L10n.T("wifi.notconnected")!, gray, right: true));
        FactsRight.Children.Add(usbFact);
    }

    internal static string OtherLabel(UsbState u) => u.OtherName;

    /// <summary>
    /// Ready comes first, then a plain error, then conditions that need a hand (a jam is an error,
    /// the rest need attention, both with a hint), else printing or waiting. readySubKey is used
    /// only when ready, and the third value becomes the hero's sub line.
    /// </summary>
    private (HeroMode mode, string title, string hold) UsbHero(UsbState usb, string? readySubKey)
    {
        if (usb.Ready) return (HeroMode.Ready, L10n.T("hero.ready.usb")!, readySubKey is null ? "" : L10n.T(readySubKey)!);
        if (usb.Condition == PrinterCondition.ServiceError)
            return (HeroMode.Error, Short(L10n.T(usb.Key)!), "");
        return usb.NeedsHand
            ? (usb.Condition == PrinterCondition.Jam ? HeroMode.Error : HeroMode.Attention, Short(L10n.T(usb.Key)!), Hint(usb.Key) ?? "")
            : (!usb.Printing && usb.Condition != PrinterCondition.Warming ? HeroMode.Waiting : HeroMode.Printing, Short(L10n.T(usb.Key)!), "");
    }

    /// <summary>
    /// The label is upper-cased for the current culture; the value is capped by MaxWidth 210 and
    /// carries a tooltip with its full text.
    /// </summary>
    private static System.Windows.Controls.StackPanel Fact(string label, string value, System.Windows.Media.Color? valueColor, bool right = false)
    {
        var p = new System.Windows.Controls.StackPanel
            { Margin = new System.Windows.Thickness(0, 0, 0, 9), MaxWidth = 210 };
        if (right) p.HorizontalAlignment = HorizontalAlignment.Right;
        p.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = label.ToUpper(L10n.Culture), FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = Palette.Brush(System.Windows.Media.Color.FromRgb(138, 128, 140)),   // MutedSoft
            TextWrapping = TextWrapping.Wrap, TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
        });
        p.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = value, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new System.Windows.Thickness(0, 1, 0, 0),
            Foreground = Palette.Brush(valueColor ?? System.Windows.Media.Color.FromRgb(42, 42, 42)),
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap,
            ToolTip = value, TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
        });
        return p;
    }

    // Signature so a periodic refresh doesn't rebuild the list and eat a click. What the machine holds beyond the
    // jobs it lists is reported as a count, not as rows.
    private void RenderQueue()
    {
        // The machine's queue and our own jobs, in one list.
        var all = _app.Service.Store.All();
        // Board() may be the USB board, so its queue lists too when there is no Wi-Fi board.
        var b = Board();
        var rows = new System.Collections.Generic.List<QLine>();
        var matched = new System.Collections.Generic.HashSet<string>();
        // The live job's id is marked used first, so no queue entry is paired with it and it gets
        // no second row with its own Cancel; it is cancelled from the hero.
        var live = LiveJob()?.Cancelable;
        if (live is not null) matched.Add(live.Id);

        // The machine's own order first.
        var mine = all.Where(j => !j.IsTerminal && Here(j)).ToList();
        // Position numbers run from 1 across both loops, machine entries first.
        int n = 0;
        if (b is not null) foreach (var q in b.Queue)
        {
            // A machine entry pairs with one of our jobs by board id or by tag; 0 never matches,
            // and each job pairs at most once.
            var job = mine.FirstOrDefault(j => !matched.Contains(j.Id) && (q.Id != 0 && j.BoardId == q.Id || q.Tag != 0 && j.Tag == q.Tag));
            if (job is not null) matched.Add(job.Id);
            // A row is ours when it pairs with one of our jobs or the machine names us as its
            // sender.
            bool ours = job is not null || IsMe(q.User);
            // Our paired jobs show their local name with a route suffix; unpaired entries use the
            // machine's name.
            var name = job is null ? q.Name : job.Route == PrintRoute.Usb ? job.Name + "  ·  USB" : job.Remote ? job.Name + "  ·  " + L10n.T("route.remote.short") : job.Name;
            // Inline and canceling keys show as "queued", since the Cancel button already shows
            // canceling by being disabled.
            var msg = job is { MessageKey.Length: > 0 } && job.MessageKey is not ("job.inline" or "job.canceling") ? L10n.T(job.MessageKey)! : L10n.T("job.queued")!;
            // Remote entries not paired with one of ours are labelled remote around the sender's
            // name.
            var whoName = ours ? L10n.T("status.you")! : q.Remote ? L10n.F("queue.remote", Who(q.User, ""))! : Who(q.User, "");
            rows.Add(new QLine(++n, whoName, name, q.Pages, msg, ours, job, job?.MessageKey == "job.canceling"));
        }
        // Jobs the machine counts but doesn't list become a "more" count; floored at 0 when the
        // list is longer than the total.
        int more = b is null ? 0 : Math.Max(0, b.QueueTotal - b.Queue.Count);

        // Our jobs the machine has not listed yet.
        foreach (var j in mine.Where(j => (j.State is JobState.Queued or JobState.Rendering || j.Route == PrintRoute.Usb && j.State is JobState.Sending or JobState.Printing) && !matched.Contains(j.Id)).OrderBy(j => j.Created))
        {
            // A USB job that is Sending or Printing while the machine doesn't list it shows as
            // waiting.
            var title = j.State is JobState.Sending or JobState.Printing ? L10n.T("state.waiting")! : j.MessageKey.Length > 0 ? L10n.T(j.MessageKey)! : L10n.T("status.local")!;
            var qName = j.Route == PrintRoute.Usb ? j.Name + "  ·  USB" : j.Name;
            rows.Add(new QLine(++n, L10n.T("status.you")!, qName, (uint)Math.Max(0, j.Pages), title, true, j, j.MessageKey == "job.canceling"));
        }
        // The signature covers everything a row shows, plus the "more" count and the culture name,
        // so a language change rebuilds the rows.
        string sig = string.Join("|", rows.Select(l => $"{l.N}/{l.Who}/{l.Name}/{l.Pages}/{l.Tag}/{l.Cancelable?.Id}/{l.Canceling}")) + "#" + more + "#" + L10n.Culture.Name;

        // The count badge is updated before the signature check so it stays right even when the
        // rows are reused.
        QueueCountText.Text = (n + more).ToString();
        QueueCount.Visibility = n + more > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Unchanged rows are kept, so a periodic render doesn't replace a button while it is being
        // clicked.
        if (sig == _queueSig) return;
        _queueSig = sig;
        List.Children.Clear();
        foreach (var l in rows) List.Children.Add(QueueRow(l));
        if (more > 0)
        {
            List.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = L10n.F("status.more", more), Style = (Style)FindResource("Muted"),
                Margin = new System.Windows.Thickness(46, 2, 0, 8),
            });
        }
        // The empty note shows only when there are no rows and no "more" line.
        Empty.Visibility = List.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One queue row on a card of its own; your own rows are tinted so it is easy to tell at a glance whose job it is.</summary>
    internal static System.Windows.Controls.Border Card(System.Windows.UIElement content, bool mine)
    {
        // Hover washes toward a light grey and goes back to the rest colour when the pointer leaves.
        var rest = mine ? Palette.Brush(Palette.Tint) : System.Windows.Media.Brushes.White;
        // One hover brush for every row, mine or not; leaving restores the brush the row had
        // before.
        var hover = Palette.Brush(System.Windows.Media.Color.FromRgb(244, 236, 244));
        var card = new System.Windows.Controls.Border
        {
            CornerRadius = new System.Windows.CornerRadius(10), BorderThickness = new System.Windows.Thickness(1),
            Margin = new System.Windows.Thickness(0, 0, 0, 6), BorderBrush = Palette.Brush(mine ? System.Windows.Media.Color.FromRgb(227, 207, 226) : Palette.Line),
            Background = rest,
            Padding = new System.Windows.Thickness(12, 9, 12, 9), MinHeight = 50,
            Child = content,
        };
        // The handlers capture the card's own rest and hover brushes, so each card goes back to
        // its own colour.
        card.MouseEnter += (_, _) => card.Background = hover;
        card.MouseLeave += (_, _) => card.Background = rest;
        return card;
    }

    /// <summary>
    /// Exactly 1 uses the singular text; every other count, 0 included, uses the formatted plural.
    /// </summary>
    private static string PageCount(uint n) => n == 1 ? L10n.T("status.pages.one")! : L10n.F("status.pages.n", n)!;

    /// <summary>Position number in a ring. Your own row's number sits on purple so it is not mistaken for anyone else's.</summary>
    internal static System.Windows.Controls.Border Badge(string text, System.Windows.Media.Color fill, System.Windows.Media.Color ink) => new()
    {
        Width = 26, Height = 26, CornerRadius = new System.Windows.CornerRadius(13), Background = Palette.Brush(fill),
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
        Child = new System.Windows.Controls.TextBlock
        {
            Text = text, FontSize = 12, FontWeight = System.Windows.FontWeights.Bold, Foreground = Palette.Brush(ink),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        },
    };

    /// <summary>A row's columns: a fixed one for the number, the text taking the rest, and the right-hand side sized to its content.</summary>
    internal static System.Windows.Controls.Grid RowGrid()
    {
        var g = new System.Windows.Controls.Grid { VerticalAlignment = VerticalAlignment.Center };
        // 38 pixels fits the 26-pixel badge with room to spare.
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(38) });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        return g;
    }

    private UIElement QueueRow(QLine l)
    {
        var g = RowGrid();

        // Own rows get white on purple; others get deep text on a pale fill.
        var n = l.Mine ? Badge(l.N.ToString(), Palette.Purple, System.Windows.Media.Colors.White)   // own job: light text on purple
                       : Badge(l.N.ToString(), System.Windows.Media.Color.FromRgb(239, 233, 240), Palette.Deep);
        System.Windows.Controls.Grid.SetColumn(n, 0);
        g.Children.Add(n);

        var text = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 12, 0) };
        var line = new System.Windows.Controls.TextBlock
        {
            FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap,
        };
        // The sender is bold; the document name follows after a muted dash only when there is one.
        line.Inlines.Add(new System.Windows.Documents.Run(l.Who) { FontWeight = System.Windows.FontWeights.SemiBold });
        if (l.Name.Length > 0)
        {
            line.Inlines.Add(new System.Windows.Documents.Run("  —  ") { Foreground = Palette.Brush(Palette.Muted) });
            line.Inlines.Add(new System.Windows.Documents.Run(l.Name));
        }
        // The tooltip holds the full document name because the line is trimmed with an ellipsis.
        line.ToolTip = l.Name.Length > 0 ? l.Name : null;
        text.Children.Add(line);
        // The page line is left out when the page count is 0.
        if (l.Pages > 0) text.Children.Add(new System.Windows.Controls.TextBlock
            { Text = PageCount(l.Pages), Style = (Style)FindResource("Muted"), Margin = new System.Windows.Thickness(0, 1, 0, 0) });
        System.Windows.Controls.Grid.SetColumn(text, 1);
        g.Children.Add(text);

        var right = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The status pill is always shown, in gray.
        right.Children.Add(Pill(l.Tag, Palette.Gray));
        if (l.Cancelable is { } job)
        {
            // A row that is already canceling keeps its button but disabled, so cancel isn't sent
            // twice.
            var cancel = new System.Windows.Controls.Button { Content = L10n.T("job.cancel")!, Style = (Style)FindResource("Small"), Margin = new System.Windows.Thickness(8, 0, 0, 0), IsEnabled = !l.Canceling };
            // The handler captures the job's id when the row is built; a rebuild makes a new
            // button.
            cancel.Click += (_, _) => _app.Service.Cancel(job.Id);
            right.Children.Add(cancel);
        }
        System.Windows.Controls.Grid.SetColumn(right, 2);
        g.Children.Add(right);

        // Mine tints the card as well as the badge.
        return Card(g, l.Mine);
    }

    /// <summary>
    /// The same colour makes the text, a faint fill (alpha 31) and a stronger border (alpha 102).
    /// </summary>
    public static System.Windows.Controls.Border Pill(string text, System.Windows.Media.Color c) => new()
    {
        CornerRadius = new System.Windows.CornerRadius(12), Padding = new System.Windows.Thickness(10, 3, 10, 3),
        Background = Palette.Brush(c, 31), BorderBrush = Palette.Brush(c, 102), BorderThickness = new System.Windows.Thickness(1),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new System.Windows.Controls.TextBlock { Text = text, FontSize = 11.5, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = Palette.Brush(c), TextWrapping = TextWrapping.Wrap },
    };
}

/*
 * Runs the print pipeline behind the App without any window. Spool watchers and, on Windows, named
 * pipes pass each claimed file to Enqueue, which records a job in the JobStore and adds it to the
 * pending list. A background worker loop wakes on the _wake semaphore and picks at most one
 * pending job per printer serial. It starts each picked job as a flight that prints over the USB
 * cable, the local network or a remote relay; a job that cannot reach its printer is parked with a
 * retry time and picked again later. A timer polls the USB cable and RefreshStateAsync probes the
 * chosen printer, and both publish what they learn through events. The _pending lock guards the
 * pending list, parks, flights, paused printers, cancel requests and firmware holds, and a
 * semaphore per cable keeps the watcher and print jobs from opening one cable at the same time.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using Solvomex.Core.Discovery;
using Solvomex.Core.Job;
using Solvomex.Core.Npl;
using Solvomex.Core.Raster;
using Solvomex.Core.Remote;
using Solvomex.Core.Render;
using Solvomex.Core.Usb;

namespace Solvomex.Core.Service;

/// <summary>
/// Everything the App needs, with no window and no icon in it: incoming spool files, the job queue
/// and its worker, the printer state polling, and the USB cable.
/// </summary>
public sealed partial class PrintService : IDisposable
{
    /// <summary>
    /// Shared configuration. UseMachine, ForgetMachine and MakeJob lock on this object while they
    /// change and save it.
    /// </summary>
    private readonly AppConfig _cfg;
    private readonly JobStore _store;
    private readonly PrinterResolver _resolver;
    /// <summary>
    /// The two watchers are null when the service is built with foreground set to false; such an
    /// instance runs the queue but takes in no spool files.
    /// </summary>
    private readonly SpoolWatcher? _watcherWifi;
    private readonly SpoolWatcher? _watcherUsb;
    /// <summary>
    /// Created only in the foreground on Windows. They are typed as IDisposable and cast back to
    /// SpoolPipe when they are started.
    /// </summary>
    private readonly IDisposable? _pipeOne;
    private readonly IDisposable? _pipeWifi;
    private readonly IDisposable? _pipeUsb;
    /// <summary>
    /// Set under the _pending lock by Dispose; after that, Add drops every job instead of queueing
    /// it.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// The worker loop's task; Dispose waits for it for up to five seconds.
    /// </summary>
    private readonly Task _worker;
    /// <summary>
    /// The board last passed to Publish; null while the chosen printer is offline.
    /// </summary>
    private BoardInfo? _lastInfo;
    /// <summary>
    /// UTC time the last RefreshCoreAsync finished. RefreshStateAsync compares it with maxAge, and
    /// PrinterUpdating uses it to judge whether a network board is still recent.
    /// </summary>
    private DateTime _lastProbe;
    /// <summary>
    /// Runs WatchUsb every UsbWatchInterval. It is created only in the foreground on Windows.
    /// </summary>
    private Timer? _usbWatch;
    /// <summary>
    /// True while a USB job for the chosen printer holds the cable. It is volatile because the
    /// flight task writes it and the timer thread reads it.
    /// </summary>
    private volatile bool _usbJobLive;
    /// <summary>
    /// The refresh in progress. Concurrent callers get this same task instead of starting a second
    /// probe.
    /// </summary>
    private Task<MachineState>? _refreshing;
    /// <summary>
    /// Count of PauseIntake calls not yet matched by ResumeIntake, guarded by a lock on _intake.
    /// </summary>
    private int _pauses;

    /// <summary>
    /// Message key that marks queued jobs of a printer held for a firmware update. IsIdle does not
    /// count jobs carrying it.
    /// </summary>
    public const string FirmwareNeededKey = "job.fwneeded";

    public AppConfig Config => _cfg;
    public JobStore Store => _store;
    public BoardInfo? Printer => _lastInfo;

    /// <summary>
    /// Raised for every store change. It is also raised directly when fields change only in memory
    /// (progress, parking, cancel requests), without a store save.
    /// </summary>
    public event Action<JobRecord>? JobChanged;
    public event Action<MachineState, BoardInfo?>? StateChanged;
    public event Action<BoardInfo>? BoardSeen;
    /// <summary>
    /// The machine found on the USB cable changed. It may be raised on any thread: the USB watcher
    /// and the print worker both raise it.
    /// </summary>
    public event Action<UsbState>? UsbChanged;

    /// <summary>
    /// Prefers the flight of the chosen printer. Otherwise it returns the job of whichever flight
    /// the dictionary enumerates first, or null when nothing is in flight.
    /// </summary>
    public JobRecord? Current
    {
        get
        {
            // _flights is guarded by the _pending lock, so every read of it takes that lock.
            lock (_pending)
            {
                return _flights.TryGetValue(_cfg.PrinterSerial, out var f) ? f.Job
                    : _flights.Values.Select(x => x.Job).FirstOrDefault();
            }
        }
    }

    /// <summary>Everything handed to the printer and not yet answered: every serial, every route.</summary>
    public IReadOnlyList<JobRecord> InFlight
    {
        // The list is copied while the lock is held, so callers can enumerate it after the lock is
        // released.
        get { lock (_pending) return _flights.Values.Select(f => f.Job).ToList(); }
    }

    /// <summary>The oldest queued job that carries a waiting message.</summary>
    public JobRecord? Waiting => _store.All()
        .Where(j => j.State == JobState.Queued && j.MessageKey.Length > 0)
        .OrderBy(j => j.Created).FirstOrDefault();

    /// <summary>
    /// Jobs waiting or in flight, kept in the order they were added. PickLocked walks this order,
    /// so on any one printer and route an older job goes before a newer one. A parked job stays
    /// here until it is picked again or ends.
    /// </summary>
    private readonly List<JobRecord> _pending = new();
    /// <summary>
    /// Retry state per job id, created when a job first runs. Add removes the entry, so a job that
    /// is retried or requeued starts its waiting budget and backoff afresh.
    /// </summary>
    private readonly Dictionary<string, Park> _park = new();
    /// <summary>
    /// Starts at zero. Each Release lets the worker loop run PickLocked again before its computed
    /// wait ends; releases add up, so several releases cause several extra passes.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);
    /// <summary>
    /// Cancels the worker loop, and through linked tokens every running flight.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Starts set. While it is reset, the worker blocks before picking, but new jobs still enter
    /// _pending.
    /// </summary>
    private readonly ManualResetEventSlim _intake = new(true);
    /// <summary>
    /// Keyed by printer serial, ignoring case. Having at most one entry per serial is what limits
    /// each printer to one running job.
    /// </summary>
    private readonly Dictionary<string, Flight> _flights = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pause count per serial; PickLocked skips a serial while its count is above zero.
    /// </summary>
    private readonly Dictionary<string, int> _pausedPrinters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids of in-flight jobs that were asked to cancel. RunFlightAsync checks it when the flight
    /// starts and again when it ends.
    /// </summary>
    private readonly HashSet<string> _cancelAsked = new();

    /// <summary>
    /// Written only by Publish.
    /// </summary>
    public MachineState State { get; private set; } = MachineState.Offline;

    /// <summary>How long a job waits for its printer before it is called dead.</summary>
    public TimeSpan WaitForPrinter { get; set; }
    /// <summary>Awaited before a cancel is passed on to a job in flight.</summary>
    public Func<Task>? BeforeCancelReachesJob { get; set; }
    /// <summary>How long a busy printer (another program using the port) may hold jobs.</summary>
    public TimeSpan BusyWait { get; set; } = TimeSpan.FromMinutes(30);
    /// <summary>Gap between tries while the printer is busy.</summary>
    public TimeSpan BusyRetry { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>The first gap between tries for a printer that cannot be reached; it grows up to six times this.</summary>
    public TimeSpan RetryBase { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Copied into every NplPrintJob that MakeJob builds.
    /// </summary>
    public TimeSpan QueueLinkTolerance { get; set; } = TimeSpan.FromSeconds(25);
    /// <summary>Raw-NPL port of a printer found on the network.</summary>
    public int NplPort { get; init; } = NplSpec.TcpPort;
    /// <summary>Raw-NPL port per printer serial, in place of <see cref="NplPort"/>.</summary>
    public Func<string, int>? NplPortFor { get; init; }
    /// <summary>HTTP port of the printer's status pages, used to probe it.</summary>
    public int InfoPort { get; init; } = 80;

    /// <summary>What the cable watcher enumerates. Null uses the Windows driver; tests inject it.</summary>
    public Func<IReadOnlyList<NpUsbInfo>>? UsbDevicesOverride { get; init; }
    /// <summary>What opens a USB link from an enumerated device; defaults to NpUsbDevice.Open → UsbNplLink.</summary>
    public Func<NpUsbInfo, INplLink>? UsbOpenOverride { get; init; }
    /// <summary>How fresh an answer from the cable is trusted without a new read, while a job owns the port.</summary>
    public static readonly TimeSpan UsbBoardFresh = TimeSpan.FromSeconds(12);
    /// <summary>
    /// For this long after a board reported Ota at 1 or above, a printer that cannot be found is
    /// published as AfterUpdate rather than Offline, and PrinterUpdating stays true.
    /// </summary>
    public static readonly TimeSpan AfterUpdateWindow = TimeSpan.FromSeconds(150);
    /// <summary>
    /// Replaced only through UpdateUsb, under _usbLock.
    /// </summary>
    public UsbState Usb { get; private set; } = UsbState.None;
    /// <summary>One gate per cable.</summary>
    private readonly Dictionary<string, SemaphoreSlim> _usbGates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When the watcher last opened the cable. Setting it to MinValue forces a read on the next
    /// tick, for example after a job releases its gate or a printer is chosen.
    /// </summary>
    private DateTime _usbProbed = DateTime.MinValue;
    /// <summary>How often the printer on the cable is asked for its state.</summary>
    public TimeSpan UsbProbeInterval { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>How often the cable is looked at.</summary>
    public TimeSpan UsbWatchInterval { get; set; } = TimeSpan.FromSeconds(2);
    /// <summary>When the cable's answer was last read from the printer.</summary>
    private DateTime _usbBoardAt = DateTime.MinValue;
    /// <summary>Serials of the known printers found on the USB cables.</summary>
    public IReadOnlyList<string> CableSerials { get; private set; } = [];
    /// <summary>
    /// Makes the read, compare and write of Usb one step, so two threads cannot overwrite each
    /// other's change.
    /// </summary>
    private readonly object _usbLock = new();
    /// <summary>
    /// Guards _refreshing.
    /// </summary>
    private readonly object _refreshLock = new();
    /// <summary>How long the network lookup is skipped for a printer that was last reached remotely.</summary>
    public TimeSpan LanRetryWhileRemote { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Until this time, RefreshCoreAsync skips the network lookup for a printer that has a remote
    /// entry. MinValue means the lookup may run now.
    /// </summary>
    private DateTime _lanRetryAt = DateTime.MinValue;
    /// <summary>What is known about one remote printer: the last look, with how it went.</summary>
    public sealed record RemoteLook(DateTime At, BoardInfo? Info, Exception? Why, double? StatusMs);

    /// <summary>What the remote link looks like from this computer.</summary>
    public sealed record LinkView(HealthGrade Grade, double? Ms, bool Busy, bool Alive);

    public TimeSpan RemoteLookEvery { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Guards _looks, _grades and _remoteJobs.
    /// </summary>
    private readonly object _remoteLookLock = new();
    /// <summary>
    /// Keyed by the remote book's printer id, not by serial.
    /// </summary>
    private readonly Dictionary<string, RemoteLook> _looks = new();
    /// <summary>
    /// Round-trip grading per remote printer id, fed by KeepLook.
    /// </summary>
    private readonly Dictionary<string, LinkGrade> _grades = new();

    /// <summary>When each printing remote job last heard from its printer.</summary>
    private readonly Dictionary<string, Func<DateTime>> _remoteJobs = new();

    public TimeSpan WatchEvery { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan WatchRetry { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan WatchRefusedRetry { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// UTC time a board last reported Ota at 1 or above. It goes back to MinValue as soon as a
    /// board without it is published.
    /// </summary>
    private DateTime _otaRestartSeen = DateTime.MinValue;
    /// <summary>
    /// Serials whose jobs are held for firmware, guarded by the _pending lock; entries are compared
    /// ignoring case.
    /// </summary>
    private readonly HashSet<string> _fwHeld = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One shared HttpClient, built with an eight-second time span on first use. CheckRemoteAsync
    /// uses it for the relay server's health check.
    /// </summary>
    private static readonly Lazy<HttpClient> _health = new(() => LantebexNet.Client(TimeSpan.FromSeconds(8)));

    /// <summary>
    /// The order matters: the watchers are built first, unfinished jobs from the store are
    /// requeued, leftover spool files are enqueued, a saved firmware hold is restored, and only
    /// then are the pipes, the worker and the USB timer started.
    /// </summary>
    public PrintService(AppConfig cfg, JobStore store, bool foreground = true, Func<string, string?>? documentName = null)
    {
        _cfg = cfg;
        _store = store;
        _resolver = new PrinterResolver(cfg);
        // Negative minutes clamp to zero. With zero, ParkFor never parks, so a job whose printer
        // is missing fails on its first try.
        WaitForPrinter = TimeSpan.FromMinutes(Math.Max(0, cfg.WaitForPrinterMinutes));
        // Forwards every store change to JobChanged subscribers.
        _store.Changed += r => JobChanged?.Invoke(r);
        if (foreground)
        {
            // Jobs claimed here get the "wifi-" prefix. The name provider asks for the current
            // queue name first and the old one second.
            _watcherWifi = new SpoolWatcher(AppPaths.SpoolFileWifi, AppPaths.IncomingDir, null, "wifi-")
            {
                DocumentNameProvider = NameOf(documentName, AppPaths.QueueNameWifi, AppPaths.OldQueueNameWifi),
            };
            // A claimed file with no document name is named after its file name without the
            // extension. autoRoute leaves the choice between cable and network to the moment the
            // job runs.
            _watcherWifi.Claimed += (path, name) =>
                Enqueue(path, name ?? Path.GetFileNameWithoutExtension(path), autoRoute: true);
            _watcherUsb = new SpoolWatcher(AppPaths.SpoolFileUsb, AppPaths.IncomingDir, null, "usb-")
            {
                DocumentNameProvider = NameOf(documentName, AppPaths.QueueNameUsb, AppPaths.OldQueueNameUsb),
            };
            _watcherUsb.Claimed += (path, name) =>
                Enqueue(path, name ?? Path.GetFileNameWithoutExtension(path), autoRoute: true);
            if (OperatingSystem.IsWindows())
            {
                _pipeOne = MakePipe(AppPaths.PipeNameOne, "job-", NameOf(documentName, AppPaths.QueueName));
                _pipeWifi = MakePipe(AppPaths.PipeNameWifi, "wifi-", NameOf(documentName, AppPaths.QueueNameWifi));
                _pipeUsb = MakePipe(AppPaths.PipeNameUsb, "usb-", NameOf(documentName, AppPaths.QueueNameUsb));
            }
        }

        // Jobs left unfinished by an earlier run are requeued when their file still exists and
        // failed when it does not.
        foreach (var r in _store.Unfinished())
        {
            // A job with tag 0 gets a fresh tag, so BacklogFor has a real tag to report for it.
            if (r.Tag == 0) r.Tag = JobStore.NewTag();
            if (File.Exists(r.File))
            {
                r.State = JobState.Queued;
                // Clears any waiting message left from the earlier run.
                r.MessageKey = "";
                _store.Update(r);
                // The worker is not running yet; the _wake releases made here are counted and
                // drained once the loop starts.
                Add(r);
            }
            else
            {
                r.State = JobState.Failed;
                r.MessageKey = "job.filemissing";
                _store.Update(r);
            }
        }

        if (_watcherWifi is not null)
        {
            // Only the Wi-Fi watcher's leftovers are checked. A leftover already recorded as some
            // job's file (compared ignoring case) is not enqueued again.
            foreach (var left in _watcherWifi.Leftovers())
            {
                if (!_store.All().Any(j => string.Equals(j.File, left, StringComparison.OrdinalIgnoreCase)))
                    Enqueue(left, Path.GetFileNameWithoutExtension(left), autoRoute: true);
            }
        }

        // A held serial must be exactly 12 characters. Because this runs after the requeue above,
        // the requeued jobs of that printer also get the firmware key.
        if (cfg.FirmwareHeld.Length == 12) HoldForFirmware(cfg.FirmwareHeld, true);

        if (OperatingSystem.IsWindows())
        {
            (_pipeOne as SpoolPipe)?.Start();
            (_pipeWifi as SpoolPipe)?.Start();
            (_pipeUsb as SpoolPipe)?.Start();
        }

        // Starts the worker loop on the thread pool.
        _worker = Task.Run(WorkerAsync);
        // The timer fires once at once (due time zero) and then every UsbWatchInterval.
        if (foreground && OperatingSystem.IsWindows())
            _usbWatch = new Timer(_ => WatchUsb(), null, TimeSpan.Zero, UsbWatchInterval);
    }

    [SupportedOSPlatform("windows")]
    private SpoolPipe MakePipe(string pipe, string prefix, Func<string?>? documentName)
    {
        // Each pipe has its own file prefix and queue-name provider, and claimed files are
        // enqueued the same way as the watchers' files.
        var sp = new SpoolPipe(pipe, AppPaths.IncomingDir, prefix) { DocumentNameProvider = documentName };
        sp.Claimed += (path, name) =>
            Enqueue(path, name ?? Path.GetFileNameWithoutExtension(path), autoRoute: true);
        return sp;
    }

    /// <summary>
    /// Builds a provider that asks documentNameOf for each queue in turn and returns the first name
    /// that is not null. For queues ("A", "B") where A gives null and B gives "x", it returns "x".
    /// When no delegate is given, it returns null and no provider is set.
    /// </summary>
    private static Func<string?>? NameOf(Func<string, string?>? documentNameOf, params string[] queues)
        => documentNameOf is not null
            ? () => queues.Select(documentNameOf).FirstOrDefault(n => n is not null)
            : null;

    /// <summary>
    /// One SemaphoreSlim(1, 1) per serial, created on first use and kept for the service's
    /// lifetime. Keys ignore case, so "abc" and "ABC" share one gate.
    /// </summary>
    private SemaphoreSlim GateFor(string serial)
    {
        lock (_usbGates)
        {
            if (!_usbGates.TryGetValue(serial, out var gate))
                _usbGates[serial] = gate = new SemaphoreSlim(1, 1);
            return gate;
        }
    }

    /// <summary>
    /// Runs on the timer thread and from UseMachine and ForgetMachine. It takes the cable gate only
    /// if it is free, so it never waits behind a job.
    /// </summary>
    private void WatchUsb()
    {
        if (UsbDevicesOverride is null && !OperatingSystem.IsWindows()) return;
        // Only the chosen printer's gate is needed here: MineOnCable returns null for any other
        // serial, so the device opened below always has the chosen serial.
        var gate = GateFor(_cfg.PrinterSerial);
        // A job holds the cable, so it is not opened. The state is marked as printing only while a
        // job for the chosen printer is live, and the board is kept only while FreshBoard still
        // trusts it.
        if (!gate.Wait(0))
        {
            UpdateUsb(u => _usbJobLive ? u with { Printing = true, Board = FreshBoard(u) } : u);
            return;
        }
        try
        {
            var devs = ListUsb();
            // With no printer chosen, MineOnCable always returns null, because OnCable rejects an
            // empty serial.
            var dev = MineOnCable(devs);
            if (dev is null)
            {
                // Other names the first device on the cable only when a printer is chosen;
                // otherwise it stays blank.
                var other = _cfg.HasPrinter ? devs.FirstOrDefault() : null;
                PublishUsb(UsbState.None with { Devices = devs.Count, Other = other?.Serial ?? "" });
                return;
            }
            // The condition, the port-busy flag and a fresh board carry over only when the same
            // serial is on the cable as before; a newly seen device starts with none of them.
            var same = Usb.Serial == dev.Serial;
            var state = new UsbState(true, devs.Count, dev.Serial, same ? Usb.Condition : null,
                Usb.PortBusy && same, false, "")
            {
                Board = same ? FreshBoard(Usb) : null,
            };
            // Reads the printer at most once per UsbProbeInterval, but at once when nothing was
            // connected before or the serial changed. With a 5 s interval and 2 s ticks at 0, 2,
            // 4, 6 s, reads happen at 0 and 6 s, so every third tick.
            if (DateTime.UtcNow - _usbProbed >= UsbProbeInterval || !Usb.Connected || Usb.Serial != dev.Serial)
            {
                // The time is stamped before the attempt, so a failed open also waits a full
                // interval before the next try.
                _usbProbed = DateTime.UtcNow;
                try
                {
                    using var link = OpenUsb(dev);
                    // A failed read (wrong serial, not a Solvomex board, or a timeout) falls back
                    // to the board carried over from the last state.
                    var board = ReadBoard(link, dev.Serial) ?? state.Board;
                    state = state with
                    {
                        PortBusy = false,
                        Board = board,
                        Condition = board is not null ? PrinterConditions.Of(board) : null,
                    };
                }
                catch (UsbPortBusyException)
                {
                    // Another program holds the port: it is marked busy and the condition is
                    // unknown.
                    state = state with { PortBusy = true, Condition = null };
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
                {
                    // Other I/O and protocol errors keep the device shown as connected but clear
                    // its condition.
                    state = state with { Condition = null };
                }
            }
            PublishUsb(state);
        }
        catch (Exception ex)
        {
            // Any other exception is only logged, and Usb keeps its previous value.
            Log.Warn("usb watch: " + ex.Message);
        }
        finally
        {
            // Releases the gate taken by Wait(0) on every path.
            gate.Release();
        }
    }

    public Task<INplLink> OpenUsbLinkAsync(CancellationToken ct) => OpenUsbLinkAsync(_cfg.PrinterSerial, ct);

    /// <summary>
    /// Waits for the cable's gate, so it blocks while the watcher or another link uses the cable.
    /// The returned link releases the gate when disposed. If opening throws, the gate is released
    /// here and the exception goes on to the caller.
    /// </summary>
    public async Task<INplLink> OpenUsbLinkAsync(string serial, CancellationToken ct)
    {
        // OnCable accepts only a 12-character serial, so an empty or short serial ends in this
        // IOException too.
        var dev = OnCable(ListUsb(), serial) ?? throw new IOException("the printer is not on the USB cable");
        var gate = GateFor(dev.Serial);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return new GatedLink(OpenUsb(dev), () => ReleaseUsbGate(gate));
        }
        catch
        {
            gate.Release();
            throw;
        }
    }

    /// <summary>
    /// Resetting _usbProbed makes the watcher read the printer on its next tick, since its last
    /// read is older than the link's use.
    /// </summary>
    private void ReleaseUsbGate(SemaphoreSlim gate)
    {
        gate.Release();
        _usbProbed = DateTime.MinValue;
    }

    /// <summary>
    /// The override is asked first. If it is missing or returns null, the driver is used on Windows
    /// and an empty list elsewhere.
    /// </summary>
    private IReadOnlyList<NpUsbInfo> ListUsb()
    {
        var devs = UsbDevicesOverride?.Invoke();
        if (devs is null)
        {
            if (!OperatingSystem.IsWindows()) return Array.Empty<NpUsbInfo>();
            devs = NpUsbDevice.Enumerate();
        }
        return devs;
    }

    /// <summary>
    /// Without an override, opening a cable outside Windows throws IOException, which callers treat
    /// like a missing cable.
    /// </summary>
    private INplLink OpenUsb(NpUsbInfo d)
    {
        var open = UsbOpenOverride;
        if (open is null)
        {
            if (!OperatingSystem.IsWindows()) throw new IOException("USB printing needs Windows");
            return new UsbNplLink(NpUsbDevice.Open(d));
        }
        return open(d);
    }

    /// <summary>
    /// Synchronous wrapper for the timer thread. Only a successful read updates _usbBoardAt, which
    /// is the time FreshBoard measures from.
    /// </summary>
    private BoardInfo? ReadBoard(INplLink link, string serial)
    {
        var b = ReadBoardAsync(link, serial, CancellationToken.None).GetAwaiter().GetResult();
        if (b is not null) _usbBoardAt = DateTime.UtcNow;
        return b;
    }

    /// <summary>
    /// Sends HELLO and then STATUS and marks the board as read over USB. It returns null for a
    /// board that does not look like a Solvomex, has another serial, or fails with one of the
    /// listed errors, timeouts included. A good board also passes its uptime to PrinterRestarts.
    /// </summary>
    private static async Task<BoardInfo?> ReadBoardAsync(INplLink link, string serial, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One three-second limit covers HELLO and STATUS together, and the caller's token can
            // still end it sooner.
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            await link.Client.HelloAsync("SOLVOMEX-Windows-status", cts.Token).ConfigureAwait(false);
            var b = BoardInfo.Parse(await link.Client.StatusAsync(cts.Token).ConfigureAwait(false)) with { ViaUsb = true };
            if (!b.LooksLikeSolvomex || !b.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase)) return null;
            PrinterRestarts.Observe(b.Serial, b.UptimeSeconds, DateTime.UtcNow);
            return b;
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidDataException
                                       or InvalidOperationException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps u.Board only if the last successful cable read was under UsbBoardFresh ago: with a
    /// read at 10:00:00, a check at 10:00:11 keeps it and one at 10:00:13 returns null. The time is
    /// one value for all cables.
    /// </summary>
    private BoardInfo? FreshBoard(UsbState u) => DateTime.UtcNow - _usbBoardAt < UsbBoardFresh ? u.Board : null;

    /// <summary>
    /// Without a chosen printer, the empty serial makes OnCable return null after it has still
    /// published the cable list.
    /// </summary>
    private NpUsbInfo? MineOnCable(IReadOnlyList<NpUsbInfo> devs)
        => _cfg.HasPrinter ? OnCable(devs, _cfg.PrinterSerial) : OnCable(devs, "");

    /// <summary>
    /// Every call also publishes the serials on the cable that have a known name, so any path that
    /// lists USB devices keeps CableSerials current. A serial that is not 12 characters matches
    /// nothing.
    /// </summary>
    private NpUsbInfo? OnCable(IReadOnlyList<NpUsbInfo> devs, string serial)
    {
        PublishCable(devs.Where(d => UsbState.NameFor(d.Serial).Length > 0).Select(d => d.Serial).ToArray());
        if (serial.Length != 12) return null;
        return devs.FirstOrDefault(d => d.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Order counts and case does not. UsbChanged is raised with the unchanged Usb state only when
    /// the list differs.
    /// </summary>
    private void PublishCable(string[] serials)
    {
        if (serials.SequenceEqual(CableSerials, StringComparer.OrdinalIgnoreCase)) return;
        CableSerials = serials;
        UsbChanged?.Invoke(Usb);
    }

    /// <summary>
    /// Stores the serial in upper case and saves the config. An empty ip or host falls back to the
    /// known entry for that serial, while Remember gets the arguments as they were given. A failed
    /// save is only logged.
    /// </summary>
    public void UseMachine(string serial, string ip = "", string host = "", bool refresh = true)
    {
        lock (_cfg)
        {
            _cfg.PrinterSerial = serial.ToUpperInvariant();
            _cfg.PrinterIp = ip.Length > 0 ? ip : _cfg.Known(serial)?.Ip ?? "";
            _cfg.PrinterHost = host.Length > 0 ? host : _cfg.Known(serial)?.Host ?? "";
            _cfg.Remember(serial, ip, host, null);
            try
            {
                _cfg.Save(null);
            }
            catch (Exception ex)
            {
                Log.Warn("config: " + ex.Message);
            }
        }
        // Jobs with no serial of their own resolve to the chosen printer through SerialOf, so the
        // worker is woken to pick them for the new printer.
        _wake.Release();
        Log.Info("printer set: " + serial + (ip.Length > 0 ? " at " + ip : ""));
        // Forces a cable read on the next watch.
        _usbProbed = DateTime.MinValue;
        // Runs without being awaited: a cable look when refresh is true, then a network or remote
        // refresh, which always runs.
        _ = Task.Run(async () =>
        {
            if (refresh && OperatingSystem.IsWindows()) WatchUsb();
            await RefreshStateAsync(null, default).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Cancels every unfinished job of the old serial before clearing it from the config, then
    /// publishes the printer as gone and looks at the cable again. Jobs with no serial of their own
    /// are not canceled here.
    /// </summary>
    public void ForgetMachine()
    {
        var gone = _cfg.PrinterSerial;
        Log.Info("printer forgotten: " + gone);
        foreach (var r in _store.All()
                     .Where(j => !j.IsTerminal && j.PrinterSerial.Equals(gone, StringComparison.OrdinalIgnoreCase))
                     .ToList())
            Cancel(r.Id);
        lock (_cfg)
        {
            _cfg.PrinterSerial = "";
            _cfg.PrinterIp = "";
            _cfg.PrinterHost = "";
            try
            {
                _cfg.Save(null);
            }
            catch (Exception ex)
            {
                Log.Warn("config: " + ex.Message);
            }
        }
        _usbProbed = DateTime.MinValue;
        // With no board, State becomes Offline, or AfterUpdate while the update window is still
        // open.
        Publish(null);
        _ = Task.Run(() =>
        {
            if (OperatingSystem.IsWindows()) WatchUsb();
        });
    }

    private void PublishUsb(UsbState s) => UpdateUsb(_ => s);

    /// <summary>
    /// Computes and stores the change under _usbLock, so any difference, a board-only one included,
    /// is kept. UsbChanged is raised only when the view differs, and outside the lock, so handlers
    /// never run while _usbLock is held.
    /// </summary>
    private void UpdateUsb(Func<UsbState, UsbState> change)
    {
        UsbState next;
        lock (_usbLock)
        {
            var was = Usb;
            next = change(was);
            if (next == was) return;
            Usb = next;
            if (SameForView(was, next)) return;
        }
        UsbChanged?.Invoke(next);
    }

    /// <summary>
    /// Two states look the same when they are equal with Board removed and their boards have the
    /// same signature. A new board that differs only in uptime is therefore stored without raising
    /// UsbChanged.
    /// </summary>
    private static bool SameForView(UsbState a, UsbState b)
        => a with { Board = null } == b with { Board = null } && BoardSig(a.Board) == BoardSig(b.Board);

    /// <summary>
    /// Uptime is zeroed and the queue emptied before the record's ToString, which shows an array
    /// only by its type name; the queue items are joined separately so a change in them still
    /// counts.
    /// </summary>
    private static string BoardSig(BoardInfo? b)
    {
        if (b is null) return "";
        return (b with { UptimeSeconds = 0, Queue = Array.Empty<QueuedJob>() }).ToString() + "|" + string.Join("|", b.Queue);
    }

    /// <summary>
    /// The serial defaults to the chosen printer and is stored in upper case. Copies are clamped to
    /// 1..999, so 0 becomes 1 and 1500 becomes 999. Page indexes are zero-based, as the log shows
    /// each one plus one.
    /// </summary>
    public JobRecord Enqueue(string file, string? name = null, PrintRoute route = PrintRoute.Wifi, int[]? pages = null,
        int copies = 1, string? serial = null, string paper = "", string turn = "", JobPrintOptions? options = null,
        bool autoRoute = false)
    {
        var r = _store.Create(name ?? Path.GetFileName(file), file, (serial ?? _cfg.PrinterSerial).ToUpperInvariant(), route);
        r.AutoRoute = autoRoute;
        r.PageList = pages;
        r.Copies = Math.Clamp(copies, 1, 999);
        r.Paper = paper;
        r.Turn = PageTurns.Key(PageTurns.Parse(turn));
        r.Options = options?.Normal();
        // A job for a printer held for firmware is still queued. It only gets the firmware key,
        // and PickLocked skips it through the paused serial.
        if (HeldForFirmware(SerialOf(r))) r.MessageKey = FirmwareNeededKey;
        // Counts sheets including copies; an unreadable PDF counts as 0.
        r.Pages = SheetsOf(file, pages, r.Copies);
        _store.Update(r);
        var o = r.Options;
        Log.Info($"job {r.Id}: queued {r.Name} ({(autoRoute ? "its way when it goes" : route.ToString())}, printer {(r.PrinterSerial.Length > 0 ? r.PrinterSerial : "not chosen")})"
                 + (pages is null ? "" : ", pages " + string.Join(",", pages.Select(p => p + 1)))
                 + (r.Copies > 1 ? $" x{r.Copies} copies" : "")
                 + (paper.Length > 0 ? " on " + paper : "")
                 + (r.Turn.Length > 0 ? ", turned " + r.Turn : "")
                 + (o is null ? "" : $", darkness {o.Darkness:+0;-0;0}, borderless fit {(o.FullBleedFit ? $"on ({o.FullBleedMarginMm:0.#} mm)" : "off")}"));
        Add(r);
        return r;
    }

    /// <summary>
    /// Opens the PDF and asks PageOrder for the order of pages and copies; the count is the length
    /// of that order. A null order or any exception gives 0.
    /// </summary>
    private static int SheetsOf(string file, int[]? pages, int copies)
    {
        try
        {
            using var doc = new PdfiumDocument(File.ReadAllBytes(file), null);
            return PageOrder.Of(pages, copies, doc.PageCount)?.Length ?? 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Does nothing after Dispose. It removes the job's park so its backoff starts over and never
    /// adds the same record twice. The worker is woken outside the lock.
    /// </summary>
    private void Add(JobRecord r)
    {
        lock (_pending)
        {
            if (_closed) return;
            _park.Remove(r.Id);
            if (!_pending.Contains(r)) _pending.Add(r);
        }
        _wake.Release();
    }

    /// <summary>
    /// Only jobs that allow a retry are requeued, with their messages and finish time cleared. A
    /// job without a full 12-character serial is given the currently chosen printer.
    /// </summary>
    public bool Retry(string jobId)
    {
        var r = _store.Get(jobId);
        if (r is null || !r.CanRetry) return false;
        r.State = JobState.Queued;
        r.Message = "";
        r.MessageKey = "";
        r.Finished = null;
        if (HeldForFirmware(SerialOf(r))) r.MessageKey = FirmwareNeededKey;
        if (r.PrinterSerial.Length != 12) r.PrinterSerial = _cfg.PrinterSerial;
        _store.Update(r);
        Add(r);
        return true;
    }

    /// <summary>
    /// Decides under the lock between three cases: the job is in flight, it is queued and not in
    /// flight (parked jobs included), or neither, which does nothing. A queued job is canceled at
    /// once; an in-flight job is told to cancel in the background.
    /// </summary>
    public void Cancel(string jobId)
    {
        var r = _store.Get(jobId);
        if (r is null) return;
        NplPrintJob? job = null;
        CancellationTokenSource? cts = null;
        bool inFlight, queued;
        lock (_pending)
        {
            var f = _flights.Values.FirstOrDefault(x => x.Job.Id == jobId);
            inFlight = f is not null;
            queued = !inFlight && r.State == JobState.Queued;
            if (f is not null)
            {
                // Recorded so that a flight which has not yet stored its token cancels as soon as
                // it starts, and so that a job left parked is still canceled when its flight ends.
                _cancelAsked.Add(jobId);
                job = f.Npl;
                cts = f.Cts;
            }
            else if (queued)
            {
                r.State = JobState.Canceled;
                r.MessageKey = "job.canceled";
                r.Message = "";
                r.Finished = DateTime.Now;
            }
        }
        if (inFlight)
        {
            // Raised without a store save. RunOneAsync and the progress handler both keep this
            // key, so the job finishes as canceled.
            if (r.MessageKey != "job.canceling")
            {
                r.MessageKey = "job.canceling";
                JobChanged?.Invoke(r);
            }
            Log.Info($"job {r.Id}: cancel requested ({r.Route}, {(job is null ? "not sent yet" : "in flight")})");
            // The hook is read once, so changing it later does not affect this request.
            var hold = BeforeCancelReachesJob;
            _ = Task.Run(async () =>
            {
                try
                {
                    if (hold is not null) await hold().ConfigureAwait(false);
                    // When the NPL job does not exist yet, only the flight's token is canceled.
                    if (job is not null) await job.CancelAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Warn("job " + r.Id + ": cancel: " + ex.Message);
                }
                finally
                {
                    try
                    {
                        // The flight may already have ended and disposed its token source, which
                        // throws ObjectDisposedException; that is ignored here.
                        cts?.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            });
            return;
        }
        // Saved, its file moved into the done folder, and the worker woken so PickLocked drops the
        // now finished job from _pending.
        if (queued)
        {
            Log.Info($"job {r.Id}: canceled before it was sent ({r.Route})");
            _store.Update(r);
            Housekeep(r);
            _wake.Release();
        }
    }

    /// <summary>
    /// Only a failed job can be dismissed. It becomes canceled with a dismissed key, and its file
    /// is moved like any finished job's.
    /// </summary>
    public void Dismiss(string jobId)
    {
        var r = _store.Get(jobId);
        if (r is null || r.State != JobState.Failed) return;
        r.State = JobState.Canceled;
        r.MessageKey = "job.dismissed";
        r.Finished = DateTime.Now;
        _store.Update(r);
        Housekeep(r);
    }

    /// <summary>
    /// With maxAge, a recent enough probe returns the cached State: maxAge 10 s and a probe 4 s ago
    /// give the cached value. Otherwise a running refresh is shared, and callers that join it also
    /// share the first caller's token.
    /// </summary>
    public Task<MachineState> RefreshStateAsync(TimeSpan? maxAge = null, CancellationToken ct = default)
    {
        if (maxAge is { } age && DateTime.UtcNow - _lastProbe < age) return Task.FromResult(State);
        lock (_refreshLock)
        {
            var running = _refreshing;
            if (running is not null && !running.IsCompleted) return running;
            return _refreshing = RefreshCoreAsync(ct);
        }
    }

    /// <summary>
    /// For a chosen printer, it tries the stored IP with a 2 s probe, throws away an answer from
    /// another serial, and then asks the resolver, passing the address already tried. If all of
    /// that finds nothing and the printer has a remote entry, it falls back to a look through the
    /// relay. The result, null included, is published.
    /// </summary>
    private async Task<MachineState> RefreshCoreAsync(CancellationToken ct)
    {
        BoardInfo? b = null;
        if (_cfg.HasPrinter)
        {
            var rp = RemoteEntry(_cfg.PrinterSerial);
            if (rp is null || DateTime.UtcNow >= _lanRetryAt)
            {
                var ip = _cfg.PrinterIp;
                b = ip.Length > 0
                    ? await BoardProbe.ProbeAsync(ip, TimeSpan.FromSeconds(2), ct, InfoPort).ConfigureAwait(false)
                    : null;
                var tried = ip.Length > 0 && b is null ? ip : "";
                if (b is not null && !b.Serial.Equals(_cfg.PrinterSerial, StringComparison.OrdinalIgnoreCase)) b = null;
                if (b is null)
                {
                    var resolve = ResolveOverride;
                    b = await (resolve is not null
                            ? resolve(ct)
                            : _resolver.ResolveAsync(_cfg.PrinterSerial, ct, tried, true))
                        .ConfigureAwait(false);
                }
                // A failed network lookup for a printer with a remote entry skips the network for
                // LanRetryWhileRemote. A failure at 12:00:00 with the 60 s default means no
                // network try before 12:01:00, and only relay looks until then. Any other outcome
                // clears the wait.
                _lanRetryAt = b is null && rp is not null ? DateTime.UtcNow + LanRetryWhileRemote : DateTime.MinValue;
            }
            if (b is null && rp is not null)
                b = (await RemoteLookAsync(rp, ct, false).ConfigureAwait(false)).Info;
        }
        // Stamped after the network and relay steps, so maxAge counts from the end of the whole
        // probe.
        _lastProbe = DateTime.UtcNow;
        Publish(b);
        return State;
    }

    public Func<RemoteIdentity?>? RemoteMe { get; init; }

    /// <summary>
    /// Uses the injected identity when one is given. Otherwise it uses the machine's own identity
    /// on Windows and throws elsewhere.
    /// </summary>
    private RemoteIdentity Me()
    {
        var me = RemoteMe?.Invoke();
        if (me is null)
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("remote printing keys live in DPAPI");
            me = RemoteIdentity.Mine(null);
        }
        return me;
    }

    /// <summary>
    /// The printer at another address, if this client keeps one by that serial.
    /// </summary>
    public RemotePrinter? RemoteEntry(string serial)
        => serial.Length == 12
            ? RemoteBook.All().FirstOrDefault(p => p.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>
    /// Looks are stored under the remote book's id, so the serial is first turned into that entry.
    /// It returns null when there is no entry or no look yet.
    /// </summary>
    public RemoteLook? LastLook(string serial)
    {
        var p = RemoteEntry(serial);
        if (p is null) return null;
        lock (_remoteLookLock) return _looks.GetValueOrDefault(p.Id);
    }

    /// <summary>The information from the last look at a remote printer, or null.</summary>
    public BoardInfo? RemoteCached(string serial) => LastLook(serial)?.Info;

    /// <summary>What the remote link looks like from this computer.</summary>
    public LinkView? Link(string serial)
    {
        var p = RemoteEntry(serial);
        if (p is null) return null;
        lock (_remoteLookLock)
        {
            // GradeOf creates an empty grade when none exists, so a view is returned even before
            // the first look. Alive also counts the time a running remote job last heard from the
            // printer.
            var g = GradeOf(p.Id);
            return new LinkView(g.Grade, g.Ms, g.Busy, g.Alive(DateTime.UtcNow, JobHeard(p.Id)));
        }
    }

    /// <summary>
    /// Must be called with _remoteLookLock held, because it may add to _grades.
    /// </summary>
    private LinkGrade GradeOf(string id)
    {
        if (!_grades.TryGetValue(id, out var g)) _grades[id] = g = new LinkGrade();
        return g;
    }

    /// <summary>
    /// MinValue when no remote job runs for that id. The stored delegate reads the job's
    /// LastAnsweredUtc at the moment it is called.
    /// </summary>
    private DateTime JobHeard(string id) => _remoteJobs.TryGetValue(id, out var f) ? f() : DateTime.MinValue;

    /// <summary>An answer from a printer that is not idle, or has a remote job on it, is graded as busy.</summary>
    private void Graded(string id, BoardInfo info, double ms)
        => GradeOf(id).Answered(DateTime.UtcNow, ms, !info.Idle || _remoteJobs.ContainsKey(id));

    /// <summary>
    /// A failure that does not replace the last look: anything but a refusal or an offline printer,
    /// while the link still counts as alive.
    /// </summary>
    private bool Momentary(string id, Exception why)
    {
        // A refusal or an offline answer always counts. Any other failure is ignored while the
        // link still counts as alive, so one dropped look does not replace a good one.
        return why is not RemoteRefusedException and not RemoteOfflineException
            && GradeOf(id).Alive(DateTime.UtcNow, JobHeard(id));
    }

    /// <summary>
    /// Dropped after each remote job, so the next question goes to the printer instead of the
    /// cache.
    /// </summary>
    public void ForgetLook(string printerId)
    {
        lock (_remoteLookLock) _looks.Remove(printerId);
    }

    public Func<Uri, CancellationToken, Task<(bool, double?, string, bool)>>? ServerCheckOverride { get; init; }

    /// <summary>
    /// Checks the way to a remote printer: the network, the relay server, and the printer's
    /// answers to a few status questions.
    /// </summary>
    public async Task<RemoteCheck> CheckRemoteAsync(RemotePrinter p, CancellationToken ct, int statusRounds = 5)
    {
        // Checks in order: the local network kind, the relay doors in their order, the health of
        // the first door, and then the printer itself. With no door, the server stays unreachable
        // with an empty line.
        var kind = RemoteHealth.NetKind();
        var address = await Solvomex.Core.Remote.RemoteNplLink.Doors(ct).ConfigureAwait(false);
        var doors = await Solvomex.Core.Remote.RelayDoors.InOrderAsync(address, ct).ConfigureAwait(false);
        var door = doors.FirstOrDefault();
        (bool Reachable, double? Ms, string Line, bool Mine) server = (false, null, "", false);
        if (door is not null)
        {
            var u = Solvomex.Core.Remote.RelayDoors.HealthUri(door);
            server = ServerCheckOverride is not null
                ? await ServerCheckOverride(u, ct).ConfigureAwait(false)
                : await RemoteHealth.ServerAsync(_health.Value, u, ct).ConfigureAwait(false);
        }

        // The look's status round trips give the median shown as the printer's time.
        var (info, why, rtts) = await LookAsync(p, "SOLVOMEX-Windows-check", statusRounds, ct).ConfigureAwait(false);
        var rtt = RemoteHealth.Median(rtts);
        // The check is stored and graded like any other look.
        KeepLook(p.Id, info, why, rtts, rtt);

        var verdict = new RemoteCheck(
            DateTime.Now,
            kind,
            server.Reachable, server.Ms, door?.Url.Host ?? "", server.Line, server.Mine,
            info is not null, rtt, why);
        // info is null only when LookAsync caught a failure, so why is set whenever it is
        // described.
        Log.Info($"remote: check of {p.Serial} - network {(kind.Length > 0 ? kind : "none")}, server {door?.Url.Host} {(server.Reachable ? $"{server.Ms:0} ms {server.Line}" : "unreachable")}, printer {(info is not null ? $"{rtt:0} ms" : NplClosedException.Describe(why!))}");
        return verdict;
    }

    /// <summary>One look at a printer through the relay: HELLO, then STATUS <paramref name="rounds"/> times, each timed.</summary>
    private async Task<(BoardInfo? Info, Exception? Why, List<double> Rtts)> LookAsync(RemotePrinter p, string client, int rounds,
        CancellationToken ct)
    {
        // Connects through the relay, records the printer's welcome, sends HELLO, then times each
        // STATUS from just before the call. The board kept is the last one parsed, marked as
        // remote. A refusal also records its welcome.
        var rtts = new List<double>();
        BoardInfo? info = null;
        Exception? why = null;
        try
        {
            using var link = await Solvomex.Core.Remote.RemoteNplLink.ConnectAsync(
                RemoteBook.Target(p, Me()), ct).ConfigureAwait(false);
            RemoteBook.Answered(p.Id, link.Welcome);
            await link.Client.HelloAsync(client, ct).ConfigureAwait(false);
            // rounds of 0 or less still make one round; rounds 5 gives five round-trip times.
            for (var i = 0; i < Math.Max(1, rounds); i++)
            {
                var sw = Stopwatch.StartNew();
                var status = await link.Client.StatusAsync(ct).ConfigureAwait(false);
                rtts.Add(sw.Elapsed.TotalMilliseconds);
                info = BoardInfo.Parse(status) with { ViaRemote = true };
            }
        }
        catch (RemoteRefusedException refused)
        {
            RemoteBook.Answered(p.Id, refused.Welcome);
            why = refused;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException
                                   || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            why = ex;
        }
        return (info, why, rtts);
    }

    /// <summary>Grades a look's round trips and keeps it in _looks, unless it failed only for a moment.</summary>
    private void KeepLook(string id, BoardInfo? info, Exception? why, List<double> rtts, double? rtt)
    {
        // A successful look grades every round trip, as busy when the printer is not idle or runs
        // a remote job here. A failure replaces the stored look only when Momentary says it is not
        // momentary.
        lock (_remoteLookLock)
        {
            if (info is not null)
            {
                foreach (var m in rtts) Graded(id, info, m);
            }
            // When info is null, why carries the failure, so the non-null assertion holds.
            if (info is not null || !Momentary(id, why!))
                _looks[id] = new RemoteLook(DateTime.UtcNow, info, why, rtt);
        }
    }

    /// <summary>
    /// The message key for a remote job that cannot go on.
    /// </summary>
    internal static string RemoteKey(Exception why) => why switch
    {
        RemoteOfflineException => "job.remoteoffline",
        RemoteRefusedException { Welcome.Verdict: RemoteVerdict.Expired } => "job.remoteexpired",
        RemoteRefusedException { Welcome.Verdict: RemoteVerdict.Off } => "job.remoteoff",
        RemoteRefusedException => "job.remoteremoved",
        _ => "job.waitremote",
    };
    /// <summary>
    /// Runs an operation on a printer over its USB cable or the network, after hello and
    /// authentication. The printer has to be the one asked for and speak the remote protocol.
    /// </summary>
    public async Task<T> RemoteOfficeAsync<T>(
        string serial,
        Func<NplClient, CancellationToken, Task<T>> op,
        BoardInfo? net,
        CancellationToken ct = default)
    {
        // Uses the cable when the printer is on it. Otherwise it connects over TCP to a network
        // board given for the same serial, or to one it resolves. It then checks the serial from
        // HELLO, requires protocol 4, authenticates and runs op. The link is disposed afterwards,
        // which for a cable also releases its gate.
        INplLink link;
        if (OnCable(ListUsb(), serial) is { } dev)
            link = await OpenUsbLinkAsync(serial, ct).ConfigureAwait(false);
        else
        {
            // A board given is used only when it came from the network (not from USB or the
            // relay), has this serial and has an IP; otherwise the printer is looked up again.
            var found = net is not null
                        && net.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase)
                        && !net.ViaUsb && !net.ViaRemote && (net.Ip ?? "").Length > 0
                ? net
                : await ResolveAsync(serial, ct).ConfigureAwait(false);
            if (found is null) throw new IOException("printer " + serial + " not found on this network");
            link = await TcpNplLink.ConnectAsync(found.Ip, NplPortFor?.Invoke(serial) ?? NplPort, ct)
                                   .ConfigureAwait(false);
        }
        using (link)
        {
            var client = link.Client;
            var hello = await client.HelloAsync("SOLVOMEX-Windows-remote-office", ct).ConfigureAwait(false);
            if (!hello.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase))
                throw new IOException("the printer there is " + hello.Serial + ", not " + serial);
            if (!client.Proto4) throw new NotSupportedException("the printer's firmware has no remote printing");
            await client.AuthAsync(ct).ConfigureAwait(false);
            return await op(client, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finds the chosen printer: the injected resolver when there is one, otherwise the real one.
    /// </summary>
    private Task<BoardInfo?> ResolveAsync(CancellationToken ct)
        => ResolveOverride is not null ? ResolveOverride(ct) : _resolver.ResolveAsync(ct);

    /// <summary>The printer with this serial found on this network.</summary>
    private Task<BoardInfo?> ResolveAsync(string serial, CancellationToken ct)
        => ResolveSerialOverride is not null ? ResolveSerialOverride(serial, ct)
         : ResolveOverride is not null ? ResolveOverride(ct)
         : _resolver.ResolveAsync(serial, ct);

    /// <summary>
    /// For a lookup by serial, ResolveSerialOverride wins. ResolveOverride alone is also used then,
    /// and it ignores the serial.
    /// </summary>
    public Func<CancellationToken, Task<BoardInfo?>>? ResolveOverride { get; init; }
    public Func<string, CancellationToken, Task<BoardInfo?>>? ResolveSerialOverride { get; init; }

    /// <summary>The printer with this serial found on this network.</summary>
    public Task<BoardInfo?> FindPrinterAsync(string serial, CancellationToken ct = default)
        => ResolveAsync(serial, ct);

    /// <summary>The chosen printer found on this network.</summary>
    public Task<BoardInfo?> FindPrinterAsync(CancellationToken ct = default)
        => ResolveAsync(ct);

    /// <summary>
    /// True when a fresh cable board for the chosen printer says it is updating, or the last
    /// network board said so within UsbBoardFresh of the probe, or an OTA report was seen within
    /// AfterUpdateWindow. An OTA report at 10:00:00 keeps it true until 10:02:30.
    /// </summary>
    internal bool PrinterUpdating()
    {
        if (FreshBoard(Usb) is { Updating: true } usb
            && usb.Serial.Equals(_cfg.PrinterSerial, StringComparison.OrdinalIgnoreCase))
            return true;
        if (_lastInfo is { Updating: true } net
            && net.Serial.Equals(_cfg.PrinterSerial, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - _lastProbe < UsbBoardFresh)
            return true;
        return DateTime.UtcNow - _otaRestartSeen < AfterUpdateWindow;
    }

    /// <summary>Publishes the current state; a printer gone shortly after a firmware update counts as updating.</summary>
    private void Publish(BoardInfo? b)
    {
        _lastInfo = b;
        // Ota at 1 or above opens the window and any other board closes it. A null board leaves it
        // running, so State stays AfterUpdate until the window ends and Offline after that.
        if (b?.Ota >= 1) _otaRestartSeen = DateTime.UtcNow;
        else if (b is not null) _otaRestartSeen = DateTime.MinValue;
        State = b is not null ? MachineState.From(b)
            : DateTime.UtcNow - _otaRestartSeen < AfterUpdateWindow ? MachineState.AfterUpdate
            : MachineState.Offline;
        StateChanged?.Invoke(State, b);
    }

    /// <summary>The printer serial a job goes to; the chosen printer's for a job that has none.</summary>
    private string SerialOf(JobRecord r) => r.PrinterSerial.Length == 12 ? r.PrinterSerial.ToUpperInvariant()
                                          : _cfg.PrinterSerial.ToUpperInvariant();

    /// <summary>
    /// Waits while intake is paused, then picks under the lock and registers each flight before
    /// releasing it, so Current, Cancel and the next PickLocked see it at once. Each flight runs on
    /// the thread pool. Cancellation or disposal ends the loop.
    /// </summary>
    private async Task WorkerAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                _intake.Wait(_stop.Token);
                List<JobRecord> picked;
                TimeSpan wait;
                lock (_pending)
                {
                    (picked, wait) = PickLocked(DateTime.UtcNow);
                    foreach (var r in picked) _flights[SerialOf(r)] = new Flight { Job = r };
                }
                foreach (var r in picked) _ = Task.Run(() => RunFlightAsync(r));
                // After a pick, the loop goes round at once and the next pass works out its own
                // wait. Otherwise it sleeps until a release or the earliest park time, where an
                // infinite wait lasts until a release.
                if (picked.Count == 0) await _wake.WaitAsync(wait, _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Runs one job, maps a crash to failed and a cancellation to canceled, and then clears its
    /// flight under the lock. A job that ends terminal or unparked leaves _pending; a parked one
    /// stays for PickLocked with its Park.
    /// </summary>
    private async Task RunFlightAsync(JobRecord r)
    {
        var key = SerialOf(r);
        var parked = false;
        // Linked to _stop, so disposing the service cancels every flight.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        Flight? flight;
        lock (_pending)
        {
            _flights.TryGetValue(key, out flight);
            if (flight is not null) flight.Cts = cts;
            // A cancel that arrived after the worker registered the flight but before this point
            // takes effect here.
            if (_cancelAsked.Contains(r.Id)) cts.Cancel();
        }
        try
        {
            parked = await RunOneAsync(r, flight, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("job " + r.Id + ": crashed", ex);
            r.State = JobState.Failed;
            r.Message = ex.Message;
            r.MessageKey = "job.failed";
            r.Finished = DateTime.Now;
            _store.Update(r);
        }
        catch (OperationCanceledException)
        {
            r.State = JobState.Canceled;
            r.MessageKey = "job.canceled";
            r.Finished = DateTime.Now;
            _store.Update(r);
        }
        bool cancelAsked;
        lock (_pending)
        {
            if (flight is not null)
            {
                flight.Cts = null;
                flight.Npl = null;
            }
            _flights.Remove(key);
            cancelAsked = _cancelAsked.Remove(r.Id);
        }
        // Cleared in memory only; the next store update carries them.
        r.BoardId = 0;
        r.Flipping = false;
        // Covers a cancel that came in while the run ended parked: the parked job is settled as
        // canceled instead of waiting again.
        if (cancelAsked && !r.IsTerminal)
        {
            r.State = JobState.Canceled;
            r.MessageKey = "job.canceled";
            r.Message = "";
            r.Finished = DateTime.Now;
            _store.Update(r);
            Log.Info("job " + r.Id + ": canceled while it waited for its printer");
        }
        if (!parked || r.IsTerminal)
        {
            lock (_pending)
            {
                _pending.Remove(r);
                _park.Remove(r.Id);
            }
            // Terminal jobs have their file moved into the done folder and old files pruned.
            if (r.IsTerminal) Housekeep(r);
        }
        // Only the chosen printer's state is refreshed after its flight.
        if (key.Equals(_cfg.PrinterSerial, StringComparison.OrdinalIgnoreCase))
            _ = RefreshStateAsync(null, CancellationToken.None);
        try
        {
            _wake.Release();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Called with the _pending lock held. It first drops finished jobs. Then it takes the first
    /// pending job of each (serial, route) pair as the only one that may go on that route, even
    /// while it is parked, and picks at most one ready job per serial. For A (S1, Wifi, parked 4
    /// s), B (S1, Wifi), C (S1, Usb, ready) and D (S2, Wifi, ready), it picks C and D and waits 4 s
    /// plus 1 ms.
    /// </summary>
    private (List<JobRecord>, TimeSpan) PickLocked(DateTime now)
    {
        foreach (var done in _pending.Where(j => j.IsTerminal).ToList())
        {
            _pending.Remove(done);
            _park.Remove(done.Id);
        }
        var seen = new HashSet<(string, PrintRoute)>();
        var picked = new Dictionary<string, JobRecord>(StringComparer.OrdinalIgnoreCase);
        var next = DateTime.MaxValue;
        foreach (var r in _pending)
        {
            var serial = SerialOf(r);
            // A serial already in flight, or already picked in this pass, gets no second job.
            if (_flights.ContainsKey(serial) || picked.ContainsKey(serial)) continue;
            if (_pausedPrinters.TryGetValue(serial, out var paused) && paused > 0) continue;
            // Later jobs on the same printer and route cannot overtake the first one, even while
            // it is parked.
            if (!seen.Add((serial, r.Route))) continue;
            var notBefore = _park.TryGetValue(r.Id, out var pk) ? pk.NotBefore : DateTime.MinValue;
            if (notBefore <= now) picked[serial] = r;
            else if (notBefore < next) next = notBefore;
        }
        // The extra millisecond makes the wake-up land after NotBefore, so the notBefore <= now
        // test passes then. With no parked job, the wait is infinite.
        return (picked.Values.ToList(),
            next == DateTime.MaxValue ? Timeout.InfiniteTimeSpan : next - now + TimeSpan.FromMilliseconds(1));
    }

    /// <summary>
    /// The NPL job asks for this as its Backlog. It lists up to NplSpec.QueueItems other unfinished
    /// jobs for the same serial, in pending order, leaving out the running one, each with its tag,
    /// page count and whether it goes over USB.
    /// </summary>
    internal IReadOnlyList<NplQueueItem> BacklogFor(string serial, string except)
    {
        lock (_pending)
        {
            return _pending
                .Where(j => !j.IsTerminal && j.Id != except && SerialOf(j).Equals(serial, StringComparison.OrdinalIgnoreCase))
                .Take(NplSpec.QueueItems)
                .Select(j => new NplQueueItem(j.Tag, j.Pages, j.Route == PrintRoute.Usb))
                .ToList();
        }
    }

    /// <summary>
    /// Created on first use. Its Since starts at that moment, which begins the job's WaitForPrinter
    /// budget.
    /// </summary>
    private Park ParkOf(JobRecord r)
    {
        lock (_pending)
        {
            if (!_park.TryGetValue(r.Id, out var pk)) _park[r.Id] = pk = new Park();
            return pk;
        }
    }

    /// <summary>
    /// Returns true when the job was parked and must stay pending, and false when it was settled,
    /// whatever the outcome.
    /// </summary>
    private async Task<bool> RunOneAsync(JobRecord r, Flight? flight, CancellationToken ct)
    {
        if (r.IsTerminal) return false;
        // A job already marked as being canceled finishes as canceled without contacting any
        // printer.
        if (r.MessageKey == "job.canceling")
        {
            r.State = JobState.Canceled;
            r.MessageKey = "job.canceled";
            r.Message = "";
            r.Finished = DateTime.Now;
            _store.Update(r);
            return false;
        }
        var serial = SerialOf(r);
        // No printer is chosen, either on the job or in the config.
        if (serial.Length != 12)
        {
            r.State = JobState.Failed;
            r.MessageKey = "job.noprinter";
            r.Finished = DateTime.Now;
            _store.Update(r);
            return false;
        }
        // Pins the resolved serial on the job, so the job stays with that printer if the chosen
        // printer changes later.
        if (!r.PrinterSerial.Equals(serial, StringComparison.Ordinal))
        {
            r.PrinterSerial = serial;
            _store.Update(r);
        }
        var mine = serial.Equals(_cfg.PrinterSerial, StringComparison.OrdinalIgnoreCase);
        var pk = ParkOf(r);
        // Counts only fresh runs. A run after any park (waiting or busy) is not a new attempt: the
        // first run takes Attempts to 1, and after it parks the next run leaves it at 1.
        if (pk.Waits == 0 && pk.BusySince is null && pk.PrinterBusy == 0) r.Attempts++;
        if (r.AutoRoute)
        {
            // Decided anew on each run: the cable when this serial is on it, else the network. It
            // is logged when the route changes or on the first run.
            var route = OnCable(ListUsb(), serial) is null ? PrintRoute.Wifi : PrintRoute.Usb;
            if (r.Route != route || r.Attempts == 1 && pk.Waits == 0)
                Log.Info("job " + r.Id + ": goes " + (route == PrintRoute.Usb ? "over the USB cable" : "over the network"));
            if (r.Route != route)
            {
                r.Route = route;
                _store.Update(r);
            }
        }
        // The USB route is handled entirely by RunUsbAsync.
        if (r.Route == PrintRoute.Usb)
            return await RunUsbAsync(r, serial, pk, flight, ct).ConfigureAwait(false);

        byte[] pdf;
        try
        {
            pdf = await File.ReadAllBytesAsync(r.File, ct).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            r.State = JobState.Failed;
            r.Message = ex.Message;
            r.MessageKey = "job.filemissing";
            r.Finished = DateTime.Now;
            _store.Update(r);
            return false;
        }

        string? remoteId = null;
        // The local network is tried first; the relay is used only when the printer is not found
        // here and has a remote entry.
        var printer = await ResolveAsync(serial, ct).ConfigureAwait(false);
        Func<CancellationToken, Task<INplLink>>? connect = null;
        if (printer is null && RemoteEntry(serial) is { } rp)
        {
            remoteId = rp.Id;
            var (info, why) = await RemoteLookAsync(rp, ct, true).ConfigureAwait(false);
            if (info is null)
            {
                // An offline printer or a refusal with any verdict other than NoTime fails the job
                // for good. Any other failure, a NoTime refusal included, parks it as waiting for
                // the remote printer.
                var final = why is RemoteOfflineException
                            || why is RemoteRefusedException { Welcome: { Verdict: not RemoteVerdict.NoTime } };
                if (final)
                {
                    r.State = JobState.Failed;
                    r.MessageKey = RemoteKey(why!);
                    r.Message = why!.Message;
                    r.Remote = true;
                    r.Finished = DateTime.Now;
                    _store.Update(r);
                    Log.Info("job " + r.Id + ": from outside - " + why.Message);
                    if (mine) Publish(null);
                    return false;
                }
                if (mine) Publish(null);
                // ParkFor returns false once the token is canceled or the waiting budget is used
                // up; the job then ends canceled or unreachable.
                if (ParkFor(r, pk, "job.waitremote", why?.Message ?? "the server could not be reached", ct)) return true;
                if (ct.IsCancellationRequested)
                {
                    r.State = JobState.Canceled;
                    r.MessageKey = "job.canceled";
                    r.Message = "";
                }
                else
                {
                    r.State = JobState.Failed;
                    r.MessageKey = "job.unreachable";
                    r.Message = why?.Message ?? "";
                }
                r.Finished = DateTime.Now;
                _store.Update(r);
                return false;
            }
            printer = info;
            var target = RemoteBook.Target(rp, Me());
            // Each link for this job is opened through the relay to the same target.
            connect = async c => await Solvomex.Core.Remote.RemoteNplLink.ConnectAsync(target, c).ConfigureAwait(false);
        }

        if (printer is null)
        {
            if (mine) Publish(null);
            // Found neither on the network nor through the relay: the job waits until
            // WaitForPrinter runs out, counted from its Since.
            if (ParkFor(r, pk, "job.waitprinter", "printer " + serial + " not found", ct)) return true;
            if (ct.IsCancellationRequested)
            {
                r.State = JobState.Canceled;
                r.MessageKey = "job.canceled";
                r.Message = "";
            }
            else
            {
                r.State = JobState.Failed;
                r.MessageKey = "job.unreachable";
                r.Message = $"printer {serial} not found for {WaitForPrinter.TotalMinutes:0} min";
            }
            r.Finished = DateTime.Now;
            _store.Update(r);
            Log.Info($"job {r.Id}: {r.State} - {r.Message}");
            return false;
        }

        if (mine) Publish(printer);
        BoardSeen?.Invoke(printer);
        // Reaching the printer resets the waiting budget, so WaitForPrinter counts from the last
        // contact, not from the first try.
        pk.Since = DateTime.UtcNow;
        // A printer whose firmware does not speak NPL fails the job at once.
        if (!printer.SpeaksNpl)
        {
            r.State = JobState.Failed;
            r.MessageKey = "job.oldfirmware";
            r.Message = $"printer {printer.Serial} runs firmware {printer.Firmware}; this driver needs firmware 2.0 or newer";
            r.Finished = DateTime.Now;
            _store.Update(r);
            Log.Info("job " + r.Id + ": " + r.Message);
            return false;
        }

        r.State = JobState.Rendering;
        // A cancel request made during the lookup keeps its key.
        r.MessageKey = r.MessageKey == "job.canceling" ? r.MessageKey : "";
        r.Message = "";
        r.PagesPrinted = 0;
        r.PagesSent = 0;
        r.Remote = connect is not null;
        _store.Update(r);
        var host = printer.Ip;
        var port = NplPortFor?.Invoke(printer.Serial) ?? NplPort;
        var job = MakeJob(r, printer.Serial, printer,
            connect ?? (async c => await TcpNplLink.ConnectAsync(host, port, c).ConfigureAwait(false)),
            out var stop);
        SetNpl(flight, job);
        // The flight token was canceled before the NPL job existed, so the job is told to cancel
        // as well.
        if (ct.IsCancellationRequested) _ = job.CancelAsync();
        if (remoteId is not null)
        {
            // Lets Link and Momentary count the link as alive while this job hears from the
            // printer.
            lock (_remoteLookLock) _remoteJobs[remoteId] = () => job.LastAnsweredUtc;
        }

        JobResult res;
        try
        {
            res = await job.PrintPdfAsync(pdf, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs even if printing throws. It detaches the job so a later Cancel does not reach
            // it, stops progress updates and unregisters the remote job.
            SetNpl(flight, null);
            stop();
            if (remoteId is not null)
            {
                lock (_remoteLookLock) _remoteJobs.Remove(remoteId);
            }
        }
        // Moves the waiting budget's start to the printer's last answer, if that is later.
        if (job.LastAnsweredUtc > pk.Since) pk.Since = job.LastAnsweredUtc;
        // The cached look is dropped after a remote job so the next one is fresh.
        if (remoteId is not null)
        {
            ForgetLook(remoteId);
            if (mine) _ = RefreshStateAsync();
        }

        // A printer that says it is busy parks for BusyRetry with no deadline. ParkBusy is false
        // only when canceled, and the result is then recorded as canceled.
        if (res.Outcome == JobOutcome.Busy)
        {
            if (ParkBusy(r, pk, "job.busy", res.Message, ct, false)) return true;
            res = res with { Outcome = JobOutcome.Canceled, Message = "canceled" };
        }
        else if (res.Outcome == JobOutcome.Unreachable)
        {
            if (mine) Publish(null);
            // Once the budget is used up, the Unreachable result is applied as it is; a
            // cancellation turns it into Canceled.
            if (ParkFor(r, pk, "job.waitprinter", res.Message, ct)) return true;
            if (ct.IsCancellationRequested) res = res with { Outcome = JobOutcome.Canceled, Message = "canceled" };
        }
        // The page count never drops below the pages actually sent.
        r.Pages = Math.Max(r.Pages, res.PagesSent);
        _store.Apply(r, res);
        Log.Info($"job {r.Id}: {res.Outcome} - {res.Message} (sent {res.PagesSent}, printed {res.PagesPrinted}, {res.WireBytes:N0} B, {res.Elapsed.TotalSeconds:0.0}s)");
        return false;
    }

    /// <summary>
    /// Builds the NPL job from the record and the config. The stop action closes the progress
    /// handler, so updates arriving after printing returns do not touch the record. For the chosen
    /// printer's USB jobs, progress also updates the cable state.
    /// </summary>
    private NplPrintJob MakeJob(JobRecord r, string serial, BoardInfo? printer,
        Func<CancellationToken, Task<INplLink>> connect, out Action stop)
    {
        var live = true;
        var usb = r.Route == PrintRoute.Usb && serial.Equals(_cfg.PrinterSerial, StringComparison.OrdinalIgnoreCase);
        stop = () => live = false;
        uint source;
        lock (_cfg)
        {
            source = _cfg.QueueSource;
            if (source == 0)
            {
                // A source of 0 means none yet. One is created and the config saved, so later jobs
                // use the same source.
                source = _cfg.EnsureQueueSource();
                try
                {
                    _cfg.Save(null);
                }
                catch (Exception ex)
                {
                    Log.Warn("config: " + ex.Message);
                }
            }
        }
        var id = r.Id;
        var options = r.Options ?? JobPrintOptions.Of(_cfg);
        var open = connect;
        // Every link the job opens, including later reconnects, passes through Keep together with
        // the job record.
        connect = async c => Keep(r, await open(c).ConfigureAwait(false));
        return new NplPrintJob(connect, serial,
            new Halftone(_cfg.WhitePoint, 0, Math.Clamp(options.Darkness, -5, 5)), PlacementFor(printer))
        {
            SourceId = source,
            Backlog = () => BacklogFor(serial, id),
            Paper = PhotoPaper.All.FirstOrDefault(p => p.Key == r.Paper),
            Turn = PageTurns.Parse(r.Turn),
            JobName = r.Name,
            QueueLinkTolerance = QueueLinkTolerance,
            Pages = r.PageList,
            Copies = Math.Max(1, r.Copies),
            FullBleedFit = options.FullBleedFit,
            FullBleedMarginMm = options.FullBleedMarginMm,
            TextAntialias = _cfg.TextAntialias,
            Progress = new ImmediateProgress<JobProgress>(p =>
            {
                // Progress arriving after stop() is ignored.
                if (!live) return;
                r.Pages = p.Pages;
                r.WireBytes = p.WireBytes;
                // The printed and sent counts only rise. A page counts as sent only in phases
                // other than render and queued.
                if (p.Printed > r.PagesPrinted) r.PagesPrinted = p.Printed;
                if (p.Phase is not ("render" or "queued") && p.Page > r.PagesSent) r.PagesSent = p.Page;
                // The job waits in the printer's own queue: it shows as queued with the inline
                // key, unless a cancel is pending.
                if (p.Phase == "queued")
                {
                    r.State = JobState.Queued;
                    if (r.MessageKey != "job.canceling") r.MessageKey = "job.inline";
                }
                else
                {
                    // Leaving the queued phase clears the inline key. Any phase other than render,
                    // sent or held counts as printing.
                    if (r.MessageKey == "job.inline") r.MessageKey = "";
                    r.State = p.Phase switch
                    {
                        "render" => JobState.Rendering,
                        "sent" => JobState.Sending,
                        "held" => JobState.Held,
                        _ => JobState.Printing,
                    };
                }
                r.StateKey = p.StateKey ?? "";
                r.Flipping = p.FlipSeconds > 0;
                r.Message = p.Message ?? "";
                if (p.BoardId != 0) r.BoardId = p.BoardId;
                // The cable state takes the printer's condition only while it shows printing and
                // the condition differs.
                if (usb)
                    UpdateUsb(u => u.Printing && u.Condition != p.Condition ? u with { Condition = p.Condition } : u);
                JobChanged?.Invoke(r);
            }),
        };
    }

    /// <summary>
    /// With calibration, the shifts come from Level and Bar in hundredths of a millimetre: Level
    /// 150 gives a 1.5 mm X shift. Without it, the configured placement is used unchanged.
    /// </summary>
    public PlacementSettings PlacementFor(BoardInfo? printer)
    {
        if (printer?.Cal is not { } cal) return _cfg.Placement;
        return _cfg.Placement with { ShiftXMm = cal.Level / 100d, ShiftYMm = cal.Bar / 100d };
    }

    /// <summary>
    /// Written under the _pending lock because Cancel reads Flight.Npl under that lock.
    /// </summary>
    private void SetNpl(Flight? f, NplPrintJob? job)
    {
        if (f is null) return;
        lock (_pending) f.Npl = job;
    }

    /// <summary>
    /// Finds the wanted printer on the cable, opens it under its gate and prints. A missing cable
    /// or another printer parks the job as waiting, a port in use parks it until BusyWait runs out,
    /// and an unreachable result with nothing printed parks it again. Every pass ends with a return
    /// or a break; a token already canceled on entry skips the body and the job is recorded as
    /// canceled.
    /// </summary>
    private async Task<bool> RunUsbAsync(JobRecord r, string wanted, Park pk, Flight? flight, CancellationToken ct)
    {
        var mine = wanted.Equals(_cfg.PrinterSerial, StringComparison.OrdinalIgnoreCase);
        byte[] pdf;
        try
        {
            pdf = await File.ReadAllBytesAsync(r.File, ct).ConfigureAwait(false);
        }
        catch (IOException ex)
        {
            r.State = JobState.Failed;
            r.Message = ex.Message;
            r.MessageKey = "job.filemissing";
            r.Finished = DateTime.Now;
            _store.Update(r);
            return false;
        }

        JobResult? res = null;
        while (!ct.IsCancellationRequested)
        {
            INplLink? link = null;
            var serial = "";
            string? waitKey = null;
            string? why = null;
            try
            {
                // Without Windows or an injected device list, only the reason is set, so the job
                // waits under the plain USB key with that message.
                if (UsbDevicesOverride is null && !OperatingSystem.IsWindows())
                {
                    why = "USB printing needs Windows";
                }
                else
                {
                    var devs = ListUsb();
                    var dev = OnCable(devs, wanted);
                    if (dev is null)
                    {
                        // Other printers on the cable are named in the message, by their known
                        // name or else their serial.
                        waitKey = devs.Count > 0 ? "job.usbother" : "job.waitusb";
                        why = devs.Count > 0
                            ? "the USB cable holds another printer ("
                              + string.Join(", ", devs.Select(d => UsbState.NameFor(d.Serial) is { Length: > 0 } n ? n : d.Serial))
                              + "), not " + wanted
                            : "no printer on the USB cable";
                    }
                    else
                    {
                        // Waits while the watcher or another link holds this cable. The link made
                        // below releases the gate when disposed, and a failed open releases it at
                        // once.
                        var gate = GateFor(dev.Serial);
                        await gate.WaitAsync(ct).ConfigureAwait(false);
                        try
                        {
                            link = new GatedLink(OpenUsb(dev), () => ReleaseUsbGate(gate));
                        }
                        catch
                        {
                            gate.Release();
                            throw;
                        }
                        serial = dev.Serial;
                    }
                }
            }
            catch (UsbPortBusyException ex)
            {
                // The port is held by another program: the job parks with a deadline that counts
                // from the first busy answer. Once BusyWait runs out, it ends as Busy and later
                // gets the busy-timeout key.
                if (ParkBusy(r, pk, "job.usbbusy", ex.Message, ct, true)) return true;
                if (ct.IsCancellationRequested) break;
                res = new JobResult(JobOutcome.Busy,
                    $"the printer stayed in use by another program for {BusyWait.TotalMinutes:0} min ({ex.Message})",
                    0, 0, null, 0, TimeSpan.Zero);
                break;
            }
            catch (IOException ex)
            {
                // An I/O error while listing or opening the cable is treated like a missing cable.
                waitKey = "job.waitusb";
                why = ex.Message;
            }

            if (link is null)
            {
                if (ParkFor(r, pk, waitKey ?? "job.waitusb", why ?? "no printer on the USB cable", ct)) return true;
                if (ct.IsCancellationRequested)
                {
                    r.State = JobState.Canceled;
                    r.MessageKey = "job.canceled";
                    r.Message = "";
                }
                else
                {
                    r.State = JobState.Failed;
                    r.MessageKey = "job.unreachable";
                    r.Message = $"{why} for {WaitForPrinter.TotalMinutes:0} min";
                }
                r.Finished = DateTime.Now;
                _store.Update(r);
                Log.Info($"job {r.Id}: {r.State} - {r.Message}");
                return false;
            }

            // Opening the cable counts as reaching the printer, so the waiting budget starts over.
            pk.Since = DateTime.UtcNow;
            if (mine)
            {
                // Lets the watcher show the cable as printing while this job holds its gate.
                _usbJobLive = true;
                UpdateUsb(u => u with { Printing = true });
            }
            // The opened link is handed to the job's first connect. Later connects open a new
            // gated link. Interlocked.Exchange makes sure only one party takes the link or
            // disposes it.
            INplLink? first = link;
            try
            {
                r.PrinterSerial = serial;
                r.State = JobState.Rendering;
                r.MessageKey = r.MessageKey == "job.canceling" ? r.MessageKey : "";
                r.Message = "";
                r.PagesPrinted = 0;
                r.PagesSent = 0;
                _store.Update(r);
                // If the board cannot be read on this link, the link is closed and the job's first
                // connect opens a new one. Placement then falls back to a fresh cable board or the
                // last network board, but only for the chosen printer.
                var board = await ReadBoardAsync(link, serial, ct).ConfigureAwait(false);
                if (board is null) Interlocked.Exchange(ref first, null)?.Dispose();
                var job = MakeJob(r, serial, board ?? (mine ? FreshBoard(Usb) ?? _lastInfo : null),
                    c => Interlocked.Exchange(ref first, null) is { } open
                        ? Task.FromResult(open)
                        : OpenUsbLinkAsync(serial, c),
                    out var stop);
                SetNpl(flight, job);
                if (ct.IsCancellationRequested) _ = job.CancelAsync();
                try
                {
                    res = await job.PrintPdfAsync(pdf, ct).ConfigureAwait(false);
                }
                finally
                {
                    SetNpl(flight, null);
                    stop();
                }
                if (job.LastAnsweredUtc > pk.Since) pk.Since = job.LastAnsweredUtc;
            }
            finally
            {
                // Disposes the first link if the job never took it, which releases the gate. For
                // the chosen printer it also ends the printing state and forces a cable read.
                Interlocked.Exchange(ref first, null)?.Dispose();
                r.StateKey = "";
                if (mine)
                {
                    UpdateUsb(u => u with { Printing = false, Condition = null });
                    _usbJobLive = false;
                    _usbProbed = DateTime.MinValue;
                }
            }

            if (res.Outcome == JobOutcome.Busy)
            {
                if (ParkBusy(r, pk, "job.busy", res.Message, ct, false)) return true;
                res = res with { Outcome = JobOutcome.Canceled, Message = "canceled" };
                break;
            }
            // Only an unreachable result with no page printed, and no cancel, is parked again; a
            // job that printed any page is settled rather than restarted.
            if (res.Outcome != JobOutcome.Unreachable || res.PagesPrinted != 0 || ct.IsCancellationRequested
                || !ParkFor(r, pk, "job.waitusb", res.Message, ct))
                break;
            return true;
        }

        // res is still null only when the loop never ran, because the token was already canceled.
        res ??= new JobResult(JobOutcome.Canceled, "canceled", 0, 0, null, 0, TimeSpan.Zero);
        r.Pages = Math.Max(r.Pages, res.PagesSent);
        _store.Apply(r, res);
        if (res.Outcome == JobOutcome.Busy)
        {
            // Set after Apply so this key replaces whatever key Apply gave.
            r.MessageKey = "job.usbbusytimeout";
            _store.Update(r);
        }
        Log.Info($"job {r.Id}: USB {res.Outcome} - {res.Message} (sent {res.PagesSent}, printed {res.PagesPrinted}, {res.WireBytes:N0} B, {res.Elapsed.TotalSeconds:0.0}s)");
        return false;
    }

    /// <summary>
    /// Backoff is RetryBase × min(6, 2^min(Waits, 3)), using Waits before it is increased. With 5 s
    /// this gives 5, 10, 20, 30, 30 s. The gap is capped at what remains of WaitForPrinter from
    /// Since. It returns false when canceled or when the budget is already used up.
    /// </summary>
    private bool ParkFor(JobRecord r, Park pk, string key, string why, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return false;
        var now = DateTime.UtcNow;
        var waited = now - pk.Since;
        if (waited >= WaitForPrinter) return false;
        var gap = TimeSpan.FromTicks(RetryBase.Ticks * Math.Min(6, 1 << Math.Min(pk.Waits++, 3)));
        // With a 10 min budget of which 9 min 58 s are gone and a 30 s gap, the job parks for the
        // last 2 s only.
        if (pk.Since + WaitForPrinter - now < gap) gap = pk.Since + WaitForPrinter - now;
        pk.NotBefore = now + gap;
        r.State = JobState.Queued;
        r.MessageKey = key;
        r.Message = why;
        // Raised without a store save; the parked state is kept in memory.
        JobChanged?.Invoke(r);
        Log.Info($"job {r.Id}: {why} - parked {gap.TotalSeconds:0.#} s ({waited.TotalSeconds:0} of {WaitForPrinter.TotalSeconds:0} s used)");
        return true;
    }

    /// <summary>
    /// With a deadline (the USB port held by another program), the clock starts at the first busy
    /// answer and parking stops once BusyWait has passed. Without one (the printer itself says
    /// busy), there is no limit; PrinterBusy is counted, which also keeps Attempts from rising.
    /// Either way the retry comes BusyRetry later.
    /// </summary>
    private bool ParkBusy(JobRecord r, Park pk, string key, string why, CancellationToken ct, bool deadline = true)
    {
        if (ct.IsCancellationRequested) return false;
        var now = DateTime.UtcNow;
        if (deadline)
        {
            pk.BusySince ??= now;
            if (now - pk.BusySince.Value >= BusyWait) return false;
        }
        else
        {
            pk.PrinterBusy++;
        }
        pk.NotBefore = now + BusyRetry;
        r.State = JobState.Queued;
        r.MessageKey = key;
        r.Message = why;
        JobChanged?.Invoke(r);
        Log.Info($"job {r.Id}: busy ({why}) - parked {BusyRetry.TotalSeconds:0.#} s");
        return true;
    }

    /// <summary>
    /// Moves the job's file into DoneDir, overwriting a file of the same name, unless it is already
    /// there. It then deletes PDFs in DoneDir last written before the cutoff. Any error is only
    /// logged.
    /// </summary>
    private void Housekeep(JobRecord r)
    {
        try
        {
            if (File.Exists(r.File)
                && !string.Equals(Path.GetDirectoryName(Path.GetFullPath(r.File)), Path.GetFullPath(AppPaths.DoneDir),
                    StringComparison.OrdinalIgnoreCase))
            {
                var done = Path.Combine(AppPaths.DoneDir, Path.GetFileName(r.File));
                File.Move(r.File, done, true);
                r.File = done;
                _store.Update(r);
            }
            // KeepDoneDays 7 deletes files last written more than seven days ago. A negative value
            // counts as 0, so every file older than now is deleted.
            var cutoff = DateTime.Now.AddDays(-Math.Max(0, _cfg.KeepDoneDays));
            foreach (var f in Directory.EnumerateFiles(AppPaths.DoneDir, "*.pdf"))
            {
                if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("housekeeping: " + ex.Message);
        }
    }

    /// <summary>
    /// Pauses nest: the worker stops picking until every PauseIntake has been matched by
    /// ResumeIntake. Flights already running go on.
    /// </summary>
    public void PauseIntake()
    {
        lock (_intake)
        {
            _pauses++;
            _intake.Reset();
        }
    }

    public void ResumeIntake()
    {
        lock (_intake)
        {
            // Extra resumes do not take the count below zero.
            if (_pauses > 0) _pauses--;
            if (_pauses == 0) _intake.Set();
        }
    }

    public void PauseIntake(string serial)
    {
        // The count is per printer; PickLocked skips that serial while it is above zero.
        lock (_pending) _pausedPrinters[serial] = _pausedPrinters.GetValueOrDefault(serial) + 1;
    }

    public void ResumeIntake(string serial)
    {
        lock (_pending)
        {
            // An entry reaching zero, or below it after an extra resume, is removed.
            var left = _pausedPrinters.GetValueOrDefault(serial) - 1;
            if (left > 0) _pausedPrinters[serial] = left;
            else _pausedPrinters.Remove(serial);
        }
        try
        {
            // Wakes the worker so the resumed printer's jobs are picked at once.
            _wake.Release();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>The printer's link for a setting: its cable, else the network at the board given or found.</summary>
    private async Task<INplLink> SetLinkAsync(string serial, BoardInfo? net, bool viaCable, CancellationToken ct)
    {
        INplLink link;
        if (viaCable)
            link = await OpenUsbLinkAsync(serial, ct).ConfigureAwait(false);
        else
        {
            // A board given is used only when it came from the network, has an IP and has this
            // serial; otherwise the printer is looked up again.
            var found = net is not null && !net.ViaUsb && !net.ViaRemote && (net.Ip ?? "").Length > 0
                        && net.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase)
                ? net
                : await ResolveAsync(serial, ct).ConfigureAwait(false);
            if (found is null) throw new IOException("printer " + serial + " not found");
            link = await TcpNplLink.ConnectAsync(found.Ip, NplPortFor?.Invoke(serial) ?? NplPort, ct)
                                   .ConfigureAwait(false);
        }
        return link;
    }

    /// <summary>
    /// Opens the cable or a network link and checks that HELLO names this serial. It requires
    /// protocol 3, authenticates and runs set. After a success it refreshes the chosen printer, and
    /// over the network it reads the status back to raise BoardSeen.
    /// </summary>
    public async Task<NplSetResult> SetOnPrinterAsync(string serial,
        Func<NplClient, CancellationToken, Task<NplSetResult>> set, BoardInfo? net, CancellationToken ct = default)
    {
        // The cable is chosen once, before the link opens, and the same choice later decides
        // whether the status is read back.
        var viaCable = OnCable(ListUsb(), serial) is not null;
        var link = await SetLinkAsync(serial, net, viaCable, ct).ConfigureAwait(false);
        using (link)
        {
            var client = link.Client;
            var hello = await client.HelloAsync("SOLVOMEX-Windows-set", ct).ConfigureAwait(false);
            if (!hello.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase))
                throw new IOException("the printer there is " + hello.Serial + ", not " + serial);
            if (!client.Proto3) throw new NotSupportedException("the printer's firmware cannot keep a name or an alignment");
            await client.AuthAsync(ct).ConfigureAwait(false);
            var result = await set(client, ct).ConfigureAwait(false);
            Log.Info($"printer {serial}: set key {result.Key} -> {(result.Ok ? "done" : "refused " + result.Code + " " + result.Message)}");
            if (result.Ok)
            {
                if (serial.Equals(_cfg.PrinterSerial, StringComparison.OrdinalIgnoreCase))
                    _ = RefreshStateAsync(null, CancellationToken.None);
                if (!viaCable)
                {
                    try
                    {
                        var info = BoardInfo.Parse(await client.StatusAsync(ct).ConfigureAwait(false));
                        if (info is not null && info.LooksLikeSolvomex)
                            BoardSeen?.Invoke(info with { Ip = (link as TcpNplLink)?.Host ?? info.Ip });
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
                    {
                    }
                }
            }
            return result;
        }
    }

    public bool Printing(string serial)
    {
        // True only while a flight exists for the serial (ignoring case); a parked job has no
        // flight.
        lock (_pending) return _flights.ContainsKey(serial);
    }

    /// <summary>
    /// An empty serial is ignored. Only a real change pauses or resumes, so repeated holds do not
    /// stack the pause count. Queued jobs of that printer get the firmware key, and on release lose
    /// it only if they still carry it; both changes raise JobChanged without a store save.
    /// </summary>
    public void HoldForFirmware(string serial, bool hold)
    {
        if (serial.Length == 0) return;
        bool changed;
        lock (_pending)
        {
            changed = hold ? _fwHeld.Add(serial) : _fwHeld.Remove(serial);
        }
        if (!changed) return;
        if (hold) PauseIntake(serial);
        else ResumeIntake(serial);
        Log.Info("printer " + serial + ": " + (hold ? "jobs held until its firmware is updated" : "firmware up to date - its jobs go on"));
        foreach (var r in _store.All()
                     .Where(j => j.State == JobState.Queued && SerialOf(j).Equals(serial, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            if (hold)
            {
                r.MessageKey = FirmwareNeededKey;
            }
            else
            {
                if (r.MessageKey != FirmwareNeededKey) continue;
                r.MessageKey = "";
            }
            JobChanged?.Invoke(r);
        }
    }

    public bool HeldForFirmware(string serial)
    {
        lock (_pending) return _fwHeld.Contains(serial);
    }

    /// <summary>
    /// Idle means no flight and no unfinished job other than those held for firmware.
    /// </summary>
    public bool IsIdle => Current is null && !_store.All().Any(j => !j.IsTerminal && j.MessageKey != FirmwareNeededKey);

    /// <summary>
    /// Cancels the stop token first, so the worker loop and every flight are told to stop. Marking
    /// the service closed under the lock stops Add, then the timer and intake sources are disposed.
    /// The worker is waited for up to five seconds with any exception ignored; flights are not
    /// awaited.
    /// </summary>
    public void Dispose()
    {
        _stop.Cancel();
        _usbWatch?.Dispose();
        lock (_pending) _closed = true;
        _watcherWifi?.Dispose();
        _watcherUsb?.Dispose();
        _pipeOne?.Dispose();
        _pipeWifi?.Dispose();
        _pipeUsb?.Dispose();
        try
        {
            _worker.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Retry state of one job between its runs.
    /// </summary>
    private sealed class Park
    {
        /// <summary>
        /// Number of times the job parked waiting for its printer; it drives the backoff in
        /// ParkFor.
        /// </summary>
        public int Waits;
        /// <summary>
        /// When the USB port was first found held by another program; the start of the BusyWait
        /// deadline.
        /// </summary>
        public DateTime? BusySince;
        /// <summary>
        /// How many times the printer itself answered busy.
        /// </summary>
        public int PrinterBusy;
        /// <summary>
        /// The job is not picked again before this UTC time.
        /// </summary>
        public DateTime NotBefore;
        /// <summary>
        /// Start of the WaitForPrinter budget, moved forward whenever the printer is reached or
        /// answers.
        /// </summary>
        public DateTime Since = DateTime.UtcNow;
    }

    /// <summary>
    /// The job running for one serial. Npl is set while it prints, so Cancel can reach it, and
    /// RunFlightAsync sets Cts when the flight starts.
    /// </summary>
    private sealed class Flight
    {
        public JobRecord Job = null!;
        public NplPrintJob? Npl;
        public INplLink? Link;
        public CancellationTokenSource? Cts;
    }

    /// <summary>A USB link that releases its cable's gate when it is disposed.</summary>
    private sealed class GatedLink : INplLink
    {
        private readonly INplLink _inner;
        /// <summary>
        /// Set to null on the first Dispose, so the gate is released only once even if Dispose runs
        /// twice.
        /// </summary>
        private Action? _release;

        public GatedLink(INplLink inner, Action release)
        {
            _inner = inner;
            _release = release;
        }

        public NplClient Client => _inner.Client;
        public string Route => _inner.Route;

        public Task<bool> CancelOutOfBandAsync(uint id, CancellationToken ct) => _inner.CancelOutOfBandAsync(id, ct);

        /// <summary>
        /// The inner link is closed before the gate is released, so the next holder of the gate
        /// never finds the cable still open.
        /// </summary>
        public void Dispose()
        {
            _inner.Dispose();
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }
}

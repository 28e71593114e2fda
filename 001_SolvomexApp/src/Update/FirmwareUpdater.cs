using Solvomex.Core.Npl;
using Solvomex.Core.Update;
using Solvomex.Core.Usb;
using Solvomex.Core.Discovery;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;
using System.Net.Http;
using Solvomex.App;

namespace Solvomex.App.Update;

/// <summary>
/// The firmware release check and the update of the selected printer -
/// over its cable or the network - or onto its update drive, shared by
/// both windows. A printer mid-job is left alone until it is free.
/// </summary>
public sealed partial class FirmwareUpdater
{
    private static readonly TimeSpan Period = TimeSpan.FromHours(4);
    private static readonly TimeSpan StaleOnDemand = TimeSpan.FromHours(1);
    private static readonly TimeSpan StaleOnOpen = TimeSpan.FromMinutes(1);
    private readonly App _app;
    private readonly HttpClient _http;
    private readonly System.Windows.Threading.DispatcherTimer _timer, _driveTimer;
    private readonly Dictionary<FirmwareChannel, FirmwareManifest> _releases = new();
    private FirmwareFile? _file;
    private bool _checking;
    private string _held = "", _armed = "";
    private bool _prefetching;
    /// <summary>Release sides on which nothing is published: no offer, no
    /// download - and not a failure.</summary>
    private readonly HashSet<FirmwareChannel> _empty = [];
    /// <summary>Guards the slow drive scan against running twice at once.</summary>
    private bool _looking;

    /// <summary>The printer's firmware as last read - from the network, else the cable.</summary>
    public string PrinterVersion => Network?.Firmware ?? Cable?.Firmware ?? "";

    /// <summary>The printer's firmware as it is known most lately - read now,
    /// else held by its update drive, else the last reading seen.</summary>
    private string KnownVersion => PrinterVersion is { Length: > 0 } ? PrinterVersion
        : Drive?.Firmware is { Length: > 0 } d ? d : _lastSeenVersion;

    /// <summary>Which release a printer firmware line reads as: its own numbering,
    /// or <see cref="FirmwareChannel.None"/> for anything the lines do not include.</summary>
    public FirmwareChannel Channel => FirmwareChannel.For(KnownVersion);

    /// <summary>The release for the printer's family, when there is one.</summary>
    public FirmwareManifest? Manifest => _releases.GetValueOrDefault(Channel);

    /// <summary>When the release server was last asked.</summary>
    public DateTime? LastCheck { get; private set; }

    /// <summary>The last firmware reading seen from the printer or its drive.</summary>
    private string _lastSeenVersion = "";

    /// <summary>The release server to ask instead of the configured ones,
    /// from the environment; null when none is set.</summary>
    private static string? BaseOverride =>
        Environment.GetEnvironmentVariable("SOLVOMEX_FW_UPDATE_URL") is { } url && !string.IsNullOrWhiteSpace(url)
            ? (url.EndsWith('/') ? url : url + "/")
            : null;

    public Phase Status { get; private set; } = Phase.Idle;
    public int Percent { get; private set; }
    public string ErrorCode { get; private set; } = "";
    public string ErrorDetail { get; private set; } = "";
    public string DoneVersion { get; private set; } = "";
    public bool LastViaDirect { get; private set; }
    /// <summary>How the last update reached the printer, and over which
    /// network, null until one has been routed. The flash text names it.</summary>
    public FirmwareVia? Via { get; private set; }
    /// <summary>The serial behind <see cref="Status"/> while it is a result -
    /// Done, Failed - so every window tells its own printer's from another's.</summary>
    public string ResultSerial { get; private set; } = "";

    // ============================================================ USB drive

    /// <summary>The selected printer's update drive, when one is mounted.</summary>
    public UpdateDrive? Drive { get; private set; }

    private string _failSig = "";
    private string _prefetchFailed = "";
    /// <summary>The one download in flight gets the way out - the windows wire
    /// it to Cancel.</summary>
    private readonly CancelableStep _download = new();

    // ============================================================ state

    /// <summary>Status scoped to one printer, so the details popup does not flash
    /// it from another's windows. Busy - a download or a copy not yet flashing -
    /// wears every serial, or a second window would start a second one. A result
    /// wears only its own: the updater survives the window, so the one left
    /// holding a Done or a Failed it never wore would read it as this printer's.</summary>
    public Phase StatusFor(string? serial) =>
        Busy || ResultSerial.Equals(serial, StringComparison.OrdinalIgnoreCase)
            ? Status : Phase.Idle;

    public bool Busy => Status is Phase.Downloading or Phase.Checking
        or Phase.Uploading or Phase.Verifying or Phase.Restarting or Phase.Copying;

    /// <summary>Raised on the UI thread whenever anything above changes.</summary>
    public event Action? Changed;

    public FirmwareUpdater(App app)
    {
        _app = app;
        _http = LantebexNet.Client(TimeSpan.FromSeconds(60));
        // Identifies the driver and its version to the release server.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "LANTEBEX-SOLVOMEX-Driver/" + SelfUpdater.CurrentVersion);

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += async (_, _) =>
        {
            _timer.Interval = Period;       // the startup check has run; from here the four-hour spacing
            if (LastCheck is not { } t || DateTime.Now - t > StaleOnOpen)
                await CheckAsync();
        };
        // Every two seconds; LookForDrive decides whether a drive scan is due.
        _driveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _driveTimer.Tick += (_, _) => LookForDrive();

        _held = app.Config.FirmwareHeld.ToUpperInvariant();
        _armed = app.Config.FirmwareArmed;
    }

    /// <summary>Starts the release check (first after three seconds, then
    /// every four hours) and the drive watch.</summary>
    public void Start() { _timer.Start(); _driveTimer.Start(); }

    /// <summary>Check now if the last check is more than a minute old - what a
    /// window being opened deserves, without a request every time the menu
    /// is reopened.</summary>
    public void CheckOnOpen()
    {
        if (LastCheck is not null && DateTime.Now - LastCheck.Value <= StaleOnOpen) return;
        _ = CheckAsync();
    }

    /// <summary>Check now if the last check is more than an hour old, whatever
    /// the timer is waiting out.</summary>
    public void CheckIfStale()
    {
        if (LastCheck is not null && DateTime.Now - LastCheck.Value <= StaleOnDemand) return;
        _ = CheckAsync();
    }

    /// <summary>True while a release check is in flight.</summary>
    public bool Checking => _checking;

    /// <summary>True after a manual check that some release side did not answer,
    /// until a check gets its answers.</summary>
    public bool CheckFailed { get; private set; }

    // ============================================================ release check

    public Task CheckAsync() => CheckAsync(false);

    public async Task CheckAsync(bool manual)
    {
        if (_checking || Busy) return;
        _checking = true;
        Changed?.Invoke();
        bool failed = false;                    // at least one release asked and not answered
        try
        {
            // Every release side is asked. An override points everything at one
            // server that serves the same build to every printer - there is only
            // one release to ask after.
            var baseUrl = BaseOverride;
            var channels = baseUrl is null ? FirmwareChannel.All : new[] { Channel };
            foreach (var ch in channels)
            {
                try
                {
                    if (await FirmwareManifest.FetchVerifiedOrNoneAsync(_http, ch, baseUrl) is not { } m)
                    {
                        _releases.Remove(ch);
                        if (_empty.Add(ch))     // no release for the printer - not a failure
                            Log.Info($"firmware: nothing published on {ch.Folder} yet");
                    }
                    else
                    {
                        _empty.Remove(ch);
                        _releases[ch] = m;
                        Log.Info($"firmware: newest release on {ch.Folder} is {m.Version}");
                    }
                    _prefetchFailed = "";       // this release's chance comes again
                }
                catch (Exception ex)
                {
                    Log.Warn($"firmware: release check of {ch.Folder} failed: {ex.Message}");
                    failed = true;
                }
            }
            // the downloaded file is dropped once its release changed or is gone
            if (_file is not null && _file.Manifest != _releases.GetValueOrDefault(_file.Manifest.Channel))
                _file = null;
        }
        finally
        {
            LastCheck = DateTime.Now;
            CheckFailed = failed && (manual || CheckFailed); // a failure not refused this time wears off on its own
            _checking = false;
        }
        ClearStaleFailure(manual && !failed);   // a fresh manual check is an answer - done on BOTH windows
        Changed?.Invoke();
    }

    // ============================================================ read the printer's numbering

    /// <summary>The printer's state, read where it was discovered over the network.</summary>
    private BoardInfo? Network => _app.Service.Printer is { ViaRemote: false } b
                               && b.Serial.Equals(_app.Config.PrinterSerial, StringComparison.OrdinalIgnoreCase) ? b : null;

    /// <summary>The printer's state, read over its cable - a printer plugged in.</summary>
    private BoardInfo? Cable => _app.Service.Usb is { Connected: true, Board: { } b } ? b : null;

    /// <summary>What apply should do about this printer right now - the refusal
    /// lives in <see cref="FirmwareOffer"/>, the one every view and the force read.</summary>
    public FirmwareOfferKind Offer => !_app.Config.HasPrinter
        ? FirmwareOfferKind.Unknown
        : FirmwareOffer.Decide(Manifest, Network, Cable,
            _app.Config.FirmwareRolledBack.GetValueOrDefault(_app.Config.PrinterSerial.ToUpperInvariant()),
            // "no release here" is the file's confirmed absence; a version that
            // should have one and does not is unknown, not downloadable
            _empty.Contains(Channel));

    /// <summary>A newer release is offered for the printer, over the network or by cable.</summary>
    public bool Offered => Offer is FirmwareOfferKind.Network or FirmwareOfferKind.CableOnce or FirmwareOfferKind.CableOnly;

    /// <summary>The printer is required to update before it prints again.</summary>
    public bool Forced => Required() == true;

    /// <summary>Whether this version is no longer required on this printer
    /// (<see cref="AppConfig.FirmwareNotForced"/>).</summary>
    private bool NotForced(string serial, string version) =>
        _app.Config.FirmwareNotForced.Contains(Key(serial, version), StringComparer.OrdinalIgnoreCase);

    /// <summary>Stops requiring this version on this printer, remembered in the
    /// configuration.</summary>
    private void StopForcing(string serial, string version, string why)
    {
        _app.Config.FirmwareNotForced = FirmwareForce.Remember(_app.Config.FirmwareNotForced,
            Key(serial, version), 32);
        Persist();
        Log.Warn($"firmware: {version} {why} on {serial} - no longer required there");
    }

    private static string Key(string serial, string version) => serial.ToUpperInvariant() + "|" + version;

    /// <summary>A printer out at a customer's is not restarted behind their
    /// back, and one mid-update is not interrupted. Busy wherever it is read
    /// from: cable state and the network's discovery.</summary>
    public bool PrinterBusy => (Cable ?? Network) is { } b && (!b.Idle || b.QueueTotal > 0 || b.Queue.Count > 0);
    public bool PrinterUpdating => (Cable ?? Network) is { Updating: true };

    /// <summary>The update was asked of this printer while it was busy and waits
    /// for it to be free - a wait, not a failure, said as one.</summary>
    public bool Waiting => _armed.Length > 0 && Manifest is { } m && _armed == Key(_app.Config.PrinterSerial, m.Version);

    /// <summary>Holds or releases the printer for a missing release, and
    /// starts a waited-for update once the printer is free - checked on
    /// every state poll; the work itself guards against doing it twice.
    /// The hold and a queued update are the selected printer's own.</summary>
    public void ApplyForce()
    {
        string key = _app.Config.PrinterSerial.ToUpperInvariant();
        bool? required = Required();
        // the answer not in yet - get the release's file in the background
        if (required is null && !Busy && !_prefetching
            && Manifest is { } fetch && Offer == FirmwareOfferKind.Network
            && _file?.Manifest != fetch
            && _prefetchFailed != fetch.Version
            && (Network ?? Cable) is not null)      // the release is questioned over the printer's network
            _ = PrefetchAsync(fetch);
        string wanted = FirmwareForce.Held(required, key, _held);
        if (wanted != _held)
        {
            if (_held.Length > 0) _app.Service.HoldForFirmware(_held, false);
            if (wanted.Length > 0)
            {
                _app.Service.HoldForFirmware(wanted, true);
                Log.Info($"firmware: printer {wanted} runs {PrinterVersion}, release {Manifest?.Version} - update required before it prints again");
            }
            _held = wanted;
            Persist();
        }
        // no longer required: the queued update is withdrawn
        if (_armed.Length > 0 && required == false) { _armed = ""; Persist(); }
        // the waited-for update starts once the printer is free
        if (Waiting && required == true && !PrinterBusy && !PrinterUpdating
            && Manifest is { } waited)
        {
            _armed = "";
            Persist();
            Log.Info($"firmware: printer {key} is free - the update asked for starts now");
            _ = UpdateOverNetworkAsync(waited);
        }
    }

    /// <summary>Fetches and verifies the release's file in the background; a
    /// release that could not be fetched is not tried again until the next check.</summary>
    private async Task PrefetchAsync(FirmwareManifest m)
    {
        _prefetching = true;
        try
        {
            var f = await FirmwareFile.DownloadAsync(_http, m, null, CancellationToken.None, BaseOverride);
            if (Manifest == m && _file?.Manifest != m) _file = f;
            Log.Info($"firmware: {m.File} fetched and verified in advance ({f.Length:N0} B)");
        }
        catch (Exception ex)
        {
            _prefetchFailed = m.Version;
            Log.Warn($"firmware: {m.Version} could not be fetched in advance ({ex.Message}) - not required until the release can be had");
        }
        finally { _prefetching = false; Changed?.Invoke(); }
    }

    /// <summary>Stores the holding and the queued update for the next start.</summary>
    private void Persist()
    {
        _app.Config.FirmwareHeld = _held;
        _app.Config.FirmwareArmed = _armed;
        try { _app.Config.Save(); } catch (Exception ex) { Log.Warn("config: " + ex.Message); }
    }

    // ============================================================ network update

    /// <summary>What the update button asks for: now, or - while the
    /// printer is out doing his job - the moment he is free again.</summary>
    public void UpdateNowOrWhenFree()
    {
        if (Manifest is not { } m || Busy) return;
        if (PrinterBusy || PrinterUpdating)
        {
            _armed = Key(_app.Config.PrinterSerial, m.Version);
            Persist();
            Log.Info($"firmware: update asked while printer {_app.Config.PrinterSerial} is busy - it starts when the printer is free");
            Changed?.Invoke();
        }
        else
        {
            if (_armed.Length > 0) { _armed = ""; Persist(); }
            _ = UpdateOverNetworkAsync(m);
        }
    }

    /// <summary>Downloads and verifies the release if needed, then gets the
    /// printer running it over its best route (<see cref="FirmwareRoute"/>).</summary>
    public async Task UpdateOverNetworkAsync(FirmwareManifest m)
    {
        var b = Cable ?? Network;
        if (Busy || m is null || b is null || !b.CanOta) return;
        ResultSerial = b.Serial;

        if (_app.Updater.Updating) { Fail("selfupdate", ""); return; }
        // a job of the driver's own is not cut off by the flash
        var serial = b.Serial;
        if (_app.Service.Printing(serial)) { Fail("ownjob", ""); return; }
        Via = null;
        LastViaDirect = false;
        ErrorCode = "";
        ErrorDetail = "";
        DoneVersion = "";
        bool paused = false;                // the intake's job-finish window, taken off by hand
        try
        {
            SetPhase(Phase.Downloading, 0);
            if (await GetFileAsync(m) is not { } file) return;

            // A print started in the seconds while the file downloaded must
            // not be taken off the wire - the check below sees it too late.
            _app.Service.PauseIntake(serial);
            paused = true;
            for (int i = 0; i < 30 && _app.Service.Printing(serial); i++)
                await Task.Delay(100);
            if (_app.Service.Printing(serial)) { Fail("ownjob", ""); return; }

            SetPhase(Phase.Checking, 0);
            // fresh state before the route is picked
            await _app.Service.RefreshStateAsync(TimeSpan.Zero);
            var cable = Cable;
            var net = Network;
            if (FirmwareRoute.Pick(cable, net) is not { } v)
            { Fail("unreachable", "the printer does not answer over the network or the cable"); return; }
            // the board as read over the route picked
            var board = v == FirmwareVia.Cable ? cable! : net!;
            if (board.CableOnly) { Fail("cable", ""); return; }
            SetVia(v, net);
            // the flow reports which link it is on as it changes
            bool live = true;
            var viaReport = new Progress<FirmwareVia>(x => { if (live) SetVia(x, net); });
            var uploader = new FirmwareUploader
            {
                Progress = new Progress<OtaProgress>(p =>
                {
                    if (!live) return;
                    SetPhase(p.Stage switch
                    {
                        OtaStage.Checking => Phase.Checking,
                        OtaStage.Uploading => Phase.Uploading,
                        OtaStage.Verifying => Phase.Verifying,
                        _ => Phase.Restarting,
                    }, p.Percent);
                }),
            };
            // the printer's network address, where its port 9120 answers
            var host = net?.Ip ?? "";
            Func<CancellationToken, Task<INplLink>>? tcpLink = net is not null
                ? async ct => await TcpNplLink.ConnectAsync(host, NplSpec.TcpPort, ct) : null;
            OtaResult result;
            try
            {
                result = await uploader.UpdateAsync(
                    FirmwareRoute.Connect(v, ct => _app.Service.OpenUsbLinkAsync(ct), tcpLink,
                        x => ((IProgress<FirmwareVia>)viaReport).Report(x)),
                    // re-reads the printer's state once it has restarted
                    async ct => { await _app.Service.RefreshStateAsync(TimeSpan.FromSeconds(5), ct); return Network ?? Cable; },
                    board.Serial,
                    file);
            }
            finally { live = false; }
            if (result.Ok)
            {
                DoneVersion = result.Version ?? m.Version;
                SetPhase(Phase.Done, 100);
                Log.Info($"firmware: printer {board.Serial} updated to {DoneVersion}");
            }
            else
            {
                // a release that never verifies stops being required: the
                // printer runs whatever it runs, and the market must not go dark
                if (result.Code == "rollback")
                {
                    _app.Config.FirmwareRolledBack[board.Serial.ToUpperInvariant()] = m.Version;
                    StopForcing(board.Serial, m.Version, "went back to the old firmware");
                }
                else if (FirmwareForce.Refused(result.Code))
                    StopForcing(board.Serial, m.Version, $"was refused by the printer ({result.Code})");
                // an update that failed at the very end may already have finished on
                // the printer's side - ask again now, so the connection lamp need not
                // wait for the printer's next announce
                try { await _app.Service.RefreshStateAsync(TimeSpan.Zero); } catch (Exception) { }
                Fail(result.Code, result.Message);
            }
        }
        catch (Exception ex)
        {
            Log.Error("firmware: update", ex);
            Fail("protocol", ex.Message);
        }
        finally
        {
            if (paused) _app.Service.ResumeIntake(serial);
            // ask again now, so the connection lamp is current at once - the
            // status poll would otherwise be a wait of its full seconds
            _ = _app.Service.RefreshStateAsync();
        }
    }

    // ============================================================ USB drive copy

    /// <summary>True while the download can be stopped.</summary>
    public bool CanCancel => Status == Phase.Downloading && _download.CanCancel;

    /// <summary>Stops the download in flight.</summary>
    public void CancelDownload()
    {
        if (CanCancel && _download.Cancel())
            Log.Info("firmware: download canceled by the user");
    }

    /// <summary>The release's file - a downloaded one already matching it, else
    /// fetched and verified now, with progress over the transfer. <b>null</b>
    /// when the download was stopped (the phase goes back to Idle) or failed
    /// (the phase goes to Failed).</summary>
    private async Task<FirmwareFile?> GetFileAsync(FirmwareManifest m)
    {
        if (_file is { } have && have.Manifest == m) return have;
        try
        {
            bool live = true;
            var dl = new Progress<int>(p =>
            {
                if (live && Status == Phase.Downloading) SetPhase(Phase.Downloading, p);
            });
            bool done;
            FirmwareFile? got;
            try
            {
                (done, got) = await _download.RunAsync(ct =>
                {
                    Changed?.Invoke();                              // the button flips to Cancel
                    return FirmwareFile.DownloadAsync(_http, m, dl, ct, BaseOverride);
                });
            }
            finally { live = false; }
            // a file that finished is kept even when stopped
            if (got is { } dn) { _file = dn; Log.Info($"firmware: {m.File} downloaded and verified ({_file.Length:N0} B)"); }
            if (!done) { SetPhase(Phase.Idle, 0); return null; }   // stopped - not a failure, the drive untouched
            return _file;
        }
        catch (Exception ex)
        {
            Log.Warn("firmware: download failed: " + ex.Message);
            Fail("download", ex.Message);
            return null;
        }
    }

    /// <summary>Finds - or stops seeing - the selected printer's update drive,
    /// every <see cref="_driveTimer"/> tick. The drives are scanned only while
    /// the release is newer than the firmware last seen; otherwise a drive
    /// seen before is let go.</summary>
    private async void LookForDrive()
    {
        if (Busy || _looking) return;
        var fw = PrinterVersion;
        if (fw is { Length: > 0 }) _lastSeenVersion = fw;
        var candidate = Manifest;
        bool wanted = candidate is not null && _app.Config.HasPrinter
            && (_lastSeenVersion.Length == 0 || candidate.IsNewerThan(_lastSeenVersion));
        if (!wanted && Drive is null) return;
        UpdateDrive? d = null;
        if (wanted)
        {
            _looking = true;
            try { d = await Task.Run(UpdateDrive.Find); }   // seconds of mounting, while true
            finally { _looking = false; }
            if (Busy) return;        // a download or copy that began meanwhile would flash this drive's read
            // a removable volume of the right family is not necessarily the
            // selected printer's drive
            if (d is not null && !d.IsPrinter(_app.Config.PrinterSerial)) d = null;
            if (d?.Firmware is { Length: > 0 }) _lastSeenVersion = d.Firmware;
        }
        if (d?.Root != Drive?.Root)
        {
            Drive = d;
            if (d is not null) Log.Info($"firmware: update drive {d.Root} ({d.Label})");
            if (d is null && Status == Phase.Copied) Status = Phase.Idle;
            Changed?.Invoke();
        }
    }

    /// <summary>Downloads and verifies the release if needed, then copies it
    /// onto the printer's update drive (<see cref="UpdateDrive.CopyFirmware"/>).
    /// A drive holding another family's firmware is left alone.</summary>
    public async Task CopyToDriveAsync()
    {
        var m = Manifest;
        var target = Drive;
        if (Busy || m is null || target is null) return;
        if (target.Firmware.Length > 0 && FirmwareChannel.For(target.Firmware) != m.Channel) return;
        // A result left by the network flow must not look like the drive's.
        ErrorCode = "";
        ErrorDetail = "";
        ResultSerial = _app.Config.PrinterSerial;
        try
        {
            SetPhase(Phase.Downloading, 0);
            if (await GetFileAsync(m) is not { } file) return;
            SetPhase(Phase.Copying, 0);
            bool live = true;
            var copy = new Progress<int>(p => { if (live) SetPhase(Phase.Copying, p); });
            try { await Task.Run(() => UpdateDrive.CopyFirmware(file, target.Root, copy)); }
            finally { live = false; }
            Log.Info($"firmware: {m.File} copied onto {target.Root}");
            SetPhase(Phase.Copied, 100);
        }
        catch (Exception ex)
        {
            Log.Warn("firmware: copy failed: " + ex.Message);
            Fail("copy", ex.Message);
        }
    }

    // ============================================================ state + errors

    private void SetPhase(Phase p, int pct)
    {
        Status = p;
        Percent = Math.Clamp(pct, 0, 100);
        Changed?.Invoke();
    }

    private void SetVia(FirmwareVia via, BoardInfo? net)
    {
        Via = via;
        LastViaDirect = via == FirmwareVia.Network && net is { ViaDirectAp: true };
        Changed?.Invoke();
    }

    private void Fail(string code, string detail)
    {
        ErrorCode = code;
        ErrorDetail = detail;
        Status = Phase.Failed;
        // what was on the wire when this refusal showed - a later line is compared against it
        _failSig = FirmwareLine.Signature(_app.Config.PrinterSerial, PrinterVersion, Offer);
        Changed?.Invoke();
    }

    /// <summary>A state report arrived - the version line on screen is wire truth
    /// now, so the verdict a refusal claimed from a view that has since changed is void.</summary>
    public void NoteState() => ClearStaleFailure();

    /// <summary>The one approval of a stale Failed - State, a manual Check.</summary>
    private void ClearStaleFailure(bool manualCheckSucceeded = false)
    {
        // a button set off by hand is still under way, whatever the line answers
        if (Busy || !FirmwareLine.ClearFailure(Status == Phase.Failed, manualCheckSucceeded,
                                               _failSig, Signature()))
            return;
        Status = Phase.Idle;
        ErrorCode = "";
        ErrorDetail = "";
        Changed?.Invoke();
    }

    /// <summary>What the displayed version line says now, compared against the
    /// reading that was shown when a refusal claimed it.</summary>
    private string Signature() => FirmwareLine.Signature(_app.Config.PrinterSerial, PrinterVersion, Offer);

    public string ErrorText() => ErrorCode switch
    {
        "busy" => L10n.T("fw.err.busy"),
        "cable" or "noota" => L10n.T("fw.err.cable"),
        "current" => L10n.T("fw.err.current"),
        "selfupdate" => L10n.T("fw.err.selfupdate"),
        "updating" => L10n.T("fw.err.updating"),
        "size" or "chip" or "image" or "model" => L10n.T("fw.err.notfw"),
        "older" => L10n.T("fw.err.older"),
        "corrupt" => L10n.T("fw.err.corrupt"),
        "flash" => L10n.T("fw.err.flash"),
        "memory" => L10n.T("fw.err.memory"),
        "auth" => L10n.T("fw.err.auth"),
        "connection" or "incomplete" => L10n.T("fw.err.connection"),
        "rollback" => L10n.T("fw.err.rollback"),
        "timeout" => L10n.T("fw.err.timeout") + (LastViaDirect ? " " + L10n.T("fw.err.rejoin") : ""),
        "unreachable" => L10n.T("fw.err.unreachable"),
        "download" => L10n.T("fw.err.download"),
        "ownjob" => L10n.T("fw.err.ownjob"),
        "copy" => L10n.F("fw.err.copy", ErrorDetail),
        _ => L10n.F("fw.err.other", ErrorCode),
    };

    // ============================================================ UI enums

    public enum Phase { Idle, Downloading, Checking, Uploading, Verifying, Restarting, Done, Failed, Copying, Copied }
}

using System;
using System.IO;
using System.Linq;
using Solvomex.Core.Discovery;
using Solvomex.Core.Usb;
using Solvomex.Core.Job;
using Solvomex.Core.Service;
using System.Diagnostics;
using Solvomex.Core.Office;
using Solvomex.Core.Remote;
using Microsoft.Win32;
using Solvomex.App.Setup;
using System.Threading;
using System.Threading.Tasks;
using Solvomex.Core.Render;
using System.Windows;
using Solvomex.App.Update;

namespace Solvomex.App;

/// <summary>The tray program: watches the printer, shows what it pulled in, lets you print a file from its icon, and (when told) disappears into the tray on its own.</summary>
public partial class App : System.Windows.Application
{
    /// <summary>The semaphore the uninstaller signals so we exit and let go of the files.</summary>
    public const string ExitEventName = @"Global\LantebexSolvomexDriver.Exit";

    public PrintService Service => _service!;
    public AppConfig Config => _cfg;
    public PrinterDirectory Printers { get; private set; } = null!;
    public NoticeCenter Bell { get; private set; } = null!;
    public SelfUpdater Updater { get; private set; } = null!;
    public FirmwareUpdater Firmware { get; private set; } = null!;
    public RemoteOffice Remote { get; private set; } = null!;
    /// <summary>An invite to open is waiting (clicked on the link before the program ran).</summary>
    public string? StartInvite { get; init; }

    public bool WindowVisible => _window is { IsVisible: true };

    readonly AppConfig _cfg;
    private readonly bool _startHidden;
    readonly StatusWindowPolicy _winPolicy = new();
    readonly string _showEventName;
    PrintService? _service;
    TrayIcon? _tray;
    MainWindow? _window;
    DuplexWindow? _flip;
    readonly System.Collections.Generic.List<System.Threading.EventWaitHandle> _handles = [];
    readonly System.Collections.Generic.List<System.Threading.RegisteredWaitHandle> _waits = [];
    System.Windows.Threading.DispatcherTimer? _stateTimer;
    string _watchId = "";
    DateTime _selfActivateUntil;
    CancellationTokenSource? _watch;
    readonly System.Collections.Generic.HashSet<string> _raisedFor = [];

    public App(AppConfig cfg, bool startHidden, string showEventName)
    {
        _cfg = cfg;
        _startHidden = startHidden;
        _showEventName = showEventName;
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("fatal", e.ExceptionObject as Exception ?? new Exception("unknown"));
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => { Log.Error("task", e.Exception); e.SetObserved(); };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Info($"start (hidden={_startHidden}, lang={L10n.Culture.Name}, printer={_cfg.PrinterSerial})");
        _service = new PrintService(_cfg, new JobStore(AppPaths.JobsFile), foreground: true, documentName: Winspool.CurrentDocumentName);
        _service.JobChanged += OnJobChanged;
        Printers = new PrinterDirectory(_service);
        // Which printer is asking for attention, by its own name - so the row and the window caption speak the same words.
        Bell = new NoticeCenter(sn => Printers.NameOf(sn)).Attach(_service, Printers);
        Bell.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            _window?.ShowBell();
            _tray?.SetUnread(Bell.Unseen);
        });
        // A window you are looking at is not waiting for you: what it shows sits down as read.
        Bell.Watching = sn => _window?.Watching(sn) ?? false;
        Remote = new RemoteOffice(this) { PendingInvite = StartInvite };
        // Remember where every device stands, wherever it is probed.
        _service.StateChanged += (_, b) => { if (b is not null) Remote.OnBoard(b); };
        Printers.Changed += () => Dispatcher.BeginInvoke(() => _window?.ShowJobs());
        _tray = new TrayIcon(this);
        _service.StateChanged += (s, _) => Dispatcher.BeginInvoke(() => _tray?.Update(s, _service.Current ?? _service.Waiting, _service.Usb));
        _service.UsbChanged += u => Dispatcher.BeginInvoke(() => _tray?.Update(_service.State, _service.Current ?? _service.Waiting, u));
        Updater = new SelfUpdater(this);
        Updater.Changed += () => _window?.ShowUpdate(Updater);
        Firmware = new FirmwareUpdater(this); Firmware.Changed += OnFirmwareChanged;
        _service.StateChanged += (_, _) => Dispatcher.BeginInvoke(OnFirmwareChanged);
        _service.UsbChanged += _ => Dispatcher.BeginInvoke(OnFirmwareChanged);
        Listen(_showEventName, () => Dispatcher.BeginInvoke(() =>
        {
            ShowWindow();
            // An invite the second instance parsed and stepped back from to let us open it.
            var offered = RemoteOffice.TakeHandOff();
            if (offered is not null) { Remote.PendingInvite = offered; _window?.ShowInvite(); }
        }));
        Listen(ExitEventName, () => Dispatcher.BeginInvoke(Quit));
        if (!_startHidden) ShowWindow();
        if (StartInvite is not null) { ShowWindow(); _window?.ShowInvite(); } else CheckPrinters();
        // One poll is done before the status window first loads - otherwise the window's picture and the tray icon disagree.
        _service.RefreshStateAsync();
        Updater.Start();
        Firmware.Start();
        OfficeConverter.Shared.WarmUpInBackground();
        // Only the installed copy starts with the user's session.
        if (SelfUpdater.IsInstalledCopy) try { PrinterSetup.SetUserAutostart(true); } catch (Exception ex) { Log.Warn($"autostart: {ex.Message}"); }
        _ = Task.Run(DefaultPrinterMigration.Apply);

        _stateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _stateTimer.Tick += (_, _) =>
        {
            var visible = _window is { IsVisible: true };
            _stateTimer.Interval = TimeSpan.FromSeconds(visible ? 1 : 15);
            WatchTick(visible);
            _service.RefreshStateAsync(TimeSpan.FromMilliseconds(visible ? 800 : 12000));
        };
        _stateTimer.Start();

        var winTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        winTimer.Tick += (_, _) => WindowTick();
        winTimer.Start();
    }

    void WatchTick(bool visible)
    {
        var svc = _service;
        if (svc is null) return;
        // One watch per endpoint, one at a time.
        var want = visible && _window is { WindowState: not System.Windows.WindowState.Minimized }
            ? svc.RemoteEntry(_cfg.PrinterSerial)
            : null;
        var id = want is { } endpoint && !endpoint.Expired(DateTimeOffset.UtcNow) && !svc.Usb.Connected && (svc.Printer is null or { ViaRemote: true }) ? endpoint.Id : "";
        if (id == _watchId) return;
        _watch?.Cancel(); _watch?.Dispose(); _watch = null; _watchId = id;
        if (id.Length == 0) return;
        var cts = _watch = new CancellationTokenSource();
        _ = Task.Run(() => svc.WatchRemoteAsync(want!, cts.Token));
    }

    void OnFirmwareChanged()
    {
        Firmware.NoteState();                        // close an update the printer has taken, whoever's window is open
        var offered = Firmware.Offered;
        if (offered != _fwOffered) { _fwOffered = offered; Log.Info($"firmware: offer {(offered ? "on" : "off")} ({Firmware.Offer}, release {Firmware.Manifest?.Version ?? "-"}, printer {Firmware.PrinterVersion}, window {(_window is null ? "none" : "yes")})"); _window?.ShowFirmwareDot(offered); }
        _window?.ShowFirmware();
        // A forced release reached us - the printer must take it before it prints; raised once for each release.
        Firmware.ApplyForce();
        _window?.ShowFirmwareForce(Firmware);
        if (Firmware.Forced && Firmware.Manifest is { } m && _raisedFor.Add($"fw:{_cfg.PrinterSerial}|{m.Version}")) ShowWindow();
    }

    bool _fwOffered;
    System.Drawing.Point? _popCursor;
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ShowWindow")] static extern bool ShowWindowNative(nint hwnd, int cmd);
    const int SW_SHOWNOACTIVATE = 4;
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
    bool _picking;

    /// <summary>Refreshes the device status at once (the caption follows).</summary>
    void RefreshNow()
    {
        if (_stateTimer is not null) { _stateTimer.Stop(); _stateTimer.Interval = TimeSpan.FromSeconds(1); _stateTimer.Start(); }
        _ = _service?.RefreshStateAsync(TimeSpan.FromMilliseconds(800));
    }

    /// <summary>True for a moment after the program itself brought the window forward for a fault.</summary>
    public bool SelfActivating => DateTime.UtcNow < _selfActivateUntil;

    WindowPlace Place() =>
        _window is { IsVisible: true } ? (_window.WindowState == System.Windows.WindowState.Minimized ? WindowPlace.Taskbar : WindowPlace.Shown) : WindowPlace.Tray;

    void WindowTick()
    {
        if (_service is null) return;
        var now = DateTime.Now;
        bool active = _service.Store.All().Any(j => !j.IsTerminal);
        var over = _window is not null && _window.IsMouseOver && PointerOver();
        Apply(_winPolicy.Tick(now, Place(), active, _window?.OnStatusTab ?? false, over));
        _window?.ShowAutoHide(Place() == WindowPlace.Shown ? _winPolicy.SecondsLeft(now) : null);
    }

    /// <summary>True while the window is under the pointer because the pointer moved onto it; false when the window appeared under a pointer that stayed still.</summary>
    bool PointerOver()
    {
        if (_window is null || !_window.IsMouseOver) return false;
        if (_popCursor is { } p) { if (System.Windows.Forms.Cursor.Position == p) return false; _popCursor = null; }
        return true;
    }

    void Apply(WindowAction a)
    {
        switch (a)
        {
            case WindowAction.ShowPassive: _popCursor = System.Windows.Forms.Cursor.Position; ShowWindowPassive(); RefreshNow(); break;
            case WindowAction.ShowActive: _popCursor = System.Windows.Forms.Cursor.Position; ShowWindowForFault(); RefreshNow(); break;
            case WindowAction.ReturnToTray:
                _window?.ShowAutoHide(null);
                _window?.Hide();
                Log.Info("status window: closed to the tray (nothing touched it, printing done)"); break;
        }
    }

    /// <summary>User interacted with the window (clicked a button or toggled the setting) — it now waits for an explicit gesture to close.</summary>
    public void OnWindowTouched() => _winPolicy.UserTouched();

    /// <summary>User pressed the X — hide it, the gesture has been made.</summary>
    public void OnWindowHiddenByUser() => _winPolicy.UserHid();

    void Listen(string name, Action onSignal)
    {
        var h = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, name);
        _handles.Add(h);
        _waits.Add(System.Threading.ThreadPool.RegisterWaitForSingleObject(h, (_, _) => onSignal(), null, System.Threading.Timeout.Infinite, false));
    }

    void OnJobChanged(JobRecord r)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _tray?.Update(_service!.State, _service.Current ?? _service.Waiting, _service.Usb);
            _window?.ShowJobs();
            if (_cfg.ShowWindowOnPrint && r.State is JobState.Sending && _raisedFor.Add(r.Id + ":start"))
                Apply(_winPolicy.JobStarted(Place()));

            var person = r.State == JobState.Failed || r.MessageKey is "job.waitprinter" or "job.waitusb" or "job.waitremote";
            if ((_cfg.ShowWindowOnError || _cfg.ShowWindowOnPrint) && person && _raisedFor.Add(r.Id + ":" + r.State)) Apply(_winPolicy.NeedsPerson(Place(), r.State == JobState.Failed));

            // The printer needs a firmware release before this job - offer it with the window rather than leave the job quietly waiting.
            if (r.MessageKey == "job.fwneeded" && _raisedFor.Add(r.Id + ":fw")) ShowWindow();

            // A manual-duplex job waits for its stack to be turned: the prompt stays up until the job goes on.
            var flipping = r.Flipping && !r.IsTerminal;
            if (flipping && _flip is null)
            {
                _flip = new DuplexWindow(this, r);
                _flip.Closed += (_, _) => _flip = null;
                if (_window is { IsVisible: true }) _flip.Owner = _window; else _flip.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _flip.Show();
            }
            else if (!flipping && _flip?.JobId == r.Id) _flip.Dismiss();

            if (r.IsTerminal && r.State != JobState.Failed)
                _raisedFor.RemoveWhere(k => k.StartsWith(r.Id + ":", StringComparison.Ordinal));

            WindowTick();
        });
    }

    void ShowWindowPassive()
    {
        if (_window is null)
        {
            _window = new MainWindow(this);
            _window.Closed += (_, _) => _window = null;
        }
        if (_window.IsVisible)
        {
            if (_window.WindowState == System.Windows.WindowState.Minimized)
            {
                // already open but minimized: restore silently, without taking focus.
                _window.ShowStatusTab();
                var h = new System.Windows.Interop.WindowInteropHelper(_window).Handle;
                ShowWindowNative(h, SW_SHOWNOACTIVATE);
                RaiseNoActivate(h);
            }
            return;
        }
        _window.ShowStatusTab();
        // Popups must not take focus from the window/app the user is working in.
        _window.ShowActivated = false;
        _window.Show();                 // no Activate
        _window.ShowActivated = true;
        RaiseNoActivate(new System.Windows.Interop.WindowInteropHelper(_window).Handle);
        _window.ShowUpdate(Updater); Updater.OnWindowShown();
    }

    /// <summary>Topmost by topmost-toggle (no TOPMOST flag remains) rather than HWND_TOP, which can still surface a window that Show brought up behind; focus untouched.</summary>
    static void RaiseNoActivate(nint hwnd)
    {
        SetWindowPos(hwnd, new nint(-1), 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        SetWindowPos(hwnd, new nint(-2), 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    void ShowWindowForFault()
    {
        if (_window is null)
        {
            _window = new MainWindow(this);
            _window.Closed += (_, _) => _window = null;
        }
        _window.ShowStatusTab();
        _selfActivateUntil = DateTime.UtcNow.AddMilliseconds(800);
        _window.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized) _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
        _window.ShowUpdate(Updater); Updater.OnWindowShown();
    }

    public void ShowWindow()
    {
        _winPolicy.UserTouched();
        RefreshNow();           // refresh status at once (caption, square) on tray open, regardless of the lazy poll.
        if (_window is null)
        {
            _window = new MainWindow(this);
            _window.Closed += (_, _) => _window = null;
        }
        _window.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized) _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
        _window.ShowUpdate(Updater);
        _window.ShowFirmwareDot(Firmware.Offered);
        _window.ShowFirmwareForce(Firmware);
        Updater.OnWindowShown();
        CheckPrinters();
    }

    /// <summary>The user's Windows printers differ from what should be there - offer to set them up again.</summary>
    public bool PrintersNeedUpdate { get; private set; }
    public event Action? PrintersChecked;
    public void CheckPrinters() => _ = Task.Run(() =>
    {
        bool need;
        try { need = PrinterSetup.NeedsUpdate(); }
        catch (Exception ex) { Log.Warn($"printers: {ex.Message}"); return; }
        Dispatcher.BeginInvoke(() =>
        {
            if (need != PrintersNeedUpdate) Log.Info(need
                ? "printers: a Windows printer of before is still there (a pair, or a port file) - asking for the update"
                : "printers: the Windows printer \"LANTEBEX SOLVOMEX\" is on its pipe");
            PrintersNeedUpdate = need; PrintersChecked?.Invoke();
        });
    });

    /// <summary>From the window's Settings block and from a job's Print again item: the values are remembered like the rest of the settings.</summary>
    public void SaveDefaultPrintOptions(JobPrintOptions o)
    {
        o = o.Normal();                  // only what can be remembered on its own
        _cfg.Darkness = o.Darkness; _cfg.FullBleedFit = o.FullBleedFit; _cfg.FullBleedMarginMm = o.FullBleedMarginMm;
        try { _cfg.Save(); } catch (Exception e) { Log.Warn("config: " + e.Message); }
        Log.Info($"settings: darkness={o.Darkness} fullbleed={o.FullBleedFit}/{o.FullBleedMarginMm}mm (saved as default in Print a file)");
        DefaultPrintOptionsVersion++;
        DefaultPrintOptionsChanged?.Invoke();
    }
    public event Action? DefaultPrintOptionsChanged;

    /// <summary>While a file is being picked or any window other than the status window is open.</summary>
    public bool InDialog => _picking || Windows.Cast<Window>().Any(w => w.IsVisible && w != _window);
    public int DefaultPrintOptionsVersion { get; private set; }

    public async Task RunSetupAsync(string sw)
    {
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!, sw) { UseShellExecute = true };
            using var p = Process.Start(psi);
            if (p is not null) await p.WaitForExitAsync();
        }
        catch (Exception e) { Log.Error("setup", e); }
        finally { CheckPrinters(); _ = _service?.RefreshStateAsync(); }
    }

    public void ChangeLanguage(string code)
    {
        _cfg.Language = code;
        // Save immediately - if the app crashes before the next shutdown save, the language sticks.
        try { _cfg.Save(); } catch (Exception e) { Log.Warn("language: could not save config: " + e.Message); }
        L10n.Init(code);
        Log.Info($"language: {(code.Length == 0 ? "windows" : code)} -> {L10n.Culture.Name}");
        foreach (System.Windows.Window w in Windows) w.FlowDirection = L10n.Flow;
        if (_tray is not null) _tray.RightToLeft = L10n.Flow == FlowDirection.RightToLeft;
        _window?.Relabel(); _tray?.Relabel(); _tray?.Update(_service!.State, _service.Current ?? _service.Waiting, _service.Usb);
    }

    public void PrintTestSheet(PrintRoute route)
    {
        try
        {
            var path = Path.Combine(AppPaths.IncomingDir, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-testsheet.pdf");
            File.WriteAllBytes(path, TestSheet.BuildPdf());
            Service.Enqueue(path, L10n.T("printer.testsheet.name"), route, null, 1);
        }
        catch (Exception e) { Log.Error("test sheet", e); }
    }

    public Window? MainWindowOrNull => _window;

    static async Task<OfficeConverter.Result> PrepareOfficeAsync(Window? owner, OfficeSession session)
    {
        using var cts = new CancellationTokenSource();
        var conversion = session.LayoutAsync(OfficeOptions.Default, cts.Token);
        if (await Task.WhenAny(conversion, Task.Delay(400)) != conversion)
        {
            var win = new PrepareWindow(Path.GetFileName(session.Source), cts);
            if (owner is { IsVisible: true }) win.Owner = owner;
            _ = conversion.ContinueWith(_ => win.Dispatcher.BeginInvoke(win.Finish), TaskScheduler.Default);
            win.ShowDialog();
        }
        return await conversion;
    }

    public async void PrintFile(Window? owner, string[]? files = null, JobRecord? again = null)
    {
        if (_picking) return;
        _picking = true;
        OfficeSession? office = null; PrintFileWindow? win = null;
        try
        {
            try
            {
                if (files is null)
                {
                    var all = OfficeDoc.DialogPattern;
                    var images = "*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff";
                    // On one dialog the printable kinds are picked at once, the way they are all printed at once.
                    var dlg = new Microsoft.Win32.OpenFileDialog { Title = L10n.T("file.title"), Multiselect = true, Filter = $"PDF, Word, Excel, JPG, PNG|*.pdf;{all};{images}|PDF|*.pdf|Word, Excel|{all}|JPG, PNG|{images}" };
                    if (dlg.ShowDialog(owner) != true || dlg.FileNames.Length == 0) return;
                    files = dlg.FileNames;
                }
                var chosen = files;
                FilePick pick;
                if (chosen.Length == 1 && OfficeDoc.IsOffice(chosen[0]))
                {
                    office = OfficeConverter.Shared.Open(chosen[0], out var openError);
                    var converted = office is null ? null : await PrepareOfficeAsync(owner, office);
                    if (converted?.Canceled == true) return;
                    var pdf = converted?.Pdf;
                    if (pdf is null)
                        pick = new FilePick { Name = Path.GetFileName(chosen[0]), Files = chosen, Error = converted?.ErrorKey ?? openError ?? "file.office.failed" };
                    else
                    {
                        pick = await Task.Run(() => FilePick.Read([pdf]));
                        pick.Name = Path.GetFileName(chosen[0]);
                        if (pick.Error is null) { pick.Office = office; pick.OfficeInfo = converted!.Info; }
                    }
                }
                else
                    pick = await Task.Run(() => FilePick.Read(chosen));
                if (again is not null) pick.Name = again.Name;     // the name the job was sent under, not the temporary file's own
                win = new PrintFileWindow(this, pick, again?.PrinterSerial, again?.Options);
                if (owner is { IsVisible: true }) win.Owner = owner;
                if (win.ShowDialog() != true || win.Choice is null) return;
                var c = win.Choice;

                byte[] bytes;
                try
                {
                    bytes = c.Pdf ?? await Task.Run(() => pick.BuildPdf(c.Paper ?? PhotoPaper.A4, c.Turn));
                }
                catch (Exception e)
                {
                    Log.Warn($"print a file: {pick.Name}: {e.Message}");
                    MessageBox.Show(L10n.T("file.unreadable"), L10n.T("file.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var paperKey = pick.IsPdf ? c.Paper?.Key ?? "" : "";
                string
                    turnKey = pick.IsPdf && !pick.IsOffice ? PageTurns.Key(c.Turn) : "",
                    stamp = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}";
                // One file per chosen printer.
                for (var i = 0; i < c.Printers.Count; i++)
                {
                    (var endpoint, var route) = c.Printers[i];
                    var prefix = route == PrintRoute.Usb ? "usb-" : "wifi-";
                    var path = Path.Combine(AppPaths.IncomingDir, $"{prefix}{stamp}-{i + 1}-file.pdf");
                    var temp = path + ".tmp";
                    await File.WriteAllBytesAsync(temp, bytes);
                    File.Move(temp, path);
                    _service.Enqueue(path, pick.Name, route, c.Pages, c.Copies, endpoint, paperKey, turnKey, c.Options);
                }
                if (c.Printers.Count > 1) Log.Info($"print a file: {pick.Name} on {c.Printers.Count} printers ({string.Join(", ", c.Printers.Select(p => p.Endpoint))})");
                if (again is not null) _service.Dismiss(again.Id);
            }
            catch (Exception e) { Log.Error("print a file", e); }
        }
        finally
        {
            _picking = false;
            if (win is not null) await win.QuietAsync();
            office?.Dispose();
        }
    }

    /// <summary>Print again: a retry where the printer is online (or not a known device); otherwise the kept file goes back through Print a file so another printer can be chosen.</summary>
    public void PrintAgain(Window? owner, JobRecord r)
    {
        var entry = Printers.Entries().FirstOrDefault(x => x.Serial.Equals(r.PrinterSerial, StringComparison.OrdinalIgnoreCase));
        if (r.PrinterSerial.Length != 12 || entry is { Online: true }) { Service.Retry(r.Id); return; }
        if (File.Exists(r.File)) { PrintFile(owner, [r.File], r); return; }
        Service.Retry(r.Id);
    }

    public void Quit()
    {
        Log.Info("exit");
        _tray?.Dispose();
        _service?.Dispose();
        foreach (var w in _waits) w.Unregister(null);
        foreach (var h in _handles) h.Dispose();
        Shutdown();
    }

    void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    { Log.Error("ui", e.Exception); e.Handled = true; }
}

using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;
using Solvomex.Core.Update;

namespace Solvomex.App.Update;

/// <summary>
/// The driver's own update: the signed release manifest is asked at start and every four
/// hours; a newer release waits until the service has nothing in hand, then its installer is
/// downloaded, checked against the manifest and run. The installer closes this program
/// (--quit), holds the setup mutex while it works and starts the new build (--after-setup).
/// </summary>
public sealed class SelfUpdater
{
    public enum Phase { DevBuild, Idle, Checking, UpToDate, NoRelease, Pending, Downloading, Installing, Failed, Error }

    private static readonly TimeSpan Period = TimeSpan.FromHours(4);
    private static readonly TimeSpan StaleOnOpen = TimeSpan.FromHours(1);
    /// <summary>No questions and no restart: the installer's own progress is all that shows.</summary>
    private const string InstallerArgs = "/SILENT /SUPPRESSMSGBOXES /NORESTART";
    private readonly App _app;
    private readonly HttpClient _http;
    private readonly System.Windows.Threading.DispatcherTimer _timer, _idle;
    /// <summary>The checked installer of <see cref="Manifest"/>, once downloaded.</summary>
    private string? _file;

    /// <summary>This build's version (major.minor.build).</summary>
    public static string CurrentVersion { get; } =
        typeof(SelfUpdater).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

    /// <summary>Runs from Program Files, where setup puts it - not a build folder.</summary>
    public static bool IsInstalledCopy { get; } = Environment.ProcessPath is { } exe &&
        new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath)
            .Any(d => d.Length > 0 && exe.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    public Phase Status { get; private set; } = IsInstalledCopy ? Phase.Idle : Phase.DevBuild;
    /// <summary>The newest release, once one newer than this build was found.</summary>
    public DriverManifest? Manifest { get; private set; }
    public int Percent { get; private set; }
    public string Error { get; private set; } = "";
    public DateTime? LastCheck { get; private set; }
    /// <summary>The installer is on its way in; nothing else may take the program down meanwhile.</summary>
    public bool Updating => Status is Phase.Downloading or Phase.Installing;

    /// <summary>Raised on the UI thread whenever anything above changes.</summary>
    public event Action? Changed;

    public SelfUpdater(App app)
    {
        _app = app;
        _http = LantebexNet.Client(TimeSpan.FromSeconds(60));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LANTEBEX-SOLVOMEX-Driver/" + CurrentVersion);
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _timer.Tick += (_, _) => { _timer.Interval = Period; _ = CheckAsync(); };
        _idle = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _idle.Tick += (_, _) => _ = InstallWhenIdleAsync();
    }

    /// <summary>Starts the release check: first after ten seconds, then every four hours. A build
    /// folder's copy never updates itself.</summary>
    public void Start() { if (Status != Phase.DevBuild) _timer.Start(); }

    /// <summary>An opened window asks again when the last answer is more than an hour old.</summary>
    public void OnWindowShown()
    {
        if (LastCheck is null || DateTime.Now - LastCheck.Value > StaleOnOpen) _ = CheckAsync();
    }

    /// <summary>From the overlay's button, after a download that failed: the release again, else a new check.</summary>
    public void Retry()
    {
        if (Status == Phase.Error && Manifest is not null) { Set(Phase.Pending); _ = InstallWhenIdleAsync(); }
        else _ = CheckAsync();
    }

    private async Task CheckAsync()
    {
        if (Status is Phase.DevBuild or Phase.Checking or Phase.Pending || Updating) return;
        Set(Phase.Checking);
        try
        {
            var m = await DriverManifest.FetchVerifiedAsync(_http, DriverManifest.DefaultBaseUrl);
            LastCheck = DateTime.Now;
            if (DriverManifest.CompareVersions(m.Version, CurrentVersion) <= 0) { Set(Phase.UpToDate); return; }
            if (m != Manifest) _file = null;
            Manifest = m;
            Log.Info($"selfupdate: release {m.Version} is newer than {CurrentVersion} - it goes in once the printer is free");
            Set(Phase.Pending);
            await InstallWhenIdleAsync();
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            LastCheck = DateTime.Now;
            Set(Phase.NoRelease);
        }
        catch (Exception e)
        {
            LastCheck = DateTime.Now;
            Log.Warn($"selfupdate: check failed: {e.Message}");
            Error = e.Message;
            Set(Phase.Error);
        }
    }

    /// <summary>While Pending: once no job and no firmware update is in hand, download and run the installer.</summary>
    private async Task InstallWhenIdleAsync()
    {
        if (Status != Phase.Pending || Manifest is not { } m) return;
        if (!_app.Service.IsIdle || _app.Firmware.Busy) { _idle.Start(); return; }
        _idle.Stop();
        try
        {
            if (_file is null || !File.Exists(_file))
            {
                Set(Phase.Downloading);
                var percent = new Progress<int>(p => { if (Status == Phase.Downloading && p != Percent) { Percent = p; Changed?.Invoke(); } });
                _file = await DriverManifest.DownloadVerifiedAsync(_http, DriverManifest.DefaultBaseUrl, m,
                    Path.Combine(Path.GetTempPath(), "LANTEBEX-SOLVOMEX-update"), percent);
                // A job that came in meanwhile prints first; the file waits.
                if (!_app.Service.IsIdle) { Set(Phase.Pending); _idle.Start(); return; }
            }
        }
        catch (Exception e)
        {
            Log.Warn($"selfupdate: download of {m.Version} failed: {e.Message}");
            Error = e.Message;
            Set(Phase.Error);
            return;
        }
        Set(Phase.Installing);
        Log.Info($"selfupdate: running the installer of {m.Version}");
        try
        {
            using var p = Process.Start(new ProcessStartInfo(_file!, InstallerArgs) { UseShellExecute = true })!;
            await p.WaitForExitAsync();
            // A finished installer closes this program and starts the new one; one that stopped short leaves it here.
            if (p.ExitCode != 0) throw new InvalidOperationException($"the installer stopped (code {p.ExitCode})");
        }
        catch (Exception e)      // also a refused elevation
        {
            Log.Warn($"selfupdate: install of {m.Version} failed: {e.Message}");
            Error = e.Message;
            Set(Phase.Failed);
        }
    }

    private void Set(Phase p)
    {
        Status = p;
        if (p == Phase.Downloading) Percent = 0;
        Changed?.Invoke();
    }
}

/*
 * Runs PrintService as the app wires it, with AppPaths.Root and RemoteBook.File pointed into a
 * per-test temp folder and its connections sent to a StandInPrinter on loopback. Jobs come in
 * through the spool file or Enqueue. Until then polls until records end, and the tests check
 * records, message keys, notices and what the printer received. AppPaths.Root and RemoteBook.File
 * are static, so the class sits in the AppRoot collection, which xUnit runs without parallelism.
 * Every service started is kept in _services and disposed before the printer.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PrinterStandIn;
using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;
using Xunit;

namespace Solvomex.Core.Tests;

/// <summary>AppPaths.Root is static: the tests that set it run one at a time.</summary>
[CollectionDefinition(nameof(AppRoot), DisableParallelization = true)]
public sealed class AppRoot { }

/// <summary>PrintService as App.OnStartup builds it, on a temp AppPaths.Root, printing to the printer stand-in.</summary>
[Collection(nameof(AppRoot))]
public sealed class PrintServiceTests : IDisposable
{
    /// <summary>
    /// A GUID per instance, so each test has its own root.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "printsvc-" + Guid.NewGuid().ToString("N"));
    readonly StandInPrinter _printer;
    readonly AppConfig _cfg;
    readonly List<PrintService> _services = new();
    /// <summary>
    /// ResolveOverride reads this field on every resolve, so changing it mid-test moves where the
    /// service looks for the printer.
    /// </summary>
    int _infoPort;   // where the printer's status page answers

    public PrintServiceTests()
    {
        // Set first, before anything builds a path from the root.
        AppPaths.Root = _dir;
        AppPaths.EnsureDirectories();   // as Program.Main does before the App starts
        RemoteBook.File = Path.Combine(_dir, "remote.json");
        _printer = new StandInPrinter(Path.Combine(_dir, "pages")) { SheetTime = TimeSpan.FromMilliseconds(100), RetryMs = 200 };
        _infoPort = _printer.HttpPort;
        // The config names the printer's serial and loopback address.
        _cfg = new AppConfig { PrinterSerial = _printer.Serial, PrinterIp = "127.0.0.1" };
    }

    public void Dispose()
    {
        // Services are disposed before the printer they talk to.
        foreach (var s in _services) s.Dispose();
        _printer.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    PrintService Start()
    {
        // ResolveOverride swaps address lookup for a direct probe of _infoPort, read anew on each
        // call.
        var svc = new PrintService(_cfg, new JobStore(AppPaths.JobsFile), foreground: true, documentName: null)
        {
            NplPort = _printer.NplPort,
            InfoPort = _printer.HttpPort,
            ResolveOverride = ct => BoardProbe.ProbeAsync(_cfg.PrinterIp, TimeSpan.FromSeconds(2), ct, _infoPort),
        };
        _services.Add(svc);
        return svc;
    }

    /// <summary>A PDF of A6 pages, each with a black box.</summary>
    static byte[] Pdf(int pages) =>
        PrintJobTests.Pdf(Enumerable.Range(0, pages).Select(i => (40 + 20.0 * i, 120.0, 100.0, 100.0)).ToArray());

    string File(string name, int pages)
    {
        var path = Path.Combine(_dir, name + ".pdf");
        // Written out as System.IO.File because the File method here hides the class.
        System.IO.File.WriteAllBytes(path, Pdf(pages));
        return path;
    }

    /// <summary>
    /// Wraps a plain condition as an async one.
    /// </summary>
    internal static Task Until(Func<bool> done, string what) => Until(() => Task.FromResult(done()), what);

    static async Task Until(Func<Task<bool>> done, string what)
    {
        // Polls every 50 ms for up to 60 seconds, then throws a TimeoutException that names what
        // it waited for.
        var end = DateTime.UtcNow.AddSeconds(60);
        while (!await done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task SpoolFileIsPrintedAndItsRecordOutlivesTheService()
    {
        var svc = Start();
        // Writing a PDF to the spool file is enough to start a job, with no Enqueue call.
        System.IO.File.WriteAllBytes(AppPaths.SpoolFileWifi, Pdf(2));

        JobRecord? r = null;
        // The lambda assigns r, so the record found is kept for the checks below.
        await Until(() => (r = svc.Store.All().FirstOrDefault(j => j.IsTerminal)) is not null, "the spooled job");
        Assert.Equal((JobState.Printed, "job.printed", 2, 2), (r!.State, r.MessageKey, r.Pages, r.PagesPrinted));
        Assert.Equal(2, Assert.Single(_printer.Jobs).Files.Count);
        // The spool file is taken away once printed.
        Assert.False(System.IO.File.Exists(AppPaths.SpoolFileWifi));
        // Polled rather than checked once, because the file move is awaited separately from the
        // terminal state.
        await Until(() => Path.GetDirectoryName(r.File) == Path.GetFullPath(AppPaths.DoneDir), "the file put away");

        // A new service on the same JobsFile must read the record back from disk unchanged.
        svc.Dispose();
        var again = Start().Store.Get(r.Id)!;
        Assert.Equal((JobState.Printed, 2, 2, r.File), (again.State, again.Pages, again.PagesPrinted, again.File));
    }

    [Fact]
    public async Task QueuedJobsPrintInOrderAndCancelWhereverTheyAre()
    {
        var svc = Start();
        var a = svc.Enqueue(File("a", 3), "a");
        var b = svc.Enqueue(File("b", 1), "b");
        var c = svc.Enqueue(File("c", 1), "c");
        // Canceling a job still in the queue changes its state at once, which the next line checks
        // without waiting.
        svc.Cancel(c.Id);
        Assert.Equal((JobState.Canceled, "job.canceled"), (c.State, c.MessageKey));

        await Until(() => a.IsTerminal && b.IsTerminal, "two jobs");
        Assert.Equal((JobState.Printed, JobState.Printed), (a.State, b.State));
        // Only a and b reach the printer, in the order they were queued.
        Assert.Equal(new[] { "a", "b" }, _printer.Jobs.Select(j => j.Name));
        Assert.Equal(3, a.PagesPrinted);

        // One-second sheets keep d at the printer long enough to cancel it there.
        _printer.SheetTime = TimeSpan.FromSeconds(1);
        var d = svc.Enqueue(File("d", 4), "d");
        await Until(() => d.PagesSent > 0, "the job at the printer");
        svc.Cancel(d.Id);
        await Until(() => d.IsTerminal, "the cancel");
        Assert.Equal(JobState.Canceled, d.State);
        // The cancel reaches the printer, which records the job as canceled.
        Assert.Equal(NplSpec.OutCanceled, _printer.Jobs.Last().Outcome);
    }

    [Fact]
    public async Task JobWaitsForAnAbsentPrinterFailsThenPrintsOnRetryWithNotices()
    {
        // A port with no listener makes every probe fail, so the printer looks absent.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        _infoPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var svc = Start();
        // A two-second wait and a 200 ms retry base keep the failure quick.
        svc.WaitForPrinter = TimeSpan.FromSeconds(2);
        svc.RetryBase = TimeSpan.FromMilliseconds(200);
        var printers = new PrinterDirectory(svc);
        // Printer names for notices come from the PrinterDirectory.
        var bell = new NoticeCenter(sn => printers.NameOf(sn)).Attach(svc, printers);
        var keys = new List<string>();
        // Collects every message key the job passes through, under a lock.
        svc.JobChanged += j => { lock (keys) keys.Add(j.MessageKey); };

        var r = svc.Enqueue(File("late", 1), "late");
        await Until(() => r.IsTerminal, "the wait to end");
        Assert.Equal((JobState.Failed, "job.unreachable"), (r.State, r.MessageKey));
        lock (keys) Assert.Contains("job.waitprinter", keys);
        // All()[0] is checked after each stage: first the Failed notice, then the Printed one
        // after the retry.
        Assert.Equal((NoticeKind.Failed, "job.unreachable"), (bell.All()[0].Kind, bell.All()[0].Key));

        // Points resolving back at the printer's real port, so the retry finds it.
        _infoPort = _printer.HttpPort;
        Assert.True(svc.Retry(r.Id));
        await Until(() => r.IsTerminal, "the retried job");
        Assert.Equal(JobState.Printed, r.State);
        Assert.Equal(NoticeKind.Printed, bell.All()[0].Kind);
    }

    [Fact]
    public async Task StateNameAndRemoteOfficeReachThePrinter()
    {
        var svc = Start();
        var seen = new List<BoardInfo?>();
        svc.StateChanged += (_, b) => { lock (seen) seen.Add(b); };
        // RefreshStateAsync raises StateChanged with the board it probed.
        var state = await svc.RefreshStateAsync();
        lock (seen) Assert.Equal(_printer.Serial, seen.Last()?.Serial);
        Assert.True(state.CanPrint);

        // The name is set through the printer's client and then read back by a fresh probe.
        var set = await svc.SetOnPrinterAsync(_printer.Serial, (c, ct) => c.SetNameAsync("Office", ct), svc.Printer);
        Assert.True(set.Ok);
        Assert.Equal("Office", (await BoardProbe.ProbeAsync("127.0.0.1", TimeSpan.FromSeconds(5), default, _printer.HttpPort))!.Name);

        // An 8-byte fingerprint registered on the printer as "phone"; the same bytes are used to
        // remove it.
        var fp = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
        _printer.Remote.Add(fp, "phone");
        var (info, _) = await svc.RemoteOfficeAsync(_printer.Serial, (c, ct) => c.RmGetAsync(ct), null);
        Assert.Equal("phone", Assert.Single(info!.Devices).Name);
        var done = await svc.RemoteOfficeAsync(_printer.Serial, (c, ct) => c.RmDeviceAsync(NplSpec.RmRemove, fp, 0, ct), svc.Printer);
        Assert.True(done.Ok);
        Assert.Empty(_printer.Remote.Devices);
    }

    [Fact]
    public async Task TrayOkAndContinueDuplexOpenThePrintersGates()
    {
        // ConfirmPaper holds a tray gate until it is cleared; TwoSided stops after the fronts for
        // a flip.
        _printer.ConfirmPaper = true;
        _printer.TwoSided = true;
        var svc = Start();
        var r = svc.Enqueue(File("both sides", 2), "both sides");

        // Polls refreshes until the probed printer reports its tray gate.
        await Until(async () => (await svc.RefreshStateAsync()) is not null && svc.Printer?.TrayGate == true, "the tray gate");
        // ContinueDuplex returns false while the job is not flipping.
        Assert.False(svc.ContinueDuplex(r.Id));
        await svc.TrayOkAsync(_printer.Serial, svc.Printer);
        Assert.False((await BoardProbe.ProbeAsync("127.0.0.1", TimeSpan.FromSeconds(5), default, _printer.HttpPort))!.TrayGate);

        await Until(() => r.Flipping, "the flip gate");
        // Only the front has printed when the flip gate opens, and ContinueDuplex then returns
        // true and sends the back.
        Assert.Equal(1, r.PagesPrinted);
        Assert.True(svc.ContinueDuplex(r.Id));
        await Until(() => r.IsTerminal, "the backs");
        Assert.Equal((JobState.Printed, 2, false), (r.State, r.PagesPrinted, r.Flipping));
    }
}

using System.Security.Cryptography;
using PrinterStandIn;
using RelayStandIn;
using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;
using Xunit;

namespace Solvomex.Core.Tests;

/// <summary>
/// Remote printing as PrintService does it: the printer stand-in shares itself (RM_INVITE over the LAN),
/// this PC joins through the relay stand-in, then prints and checks from outside the printer's LAN.
/// The relay is one for the process, found through SOLVOMEX_RELAY_DOOR (a wss:// address: the localhost
/// certificate from stubs/RelayStandIn/make-cert.sh must be trusted on the machine).
/// </summary>
[Collection(nameof(AppRoot))]
public sealed class RemoteTests : IDisposable
{
    /// <summary>
    /// A static initializer runs before the first instance is built, so SOLVOMEX_RELAY_DOOR is
    /// already set when any test constructs a PrintService.
    /// </summary>
    static readonly Relay Door = StartRelay();

    static Relay StartRelay()
    {
        var relay = new Relay { Colo = "SIN" };
        Environment.SetEnvironmentVariable("SOLVOMEX_RELAY_DOOR", relay.Door);
        return relay;
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own directory, book file
    /// and printer. The collection keeps tests that change the static AppPaths.Root from running at
    /// the same time.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "remote-" + Guid.NewGuid().ToString("N"));
    readonly StandInPrinter _printer;
    readonly AppConfig _cfg;
    readonly RemoteIdentity _me = new(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Gives every await in a test a 120-second limit.
    /// </summary>
    readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(120)).Token;
    PrintService? _svc;
    bool _onLan = true;   // whether this PC still sees the printer on its own network

    public RemoteTests()
    {
        AppPaths.Root = _dir;
        AppPaths.EnsureDirectories();
        RemoteBook.File = Path.Combine(_dir, "remote.json");
        _printer = new StandInPrinter(Path.Combine(_dir, "pages")) { SheetTime = TimeSpan.FromMilliseconds(100), RetryMs = 200 };
        // The printer is attached to the relay before any service starts, so relay calls can reach
        // it.
        Door.Attach(new StandInOnRelay(_printer));
        _cfg = new AppConfig { PrinterSerial = _printer.Serial };
    }

    public void Dispose()
    {
        _svc?.Dispose();
        Door.Detach(_printer.Remote.PrinterId);
        _printer.Dispose();
        // An IOException during cleanup is ignored, so a leftover file does not fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// The service is kept in _svc so that Dispose releases it.
    /// </summary>
    PrintService Start() => _svc = new PrintService(_cfg, new JobStore(AppPaths.JobsFile), foreground: true, documentName: null)
    {
        NplPort = _printer.NplPort,
        RemoteMe = () => _me,
        ResolveSerialOverride = (_, ct) => _onLan
            ? BoardProbe.ProbeAsync("127.0.0.1", TimeSpan.FromSeconds(2), ct, _printer.HttpPort)
            : Task.FromResult<BoardInfo?>(null),
    };

    /// <summary>The owner's side, as the Share window does it: remote printing on, then an invite's link.</summary>
    async Task<string> InviteLinkAsync(PrintService svc)
    {
        // Remote printing must be on before an invite can be made. Dur1H below gives the one-hour
        // grant that the expiry test runs past.
        Assert.True((await svc.RemoteOfficeAsync(_printer.Serial, (c, ct) => c.RmSetAsync(NplSpec.RmOn, ct), null, _ct)).Ok);
        var (ok, _) = await svc.RemoteOfficeAsync(_printer.Serial, (c, ct) => c.RmInviteAsync(NplSpec.Dur1H, ct), null, _ct);
        return new RemoteWire.Invite(ok!.Id, ok.Key, ok.Code).WebLink;
    }

    /// <summary>Joins as the Join window does, then leaves the printer's network.</summary>
    async Task<RemotePrinter> JoinedFromOutsideAsync(PrintService svc)
    {
        // The invite still needs the owner's path. Only after the join does the PC leave the LAN,
        // so all later traffic goes through the relay.
        var p = await RemoteBook.JoinAsync(RemoteWire.ParseInvite(await InviteLinkAsync(svc))!, _me, _ct);
        _onLan = false;
        return p;
    }

    string Pdf(string name, int pages)
    {
        var path = Path.Combine(_dir, name + ".pdf");
        // Every page of the PDF gets the same single block.
        File.WriteAllBytes(path, PrintJobTests.Pdf(Enumerable.Repeat((40.0, 200.0, 100.0, 100.0), pages).ToArray()));
        return path;
    }

    [Fact]
    public async Task InviteJoinsThroughTheRelayAndAUsedOrWrongCodeIsRefused()
    {
        var svc = Start();
        var inv = RemoteWire.ParseInvite(await InviteLinkAsync(svc))!;

        var p = await RemoteBook.JoinAsync(inv, _me, _ct);
        Assert.Equal((_printer.Serial, nameof(RemoteVerdict.Joined)), (p.Serial, p.LastVerdict));
        Assert.Equal(p.Id, svc.RemoteEntry(_printer.Serial)?.Id);
        Assert.Equal(_me.Fingerprint, Assert.Single(_printer.Remote.Devices).Fp);
        var (info, _) = await svc.RemoteOfficeAsync(_printer.Serial, (c, ct) => c.RmGetAsync(ct), null, _ct);
        var join = Assert.Single(info!.LastJoins);
        // The printer's join log keeps only the first four characters of the code.
        Assert.Equal(inv.Code[..4], join.Code4);
        Assert.Equal(_me.Fingerprint, join.Fp);

        var other = new RemoteIdentity(RandomNumberGenerator.GetBytes(32));
        // Another identity presenting the same invite again is refused, because the invite is
        // already used.
        var used = await Assert.ThrowsAsync<RemoteRefusedException>(() => RemoteBook.JoinAsync(inv, other, _ct));
        var fresh = RemoteWire.ParseInvite(await InviteLinkAsync(svc))!;
        var wrong = await Assert.ThrowsAsync<RemoteRefusedException>(
            () => RemoteBook.JoinAsync(fresh with { Code = RandomNumberGenerator.GetBytes(RemoteWire.CodeLength) }, other, _ct));
        Assert.Equal((RemoteVerdict.BadInvite, RemoteVerdict.BadInvite), (used.Welcome.Verdict, wrong.Welcome.Verdict));
        // Neither refused join added an entry, so the book still holds only the first printer.
        Assert.Single(RemoteBook.All());

        // A list cut short cannot be read: taking a printer off it fails rather than saving an empty list.
        var cut = File.ReadAllText(RemoteBook.File)[..^3];
        File.WriteAllText(RemoteBook.File, cut);
        Assert.Throws<IOException>(() => RemoteBook.Remove(p.Id));
        // The failed Remove leaves the cut file exactly as it was.
        Assert.Equal(cut, File.ReadAllText(RemoteBook.File));
    }

    [Fact]
    public async Task JobFromOutsidePrintsThroughTheRelayAndAnExpiredGrantOrAnOfflinePrinterEndsIt()
    {
        var svc = Start();
        await JoinedFromOutsideAsync(svc);

        var r = svc.Enqueue(Pdf("far", 2), "far");
        await PrintServiceTests.Until(() => r.IsTerminal, "the remote job");
        Assert.Equal((JobState.Printed, 2, true), (r.State, r.PagesPrinted, r.Remote));
        Assert.Equal(2, Assert.Single(_printer.Jobs).Files.Count);

        // Two hours ahead is past the one-hour grant from Dur1H.
        _printer.Remote.ClockAhead = TimeSpan.FromHours(2);   // the one-hour grant has run out
        var late = svc.Enqueue(Pdf("late", 1), "late");
        await PrintServiceTests.Until(() => late.IsTerminal, "the expired job");
        Assert.Equal((JobState.Failed, "job.remoteexpired"), (late.State, late.MessageKey));

        _printer.Remote.ClockAhead = TimeSpan.Zero;
        // Detaching from the relay makes the printer unreachable from outside the LAN.
        Door.Detach(_printer.Remote.PrinterId);
        var gone = svc.Enqueue(Pdf("gone", 1), "gone");
        await PrintServiceTests.Until(() => gone.IsTerminal, "the offline job");
        Assert.Equal((JobState.Failed, "job.remoteoffline"), (gone.State, gone.MessageKey));
        // Neither the expired job nor the offline job reached the printer.
        Assert.Single(_printer.Jobs);
    }

    [Fact]
    public async Task CheckAndWatchReportServerLinkAndPrinterAsTheyAnswer()
    {
        var svc = Start();
        var p = await JoinedFromOutsideAsync(svc);

        var check = await svc.CheckRemoteAsync(p, _ct, 3);
        // "SIN" is the Colo set on the relay in StartRelay.
        Assert.Equal((true, "localhost", "SIN", true, null), (check.ServerOk, check.ServerHost, check.ServerColo, check.PrinterOk, check.Broken));
        Assert.NotNull(check.PrinterMs);
        Assert.NotNull(svc.Link(_printer.Serial)?.Grade);

        var seen = new List<BoardInfo?>();
        // Both the event handler and the polling check lock the list, so they never use it at the
        // same time.
        svc.StateChanged += (_, b) => { lock (seen) seen.Add(b); };
        using (var watching = CancellationTokenSource.CreateLinkedTokenSource(_ct))
        {
            var watch = svc.WatchRemoteAsync(p, watching.Token);
            await PrintServiceTests.Until(() => { lock (seen) return seen.Any(b => b is { ViaRemote: true } && b.Serial == _printer.Serial); }, "the watched state");
            // The watch is cancelled and awaited before the printer is detached, so it does not
            // run into the offline check.
            watching.Cancel();
            await watch;
        }

        Door.Detach(_printer.Remote.PrinterId);
        var off = await svc.CheckRemoteAsync(p, _ct, 1);
        // The relay server still answers, so the fault is reported against the printer.
        Assert.Equal((true, "printer"), (off.ServerOk, off.Broken));
        Assert.IsType<RemoteOfflineException>(off.PrinterWhy);
    }
}

using System.Net.WebSockets;
using Solvomex.Core.Npl;
using Solvomex.Core.Service;

namespace Solvomex.Core.Remote;
#pragma warning disable CA1416
// An NPL link to a printer reached through the relay servers.
//
// If the printer or the Internet is down this fails quickly and the caller
// decides what to do with the job.

public sealed class RemoteNplLink : INplLink, IDisposable
{
    readonly RemoteTarget _t;

    // Replaceable in tests.
    public static Func<Uri, CancellationToken, Task<WebSocket>> Connector { get; set; } = ConnectAsync;

    // Replaceable in tests.
    public static Func<CancellationToken, Task<RelayDoors.List>> Doors { get; set; }
        = ct => RelayDoors.CurrentAsync(Http, ct);

    // Each door gets its own deadline; the caller's token still bounds the whole attempt.
    public static TimeSpan DoorTimeout { get; set; } = TimeSpan.FromSeconds(15);

    static async Task<WebSocket> ConnectAsync(Uri u, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        ws.Options.SetRequestHeader("User-Agent", "SOLVOMEX-Windows/" + AppVersion);
        try { await ws.ConnectAsync(u, LantebexNet.WebSocketInvoker, ct).ConfigureAwait(false); return ws; }
        catch { ws.Dispose(); throw; }
    }

    // A busy printer is asked again a few times, BusyWait apart, before giving up.
    public static int BusyTries { get; set; } = 3;
    public static TimeSpan BusyWait { get; set; } = TimeSpan.FromMilliseconds(1500);
    static readonly Lazy<System.Net.Http.HttpClient> _http = new(
        () => LantebexNet.Client(TimeSpan.FromSeconds(10)));
    static System.Net.Http.HttpClient Http => _http.Value;
    public NplClient Client { get; }

    public bool KeepWhileQueued => true;

    // A cancel goes over a second, separate channel opened with the device's own key.
    public async Task<bool> CancelOutOfBandAsync(uint id, CancellationToken ct)
    {
        var (s, _) = await OpenChannelAsync(_t with { InviteCode = null }, ct).ConfigureAwait(false);
        using var c = new NplClient(new NplConnection(s));
        await c.HelloAsync("SOLVOMEX-Windows-cancel", ct).ConfigureAwait(false);
        await c.AuthAsync(ct).ConfigureAwait(false);
        return await c.CancelAsync(id, ct).ConfigureAwait(false);
    }

    RemoteNplLink(RemoteTarget t, NplClient c, RemoteWire.Welcome w)
        => (_t, Client, Welcome) = (t, c, w);

    public static string AppVersion { get; } =
        (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(RemoteNplLink).Assembly)
            .GetName().Version?.ToString(3) ?? "2";

    public RemoteWire.Welcome Welcome { get; }

    public string Route => "remote";

    public static async Task<RemoteNplLink> ConnectAsync(RemoteTarget t, CancellationToken ct)
    {
        var (s, w) = await OpenChannelAsync(t, ct).ConfigureAwait(false);
        return new RemoteNplLink(t, new NplClient(new NplConnection(s)), w);
    }

    // Opens the channel without the NPL on top. Only a busy printer is retried,
    // BusyTries times BusyWait apart; every other failure goes straight to the caller.
    internal static async Task<(RemoteStream, RemoteWire.Welcome)> OpenChannelAsync(
        RemoteTarget t, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++) try
        {
            return await OpenOnceAsync(t, ct).ConfigureAwait(false);
        }
        catch (RemoteBusyException) when (attempt < BusyTries)
        {
            Log.Info($"remote: printer {t.PrinterId} busy (every place in use) - again in {BusyWait.TotalSeconds:0.#} s");
            await Task.Delay(BusyWait, ct).ConfigureAwait(false);
        }
    }

    static async Task<(RemoteStream, RemoteWire.Welcome)> OpenOnceAsync(RemoteTarget t, CancellationToken ct)
    {
        RelayDoors.List src = await Doors(ct).ConfigureAwait(false);
        Exception? last = null;

        byte[]? invite = t.InviteCode;              // captured once
        byte[] ticket = invite is not null
            ? RemoteWire.TicketInvite(t.PrinterId, invite)
            : RemoteWire.TicketDevice(t.PrinterId, t.Me.PublicKey);

        foreach (RelayDoors.Door d in await RelayDoors.InOrderAsync(src, ct).ConfigureAwait(false))
        {
            Uri u = RelayDoors.DeviceUri(d, t.PrinterId, ticket);
            // Each door gets its own deadline on top of the caller's token.
            WebSocket? ws = null;
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(DoorTimeout);
                try
                {
                    ws = await Connector(u, cts.Token).ConfigureAwait(false);
                    return await RemoteStream.OpenAsync(ws, t.PrinterId, t.PrinterKey, t.Me,
                        t.Kind, t.DeviceName, t.InviteCode, cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is RemoteOfflineException or RemoteRefusedException or RemoteBusyException)
                {
                    throw;             // the printer has answered - retrying another door is only noise
                }
                catch (Exception ex) when (ex is WebSocketException or IOException or HttpRequestException
                    // our own door deadline fired, the caller's token did not
                    || ex is OperationCanceledException && !ct.IsCancellationRequested)
                {
                    Log.Info($"remote: door {d.Url.Host} - {NplClosedException.Describe(ex)}");
                    RelayDoors.Failed();
                    try { ws?.Abort(); ws?.Dispose(); } catch (Exception) { /* best-effort - never let cleanup mask the original failure */ }
                    last = ex; continue;          // next door
                }
            }
        }
        throw new RemoteUnreachableException("The LANTEBEX server could not be reached - check the Internet connection", last);
    }

    public void Dispose() => Client.Dispose();
}

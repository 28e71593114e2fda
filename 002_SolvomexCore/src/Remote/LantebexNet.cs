using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Solvomex.Core.Service;

namespace Solvomex.Core.Remote;

/// <summary>
/// Opens connections to the remote end, IPv4 before IPv6, and falls back when one has no route.
/// IPv6 comes last rather than not at all: it is what still works when only IPv6 is offered.
///
/// The handler is shared by the WebSocket invoker and the HTTP clients made here, so all of
/// them prefer IPv4. The family that answered is remembered per host, and a change of family logs.
/// </summary>
public static class LantebexNet
{
    /// <summary>How long one address may take to answer before the next is tried.</summary>
    public static TimeSpan AddressTimeout { get; set; } = TimeSpan.FromSeconds(4);

    /// <summary>How a host name is resolved.</summary>
    public static Func<string, CancellationToken, Task<IPAddress[]>> Resolve { get; set; }
        = (h, ct) => Dns.GetHostAddressesAsync(h, ct);

    /// <summary>The handler, with address preference and fallback.</summary>
    public static SocketsHttpHandler Handler() => new()
    {
        ConnectCallback = ConnectAsync,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    /// <summary>The invoker a WebSocket is opened with.</summary>
    private static readonly Lazy<HttpMessageInvoker> _ws = new(() => new HttpMessageInvoker(Handler()));
    public static HttpMessageInvoker WebSocketInvoker => _ws.Value;

    /// <summary>An HTTP client whose sockets follow the preference of this class.</summary>
    public static HttpClient Client(TimeSpan timeout) => new(Handler()) { Timeout = timeout };

    /// <summary>The family answered per host, to see a changed route in the log.</summary>
    private static readonly ConcurrentDictionary<string, AddressFamily> _family
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The addresses reordered, IPv4 first, with IPv4-mapped IPv6 addresses turned into
    /// IPv4 ones and duplicates removed.
    /// </summary>
    public static IReadOnlyList<IPAddress> Order(IEnumerable<IPAddress> addresses)
    {
        var all = addresses.Select(a => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).Distinct().ToList();
        var v4 = new List<IPAddress>(all.Where(a => a.AddressFamily == AddressFamily.InterNetwork));
        v4.AddRange(all.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6));
        return v4.AsReadOnly();
    }

    /// <summary>
    /// Tries each address in turn; the last one is bounded only by the caller's token, the
    /// others by AddressTimeout each, so a dead family is given up on rather than awaited.
    /// </summary>
    public static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        var ep = ctx.DnsEndPoint;
        var addresses = Order(IPAddress.TryParse(ep.Host, out var literal)
            ? [literal]
            : await Resolve(ep.Host, ct).ConfigureAwait(false));
        if (addresses.Count == 0) throw new HttpRequestException(ep.Host + " has no address");
        Exception? last = null;
        for (int i = 0; i < addresses.Count; i++)
        {
            var ip = addresses[i];
            var s = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (i < addresses.Count - 1) attempt.CancelAfter(AddressTimeout);
            try
            {
                await s.ConnectAsync(new IPEndPoint(ip, ep.Port), attempt.Token).ConfigureAwait(false);
                Reached(ep.Host, ip);
                return new NetworkStream(s, ownsSocket: true);
            }
            catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                s.Dispose();
                last = ex;
            }
            catch
            {
                s.Dispose();
                throw;
            }
        }
        throw new HttpRequestException($"none of the {addresses.Count} addresses of {ep.Host} answered", last);
    }

    /// <summary>Logs a host's family once, and whenever the route changes it.</summary>
    private static void Reached(string host, IPAddress ip)
    {
        if (_family.TryGetValue(host, out var was) && was == ip.AddressFamily) return;
        _family[host] = ip.AddressFamily;
        Log.Info($"net: {host} over {(ip.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6")} ({ip})");
    }
}

using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Solvomex.Core.Discovery;

namespace Solvomex.Core.Discovery;

public static class BoardProbe
{
    public static async Task<BoardInfo?> ProbeAsync(
        string host,
        TimeSpan timeout,
        CancellationToken ct = default,
        int port = 80)
    {
        try
        {
            using var tcp = new TcpClient { NoDelay = true };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            using NetworkStream stream = tcp.GetStream();

            byte[] request = Encoding.ASCII.GetBytes(
                $"GET /api/info HTTP/1.1\r\nHost: {host}\r\nConnection: close\r\nUser-Agent: SOLVOMEX-Driver/0.1\r\n\r\n");
            await stream.WriteAsync(request, cts.Token).ConfigureAwait(false);

            var reader = new HttpResponseReader(stream);
            HttpHead head = await reader.ReadStatusAndHeadersAsync(cts.Token).ConfigureAwait(false);
            if (head.StatusCode != 200)
                return null;
            byte[] body = await reader.ReadBodyAsync(head, cts.Token).ConfigureAwait(false);

            var info = BoardInfo.Parse(Encoding.UTF8.GetString(body));
            if (!info.LooksLikeSolvomex)
                return null;
            return info.Ip.Length > 0 ? info : info with { Ip = host };
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException
            or IOException or HttpTransportException or JsonException)
        {
            if (ct.IsCancellationRequested)
                throw;
            return null;
        }
    }
}

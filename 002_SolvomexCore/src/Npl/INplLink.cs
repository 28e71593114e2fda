using Solvomex.Core.Service;
using Solvomex.Core.Usb;
using System.Net.Sockets;
using System.Runtime.Versioning;
namespace Solvomex.Core.Npl
{
    /// <summary>
    /// The path an NPL session rides on. Wi-Fi and USB share the frame protocol and differ only in
    /// how a cancel reaches the printer.
    /// </summary>
    public interface INplLink : IDisposable
    {
        NplClient Client { get; }
        string Route { get; }
        /// <summary>Cancel a job by its id without going through the session's own frame order.</summary>
        Task<bool> CancelOutOfBandAsync(uint id, CancellationToken ct);
        /// <summary>Whether the session is kept while a job waits in the printer's queue.</summary>
        bool KeepWhileQueued => false;
    }
    public sealed class TcpNplLink : INplLink
    {
        private readonly string _host; private readonly int _port;
        public NplClient Client { get; }
        public string Route => "wifi";
        private TcpNplLink(string host, int port, NplClient c) { _host = host; _port = port; Client = c; }
        public static async Task<TcpNplLink> ConnectAsync(string host, int port, CancellationToken ct)
            => new(host, port, new NplClient(await NplConnection.ConnectTcpAsync(host, port, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false)));
        public async Task<bool> CancelOutOfBandAsync(uint id, CancellationToken ct)
        {
            var conn = await NplConnection.ConnectTcpAsync(_host, _port, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            var c = new NplClient(conn);
            try { await c.HelloAsync("SOLVOMEX-Windows-cancel", ct).ConfigureAwait(false); await c.AuthAsync(ct).ConfigureAwait(false); return await c.CancelAsync(id, ct).ConfigureAwait(false); }
            finally { c.Dispose(); }
        }
        public void Dispose() => Client.Dispose();
    }
}

using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Threading.Channels;
namespace Solvomex.Core.Npl
{
    /// <summary>
    /// A framed NPL session over a stream. Frames are read into an unbounded channel so any reply
    /// can be awaited while the next one is still arriving. Writes are locked so that frames from
    /// concurrent senders never interleave.
    /// </summary>
    public sealed class NplConnection : IDisposable
    {
        private readonly Stream _s;
        private readonly IDisposable? _owner;
        private readonly Channel<NplFrame> _in = Channel.CreateUnbounded<NplFrame>();
        private readonly Task _reader;
        private readonly CancellationTokenSource _stop = new();
        private readonly object _wlock = new();
        private volatile Exception? _fault;
        public const int MaxIncoming = 70000;
        private int _disposed;
        public int LastFrameBytes { get; private set; }
        public Exception? Fault => _fault;
        public NplConnection(Stream s, IDisposable? owner = null) { _s = s; _owner = owner; _reader = Task.Run(ReadLoopAsync); }
        public static async Task<NplConnection> ConnectTcpAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
        {
            var tcp = new TcpClient { NoDelay = true };
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            try { await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false); }
            catch { tcp.Dispose(); throw; }
            return new NplConnection(tcp.GetStream(), tcp);
        }
        private async Task ReadLoopAsync()
        {
            var hdr = new byte[8];
            try
            {
                while (true)
                {
                    await ReadExactAsync(hdr).ConfigureAwait(false);
                    if (hdr[0] != 'N' || hdr[1] != 'W') throw new InvalidDataException("NPL: bad frame magic from the printer");
                    uint len = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(4));
                    if (len > MaxIncoming) throw new InvalidDataException($"NPL: frame of {len} bytes from the printer");
                    var payload = new byte[len];
                    if (len > 0) await ReadExactAsync(payload).ConfigureAwait(false);
                    LastFrameBytes = 8 + (int)len;
                    await _in.Writer.WriteAsync(new NplFrame(hdr[2], payload)).ConfigureAwait(false);
                }
            }
            catch (Exception ex) { _fault = ex; _in.Writer.TryComplete(ex); }
        }
        private async Task ReadExactAsync(byte[] b)
        {
            int got = 0;
            while (got < b.Length)
            {
                int n = await _s.ReadAsync(b.AsMemory(got), _stop.Token).ConfigureAwait(false);
                if (n <= 0) throw new EndOfStreamException("NPL: the printer closed the session");
                got += n;
            }
        }
        public void Send(byte[] frame) => Send(frame, 0, frame.Length);
        public void Send(byte[] buf, int off, int len)
        {
            lock (_wlock)
            {
                try { _s.Write(buf, off, len); _s.Flush(); }
                catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
                { throw new NplClosedException("NPL: the session to the printer was lost", 0, ex); }
            }
        }
        public async Task<NplFrame?> ReceiveAsync(TimeSpan timeout, CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            NplFrame f;
            try { f = await _in.Reader.ReadAsync(cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
            catch (ChannelClosedException ex) { throw new NplClosedException("NPL: the session to the printer was lost", 0, ex.InnerException ?? _fault); }
            if (f.Type == NplSpec.Err)
            {
                var r = f.Reader(); ushort code = 0; string detail = "";
                try { code = r.U16(); detail = r.Str(); } catch (InvalidDataException) { }
                throw new NplClosedException(detail.Length > 0 ? detail : $"the printer ended the session (code {code})", code, null);
            }
            return f;
        }
        public bool TryReceive(out NplFrame? frame)
        {
            if (_in.Reader.TryRead(out var f))
            {
                if (f.Type == NplSpec.Err)
                {
                    var r = f.Reader(); ushort code = 0; string detail = "";
                    try { code = r.U16(); detail = r.Str(); } catch (InvalidDataException) { }
                    throw new NplClosedException(detail.Length > 0 ? detail : $"the printer ended the session (code {code})", code, null);
                }
                frame = f; return true;
            }
            frame = null; return false;
        }
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _stop.Cancel();
            try { _s.Dispose(); } catch (Exception) { }
            try { _owner?.Dispose(); } catch (Exception) { }
            try { _reader.Wait(TimeSpan.FromSeconds(2)); } catch (Exception) { }
            _stop.Dispose();
        }
    }
}

// A stand-in for the printer's side of the sealed remote channel, for tests and local runs: the mirror
// of RemoteStream. Each binary WebSocket message is one ChaCha20-Poly1305 message (empty associated data)
// opened with the handshake's receive cipher; none may be longer than one sealed RemoteStream.Chunk
// (65,536 bytes, one over the Noise limit, which the printer takes). Writes collect until Flush, which
// seals them in chunks of RemoteStream.Chunk with the send cipher. A close or a broken socket reads as
// the end of the stream.
using System.Net.WebSockets;
using Solvomex.Core.Remote;

namespace RelayStandIn;

public sealed class SealedStream(WebSocket ws, Noise.Transport t) : Stream
{
    private readonly MemoryStream _w = new();
    private readonly byte[] _in = new byte[RemoteStream.Chunk + Noise.TagLength];
    private byte[] _pending = [];
    private int _off;

    /// <summary>One whole binary message (text ones skipped), or null once the socket is closed or gone.</summary>
    internal static async Task<byte[]?> ReceiveAsync(WebSocket ws, byte[] buf, CancellationToken ct)
    {
        var got = 0;
        while (true)
        {
            if (got == buf.Length) throw new IOException("a message larger than the channel carries");
            ValueWebSocketReceiveResult r;
            try { r = await ws.ReceiveAsync(buf.AsMemory(got), ct); }
            catch (WebSocketException) { return null; }
            if (r.MessageType == WebSocketMessageType.Close) return null;
            got += r.Count;
            if (r.EndOfMessage) { if (r.MessageType == WebSocketMessageType.Binary) break; got = 0; }
        }
        return buf.AsSpan(0, got).ToArray();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        while (_off >= _pending.Length)
        {
            var m = await ReceiveAsync(ws, _in, ct);
            if (m is null) return 0;
            _pending = t.Rx.Open(m) ?? throw new IOException("a message on the channel did not open");
            _off = 0;
        }
        var n = Math.Min(buffer.Length, _pending.Length - _off);
        _pending.AsSpan(_off, n).CopyTo(buffer.Span);
        _off += n;
        return n;
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override void Write(byte[] buffer, int offset, int count) => _w.Write(buffer, offset, count);
    public override void Write(ReadOnlySpan<byte> buffer) => _w.Write(buffer);
    public override void Flush() => FlushAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task FlushAsync(CancellationToken ct)
    {
        var all = _w.ToArray();
        _w.SetLength(0);
        for (var off = 0; off < all.Length; off += RemoteStream.Chunk)
        {
            var sealedMessage = t.Tx.Seal(all.AsSpan(off, Math.Min(RemoteStream.Chunk, all.Length - off)));
            try { await ws.SendAsync(sealedMessage, WebSocketMessageType.Binary, true, ct); }
            catch (WebSocketException e) { throw new IOException("the channel to the device was lost", e); }
        }
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

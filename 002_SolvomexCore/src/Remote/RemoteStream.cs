/*
 * Wraps a WebSocket to the relay as a Stream. OpenAsync sends the first handshake message carrying
 * the hello. It then reads either the relay's close code or the printer's welcome, and builds the
 * stream only when the verdict is open, keeping the handshake's two transport ciphers. Writes
 * collect in a buffer until FlushAsync seals them in chunks with the send cipher. Reads take one
 * whole binary message at a time, open it with the receive cipher and hand it out piecewise. Each
 * cipher is used from one path only, so each direction is sealed and opened in the order it
 * travels.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using static Solvomex.Core.Remote.Noise;
using static Solvomex.Core.Remote.RemoteWire;

namespace Solvomex.Core.Remote;

/// <summary>Bytes that really cross the internet as one connection.</summary>
///
/// <para>Everything above — IPP, the hex channel — writes a byte stream and reads one, exactly as it did
/// over a TCP socket to the printer's own LAN address. This puts the encrypted, relayed channel
/// underneath without those layers noticing.</para>
///
/// <para><b>Framing.</b> The channel carries messages, not bytes; a byte stream carries both directions
/// growing without limit, and IPP's body is <c>Content-Length</c>-framed, so whole messages will not do.
/// Each <see cref="FlushAsync"/> seals what was written since the last one into successive
/// ≤<see cref="Chunk"/> messages; the receiving side opens what is pending and hands out as much as one
/// <c>Read</c> asks for, keeping the rest until the next.</para>
public sealed class RemoteStream : Stream
{
    /// <summary>One write's worth, deliberately well under any frame size the relay might one day cap:
    /// a sealed chunk is this plus 17 bytes.</summary>
    public const int Chunk = 65_520;
    /// <summary>The most an incoming message is read into; what the printer sends is always a
    /// <see cref="Chunk"/>, so anything bigger is not the printer talking.</summary>
    public const int MaxIncoming = 65_536 * 2;

    readonly WebSocket _ws;
    /// <summary>
    /// Outgoing bytes since the last flush; only FlushAsync empties it.
    /// </summary>
    readonly MemoryStream _w = new();
    /// <summary>
    /// One receive buffer reused for every incoming message, so a message larger than MaxIncoming
    /// makes ReceiveMessageAsync throw rather than grow it.
    /// </summary>
    readonly byte[] _in = new byte[MaxIncoming];
    /// <summary>
    /// The last opened message and how much of it Read has already handed out; both start empty, so
    /// the first read goes straight to the socket.
    /// </summary>
    byte[] _pending = Array.Empty<byte>();
    int _pOff;
    readonly Cipher _tx, _rx;

    RemoteStream(WebSocket ws, Transport t) { _ws = ws; _tx = t.Tx; _rx = t.Rx; }

    /// <summary>The code the channel was closed with, or <c>null</c> while it has not been.</summary>
    public int? CloseCode => _ws.CloseStatus is { } c ? (int)c : null;

    /// <summary>Joins the relay, speaks, and reads the printer's word on it.</summary>
    /// <exception cref="RemoteOfflineException">the relay replied and nothing is at that name</exception>
    /// <exception cref="RemoteRefusedException">someone is there and will not have this person</exception>
    public static async Task<(RemoteStream s, Welcome welcome)> OpenAsync(
        WebSocket ws, string printerId, byte[] printerKey, RemoteIdentity me,
        RemoteKind kind, string name, byte[]? code, CancellationToken ct)
    {
        // The prologue is the printer's id alone: its serial and the welcome they carry are only useful
        // once the IK handshake has proven they came from the printer that ticket names.
        var hs = new Handshake(true, RemoteWire.Prologue(printerId), me.PrivateKey, printerKey);
        // The 32 random bytes for Write1 are wiped as soon as the first message is built, so they
        // do not outlive their one use.
        var eph = RandomNumberGenerator.GetBytes(KeyLength);
        var m1 = hs.Write1(eph, Hello(kind, name, code));
        CryptographicOperations.ZeroMemory(eph);
        try { await ws.SendAsync(m1, WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
        // The relay may already have closed the channel with its word, which the receive below reads.
        catch (WebSocketException) { }
        // 4096 bytes bounds the welcome: a longer reply throws in ReceiveMessageAsync instead of
        // being read.
        var buf = new byte[4096];
        var msg = await ReceiveMessageAsync(ws, buf, ct).ConfigureAwait(false);
        if (msg is null)
        {
            // A close before any reply maps the relay's code to an exception: 4404 and 4429 each
            // have their own, and 4403 becomes a refusal. Any other code, CloseGone included, or
            // no code at all, becomes a plain IOException.
            var closeCode = ws.CloseStatus is { } c ? (int)c : (int?)null;
            // Every failure path aborts the socket before throwing, because no stream will exist
            // to own and dispose of it.
            ws.Abort();
            if (closeCode == CloseOffline) throw new RemoteOfflineException();
            if (closeCode == CloseLimit) throw new RemoteBusyException();
            // A refusal with a code in hand reads as a bad invite, so the holder is told the code is wrong.
            if (closeCode == CloseDenied) throw new RemoteRefusedException(new Welcome(
                code is null ? RemoteVerdict.Unknown : RemoteVerdict.BadInvite, 0, 0, "", ""));
            throw new IOException($"The relay closed the channel ({closeCode?.ToString() ?? "no code"})");
        }
        // Read2 yields null when the reply does not complete the handshake against the given
        // printer key. A reply that completes it but whose payload fails ParseWelcome is handled
        // the same way, so neither is read any further.
        var read = hs.Read2(msg);
        var w = read is { } r ? RemoteWire.ParseWelcome(r.Payload) : null;
        if (read is null || w is null)
        {
            ws.Abort();
            throw new IOException("The answer did not come from this printer");
        }
        // A welcome that parses but is neither Ok nor Joined is still the printer's
        // answer, so it travels inside the exception for the caller to show.
        if (!w.Open) { ws.Abort(); throw new RemoteRefusedException(w); }
        return (new RemoteStream(ws, read.Value.Transport), w);
    }

    /// <summary>Whole binary messages only — a text one is skipped, and a close reads as <c>null</c>.</summary>
    static async Task<byte[]?> ReceiveMessageAsync(WebSocket ws, byte[] buf, CancellationToken ct)
    {
        // got gathers the fragments of one message into buf. A text message is read to its end and
        // discarded by resetting got. A socket error or a close frame ends with null, so callers
        // see a single signal for a channel that is gone.
        var got = 0;
        while (true)
        {
            // Checked before each receive: a full buffer with the message unfinished means the
            // message is bigger than buf, that is, over MaxIncoming for the stream or over 4096
            // for the welcome.
            if (got == buf.Length) throw new IOException("A message from the printer larger than any it sends");
            ValueWebSocketReceiveResult r;
            try { r = await ws.ReceiveAsync(buf.AsMemory(got), ct).ConfigureAwait(false); }
            catch (WebSocketException) { return null; }
            if (r.MessageType == WebSocketMessageType.Close) return null;
            got += r.Count;
            if (r.EndOfMessage) { if (r.MessageType == WebSocketMessageType.Binary) break; got = 0; }
        }
        // Copied out so the result survives buf being reused by the next receive.
        return buf.AsSpan(0, got).ToArray();
    }

    // ---------- Stream ----------

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        // A loop rather than a single check: an opened message with no bytes leaves nothing
        // pending, so another is fetched, and 0 is returned only when the channel closes.
        while (_pOff >= _pending.Length)
        {
            var msg = await ReceiveMessageAsync(_ws, _in, ct).ConfigureAwait(false);
            if (msg is null) return 0;                       // the relay closed: a byte stream's end
            _pending = _rx.Open(msg) ?? throw new IOException("A message on the channel did not open (forged or out of order)");
            _pOff = 0;
        }
        // Example: a 65,520-byte message read with 4,096-byte buffers is served in 15 reads of
        // 4,096 and one of 4,080 before the socket is touched again.
        var n = Math.Min(buffer.Length, _pending.Length - _pOff);
        _pending.AsSpan(_pOff, n).CopyTo(buffer.Span);
        _pOff += n;
        return n;
    }

    /// <summary>
    /// The array and synchronous overloads funnel into the Memory overload; Read blocks the calling
    /// thread until it finishes.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Collects; nothing leaves until the caller says the bytes are complete — which is how
    /// IPP is written, as head and then body, each its own write.</summary>
    public override void Write(byte[] buffer, int offset, int count) => _w.Write(buffer, offset, count);
    /// <summary>
    /// The span overload also only collects; nothing is sent until a flush.
    /// </summary>
    public override void Write(ReadOnlySpan<byte> buffer) => _w.Write(buffer);

    /// <summary>
    /// Blocks the calling thread until every chunk has been handed to the socket.
    /// </summary>
    public override void Flush() => FlushAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task FlushAsync(CancellationToken ct)
    {
        // With nothing written, no message is sent, so an empty flush never puts an empty message
        // on the channel.
        if (_w.Length == 0) return;
        // The buffer is copied and emptied before any send, so bytes written after this point
        // belong to the next flush.
        var all = _w.ToArray();
        _w.SetLength(0);
        for (var off = 0; off < all.Length;)
        {
            // Example: 150,000 bytes go out as 65,520, 65,520 and 18,960. off then steps past the
            // end by a whole Chunk, which only ends the loop.
            var n = Math.Min(Chunk, all.Length - off);
            // Sealed in the order the bytes arrive: the channel refuses a message it is not next for, and
            // this is the only caller of Seal, so sealing here is what ties a message to a place in the
            // stream.
            var sealedMessage = _tx.Seal(all.AsSpan(off, n));
            try { await _ws.SendAsync(sealedMessage, WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
            // The relay dropping the seat reads, to the program, as what a network does: a stream that
            // ended.
            catch (WebSocketException e) { throw new IOException("The channel to the printer was lost", e); }
            off += Chunk;
        }
    }

    public override bool CanRead => true;
    /// <summary>
    /// Only forward reading and writing exist; length and position have no meaning on the channel
    /// and throw.
    /// </summary>
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Abort drops the connection without a close handshake; any exception from it is
            // swallowed so that Dispose still runs.
            try { _ws.Abort(); } catch (Exception) { }
            _ws.Dispose();
        }
        base.Dispose(disposing);
    }
}

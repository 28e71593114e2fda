/*
 * Frames bytes to and from the printer over any byte stream. One background reader checks each
 * header, rejects bad magic or oversized lengths, and queues frames in an unbounded channel.
 * Callers take frames from that channel with ReceiveAsync or TryReceive, and both turn an ERR
 * frame into NplClosedException. Sends go straight to the stream under a lock, so each frame is
 * written as one piece. NplDataStream splits long page or firmware data into DataChunk-sized
 * frames in a reused buffer. Dispose stops the reader, closes the stream and its owner, and gives
 * the reader a bounded time to finish.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Solvomex.Core.Usb;

namespace Solvomex.Core.Npl;

public sealed class NplClosedException : IOException
{
    public ushort Code { get; }
    /// <summary>
    /// Code carries the printer's ERR code, or 0 when the error was not reported by the printer.
    /// </summary>
    public NplClosedException(string message, ushort code = 0, Exception? inner = null) : base(message, inner) => Code = code;

    /// <summary>The exception and its inner ones, joined.</summary>
    public static string Describe(Exception ex)
    {
        var parts = new List<string>();
        // Walks at most five levels down the inner-exception chain, outermost first, so an
        // IOException wrapping a SocketException gives "IOException: ... <- SocketException: ...".
        for (Exception? e = ex; e != null && parts.Count < 5; e = e.InnerException)
            parts.Add(e.GetType().Name + ": " + e.Message);
        return string.Join(" <- ", parts);
    }
}

/// <summary>The byte stream to the printer, framed. One background task reads frames in order into a channel;
/// sends are synchronous and serialised.</summary>
public sealed class NplConnection : IDisposable
{
    private readonly Stream _s;
    /// <summary>
    /// Disposed together with the stream, for example the TcpClient that owns a TCP stream.
    /// </summary>
    private readonly IDisposable? _owner;
    private readonly object _wlock = new();
    private readonly Task _reader;
    /// <summary>
    /// Unbounded, so the reader never waits on a slow consumer; frames pile up here until they are
    /// received.
    /// </summary>
    private readonly Channel<NplFrame> _in = Channel.CreateUnbounded<NplFrame>();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Set once by the reader when its loop ends, and read by other threads, hence volatile.
    /// </summary>
    private volatile Exception? _fault;
    /// <summary>The on-wire size of the last frame read — decides whether a reply sent over USB
    /// needs the empty terminating packet (exact multiples only; see UsbNplLink).</summary>
    public int LastFrameBytes { get; private set; }
    public Exception? Fault => _fault;

    /// <summary>
    /// Any incoming length above this is treated as corrupt before a buffer is allocated.
    /// </summary>
    public const int MaxIncoming = 70000;
    private int _disposed;

    public NplConnection(Stream s, IDisposable? owner = null)
    {
        _s = s;
        _owner = owner;
        // The reader starts at once, so replies are queued even before anyone calls ReceiveAsync.
        _reader = Task.Run(ReadLoopAsync);
    }

    /// <summary>Connects within the timeout — unbounded, a printer that never answers would leave the user
    /// staring at a spinning button.</summary>
    public static async Task<NplConnection> ConnectTcpAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        var tcp = new System.Net.Sockets.TcpClient { NoDelay = true };
        // The linked source cancels the connect on either the caller's token or the timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try { await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false); }
        catch { tcp.Dispose(); throw; }
        // The TcpClient becomes the owner and is disposed along with the connection.
        return new NplConnection(tcp.GetStream(), tcp);
    }

    private async Task ReadLoopAsync()
    {
        var hdr = new byte[NplSpec.HeaderLength];
        try
        {
            while (true)
            {
                await ReadExactAsync(hdr).ConfigureAwait(false);
                // A wrong magic means the stream has lost frame alignment, so the loop stops
                // rather than reading on.
                if (hdr[0] != 0x4E || hdr[1] != 0x57) throw new InvalidDataException("NPL: bad frame magic from the printer");
                uint len = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(4));
                if (len > MaxIncoming) throw new InvalidDataException($"NPL: frame of {len} bytes from the printer");
                var payload = new byte[len];
                if (len > 0) await ReadExactAsync(payload).ConfigureAwait(false);
                // Set before the frame is queued, so it describes the newest frame read, which may
                // be ahead of what callers have taken.
                LastFrameBytes = NplSpec.HeaderLength + (int)len;
                await _in.Writer.WriteAsync(new NplFrame(hdr[2], payload)).ConfigureAwait(false);
            }
        }
        catch (Exception e) { _fault = e; _in.Writer.TryComplete(e); }
    }

    private async Task ReadExactAsync(byte[] b)
    {
        int got = 0;
        while (got < b.Length)
        {
            int n = await _s.ReadAsync(b.AsMemory(got), _stop.Token).ConfigureAwait(false);
            // A zero-byte read means the peer closed the stream, and a partial header or payload
            // can never complete.
            if (n <= 0) throw new EndOfStreamException("NPL: the printer closed the session");
            got += n;
        }
    }

    public void Send(byte[] frame) => Send(frame, 0, frame.Length);

    public void Send(byte[] buf, int off, int len)
    {
        // The lock keeps concurrent senders from interleaving bytes of different frames.
        lock (_wlock)
        {
            try { _s.Write(buf, off, len); _s.Flush(); }
            catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException or ObjectDisposedException)
            { throw new NplClosedException("NPL: the session to the printer was lost", 0, e); }
        }
    }

    /// <summary>Null on timeout.</summary>
    public async Task<NplFrame?> ReceiveAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        NplFrame f;
        // A timeout with the caller's token still live returns null; a caller cancellation
        // propagates. A closed channel becomes NplClosedException, with the reader's fault as its
        // cause.
        try { f = await _in.Reader.ReadAsync(cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (ChannelClosedException e) { throw new NplClosedException("NPL: the session to the printer was lost", 0, e.InnerException ?? _fault); }
        // An ERR payload is a u16 code and a string. A short or malformed payload keeps the
        // defaults, so code 3 with an empty text reads "the printer ended the session (code 3)".
        if (f.Type == NplSpec.Err)
        {
            var r = f.Reader();
            ushort code = 0; string msg = "";
            try { code = r.U16(); msg = r.Str(); } catch (InvalidDataException) { }
            throw new NplClosedException(msg.Length > 0 ? msg : $"the printer ended the session (code {code})", code);
        }
        return f;
    }

    /// <summary>Takes a frame if one is waiting; an ERR frame throws as in ReceiveAsync.</summary>
    public bool TryReceive(out NplFrame? frame)
    {
        // Never waits. Once the channel is completed and drained, this returns false like an empty
        // queue, so a dead session shows only through Fault.
        if (_in.Reader.TryRead(out var f))
        {
            if (f.Type == NplSpec.Err)
            {
                var r = f.Reader();
                ushort code = 0; string msg = "";
                try { code = r.U16(); msg = r.Str(); } catch (InvalidDataException) { }
                throw new NplClosedException(msg.Length > 0 ? msg : $"the printer ended the session (code {code})", code);
            }
            frame = f; return true;
        }
        frame = null; return false;
    }

    public void Dispose()
    {
        // The exchange makes a second Dispose a no-op.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Cancelling first wakes a pending ReadAsync; disposing the stream and owner unblocks
        // reads that ignore the token.
        _stop.Cancel();
        try { _s.Dispose(); } catch (Exception) { }
        try { _owner?.Dispose(); } catch (Exception) { }
        // The reader gets up to two seconds to end before its token source is disposed.
        try { _reader.Wait(TimeSpan.FromSeconds(2)); } catch (Exception) { }
        _stop.Dispose();
    }
}

/// <summary>Buffers writes and emits full data frames as they fill. Flush() pushes the residue.</summary>
public sealed class NplDataStream : Stream
{
    private readonly NplConnection _c;
    private readonly byte _type;
    /// <summary>
    /// The first HeaderLength bytes are reserved, so the header is written in place and header plus
    /// data leave in one Send.
    /// </summary>
    private readonly byte[] _buf = new byte[NplSpec.HeaderLength + NplSpec.DataChunk];
    private int _n;
    public long Written { get; private set; }

    public NplDataStream(NplConnection c, byte type) { _c = c; _type = type; }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> d)
    {
        while (d.Length > 0)
        {
            // Fills only the space left in the chunk. Writing 100000 bytes into an empty buffer
            // sends one 61440-byte frame and keeps 38560 bytes until Flush or more writes.
            int chunk = Math.Min(d.Length, NplSpec.DataChunk - _n);
            d.Slice(0, chunk).CopyTo(_buf.AsSpan(NplSpec.HeaderLength + _n));
            _n += chunk; d = d[chunk..];
            if (_n == NplSpec.DataChunk) Emit();
        }
    }

    private void Emit()
    {
        // An empty buffer sends nothing, so Flush with no residue emits no zero-length frame.
        if (_n == 0) return;
        NplWriter.Header(_buf, _type, _n);
        _c.Send(_buf, 0, NplSpec.HeaderLength + _n);
        // Written counts payload bytes only, not headers, and Position reports it.
        Written += _n; _n = 0;
    }

    public override void Flush() => Emit();

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => Written; set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

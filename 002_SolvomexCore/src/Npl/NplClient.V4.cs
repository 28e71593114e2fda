using System.Diagnostics;
using System.Text;
using Solvomex.Core.Pwg;

namespace Solvomex.Core.Npl;

/// <summary>
/// Client side of NPL: owns one <see cref="NplConnection"/>, runs HELLO/AUTH,
/// asks whether and when, then streams the page. One instance per printer; a
/// job is one ask-page-end cycle, after which the connection is free again.
/// </summary>
public sealed class NplClient : IDisposable
{
    /// <summary>
    /// The smallest write whose speed may be recorded. Below this there is
    /// nothing worth measuring.
    /// </summary>
    public const long RateMinBytes = 32 * 1024;

    private readonly NplConnection _c;
    private NplJobDone? _done;        // PRINT_DONE may arrive while PAGE_GO is awaited
    private NplGrant.No? _refusal;    // a refusal heard outside the exchange that asked for it
    private int _again;              // card invitation heard mid-job; 0 = none

    // One pong answers each mark: MarkSent() queues a mark at the ping count
    // that will answer it.
    private readonly Queue<(int Cl, long Bytes, long Start)> _rateMarks = new();
    private int _pingsOut, _pongsIn;

    public NplClient(NplConnection c)
    {
        _c = c;
    }

    public NplConnection Connection => _c;

    public NplHello? Hello { get; private set; }
    public bool Proto2 => (Hello?.Proto ?? 1) >= 2;
    public bool Proto3 => (Hello?.Proto ?? 1) >= 3;
    public bool Proto4 => (Hello?.Proto ?? 1) >= 4;   // NPL/4: 0x30-0x33 remote printing management (RmGet/RmSet/RmInvite/RmDevice)

    /// <summary>
    /// Desktop-side state the host puts on the wire on every iteration of the
    /// send and wait loops. A delegate rather than two queries: the client is
    /// the only object on this connection, so returning a frame to be read
    /// here instead would be an interleaved read from another object.
    /// </summary>
    public Func<byte[]?>? Side { get; set; }
    /// <summary>0 unless a card invitation has been heard since the last look.</summary>
    public int AgainFrom => _again;
    public Action<NplJobEvent>? OnEvent { get; set; }
    public TimeSpan ReplyTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan PingEvery { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Wait for a frame of one of the wanted types, absorbing anything else
    /// that arrives meanwhile. Null when the time runs out or the connection
    /// closes.
    /// </summary>
    private async Task<NplFrame?> ExpectAsync(TimeSpan timeout, CancellationToken ct, params byte[] want)
    {
        var until = DateTime.UtcNow + timeout;
        while (true)
        {
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return null;
            var f = await _c.ReceiveAsync(left, ct).ConfigureAwait(false);
            if (f is null) return null;
            if (Array.IndexOf(want, f.Type) >= 0) return f;
            Absorb(f);
        }
    }

    /// <summary>
    /// The fastest send rate recorded so far, in bytes per second.
    /// </summary>
    public double? SendRate { get; private set; }

    /// <summary>
    /// Measure the write that just went out. The send is timed against the
    /// pong that closes it rather than against the socket.
    /// </summary>
    public void MarkSent(long bytes, long startTicks)
    {
        if (bytes < RateMinBytes) return;

        Ping();
        _rateMarks.Enqueue((_pingsOut, bytes, startTicks));
    }

    private void OnPong()
    {
        _pongsIn++;
        while (_rateMarks.TryPeek(out var m) && m.Cl <= _pongsIn)
        {
            _rateMarks.Dequeue();
            // A mark the count has already passed will never close: discard it.
            if (m.Cl != _pongsIn) continue;
            var secs = (Stopwatch.GetTimestamp() - m.Start) / (double)Stopwatch.Frequency;
            if (secs <= 0) continue;

            var rate = m.Bytes / secs;
            // Only a send that EXCEEDED what was recorded raises the record; a
            // slower one never lowers it.
            if (rate > (SendRate ?? 0)) SendRate = rate;
        }
    }

    /// <summary>
    /// Handle an unsolicited frame we happen to meet while waiting for
    /// something else. PRINT_EVENT can arrive between any exchange; PONG,
    /// PRINT_DONE, a refusal and a card invitation are recorded here.
    /// </summary>
    private void Absorb(NplFrame f)
    {
        if (f.Type == 131) { OnPong(); return; }                      // PONG
        if (f.Type == 147) OnEvent?.Invoke(ParseEvent(f));             // PRINT_EVENT
        else if (f.Type == 148) _done = ParseDone(f);                  // PRINT_DONE
        else if (f.Type == 146 && _refusal is null) { var m = f.Reader(); _refusal = new NplGrant.No(m.U16(), m.Str()); }
        else if (f.Type == 151) _again = f.Reader().U16();   // newest wins: an earlier one is unacted-on
    }

    /// <summary>
    /// Take the invitation if one came in since the last look; 0 if none.
    /// </summary>
    public int TakeAgain()
    {
        var v = _again;
        _again = 0;
        return v;
    }

    /// <summary>
    /// Run the pump once without blocking: collect and handle what has
    /// arrived, for a caller that has a free moment but is not waiting for a
    /// reply.
    /// </summary>
    public void Pump()
    {
        while (_c.TryReceive(out var f)) Absorb(f);
    }

    // ------------------------------------------------------------------ parsing

    public static NplJobEvent ParseEvent(NplFrame f)
    {
        var r = f.Reader();
        return new NplJobEvent(r.U32(), r.U8(), r.U16(), r.U16(), r.U8(), r.Str());
    }

    public static NplJobDone ParseDone(NplFrame f)
    {
        var r = f.Reader();
        var ticket = r.U32();
        var reason = r.U8();
        var pages = r.U16();
        var tray = Encoding.ASCII.GetString(r.Bytes(2));
        return new NplJobDone(ticket, reason, pages, tray, r.Str());
    }

    // ------------------------------------------------------------------ handshake

    public async Task<NplHello> HelloAsync(string clientName, CancellationToken ct)
    {
        _c.Send(new NplWriter(1).U16(4).Str(clientName).ToArray());   // HELLO, protocol 4
        var f = await ExpectAsync(ReplyTimeout, ct, 129).ConfigureAwait(false) ??
                throw new NplClosedException("NPL: the printer did not answer HELLO");
        var r = f.Reader();
        Hello = new NplHello(r.U16(), r.Str(), r.Str(), r.Str(), Encoding.ASCII.GetString(r.Bytes(32)));
        return Hello;
    }

    public async Task AuthAsync(CancellationToken ct)
    {
        var hello = Hello ?? throw new InvalidOperationException("HELLO first");
        _c.Send(new NplWriter(4).Bytes(NplAuth.Proof("SOLVOMEX-PRINT/2|", hello.Nonce, hello.Serial)).ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, 132).ConfigureAwait(false) ??
                throw new NplClosedException("NPL: the printer did not answer AUTH");
    }

    public async Task<string> StatusAsync(CancellationToken ct)
    {
        _c.Send(new NplWriter(2).ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, 130).ConfigureAwait(false) ??
                throw new NplClosedException("NPL: the printer did not answer STATUS");
        return f.Reader().Rest();
    }

    /// <summary>
    /// A frame nobody is waiting for: keeps a quiet connection alive and
    /// closes rate marks.
    /// </summary>
    public void Ping()
    {
        _c.Send(new NplWriter(3).ToArray());
        _pingsOut++;   // the count the PONG echoes, keying the rate marks
    }

    private void SendSide()
    {
        var f = Side?.Invoke();
        if (f is not null) _c.Send(f);
    }

    /// <summary>Assemble the QUEUE frame from the current queue, up to 16 jobs.</summary>
    public static byte[] QueueFrame(uint source, uint head, string who, IReadOnlyList<NplQueueItem> items)
    {
        int cnt = Math.Min(items.Count, 16);
        var w = new NplWriter(22).U32(source).U32(head).Str(who).U8((byte)cnt);
        for (int i = 0; i < cnt; i++) w.U32(items[i].Tag).U16((ushort)Math.Clamp(items[i].Pages, 0, 65535)).U8(items[i].Usb ? (byte)2 : (byte)1);
        return w.ToArray();
    }
    /// <summary>Send the queue (NPL/3-gated). Returns whether it was sent; not a delivery confirmation.</summary>
    public bool SendQueue(uint source, uint head, string who, IReadOnlyList<NplQueueItem> items)
    {
        if (!Proto3 || source == 0) return false;
        _c.Send(QueueFrame(source, head, who, items));
        return true;
    }
    /// <summary>SET: the printer's name.</summary>
    public Task<NplSetResult> SetNameAsync(string name, CancellationToken ct) => SetAsync(new NplWriter(23).U8(1).Str(name), ct);
    public Task<NplSetResult> SetCalAsync(int x, int y, CancellationToken ct) => SetAsync(new NplWriter(23).U8(2).U16((ushort)(short)x).U16((ushort)(short)y), ct);
    public Task<NplSetResult> ClearCalAsync(CancellationToken ct) => SetAsync(new NplWriter(23).U8(3), ct);
    private async Task<NplSetResult> SetAsync(NplWriter w, CancellationToken ct)
    {
        if (!Proto3) throw new InvalidOperationException("SET needs a protocol-3 printer");
        _c.Send(w.ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, 152).ConfigureAwait(false) ?? throw new NplClosedException("NPL: the printer did not answer SET");
        var r = f.Reader(); var res = r.U8(); var warn = r.U8(); var msg = r.Str();
        return new NplSetResult(res, warn, msg);
    }

    // ------------------------- Remote management (NPL/4: 0x30-0x33) -----------

    /// <summary>Send a management request and wait for its answer or RM_DONE.</summary>
    private async Task<NplFrame> RmAsync(NplWriter w, CancellationToken ct, params byte[] want)
    {
        if (!Proto4) throw new InvalidOperationException("remote printing needs a protocol-4 printer");
        _c.Send(w.ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, [.. want, 178]).ConfigureAwait(false) ??
                throw new NplClosedException("NPL: the printer did not answer the management request");
        return f;
    }

    private static RmDone ParseRmDone(NplFrame f)
    {
        var r = f.Reader();
        return new RmDone(r.U8(), r.U8(), r.Str());
    }

    /// <summary>0x30 GET: the management state, or RM_DONE when the printer answers with a result instead.
    /// probe=true sends a single 1 byte as payload.</summary>
    public async Task<(RmInfo?, RmDone?)> RmGetAsync(CancellationToken ct, bool probe = false)
    {
        var w = new NplWriter(48);
        if (probe) w.U8(1);
        var f = await RmAsync(w, ct, 176).ConfigureAwait(false);
        return f.Type == 178 ? (null, ParseRmDone(f)) : (ParseRmInfo(f.Payload), null);
    }

    public static RmInfo ParseRmInfo(byte[] p)
    {
        int? Ms(ushort ev) => ev == 0xFFFF ? null : ev;   // 0xFFFF = no value
        var r = new NplReader(p);
        bool en = r.U8() != 0; byte locked = r.U8(); uint serial = r.U32(); string ident = r.Str();
        var devs = new List<RmDevice>();
        int nd = r.U8(); for (int i = 0; i < nd; i++) devs.Add(new RmDevice(r.Bytes(8), r.Str(), r.U8(), r.U32(), r.U32(), r.U32()));
        int attempts = r.U8();
        var log = new List<RmLogLine>();
        int nl = r.U8(); for (int i = 0; i < nl; i++) log.Add(new RmLogLine(r.Bytes(8), r.U32(), r.U16()));
        uint epoch = r.U32();
        var joins = new List<RmJoin>();
        int nj = r.U8(); for (int i = 0; i < nj; i++) joins.Add(new RmJoin(r.U32(), r.Bytes(8), r.U32(), r.Bytes(4)));
        // Optional health tail, present only when the next byte is 1.
        RmHealth? health = null;
        if (r.Remaining > 0 && r.U8() == 1)
        {
            int? ev = Ms(r.U16()), hold = Ms(r.U16()), leave = Ms(r.U16());
            uint fwdup = r.U32(); int probeMs = r.U16(); uint joinNonce = r.U32(); byte lastJoinClass = r.U8();
            health = new RmHealth(ev, hold, leave, fwdup, probeMs, joinNonce, lastJoinClass, r.Str(), r.Str());
        }
        // Optional list of seen devices, only after a health tail.
        List<RmSeen>? seen = null;
        if (health is not null && r.Remaining > 0)
        {
            seen = new();
            int ns = r.U8(); for (int i = 0; i < ns; i++) seen.Add(new RmSeen(r.Bytes(8), r.U16()));
        }
        List<byte[]>? blocked = null;
        if (seen is not null && r.Remaining > 0)
        {
            blocked = new();
            int nb = r.U8(); for (int i = 0; i < nb; i++) blocked.Add(r.Bytes(8));
        }
        return new RmInfo(en, locked, serial, ident, devs, attempts, log, epoch, joins) { Health = health, Seen = seen, BlockedDevices = blocked };
    }

    /// <summary>0x31 SET: one management operation.</summary>
    public async Task<RmDone> RmSetAsync(byte op, CancellationToken ct) =>
        ParseRmDone(await RmAsync(new NplWriter(49).U8(op), ct).ConfigureAwait(false));

    /// <summary>0x32 INVITE for the given duration; RM_DONE when the printer answers with a result instead.</summary>
    public async Task<(RmInviteOk?, RmDone?)> RmInviteAsync(byte dur, CancellationToken ct)
    {
        var f = await RmAsync(new NplWriter(50).U8(dur), ct, 177).ConfigureAwait(false);
        if (f.Type == 178) return (null, ParseRmDone(f));
        var r = f.Reader();
        return (new RmInviteOk(r.Str(), r.Bytes(32), r.Bytes(16), r.U16()), null);
    }

    /// <summary>0x32 with duration 0: cancel the open invitation.</summary>
    public async Task<RmDone> RmInviteCancelAsync(CancellationToken ct) =>
        ParseRmDone(await RmAsync(new NplWriter(50).U8(0), ct).ConfigureAwait(false));

    /// <summary>0x33: an operation on one device, named by its 8-byte fingerprint.</summary>
    public async Task<RmDone> RmDeviceAsync(byte op, byte[] fp, byte dur, CancellationToken ct)
    {
        if (fp.Length != 8) throw new ArgumentException("a device fingerprint is 8 bytes", nameof(fp));
        return ParseRmDone(await RmAsync(new NplWriter(51).U8(op).Bytes(fp).U8(dur), ct).ConfigureAwait(false));
    }

    // ------------------------------------------------------------------ jobs

    /// <summary>
    /// Ask for turn. Returns a grant (GO now / GO later) or a refusal.
    /// </summary>
    public async Task<NplGrant> RequestJobAsync(uint ticket, int pages, string name, string user, CancellationToken ct)
    {
        _done = null;   // a new job: the last job's PRINT_DONE says nothing of this one
        _c.Send(new NplWriter(16).U32(ticket).U16((ushort)Math.Clamp(pages, 0, 65535)).Str(name).Str(user).ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, 144, 145, 146).ConfigureAwait(false) ??
                throw new NplClosedException("NPL: the printer did not answer JOB_REQ");
        var r = f.Reader();
        return f.Type switch
        {
            144 => new NplGrant.Ok(r.U32()),
            145 => new NplGrant.Wait(r.U32(), r.U16(), r.U16()),
            _ => new NplGrant.No(r.U16(), r.Str()),
        };
    }

    /// <summary>
    /// Code a raster into a complete zlib-compressed page, synchronously and
    /// with no I/O. <paramref name="v32"/> lets each line be XORed against the
    /// row 32 above it when that codes shorter (encoding 3 instead of 1).
    /// </summary>
    public static NplPage EncodePage(int widthPx, int rows,
        Action<NplPageCoder> writeLines, bool v32 = false)
    {
        var raw = new MemoryStream();
        var coder = new NplPageCoder(raw, (widthPx + 7) / 8, rows, v32);
        writeLines(coder);
        coder.Finish();

        var z = new MemoryStream();
        using (var zlib = new System.IO.Compression.ZLibStream(
            z, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(raw.GetBuffer(), 0, (int)raw.Length);
        return new NplPage(widthPx, rows, checked((int)raw.Length), z.ToArray(),
            v32 ? (byte)3 : (byte)1);
    }

    /// <summary>
    /// Ask the printer to accept a page and wait for PAGE_GO, a refusal, the
    /// job's end, an invitation, or <paramref name="silence"/> without a frame.
    /// </summary>
    public async Task<PageGrant> PageBeginAsync(NplPage p, ushort pageNo, TimeSpan silence, CancellationToken ct)
    {
        if (p.Enc != 1 && !Proto2)
            throw new InvalidOperationException("a V32 page on a protocol-1 session");

        var w = new NplWriter(17).U16((ushort)p.WidthPx).U16((ushort)p.Rows)
            .U16(600).U8(1).U8(p.Enc).U32((uint)p.CodedLength);
        if (Proto2) w.U16(pageNo);   // /2 tags the page
        _c.Send(w.ToArray());

        var lastHeard = DateTime.UtcNow;
        var lastPing = DateTime.UtcNow;
        while (true)
        {
            // A refusal is NOT answered by PAGE_GO, so look before waiting.
            if (_refusal is not null) return PageGrant.Refused;

            if (_done is not null) return PageGrant.Done;
            if (_again != 0) return PageGrant.Again;
            SendSide();
            if (DateTime.UtcNow - lastPing > PingEvery) { Ping(); lastPing = DateTime.UtcNow; }

            var f = await _c.ReceiveAsync(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            if (f is null)
            {
                if (DateTime.UtcNow - lastHeard > silence) return PageGrant.Silent;
                continue;
            }
            lastHeard = DateTime.UtcNow;

            if (f.Type == 150)   // PAGE_GO
            {
                var pg = f.Reader().U16();
                if (pg != pageNo) throw new InvalidDataException($"NPL: PAGE_GO for page {pg}, expected {pageNo}");
                return PageGrant.Go;
            }
            Absorb(f);
        }
    }

    /// <summary>
    /// Write the coded page in 60 KiB pieces, then the PAGE_DATA end marker.
    /// Returns the number of bytes that left.
    /// </summary>
    public long SendPageData(NplPage p)
    {
        var s = new NplDataStream(_c, 18);
        for (int off = 0; off < p.Zlib.Length; off += 60 * 1024)
        {
            Pump();
            if (_again != 0) return s.Written;   // invitation heard - stop sending
            if (Side is not null) { s.Flush(); SendSide(); }
            s.Write(p.Zlib, off, Math.Min(60 * 1024, p.Zlib.Length - off));
        }
        s.Flush();
        _c.Send(new NplWriter(19).ToArray());
        return s.Written;
    }

    /// <summary>
    /// Tell the printer the job is over.
    /// </summary>
    public void EndJob() => _c.Send(new NplWriter(20).ToArray());

    /// <summary>
    /// What the printer said about a page already handed to the socket.
    /// </summary>
    public NplGrant.No? TakeLateRefusal()
    {
        Pump();   // collect whatever arrived, so the caller sees what was said rather than reporting silence
        var r = _refusal;
        _refusal = null;
        return r;
    }

    public NplJobDone? Done => _done;

    /// <summary>
    /// Wait for the job to settle, sending desktop state on the way. Null
    /// after <paramref name="silence"/> without a frame.
    /// </summary>
    public async Task<NplJobDone?> WaitDoneAsync(TimeSpan silence, CancellationToken ct)
    {
        var lastHeard = DateTime.UtcNow;
        var lastPing = DateTime.UtcNow;
        while (_done is null && _again == 0)
        {
            SendSide();
            if (DateTime.UtcNow - lastPing > PingEvery) { Ping(); lastPing = DateTime.UtcNow; }
            var f = await _c.ReceiveAsync(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            if (f is null)
            {
                if (DateTime.UtcNow - lastHeard > silence) return null;
                continue;
            }
            lastHeard = DateTime.UtcNow;
            Absorb(f);
        }
        return _done;
    }

    public async Task<bool> CancelAsync(uint id, CancellationToken ct)
    {
        _c.Send(new NplWriter(21).U32(id).ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, 149).ConfigureAwait(false);
        if (f is null) return false;
        var r = f.Reader();
        r.U32();
        return r.U8() != 0;
    }

    // ------------------------------------------------------------------ firmware

    public async Task<NplFwResult?> FirmwareBeginAsync(int size, CancellationToken ct)
    {
        var hello = Hello ?? throw new InvalidOperationException("HELLO first");
        _c.Send(new NplWriter(32).U32((uint)size)
            .Bytes(NplAuth.Proof("SOLVOMEX-FW/2|", hello.Nonce, hello.Serial)).ToArray());
        var f = await ExpectAsync(TimeSpan.FromSeconds(30), ct, 160, 161).ConfigureAwait(false)
            ?? throw new NplClosedException("NPL: the printer did not answer the firmware upload");
        return f.Type == 161 ? ParseFw(f) : null;
    }

    /// <summary>
    /// Write one image chunk as an FW_DATA frame; nothing is read.
    /// </summary>
    public void FirmwareData(byte[] file, int off, int n)
    {
        var buf = new byte[8 + n];
        NplWriter.Header(buf, 33, n);
        Buffer.BlockCopy(file, off, buf, 8, n);
        _c.Send(buf);
    }

    /// <summary>
    /// FW_RESULT already received while chunks were still being sent. Null =
    /// none has arrived yet.
    /// </summary>
    public NplFwResult? TakeEarlyFwResult()
    {
        while (_c.TryReceive(out var f))
        {
            if (f.Type == 161) return ParseFw(f);
            Absorb(f);
        }
        return null;
    }

    /// <summary>
    /// Wait for FW_RESULT; null when it does not come in time.
    /// </summary>
    public async Task<NplFwResult?> FirmwareResultAsync(TimeSpan timeout, CancellationToken ct)
    {
        var f = await ExpectAsync(timeout, ct, 161).ConfigureAwait(false);
        return f is null ? null : ParseFw(f);
    }

    private static NplFwResult ParseFw(NplFrame f)
    {
        var r = f.Reader();
        return new NplFwResult(r.U8() != 0, r.Str(), r.Str(), r.Str());
    }

    public void Dispose() => _c.Dispose();
}

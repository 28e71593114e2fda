/*
 * Drives one printer session over an NplConnection: it sends request frames built with NplWriter
 * and waits for the matching reply. Every other frame that arrives in the meantime goes to Absorb,
 * which updates shared state: job done, first refusal, pending COPY_AGAIN, latest DUP and the PONG
 * count. HelloAsync must run first, because AuthAsync, the firmware upload and every Proto check
 * read its reply. A job runs RequestJobAsync, then EncodePage, PageBeginAsync and SendPageData for
 * each page, then EndJob and WaitDoneAsync. The wait loops return early when absorbed state shows
 * that the job ended, was refused or must restart from a copy. Every wait loop also sends side
 * frames and keepalive PINGs, and the PING/PONG counts double as a send-rate probe.
 */
using System.Diagnostics;
using System.Text;
using System.IO.Compression;
using System.Linq;

namespace Solvomex.Core.Npl;

public sealed class NplClient : IDisposable
{
    /// <summary>
    /// The client owns this connection, and Dispose closes it.
    /// </summary>
    private readonly NplConnection _c;
    /// <summary>
    /// Absorb sets this when JOB_DONE arrives; the page and wait loops stop on it, and Done exposes
    /// it.
    /// </summary>
    private NplJobDone? _done;
    /// <summary>
    /// Only the first JOB_REFUSE absorbed outside RequestJobAsync is kept here, until
    /// TakeLateRefusal clears it.
    /// </summary>
    private NplGrant.No? _refusal;
    /// <summary>
    /// Holds the U16 value of COPY_AGAIN. When nonzero, PageBeginAsync, SendPageData, WaitDupAsync
    /// and WaitDoneAsync stop early; TakeAgain resets it.
    /// </summary>
    private int _again;
    /// <summary>
    /// Counts of PINGs sent and PONGs received. Because PONGs answer PINGs in order on one stream,
    /// the Nth PONG answers the Nth PING, and rate marks are matched that way.
    /// </summary>
    private int _pingsOut, _pongsIn;
    public TimeSpan ReplyTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan PingEvery { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// The smallest send worth timing against a PONG.
    /// </summary>
    public const long RateMinBytes = 32 * 1024;

    public NplHello? Hello { get; private set; }
    /// <summary>
    /// Every ProtoN flag is false until HelloAsync has stored a reply.
    /// </summary>
    public bool Proto2 => Hello is { Proto: >= 2 };
    public bool Proto3 => Hello is { Proto: >= 3 };
    public bool Proto4 => Hello is { Proto: >= 4 };
    public bool Proto5 => Hello is { Proto: >= 5 };
    /// <summary>
    /// The latest DUP event the printer sent about a duplicate copy.
    /// </summary>
    public NplDupEvent? Dup { get; private set; }
    public Action<NplDupEvent>? OnDup { get; set; }
    /// <summary>
    /// A frame to send whenever the client is waiting on the printer, or null for none.
    /// </summary>
    public Func<byte[]?>? Side { get; set; }

    /// <summary>
    /// The value of the last COPY_AGAIN, 0 when none is pending.
    /// </summary>
    public int AgainFrom => _again;
    /// <summary>
    /// Reads and clears the value in one step, so a pending copy restart is handled once.
    /// </summary>
    public int TakeAgain() { int a = _again; _again = 0; return a; }
    public Action<NplJobEvent>? OnEvent { get; set; }

    /// <summary>Bytes per second measured from PING/PONG timing.  Null until the first rated PONG.</summary>
    public double? SendRate { get; private set; }
    // PING/PONG pair in order on the one stream, so a queue of marks matches them up.
    private readonly Queue<(int Index, long Bytes, long Start)> _rateMarks = new();

    public NplClient(NplConnection c) => _c = c;

    public NplConnection Connection => _c;

    /// <summary>
    /// The deadline is fixed at entry and is not extended when other frames arrive. Those frames
    /// pass through Absorb, so their effects are kept. Returns null when time runs out or when the
    /// connection returns null.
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

    /// <summary>A PONG covers every byte sent before the PING.</summary>
    public void MarkSent(long bytes, long startTicks)
    {
        if (bytes < RateMinBytes) return;   // too small to teach the number anything
        // The mark takes this PING's count: if two keepalive PINGs are already out, this one is
        // the third, and the third PONG closes the mark.
        Ping();
        _rateMarks.Enqueue((_pingsOut, bytes, startTicks));
    }

    private void OnPong()
    {
        _pongsIn++;
        // Marks leave the queue in PING order. Only a mark whose index equals this PONG's count
        // yields a rate; an older one is discarded.
        while (_rateMarks.TryPeek(out var m) && m.Index <= _pongsIn)
        {
            _rateMarks.Dequeue();
            if (m.Index != _pongsIn) continue;
            // Elapsed seconds run from the caller's Stopwatch timestamp to this PONG's arrival;
            // for example, 65536 bytes over 0.5 s gives 131072 bytes per second.
            var dt = (Stopwatch.GetTimestamp() - m.Start) / (double)Stopwatch.Frequency;
            if (dt <= 0) continue;
            var rate = m.Bytes / dt;
            if (SendRate is null || rate > SendRate) SendRate = rate;  // keep the best rate seen: a late PONG only understates it
        }
    }

    /// <summary>
    /// Handles frames that arrive while a call waits for something else; types not listed here are
    /// dropped.
    /// </summary>
    private void Absorb(NplFrame f)
    {
        switch (f.Type)
        {
            case NplMsg.PONG:       OnPong(); break;
            case NplMsg.JOB_EVENT:  OnEvent?.Invoke(ParseEvent(f)); break;
            case NplMsg.JOB_DONE:   _done = ParseDone(f); break;
            // A later refusal does not replace one already parked.
            case NplMsg.JOB_REFUSE when _refusal is null:
                var rr = f.Reader();
                _refusal = new NplGrant.No(rr.U16(), rr.Str());
                break;
            case NplMsg.COPY_AGAIN: _again = f.Reader().U16(); break;
            case NplMsg.DUP:        Dup = ParseDup(f); OnDup?.Invoke(Dup); break;
        }
    }

    public static NplJobEvent ParseEvent(NplFrame f)
    {
        var r = f.Reader();
        // Reads U32, U8, U16, U16, U8 and a string in that order, matching the payload field for
        // field.
        return new NplJobEvent(r.U32(), r.U8(), r.U16(), r.U16(), r.U8(), r.Str());
    }

    public static NplDupEvent ParseDup(NplFrame f)
    {
        var r = f.Reader();
        // The layout is id, state, token, fronts and seconds left, a gate byte and the skipped count,
        // then a U8 count followed by that many U16 skipped page numbers.
        uint id = r.U32(); int state = r.U8(); uint token = r.U32();
        int fronts = r.U16(), secondsLeft = r.U16(); bool gate = r.U8() != 0;
        int skipped = r.U16();
        int n = r.U8(); var skipPages = new int[n];
        for (int i = 0; i < n; i++) skipPages[i] = r.U16();
        return new NplDupEvent(id, state, token, fronts, secondsLeft, gate, skipped, skipPages);
    }

    public static NplJobDone ParseDone(NplFrame f)
    {
        var r = f.Reader();
        uint id = r.U32(); int outcome = r.U8(); int sheetsOut = r.U16();
        // The reason is exactly two ASCII bytes, not a length-prefixed string like the trailing
        // text.
        string reason = Encoding.ASCII.GetString(r.Bytes(2));
        return new NplJobDone(id, outcome, sheetsOut, reason, r.Str());
    }

    public async Task<NplHello> HelloAsync(string clientName, CancellationToken ct)
    {
        // Sends 5 as the protocol number along with the client name; the Proto field in the
        // printer's reply then decides which Proto2 to Proto5 features are used.
        _c.Send(new NplWriter(NplMsg.HELLO).U16(NplSpec.Version).Str(clientName).ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, NplMsg.HELLO_ACK).ConfigureAwait(false)
                ?? throw new NplClosedException("NPL: the printer did not answer HELLO");
        var r = f.Reader();
        Hello = new NplHello(
            r.U16(),
            r.Str(), r.Str(), r.Str(),
            Encoding.ASCII.GetString(r.Bytes(32)));
        return Hello;
    }

    /// <summary>
    /// Prove who we are: answer the printer's nonce with a proof bound to this connection.
    /// </summary>
    public async Task AuthAsync(CancellationToken ct)
    {
        // Needs the nonce and serial that HelloAsync stored, so HELLO must come first.
        var h = Hello ?? throw new InvalidOperationException("HELLO first");
        // The nonce and serial come from HELLO_ACK.
        _c.Send(new NplWriter(NplMsg.AUTH).Bytes(NplAuth.Proof(NplAuth.PrintDomain, h.Nonce, h.Serial)).ToArray());
        // The AUTH_ACK payload is not read; only its arrival within ReplyTimeout counts.
        if (await ExpectAsync(ReplyTimeout, ct, NplMsg.AUTH_ACK).ConfigureAwait(false) is null)
            throw new NplClosedException("NPL: the printer did not answer AUTH");
    }

    public async Task<string> StatusAsync(CancellationToken ct)
    {
        _c.Send(new NplWriter(NplMsg.STATUS_REQ).ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, NplMsg.STATUS).ConfigureAwait(false)
                ?? throw new NplClosedException("NPL: the printer did not answer STATUS");
        // The whole remaining payload is returned as the status text.
        return f.Reader().Rest();
    }

    /// <summary>Keepalive.</summary>
    public void Ping() { _c.Send(new NplWriter(NplMsg.PING).ToArray()); _pingsOut++; }

    /// <summary>
    /// Send what the caller measures now, if anything.
    /// </summary>
    private void SendSide()
    {
        // Every wait loop calls this, so Side may run once per poll; a null return sends nothing.
        var f = Side?.Invoke();
        if (f is not null) _c.Send(f);
    }

    /// <summary>
    /// The queue frame: source, head, who, then one entry per item (tag, pages, usb), capped at 16.
    /// </summary>
    public static byte[] QueueFrame(uint source, uint head, string who, IReadOnlyList<NplQueueItem> items)
    {
        // At most 16 entries go out; for example, 20 items send the first 16 with a count of 16.
        int n = Math.Min(items.Count, NplSpec.QueueItems);
        var w = new NplWriter(NplMsg.INFO_QUEUE).U32(source).U32(head).Str(who).U8((byte)n);
        for (int i = 0; i < n; i++)
            w.U32(items[i].Tag).U16((ushort)Math.Clamp(items[i].Pages, 0, 65535))
             .U8(items[i].Usb ? (byte)2 : (byte)1);
        return w.ToArray();
    }

    /// <summary>
    /// One-way: nothing is answered.
    /// </summary>
    public bool SendQueue(uint source, uint head, string who, IReadOnlyList<NplQueueItem> items)
    {
        // Nothing is sent to a printer below protocol 3, or for source 0; the false return tells
        // the caller.
        if (!Proto3 || source == 0) return false;       // older printer: nothing sent
        _c.Send(QueueFrame(source, head, who, items));
        return true;
    }

    public Task<NplSetResult> SetNameAsync(string name, CancellationToken ct) =>
        SetAsync(new NplWriter(NplMsg.SET_REQ).U8(NplSetKey.Name).Str(name), ct);
    /// <summary>
    /// Offsets go out as 16-bit two's complement: -3 becomes 65533, and values outside the short
    /// range wrap.
    /// </summary>
    public Task<NplSetResult> SetCalAsync(int x, int y, CancellationToken ct) =>
        SetAsync(new NplWriter(NplMsg.SET_REQ).U8(NplSetKey.Cal).U16((ushort)(short)x).U16((ushort)(short)y), ct);
    public Task<NplSetResult> ClearCalAsync(CancellationToken ct) =>
        SetAsync(new NplWriter(NplMsg.SET_REQ).U8(NplSetKey.CalOff), ct);

    private async Task<NplSetResult> SetAsync(NplWriter w, CancellationToken ct)
    {
        // Every SET request throws on a printer below protocol 3, before anything is sent.
        if (!Proto3) throw new InvalidOperationException("SET needs a protocol-3 printer");
        _c.Send(w.ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, NplMsg.SET_ACK).ConfigureAwait(false)
                ?? throw new NplClosedException("NPL: the printer did not answer SET");
        var r = f.Reader();
        // SET_ACK carries two bytes and a string.
        return new NplSetResult(r.U8(), r.U8(), r.Str());
    }

    /// <summary>
    /// A remote-management exchange: send the request, take the wanted reply or RM_DONE.
    /// </summary>
    private async Task<NplFrame> RmAsync(NplWriter w, CancellationToken ct, params byte[] want)
    {
        if (!Proto4) throw new InvalidOperationException("remote printing needs a protocol-4 printer");
        _c.Send(w.ToArray());
        // RM_DONE is always accepted next to the wanted type, so a refusal ends the wait instead
        // of running to the timeout.
        return await ExpectAsync(ReplyTimeout, ct, [.. want, NplMsg.RM_DONE]).ConfigureAwait(false)
               ?? throw new NplClosedException("NPL: the printer did not answer");
    }

    private static RmDone ParseRmDone(NplFrame f)
    {
        var r = f.Reader();
        return new RmDone(r.U8(), r.U8(), r.Str());
    }

    public async Task<(RmInfo? Info, RmDone? Refused)> RmGetAsync(CancellationToken ct, bool probe = false)
    {
        var w = new NplWriter(NplMsg.RM_GET);
        // The probe byte is appended only when asked for; without it the request has no payload.
        if (probe) w.U8(1);
        var f = await RmAsync(w, ct, NplMsg.RM_INFO).ConfigureAwait(false);
        // Exactly one half of the tuple is non-null.
        return f.Type == NplMsg.RM_DONE ? (null, ParseRmDone(f)) : (ParseRmInfo(f.Payload), null);
    }

    public static RmInfo ParseRmInfo(byte[] p)
    {
        int? Ms(ushort d) => d == 0xFFFF ? null : d;   // an unmeasured window is distinct from 0ms
        var r = new NplReader(p);
        // A fixed head of on flag, link byte, key and id is followed by device, log and
        // join lists, each prefixed by a U8 count.
        bool on = r.U8() != 0; byte link = r.U8(); uint key = r.U32(); string id = r.Str();
        int ng = r.U8(); var devices = new List<RmDevice>();
        for (int i = 0; i < ng; i++) devices.Add(new RmDevice(r.Bytes(8), r.Str(), r.U8(), r.U32(), r.U32(), r.U32()));
        int blockedCount = r.U8();
        int n = r.U8(); var log = new List<RmLogLine>();
        for (int i = 0; i < n; i++) log.Add(new RmLogLine(r.Bytes(8), r.U32(), r.U16()));
        uint joinCount = r.U32();
        int nj = r.U8(); var joins = new List<RmJoin>();
        for (int i = 0; i < nj; i++) joins.Add(new RmJoin(r.U32(), r.Bytes(8), r.U32(), r.Bytes(4)));
        // Trailing blocks in order: each reader probes for bytes left.
        RmHealth? health = null;
        // The U8 marker is consumed even when it is not 1. In that case no health block is read,
        // and so neither trailing list is read either.
        if (r.Remaining > 0 && r.U8() == 1)
        {
            var rtt = Ms(r.U16()); var avg = Ms(r.U16()); var max = Ms(r.U16());
            uint upSince = r.U32(); int drops = r.U16(); uint lastDrop = r.U32(); byte lastWhy = r.U8();
            health = new RmHealth(rtt, avg, max, upSince, drops, lastDrop, lastWhy, r.Str(), r.Str());
        }
        // Trailing list of seen devices, read only after a health block.
        List<RmSeen>? seen = null;
        if (health is not null && r.Remaining > 0)
        {
            seen = [];
            int ns = r.U8();
            for (int i = 0; i < ns; i++) seen.Add(new RmSeen(r.Bytes(8), r.U16()));
        }
        // Second trailing list: blocked fingerprints. Read only after `seen`, so a non-null
        // `BlockedDevices` is always paired with it.
        List<byte[]>? blocked = null;
        if (seen is not null && r.Remaining > 0)
        {
            blocked = [];
            int nb = r.U8();
            for (int i = 0; i < nb; i++) blocked.Add(r.Bytes(8));
        }
        return new RmInfo(on, link, key, id, devices, blockedCount, log, joinCount, joins)
            { Health = health, Seen = seen, BlockedDevices = blocked };
    }

    /// <summary>
    /// No reply type is wanted here, so RM_SET always ends with RM_DONE.
    /// </summary>
    public async Task<RmDone> RmSetAsync(byte op, CancellationToken ct) =>
        ParseRmDone(await RmAsync(new NplWriter(NplMsg.RM_SET).U8(op), ct).ConfigureAwait(false));

    /// <summary>
    /// Open a pairing window for `dur`.
    /// </summary>
    public async Task<(RmInviteOk? Invite, RmDone? Refused)> RmInviteAsync(byte dur, CancellationToken ct)
    {
        var f = await RmAsync(new NplWriter(NplMsg.RM_INVITE).U8(dur), ct, NplMsg.RM_INVITE_OK).ConfigureAwait(false);
        if (f.Type == NplMsg.RM_DONE) return (null, ParseRmDone(f));   // a refusal arrives as RM_DONE
        var r = f.Reader();
        var inv = new RmInviteOk(r.Str(), r.Bytes(32), r.Bytes(16), r.U16());
        return (inv, null);
    }
    /// <summary>
    /// Cancelling reuses RM_INVITE with a zero duration.
    /// </summary>
    public async Task<RmDone> RmInviteCancelAsync(CancellationToken ct) =>
        ParseRmDone(await RmAsync(new NplWriter(NplMsg.RM_INVITE).U8(0), ct).ConfigureAwait(false));

    public async Task<RmDone> RmDeviceAsync(byte op, byte[] fp, byte dur, CancellationToken ct)
    {
        // The fingerprint length is checked before anything is sent.
        if (fp.Length != 8) throw new ArgumentException("a device fingerprint is 8 bytes", nameof(fp));
        return ParseRmDone(await RmAsync(new NplWriter(NplMsg.RM_DEVICE).U8(op).Bytes(fp).U8(dur), ct).ConfigureAwait(false));
    }

    public async Task<NplGrant> RequestJobAsync(uint ticket, int pages, string name, string user, CancellationToken ct, byte flags = 0)
    {
        // Nonzero flags throw on a printer below protocol 5. On protocol 5 the flags byte is
        // always appended, even when it is zero.
        if (flags != 0 && !Proto5) throw new InvalidOperationException("2-sided printing needs a protocol-5 printer");
        // The page count is clamped to the U16 range, so 70000 goes out as 65535.
        var w = new NplWriter(NplMsg.JOB_REQ).U32(ticket).U16((ushort)Math.Clamp(pages, 0, 65535)).Str(name).Str(user);
        if (Proto5) w.U8(flags);
        _c.Send(w.ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, NplMsg.JOB_GO, NplMsg.JOB_WAIT, NplMsg.JOB_REFUSE).ConfigureAwait(false)
                ?? throw new NplClosedException("NPL: the printer did not answer JOB_REQ");
        var r = f.Reader();
        // JOB_GO carries one U32, JOB_WAIT a U32 and two U16s, and JOB_REFUSE a code and a reason.
        // A refusal here is returned, not parked in _refusal.
        return f.Type switch
        {
            NplMsg.JOB_GO   => new NplGrant.Ok(r.U32()),
            NplMsg.JOB_WAIT => new NplGrant.Wait(r.U32(), r.U16(), r.U16()),
            _               => new NplGrant.No(r.U16(), r.Str()),
        };
    }

    public static NplPage EncodePage(int widthPx, int rows, Action<NplPageCoder> writeLines, bool v32 = false)
    {
        var raw = new MemoryStream();
        // Bytes per line round the pixel width up to whole bytes; 203 px gives (203+7)/8 = 26.
        var coder = new NplPageCoder(raw, (widthPx + 7) / 8, rows, v32);
        writeLines(coder);
        // Finish throws unless writeLines fed exactly the declared number of rows.
        coder.Finish();
        var z = new MemoryStream();
        // leaveOpen keeps z usable after the zlib stream is disposed, and that disposal writes the
        // compressed tail into z.
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true))
            zs.Write(raw.GetBuffer(), 0, (int)raw.Length);
        // CodedLength is the size before compression. Enc is 3 for v32 pages and 1 otherwise, and
        // PageBeginAsync checks it.
        return new NplPage(widthPx, rows, checked((int)raw.Length), z.ToArray(), v32 ? NplSpec.EncV32Zlib : NplSpec.EncZlib);
    }

    /// <summary>
    /// Announce a page and wait until the printer says PAGE_GO for it.
    /// </summary>
    public async Task<PageGrant> PageBeginAsync(NplPage p, ushort pageNo, TimeSpan silence, CancellationToken ct)
    {
        // Before protocol 2, only encoding 1 is allowed.
        if (p.Enc != NplSpec.EncZlib && !Proto2) throw new InvalidOperationException("a V32 page on a protocol-1 session");
        var w = new NplWriter(NplMsg.PAGE_BEGIN).U16((ushort)p.WidthPx).U16((ushort)p.Rows).U16(Raster.DeviceGrid.Dpi).U8(1).U8(p.Enc)
                .U32((uint)p.CodedLength);
        if (Proto2) w.U16(pageNo);        // protocol-1 printers take no page number
        _c.Send(w.ToArray());
        // The silence deadline moves forward after every absorbed frame, so only a silent printer
        // ends the wait with Silent.
        var deadline = DateTime.UtcNow + silence;
        var lastPing = DateTime.UtcNow;          // keepalive so a pacing wait is not read as peer loss
        while (true)
        {
            // These checks run before each poll in this order, so a refusal wins over a JOB_DONE
            // or COPY_AGAIN absorbed in the same pass.
            if (_refusal is not null) return PageGrant.Refused;
            if (_done is not null) return PageGrant.Done;
            if (_again != 0) return PageGrant.Again;
            SendSide();
            if (DateTime.UtcNow - lastPing > PingEvery) { Ping(); lastPing = DateTime.UtcNow; }
            // 1s poll, not the silence window.
            var f = await _c.ReceiveAsync(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            if (f is null) { if (DateTime.UtcNow - deadline > TimeSpan.Zero) return PageGrant.Silent; continue; }
            if (f.Type == NplMsg.PAGE_GO)
            {
                var no = f.Reader().U16();
                // A PAGE_GO for any other page number throws.
                if (no != pageNo) throw new InvalidDataException($"NPL: PAGE_GO for page {no}, expected {pageNo}");
                return PageGrant.Go;
            }
            Absorb(f);
            deadline = DateTime.UtcNow + silence;
        }
    }

    /// <summary>
    /// Stream a page's data and close it with PAGE_END.  Returns the bytes sent; stops early,
    /// without PAGE_END, when the printer asks for a copy again.
    /// </summary>
    public long SendPageData(NplPage p)
    {
        var data = new NplDataStream(_c, NplMsg.PAGE_DATA);
        // Data goes out in 61440-byte chunks; 150000 compressed bytes go as 61440, 61440 and
        // 27120.
        for (int i = 0; i < p.Zlib.Length; i += NplSpec.DataChunk)
        {
            // Frames are drained before each chunk, so a COPY_AGAIN is seen between chunks. After
            // such a stop, Written counts only the chunks already handed to the stream.
            Pump();
            if (_again != 0) return data.Written;
            if (Side is not null) { data.Flush(); SendSide(); }  // before the burst it measures
            data.Write(p.Zlib, i, Math.Min(NplSpec.DataChunk, p.Zlib.Length - i));
        }
        // Flushing here makes all page data go out before PAGE_END.
        data.Flush();
        _c.Send(new NplWriter(NplMsg.PAGE_END).ToArray());
        return data.Written;
    }

    public void EndJob() => _c.Send(new NplWriter(NplMsg.JOB_END).ToArray());

    /// <summary>Tell the printer this pass is over.</summary>
    public void PassEnd() => _c.Send(new NplWriter(NplMsg.PASS_END).ToArray());

    /// <summary>Let the job at the gate go ahead.</summary>
    public void FlipGo(uint job, uint token) =>
        _c.Send(new NplWriter(NplMsg.FLIP_GO).U32(job).U32(token).ToArray());

    /// <summary>
    /// Take over a duplicate copy.  The answer is its current state; null when the printer refused.
    /// </summary>
    public async Task<NplDupEvent?> ResumeAsync(uint job, uint token, CancellationToken ct)
    {
        // Here a refusal arrives as JOB_REFUSE and yields null instead of being parked.
        _c.Send(new NplWriter(NplMsg.RESUME).U32(job).U32(token).ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, NplMsg.DUP, NplMsg.JOB_REFUSE).ConfigureAwait(false)
                ?? throw new NplClosedException("NPL: the printer did not answer RESUME");
        if (f.Type != NplMsg.DUP) return null;
        // Stores the reply as the latest Dup, as an absorbed DUP would, but does not call OnDup.
        Dup = ParseDup(f);
        return Dup;
    }

    /// <summary>
    /// Claim the gate and take the answer: true when the gate is ours.
    /// </summary>
    public async Task<bool> TrayOkAsync(CancellationToken ct)
    {
        _c.Send(new NplWriter(NplMsg.TRAY_OK).ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, NplMsg.DUP).ConfigureAwait(false)
                ?? throw new NplClosedException("NPL: the printer did not answer TRAY_OK");
        Dup = ParseDup(f);
        // The gate flag in the DUP reply decides whether the gate is ours.
        return Dup.Gate;
    }

    /// <summary>
    /// Follow a duplicate copy until `until` holds for it, sending FLIP_GO once when the copy is at
    /// the gate and the caller agrees (`go`). Also stops on JOB_DONE or COPY_AGAIN.
    /// </summary>
    public async Task<NplDupEvent?> WaitDupAsync(Func<NplDupEvent, bool> until, Func<uint, uint, bool> go,
        TimeSpan silence, CancellationToken ct)
    {
        var lastHeard = DateTime.UtcNow;
        var lastPing = DateTime.UtcNow;
        bool sentGo = false;
        while (true)
        {
            // Returns the latest DUP on every exit, so the caller tells the reasons apart through
            // Done and AgainFrom.
            if (until(Dup!) || _done is not null || _again != 0) return Dup;
            // sentGo limits FLIP_GO to one per call, even if the copy stays at the gate across
            // several DUP events.
            if (!sentGo && Dup is { State: NplDupState.Gate } gate && go(gate.JobId, gate.Token))
            { FlipGo(gate.JobId, gate.Token); sentGo = true; }
            SendSide();
            if (DateTime.UtcNow - lastPing > PingEvery) { Ping(); lastPing = DateTime.UtcNow; }
            var f = await _c.ReceiveAsync(TimeSpan.FromMilliseconds(250), ct).ConfigureAwait(false);
            // Silence counts from the last frame of any type, checked on each 250 ms poll.
            if (f is null) { if (DateTime.UtcNow - lastHeard > silence) return null; continue; }
            lastHeard = DateTime.UtcNow;
            Absorb(f);
        }
    }

    /// <summary>A REFUSE parked while we were inside another call, taken once.</summary>
    public NplGrant.No? TakeLateRefusal()
    {
        // Pumps first, so a refusal still waiting in the connection is parked before it is taken.
        Pump();
        var r = _refusal;
        _refusal = null;
        return r;
    }

    /// <summary>Drain frames that arrived while we were not waiting.</summary>
    public void Pump()
    {
        while (_c.TryReceive(out var f)) Absorb(f);
    }

    public NplJobDone? Done => _done;

    /// <summary>
    /// Returns null after silence. When COPY_AGAIN ends the loop, the returned _done may be null,
    /// so callers also check AgainFrom.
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
        _c.Send(new NplWriter(NplMsg.CANCEL).U32(id).ToArray());
        var f = await ExpectAsync(ReplyTimeout, ct, NplMsg.CANCEL_ACK).ConfigureAwait(false);
        // A missing CANCEL_ACK gives false instead of an exception.
        if (f is null) return false;
        var r = f.Reader();
        // Skips the echoed id; the next byte is the result.
        r.U32();
        return r.U8() != 0;
    }

    public async Task<NplFwResult?> FirmwareBeginAsync(int size, CancellationToken ct)
    {
        var h = Hello ?? throw new InvalidOperationException("HELLO first");
        // Uses a different label string from AuthAsync, with the same nonce and serial from HELLO.
        _c.Send(new NplWriter(NplMsg.FIRMWARE_BEGIN).U32((uint)size)
            .Bytes(NplAuth.Proof(NplAuth.FirmwareDomain, h.Nonce, h.Serial)).ToArray());
        // READY, or a RESULT when the printer turns the upload away at once.  Only a silent
        // printer is a dead link.
        var f = await ExpectAsync(TimeSpan.FromSeconds(30), ct, NplMsg.FIRMWARE_READY, NplMsg.FIRMWARE_RESULT).ConfigureAwait(false)
                ?? throw new NplClosedException("NPL: the printer did not answer the firmware upload");
        // Null means READY, and the caller may then send FirmwareData.
        return f.Type == NplMsg.FIRMWARE_RESULT ? ParseFw(f) : null;
    }

    public void FirmwareData(byte[] file, int off, int n)
    {
        // Builds header and payload in one buffer, 8 header bytes then n file bytes; n = 4096
        // makes a 4104-byte frame.
        var f = new byte[NplSpec.HeaderLength + n];
        NplWriter.Header(f, NplMsg.FIRMWARE_DATA, n);
        Buffer.BlockCopy(file, off, f, NplSpec.HeaderLength, n);
        _c.Send(f);
    }

    /// <summary>
    /// A FIRMWARE_RESULT that has already arrived, taken without waiting; other frames are absorbed.
    /// </summary>
    public NplFwResult? TakeEarlyFwResult()
    {
        while (_c.TryReceive(out var f))
        {
            // Stops at the first result and leaves any later frames in the connection.
            if (f.Type == NplMsg.FIRMWARE_RESULT) return ParseFw(f);
            Absorb(f);
        }
        return null;
    }

    /// <summary>
    /// FIRMWARE_RESULT: an ok flag and three strings.
    /// </summary>
    private static NplFwResult ParseFw(NplFrame f)
    {
        var r = f.Reader();
        return new NplFwResult(r.U8() != 0, r.Str(), r.Str(), r.Str());
    }

    public async Task<NplFwResult?> FirmwareResultAsync(TimeSpan timeout, CancellationToken ct)
    {
        var f = await ExpectAsync(timeout, ct, NplMsg.FIRMWARE_RESULT).ConfigureAwait(false);
        // Null means no result arrived within the timeout.
        return f is null ? null : ParseFw(f);
    }

    public void Dispose() => _c.Dispose();
}

// A stand-in for the printer's end of one NPL connection, for tests: frames (NplConnection) are read
// in order and each is answered from the printer's state in one switch (HandleAsync); add a frame
// type by adding a case. HELLO comes first; everything but HELLO, STATUS, PING
// and the firmware frames (FW_BEGIN carries its own proof, FirmwareInstall.cs) needs AUTH.
// A broken rule gets ERR and the connection is closed, as the printer does.
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Solvomex.Core.Npl;
using Solvomex.Core.Raster;

namespace PrinterStandIn;

internal sealed partial class NplSession
{
    private readonly StandInPrinter _p;
    private readonly NplConnection _c;
    private ushort _proto;                 // 0 until HELLO
    private string _nonce = "";
    private bool _authed;
    private Page? _page;                   // the page between PAGE_BEGIN and PAGE_END
    private readonly MemoryStream _data = new();

    private sealed record Page(int Width, int Rows, int Dpi, int Bits, byte Enc, int Coded, ushort No);

    public string ClientName { get; private set; } = "";

    public NplSession(StandInPrinter p, TcpClient tcp) : this(p, tcp.GetStream(), tcp) { }

    /// <summary>Over any byte stream, e.g. the sealed channel through the relay stand-in.</summary>
    public NplSession(StandInPrinter p, Stream s, IDisposable? owner)
    {
        _p = p;
        _c = new NplConnection(s, owner);
    }

    public async Task RunAsync(CancellationToken stop)
    {
        try
        {
            while (true)
            {
                var f = await _c.ReceiveAsync(Timeout.InfiniteTimeSpan, stop);
                if (f is null) continue;
                if (NplSpec.MaxLength(f.Type) == 0 || f.Payload.Length > NplSpec.MaxLength(f.Type))
                { Fail(NplSpec.EProto, $"frame type {f.Type} with {f.Payload.Length} bytes is not one a printer takes"); break; }
                if (!await HandleAsync(f)) break;
            }
        }
        catch (InvalidDataException e) { Fail(NplSpec.EProto, e.Message); }
        catch (Exception e) when (e is IOException or OperationCanceledException) { }
        finally
        {
            _p.Lost(this);
            _c.Dispose();
        }
    }

    /// <summary>Answers one frame; false ends the connection.</summary>
    private async Task<bool> HandleAsync(NplFrame f)
    {
        var r = f.Reader();
        if (_proto == 0 && f.Type != NplSpec.Hello) return Fail(NplSpec.EProto, "HELLO first");
        if (!_authed && f.Type is not (NplSpec.Hello or NplSpec.Auth or NplSpec.Status or NplSpec.Ping or NplSpec.FwBegin or NplSpec.FwData))
            return Fail(NplSpec.EAuth, "AUTH first");
        switch (f.Type)
        {
            case NplSpec.Hello:
                _proto = Math.Clamp(r.U16(), (ushort)1, NplSpec.Version);
                ClientName = r.Str();
                _nonce = RandomNumberGenerator.GetHexString(32);
                Send(new NplWriter(NplSpec.HelloOk).U16(_proto).Str(_p.Firmware).Str(_p.Serial).Str(_p.Model)
                    .Bytes(Encoding.ASCII.GetBytes(_nonce)));
                return true;
            case NplSpec.Auth:
                if (!CryptographicOperations.FixedTimeEquals(r.Bytes(32), NplAuth.Proof(NplAuth.PrintDomain, _nonce, _p.Serial)))
                    return Fail(NplSpec.EAuth, "authentication failed");
                _authed = true;
                Send(new NplWriter(NplSpec.AuthOk));
                return true;
            case NplSpec.Status:
                Send(new NplWriter(NplSpec.StatusR).Bytes(Encoding.UTF8.GetBytes(_p.StatusJson())));
                return true;
            case NplSpec.Ping:
                Send(new NplWriter(NplSpec.Pong));
                return true;
            case NplSpec.JobReq:
            {
                uint ticket = r.U32(); int pages = r.U16(); string name = r.Str(), user = r.Str();
                var duplex = _proto >= 5 && r.Remaining > 0 && (r.U8() & NplSpec.JobDuplex) != 0;
                _c.Send(_p.RequestJob(this, ticket, pages, name, user, duplex));
                return true;
            }
            case NplSpec.PageBegin:
                await PageBeginAsync(new Page(r.U16(), r.U16(), r.U16(), r.U8(), r.U8(), (int)r.U32(),
                    _proto >= 2 ? r.U16() : (ushort)0));
                return true;
            case NplSpec.PageData:
                if (_page is not null) _data.Write(f.Payload);
                return true;
            case NplSpec.PageEnd:
                PageEnd();
                return true;
            case NplSpec.JobEnd:
                if (_p.JobOf(this) is { } ended) _p.EndJob(ended);
                return true;
            case NplSpec.Cancel:
            {
                var id = r.U32();
                Send(new NplWriter(NplSpec.CancelOk).U32(id).U8(_p.Cancel(id) ? (byte)1 : (byte)0));
                return true;
            }
            case NplSpec.FlipGo when _proto >= 5:
                _p.FlipGo(r.U32(), r.U32());
                return true;
            case NplSpec.TrayOk when _proto >= 5:
                Send(_p.TrayOk());
                return true;
            case NplSpec.Queue when _proto >= 3:
            {
                uint source = r.U32(); r.U32(); var who = r.Str();
                var items = new List<(uint, int, bool)>();
                for (int i = 0, n = r.U8(); i < n; i++) items.Add((r.U32(), r.U16(), r.U8() == 2));
                _p.ShowQueue(source, who, items);
                return true;
            }
            case NplSpec.Set when _proto >= 3:
            {
                var key = r.U8();
                var code = key switch
                {
                    NplSpec.SetKeyName => _p.SetName(r.Str()),
                    NplSpec.SetKeyCal => _p.SetCal(((short)r.U16(), (short)r.U16())),
                    NplSpec.SetKeyCalClear => _p.SetCal(null),
                    _ => NplSpec.SetUnknownKey,
                };
                var why = code switch { NplSpec.SetOk => "", NplSpec.SetBad => "not a value this printer takes", _ => "unknown setting" };
                Send(new NplWriter(NplSpec.SetDone).U8(key).U8(code).Str(why));
                return true;
            }
            case NplSpec.RmGet when _proto >= 4:
                _c.Send(_p.Remote.Info());
                return true;
            case NplSpec.RmSet when _proto >= 4:
                _c.Send(_p.Remote.Set(r.U8()));
                return true;
            case NplSpec.RmInvite when _proto >= 4:
                _c.Send(_p.Remote.OpenInvite(r.U8()));
                return true;
            case NplSpec.RmDevice when _proto >= 4:
                _c.Send(_p.Remote.Device(r.U8(), r.Bytes(8), r.U8()));
                return true;
            case NplSpec.FwBegin:
                return FirmwareBegin(r);
            case NplSpec.FwData:
                return FirmwareData(f.Payload);
            default:
                return Fail(NplSpec.EProto, $"frame type {f.Type} is not handled by this printer (protocol {_proto})");
        }
    }

    private async Task PageBeginAsync(Page page)
    {
        var job = _p.JobOf(this);
        if (job is null) { _c.Send(StandInPrinter.Refusal(NplSpec.EPage, "no job to put the page in")); return; }
        if (page.Dpi != DeviceGrid.Dpi || page.Bits != 1 || page.Width is 0 or > DeviceGrid.MaxBytesPerLine * 8
            || page.Rows is 0 or > DeviceGrid.MaxRows || page.Enc == NplSpec.EncV32Zlib && _proto < 2)
        {
            _c.Send(StandInPrinter.Refusal(NplSpec.EPage, $"a {page.Width}x{page.Rows} page at {page.Dpi} dpi, {page.Bits} bit, enc {page.Enc} does not print here"));
            _p.Fail(job, "PG", "bad page");
            return;
        }
        _page = page;
        _data.SetLength(0);
        // The engine holds BufferPages pages; the next PAGE_GO waits for a sheet out.
        while (job.Outcome is null && job.Received - job.SheetsOut >= _p.BufferPages) await Task.Delay(20);
        if (job.Outcome is null) Send(new NplWriter(NplSpec.PageGo).U16(page.No));
    }

    private void PageEnd()
    {
        var page = _page;
        _page = null;
        if (page is null || _p.JobOf(this) is not { } job) return;   // canceled meanwhile: dropped
        try
        {
            _p.AddPage(job, PageImage.Decode(page.Width, page.Rows, page.Enc, page.Coded, _data.ToArray()));
        }
        catch (InvalidDataException e)
        {
            _c.Send(StandInPrinter.Refusal(NplSpec.EPage, e.Message));
            _p.Fail(job, "PG", e.Message);
        }
    }

    /// <summary>Sends a frame; one to a computer that has gone is dropped.</summary>
    internal void Send(NplWriter w)
    {
        try { _c.Send(w.ToArray()); }
        catch (NplClosedException) { }
    }

    private bool Fail(ushort code, string message)
    {
        Send(new NplWriter(NplSpec.Err).U16(code).Str(message));
        return false;
    }
}

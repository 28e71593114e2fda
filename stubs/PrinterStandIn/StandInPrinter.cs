// A stand-in for the printer's board, for tests and local runs (loopback only). It answers
// GET /api/info with its live status JSON, speaks NPL on a TCP port (one NplSession per connection),
// keeps one job printing and the others waiting in its queue, "prints" each page it is sent by
// decoding it into a PBM file in its output folder, and lets its engine put one sheet out every
// SheetTime, telling the job's connection with JOB_EVENT and, at the end, JOB_DONE. The engine stops at
// two gates: the paper confirmation (ConfirmPaper, opened by TRAY_OK) and, for a two-sided job, the
// turned stack once its fronts are out (DUP events, opened by FLIP_GO with the gate's token).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Solvomex.Core.Npl;
using Solvomex.Core.Service;

namespace PrinterStandIn;

/// <summary>One job as the printer knows it.</summary>
public sealed class StandInJob
{
    public uint Id { get; init; }
    public string Name { get; init; } = "";
    public string User { get; init; } = "";
    public string Client { get; init; } = "";
    public int Pages { get; init; }                 // as JOB_REQ announced them
    public bool Duplex { get; init; }
    public int Received { get; internal set; }     // pages whose data came whole
    public int SheetsOut { get; internal set; }
    public bool Ended { get; internal set; }       // JOB_END came
    /// <summary>Null while the job runs; then NplSpec.OutPrinted, OutFailed or OutCanceled.</summary>
    public int? Outcome { get; internal set; }
    public string End { get; internal set; } = "";
    public List<string> Files { get; } = new();
    internal NplSession? Owner;
    internal int HoldTold;
    internal DateTime? SheetDue;
    internal bool PaperIn;                          // TRAY_OK came
    internal uint FlipToken;
    internal DateTime? FlipUntil;                   // set when the fronts are out and the stack waits to be turned
    internal int FlipTold;
    internal bool Flipped;                          // FLIP_GO came
}

public sealed partial class StandInPrinter : IDisposable
{
    public string Serial { get; }
    public string Firmware { get; set; } = "5.0.0";
    public string Model { get; init; } = "NP-2900w";
    public string OutputDir { get; }
    /// <summary>How long the engine takes for one sheet.</summary>
    public TimeSpan SheetTime { get; set; } = TimeSpan.FromMilliseconds(500);
    /// <summary>How many pages it takes ahead of the engine before PAGE_GO waits for a sheet out.</summary>
    public int BufferPages { get; set; } = 2;
    /// <summary>The retry time JOB_WAIT tells.</summary>
    public int RetryMs { get; set; } = 1000;
    /// <summary>How many jobs may wait; one more is refused busy (3).</summary>
    public int QueueLimit { get; set; } = 8;
    /// <summary>A waiting job that does not ask again within this loses its place.</summary>
    public TimeSpan TicketLife { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>Updating its firmware: says so in its status and refuses jobs (6).</summary>
    public bool Updating { get; set; }
    /// <summary>What stops the engine, as JOB_EVENT codes it: 2 paper out, 3 jam, 4 cover open,
    /// 5 no cartridge, 6 warming up; 0 = nothing.</summary>
    public int Hold { get; set; }
    /// <summary>The panel's two-sided setting: every job of more than one page prints its fronts, then
    /// waits at the flip gate until the stack is turned (FLIP_GO), as a job asking for duplex does.</summary>
    public bool TwoSided { get; set; }
    /// <summary>How long the flip gate waits before the job fails.</summary>
    public TimeSpan FlipWait { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>Asks for the user's word that paper is in the tray (TRAY_OK) before a job's first sheet.</summary>
    public bool ConfirmPaper { get; set; }

    public string Name { get; private set; } = "";
    public (int X, int Y)? Cal { get; private set; }
    public int NplPort => ((IPEndPoint)_npl.LocalEndpoint).Port;
    public int HttpPort => ((IPEndPoint)_http.LocalEndpoint).Port;
    public RemoteList Remote { get; }
    public IReadOnlyList<StandInJob> Jobs { get { lock (_gate) return _jobs.ToList(); } }

    private sealed class Ticket(uint id, string name, string user, int pages)
    {
        public uint Id = id; public string Name = name, User = user; public int Pages = pages;
        public DateTime LastAsk = DateTime.UtcNow;
    }

    private readonly object _gate = new();
    private readonly TcpListener _npl, _http;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<StandInJob> _jobs = new();
    private readonly List<Ticket> _waiting = new();
    private readonly Dictionary<uint, (string Who, List<(uint Tag, int Pages, bool Usb)> Items)> _pcQueues = new();
    private DateTime _started = DateTime.UtcNow;        // set again by a restart
    private StandInJob? _active;
    private uint _lastId, _lastTicket;
    private int _sheets;
    private string _lastEnd = "";

    public StandInPrinter(string outputDir, int nplPort = 0, int httpPort = 0, string serial = "5E1F00A0B001")
    {
        Serial = serial;
        OutputDir = outputDir;
        Directory.CreateDirectory(outputDir);
        Remote = new RemoteList(serial);
        _npl = new TcpListener(IPAddress.Loopback, nplPort);
        _http = new TcpListener(IPAddress.Loopback, httpPort);
        _npl.Start();
        _http.Start();
        _ = AcceptAsync(_npl, tcp => new NplSession(this, tcp).RunAsync(_stop.Token));
        _ = AcceptAsync(_http, ServeHttpAsync);
        _ = EngineAsync();
    }

    /// <summary>The printer's NPL session over another byte stream (the relayed channel), until it ends.</summary>
    public async Task ServeAsync(Stream s, CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, ct);
        await new NplSession(this, s, s).RunAsync(stop.Token);
    }

    private async Task AcceptAsync(TcpListener l, Func<TcpClient, Task> serve)
    {
        try
        {
            while (true)
            {
                var tcp = await l.AcceptTcpClientAsync(_stop.Token);
                if (_restarting) { tcp.Dispose(); continue; }       // a restarting board answers nothing
                tcp.NoDelay = true;
                _ = Task.Run(() => serve(tcp));
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    // A tiny HTTP/1.1 server: GET /api/info, one request per connection.
    private async Task ServeHttpAsync(TcpClient tcp)
    {
        using var _ = tcp;
        try
        {
            var s = tcp.GetStream();
            var head = new StringBuilder();
            var buf = new byte[1024];
            while (!head.ToString().Contains("\r\n\r\n") && head.Length < 8192)
            {
                var n = await s.ReadAsync(buf, _stop.Token);
                if (n == 0) return;
                head.Append(Encoding.ASCII.GetString(buf, 0, n));
            }
            var line = head.ToString().Split("\r\n")[0].Split(' ');
            var found = line is ["GET", "/api/info", ..];
            var body = Encoding.UTF8.GetBytes(found ? StatusJson() : "not found");
            var reply = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\n"
                        + $"Content-Type: {(found ? "application/json" : "text/plain")}\r\n"
                        + $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
            await s.WriteAsync(Encoding.ASCII.GetBytes(reply), _stop.Token);
            await s.WriteAsync(body, _stop.Token);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>The board's status object, as /api/info and STATUS give it (keys of BoardInfo.Parse).</summary>
    public string StatusJson()
    {
        lock (_gate)
        {
            var j = _active;
            var gated = j is not null && (TrayWaits(j) || j.FlipUntil is not null && !j.Flipped);
            var printing = j is not null && j.SheetsOut < j.Received && Hold == 0 && !gated;
            var o = new Dictionary<string, object?>
            {
                ["sn"] = Serial, ["proto"] = (int)NplSpec.Version, ["fw"] = Firmware, ["model"] = Model,
                ["name"] = Name, ["ip"] = "127.0.0.1", ["host"] = "np-" + Serial.ToLowerInvariant() + ".local",
                ["ready"] = j is null && Hold == 0 && !Updating ? 1 : 0,
                ["est"] = printing ? "4541" : "0000", ["eid"] = "0001", ["mf"] = (int)FaultOf(Hold),
                ["pg"] = _sheets,
                ["jst"] = (int)(j is null ? BoardJobPhase.Idle : Hold != 0 ? BoardJobPhase.Held : gated ? BoardJobPhase.Waiting
                    : printing ? BoardJobPhase.Printing : BoardJobPhase.Receiving),
                ["tray"] = j is not null && TrayWaits(j) ? 1 : 0,
                ["jid"] = j?.Id ?? 0, ["jpg"] = j?.SheetsOut ?? 0, ["jpgs"] = j?.Pages ?? 0,
                ["jown"] = j?.Client ?? "", ["jname"] = j?.Name ?? "", ["juser"] = j?.User ?? "",
                ["jend"] = _lastEnd, ["jerr"] = _lastEnd is "" or "OK" or "CN" ? 0 : 1,
                ["jq"] = _waiting.Select(t => (object)new Dictionary<string, object> { ["u"] = t.User, ["n"] = t.Name, ["p"] = t.Pages, ["t"] = t.Id })
                    .Concat(_pcQueues.Values.SelectMany(q => q.Items.Select(i => (object)new Dictionary<string, object>
                        { ["u"] = q.Who, ["p"] = i.Pages, ["t"] = i.Tag, ["k"] = 1, ["usb"] = i.Usb ? 1 : 0 })))
                    .ToList(),
                ["up"] = (int)(DateTime.UtcNow - _started).TotalSeconds,
                ["ota"] = Updating ? _otaStage : 0, ["otap"] = Updating ? _otaPercent : 0,
                ["rm"] = Remote.On ? 1 : 0, ["rml"] = (int)Remote.Link, ["rme"] = Remote.Joins, ["rid"] = Remote.Id,
            };
            o["jqn"] = ((List<object>)o["jq"]!).Count;
            if (Cal is { } c) o["cal"] = new[] { c.X, c.Y };
            return JsonSerializer.Serialize(o);
        }
    }

    // The hold codes as the board's machine fault.
    private static MachineFault FaultOf(int hold) => hold switch
    {
        0 => MachineFault.None, 2 => MachineFault.Paper, 3 => MachineFault.Jam, 4 => MachineFault.Door, 5 => MachineFault.Toner,
        1 or 6 => MachineFault.Warmup, _ => MachineFault.Unknown,
    };

    /// <summary>JOB_REQ: the job goes when nothing prints and it is first in the queue; else it
    /// waits (JOB_WAIT with its ticket) or is refused.</summary>
    internal byte[] RequestJob(NplSession s, uint ticket, int pages, string name, string user, bool duplex)
    {
        lock (_gate)
        {
            if (Updating) return Refusal(NplSpec.EUpdating, "the printer is updating its firmware");
            if (pages == 0) return Refusal(NplSpec.EPage, "a job needs at least one page");
            _waiting.RemoveAll(t => DateTime.UtcNow - t.LastAsk > TicketLife);
            var at = ticket == 0 ? -1 : _waiting.FindIndex(t => t.Id == ticket);
            if (_active is null && (at == 0 || at < 0 && _waiting.Count == 0))
            {
                if (at == 0) _waiting.RemoveAt(0);
                _active = new StandInJob { Id = ++_lastId, Name = name, User = user, Client = s.ClientName,
                    Pages = pages, Duplex = duplex || TwoSided, Owner = s };
                _jobs.Add(_active);
                return new NplWriter(NplSpec.JobOk).U32(_active.Id).ToArray();
            }
            if (at < 0)
            {
                if (_waiting.Count >= QueueLimit) return Refusal(NplSpec.EBusy, "the printer is busy");
                _waiting.Add(new Ticket(++_lastTicket, name, user, pages));
                at = _waiting.Count - 1;
            }
            _waiting[at].LastAsk = DateTime.UtcNow;
            var ahead = at + (_active is null ? 0 : 1);
            return new NplWriter(NplSpec.JobWait).U32(_waiting[at].Id).U16((ushort)ahead).U16((ushort)RetryMs).ToArray();
        }
    }

    internal static byte[] Refusal(ushort code, string message) =>
        new NplWriter(NplSpec.JobNo).U16(code).Str(message).ToArray();

    /// <summary>The running job this connection owns, if any.</summary>
    internal StandInJob? JobOf(NplSession s)
    {
        lock (_gate) return _active is { } j && j.Owner == s ? j : null;
    }

    internal void AddPage(StandInJob j, PageImage page)
    {
        lock (_gate)
        {
            if (j.Outcome is not null) return;
            var path = Path.Combine(OutputDir, $"job{j.Id}-page{j.Received + 1:000}.pbm");
            page.Save(path);
            j.Files.Add(path);
            j.Received++;
        }
    }

    internal void EndJob(StandInJob j) { lock (_gate) j.Ended = true; }

    /// <summary>CANCEL: true when the job was running here and now ends canceled.</summary>
    internal bool Cancel(uint id)
    {
        lock (_gate)
        {
            if (_active is not { } j || j.Id != id) return false;
            Finish(j, NplSpec.OutCanceled, "CN", "canceled");
            return true;
        }
    }

    /// <summary>A connection went away: the job it owned cannot go on.</summary>
    internal void Lost(NplSession s)
    {
        lock (_gate)
        {
            if (_active is { } j && j.Owner == s) Finish(j, NplSpec.OutFailed, "LS", "the connection to the computer was lost");
            if (_installer == s) EndInstall();
        }
    }

    internal void Fail(StandInJob j, string end, string why)
    {
        lock (_gate) if (j.Outcome is null) Finish(j, NplSpec.OutFailed, end, why);
    }

    // Under _gate.
    private void Finish(StandInJob j, byte outcome, string end, string message)
    {
        j.Outcome = outcome;
        j.End = end;
        _lastEnd = end;
        if (_active == j) _active = null;
        j.Owner?.Send(new NplWriter(NplSpec.JobDone).U32(j.Id).U8(outcome).U16((ushort)j.SheetsOut)
            .Bytes(Encoding.ASCII.GetBytes(end)).Str(message));
    }

    internal void ShowQueue(uint source, string who, List<(uint Tag, int Pages, bool Usb)> items)
    {
        lock (_gate) _pcQueues[source] = (who, items);
    }

    internal byte SetName(string name)
    {
        name = name.Trim();
        if (name.Length is 0 or > NplSpec.NameChars || Encoding.UTF8.GetByteCount(name) > NplSpec.NameBytes)
            return NplSpec.SetBad;
        lock (_gate) Name = name;
        return NplSpec.SetOk;
    }

    internal byte SetCal((int X, int Y)? cal)
    {
        if (cal is { } c && (Math.Abs(c.X) > NplSpec.CalLimit || Math.Abs(c.Y) > NplSpec.CalLimit)) return NplSpec.SetBad;
        lock (_gate) Cal = cal;
        return NplSpec.SetOk;
    }

    // The engine: one sheet per SheetTime while the running job has pages and nothing holds it.
    private async Task EngineAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(20, _stop.Token);
                lock (_gate) Step();
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Step()
    {
        if (_active is not { } j) return;
        if (Hold != j.HoldTold)
        {
            j.HoldTold = Hold;
            j.SheetDue = null;
            Event(j, Hold != 0 ? (byte)4 : (byte)2, Hold);
        }
        if (Hold != 0 || Gated(j)) return;
        if (j.SheetsOut < j.Received)
        {
            j.SheetDue ??= DateTime.UtcNow + SheetTime;
            if (DateTime.UtcNow < j.SheetDue) return;
            j.SheetDue = null;
            j.SheetsOut++;
            _sheets++;
            Event(j, 2, 0);
        }
        if (j.Ended && j.SheetsOut == j.Received) Finish(j, NplSpec.OutPrinted, "OK", "printed");
    }

    // The gates the engine stops at: the paper confirmation before the first sheet, and for a
    // two-sided job the turned stack once its fronts are out (a DUP each second while it waits).
    private bool Gated(StandInJob j)
    {
        if (TrayWaits(j)) return true;
        var fronts = (j.Pages + 1) / 2;
        if (!j.Duplex || j.Flipped || j.SheetsOut != fronts || fronts == j.Pages) return false;
        if (j.FlipUntil is null)
        {
            j.FlipToken = (uint)Random.Shared.Next(1, int.MaxValue);
            j.FlipUntil = DateTime.UtcNow + FlipWait;
        }
        var left = (int)Math.Ceiling((j.FlipUntil.Value - DateTime.UtcNow).TotalSeconds);
        if (left <= 0) Finish(j, NplSpec.OutFailed, "FL", "the stack was not turned in time");
        else if (left != j.FlipTold) j.Owner?.Send(Dup(j, NplSpec.DupFlip, j.FlipTold = left, false));
        return true;
    }

    private bool TrayWaits(StandInJob j) => ConfirmPaper && !j.PaperIn && j.SheetsOut == 0;

    /// <summary>FLIP_GO: the job at the flip gate with this token goes on with its backs.</summary>
    internal void FlipGo(uint job, uint token)
    {
        lock (_gate)
        {
            if (_active is not { FlipUntil: not null, Flipped: false } j || j.Id != job || j.FlipToken != token) return;
            j.Flipped = true;
            j.Owner?.Send(Dup(j, NplSpec.DupBacks, 0, false));
        }
    }

    /// <summary>TRAY_OK: the paper is in. The answer's gate byte says whether a job waited for it.</summary>
    internal NplWriter TrayOk()
    {
        lock (_gate)
        {
            var j = _active;
            var waited = j is not null && TrayWaits(j);
            if (waited) j!.PaperIn = true;
            var state = j is not { Duplex: true } ? NplSpec.DupNone : j.Flipped ? NplSpec.DupBacks
                : j.FlipUntil is not null ? NplSpec.DupFlip : NplSpec.DupFronts;
            return Dup(j, state, 0, waited);
        }
    }

    // DUP: job, state, token, fronts, seconds left, gate, then no skipped pages.
    private static NplWriter Dup(StandInJob? j, byte state, int secondsLeft, bool gate) =>
        new NplWriter(NplSpec.DupEvent).U32(j?.Id ?? 0).U8(state).U32(j?.FlipToken ?? 0)
            .U16((ushort)(((j?.Pages ?? 0) + 1) / 2)).U16((ushort)secondsLeft).U8(gate ? (byte)1 : (byte)0).U16(0).U8(0);

    // JOB_EVENT: job, phase (2 printing, 4 held), sheets out, pages, hold, message.
    private void Event(StandInJob j, byte phase, int hold) =>
        j.Owner?.Send(new NplWriter(NplSpec.JobEvent).U32(j.Id).U8(phase).U16((ushort)j.SheetsOut)
            .U16((ushort)j.Pages).U8((byte)hold).Str(hold == 0 ? "" : $"held ({hold})"));

    public void Dispose()
    {
        _stop.Cancel();
        _npl.Stop();
        _http.Stop();
    }
}

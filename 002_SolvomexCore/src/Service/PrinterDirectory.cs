using System.Collections.Generic;
using System.Linq;
using Solvomex.Core.Discovery;
using Solvomex.Core.Remote;
using Solvomex.Core.Usb;

namespace Solvomex.Core.Service;

/// <summary>
/// One list of the printers seen: network, USB cable and cloud.
/// In the background, the known addresses are asked at each tick (2 seconds by default),
/// and every fifteenth tick sweeps the whole subnet.
/// </summary>
public sealed class PrinterDirectory : System.IDisposable
{
    public const int SweepEvery = 15;
    public const int DropAfter = 3;

    private readonly PrintService _svc;
    private readonly System.Func<string, System.TimeSpan, System.Threading.Tasks.Task<BoardInfo>> _probe;
    private readonly System.Func<System.Action<BoardInfo>, System.Threading.CancellationToken, System.Threading.Tasks.Task<IReadOnlyList<BoardInfo>>> _sweep;
    private readonly Dictionary<string, BoardInfo> _net = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _misses = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private System.Threading.Timer _timer;
    private int _watchers;
    private int _ticks;
    private int _asking;
    private int _sweeping;
    private readonly System.Action<MachineState, BoardInfo?> _onState;
    private readonly System.Action<UsbState> _onUsb;

    public System.TimeSpan TickEvery { get; init; } = System.TimeSpan.FromSeconds(2);

    /// <summary>The list changed.</summary>
    public event System.Action Changed;

    /// <summary>A printer was seen; raised on every round,
    /// even when the list already held it.</summary>
    public event System.Action<BoardInfo> Seen;

    /// <summary>probe and sweep are optional; BoardProbe and SubnetScanner by default.</summary>
    public PrinterDirectory(PrintService svc,
        System.Func<string, System.TimeSpan, System.Threading.Tasks.Task<BoardInfo>> probe = null,
        System.Func<System.Action<BoardInfo>, System.Threading.CancellationToken, System.Threading.Tasks.Task<IReadOnlyList<BoardInfo>>> sweep = null)
    {
        _svc = svc;
        _probe = probe ?? ((ip, t) => BoardProbe.ProbeAsync(ip, t));
        _sweep = sweep ?? (async (found, ct) => await SubnetScanner.ScanAsync(found, ct).ConfigureAwait(false));
        _svc.StateChanged += _onState = (_, b) => { if (b != null) Found(b); };
        _svc.BoardSeen += Found;
        _svc.UsbChanged += _onUsb = _ => Changed?.Invoke();
    }

    /// <summary>A full sweep is running.</summary>
    public bool Sweeping => System.Threading.Volatile.Read(in _sweeping) != 0;

    /// <summary>Starts listening; the first listener starts the ticks and a full sweep.
    /// The handle it returns, once disposed and with no listener left, stops the ticks.</summary>
    public System.IDisposable Watch()
    {
        bool first;
        lock (_gate)
        {
            first = _watchers++ == 0;
            if (first)
            {
                _ticks = 0;
                _timer = new System.Threading.Timer(_ => Tick(), null, TickEvery, TickEvery);
            }
        }
        if (first) _ = SweepAsync();
        return new Handle(this);
    }

    private void Tick()
    {
        int t;
        lock (_gate) t = ++_ticks;
        if (t % SweepEvery == 0) _ = SweepAsync(); else _ = AskKnownAsync();
    }

    /// <summary>Records a printer seen; a remote printer is only announced.</summary>
    public void Found(BoardInfo b)
    {
        if (!b.LooksLikeSolvomex) return;

        if (!b.ViaRemote) PrinterRestarts.Observe(b.Serial, b.UptimeSeconds, System.DateTime.UtcNow);
        if (b.ViaRemote)
        {
            Seen?.Invoke(b);
            Changed?.Invoke();
            return;
        }
        lock (_gate)
        {
            _net[b.Serial] = b;
            _misses[b.Serial] = 0;
        }

        lock (_svc.Config) _svc.Config.Remember(b.Serial, b.Ip, b.Host, b.ViaUsb ? null : b.Name);
        Seen?.Invoke(b);
        Changed?.Invoke();
    }

    /// <summary>Asks the known addresses again; a printer that fails to answer DropAfter times in a row
    /// drops out of the list.</summary>
    public async System.Threading.Tasks.Task AskKnownAsync()
    {
        if (Sweeping || System.Threading.Interlocked.Exchange(ref _asking, 1) != 0) return;

        try
        {
            BoardInfo[] answers;
            bool changed = false;
            var live = new List<BoardInfo>();
            List<BoardInfo> known;
            lock (_gate) known = _net.Values.ToList();
            answers = await System.Threading.Tasks.Task.WhenAll(known.Select(k => _probe(k.Ip, System.TimeSpan.FromSeconds(1.5)))).ConfigureAwait(false);
            lock (_gate)
            {
                for (int i = 0; i < known.Count; i++)
                {
                    var k = known[i];
                    var a = answers[i];
                    if (a != null && a.Serial.Equals(k.Serial, System.StringComparison.OrdinalIgnoreCase))
                    {
                        changed |= !Equals(_net.GetValueOrDefault(k.Serial), a);
                        _net[k.Serial] = a;
                        _misses[k.Serial] = 0;
                        live.Add(a);
                        continue;
                    }

                    if ((_misses[k.Serial] = _misses.GetValueOrDefault(k.Serial) + 1) >= DropAfter) { _net.Remove(k.Serial); _misses.Remove(k.Serial); changed = true; }
                }
            }
            foreach (var a in live)
            {
                lock (_svc.Config) _svc.Config.Remember(a.Serial, a.Ip, a.Host, a.Name);
                Seen?.Invoke(a);
            }
            if (changed) Changed?.Invoke();
        }
        catch (System.Exception ex) { Log.Warn("printer list: " + ex.Message); }
        finally { System.Threading.Volatile.Write(ref _asking, 0); }
    }

    /// <summary>A full sweep of the subnet; only one runs at a time.</summary>
    public async System.Threading.Tasks.Task SweepAsync()
    {
        if (System.Threading.Interlocked.Exchange(ref _sweeping, 1) != 0) return;

        Changed?.Invoke();
        try { await _sweep(Found, System.Threading.CancellationToken.None).ConfigureAwait(false); }
        catch (System.Exception ex) { Log.Warn("printer sweep: " + ex.Message); }
        finally
        {
            System.Threading.Volatile.Write(ref _sweeping, 0);
            lock (_gate) _ticks = 0;
            Changed?.Invoke();
        }
    }

    /// <summary>The cloud book; tests put their own in its place.</summary>
    public System.Func<IReadOnlyList<RemotePrinter>> RemoteBookOverride { get; init; }

    public sealed record Entry(string Serial, BoardInfo Net, bool Cable, string Name)
    {
        public RemotePrinter Remote { get; init; }

        /// <summary>The remote printer's last answer, held.</summary>
        public BoardInfo Look { get; init; }

        /// <summary>Reachable only through the cloud.</summary>
        public bool ViaCloud => Remote != null && Net == null && !Cable;

        /// <summary>Reachable: by network or cable, or a cloud printer that is neither lost nor expired.</summary>
        public bool Online => (Net != null || Cable) || (Remote is { Lost: false } r && !r.Expired(System.DateTimeOffset.UtcNow));
    }

    /// <summary>The plain name, without the node tag.</summary>
    public string PlainNameOf(string serial, BoardInfo net = null)
    {
        net ??= Net(serial);
        if (net != null) return net.DisplayName;
        KnownPrinter known;
        lock (_svc.Config) known = _svc.Config.Known(serial);
        if (known != null) return known.DisplayName(serial);
        var named = UsbState.NameFor(serial);
        return named is { Length: > 0 } ? named : serial;
    }

    /// <summary>The name, with the node tag when another printer has the same name.</summary>
    public string NameOf(string serial, BoardInfo net = null)
    {
        string n = PlainNameOf(serial, net);
        return SameName(n, serial).Count > 0 ? $"{n} · {Tag(serial, net)}" : n;
    }

    /// <summary>The node's short tag: the last four characters of the host's short name, else of the serial.</summary>
    public string Tag(string serial, BoardInfo net = null)
    {
        net ??= Net(serial);
        string host = net?.Host ?? "";
        if (host.Length == 0)
            lock (_svc.Config) host = _svc.Config.Known(serial)?.Host ?? "";

        var t = host.Length > 0 ? BoardInfo.ShortHost(host) : UsbState.NameFor(serial);
        return t.Length >= 4 ? t[^4..] : serial.Length >= 4 ? serial[^4..].ToUpperInvariant() : serial;
    }

    private List<string> KnownSerials()
    {
        var all = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        lock (_gate) all.UnionWith(_net.Keys);
        all.UnionWith(_svc.CableSerials);
        lock (_svc.Config) all.UnionWith(_svc.Config.Printers.Keys);
        return all.Select(s => s.ToUpperInvariant()).ToList();
    }

    private static bool SameText(string a, string b)
        => string.Equals(a.Normalize(System.Text.NormalizationForm.FormC).Trim(),
                         b.Normalize(System.Text.NormalizationForm.FormC).Trim(),
                         System.StringComparison.CurrentCultureIgnoreCase);

    /// <summary>The other serials whose plain name is the same.</summary>
    public IReadOnlyList<string> SameName(string name, string except)
        => KnownSerials().Where(s => !s.Equals(except, System.StringComparison.OrdinalIgnoreCase) && SameText(PlainNameOf(s), name)).ToList();

    /// <summary>All printers: the chosen printer first, then by name.</summary>
    public IReadOnlyList<Entry> Entries()
    {
        List<Entry> entries;
        var cable = _svc.CableSerials;
        lock (_gate)
            entries = _net.Keys.Concat(cable)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .Select(s => new Entry(s.ToUpperInvariant(), _net.GetValueOrDefault(s), cable.Contains(s, System.StringComparer.OrdinalIgnoreCase), ""))
                .ToList();

        var book = (RemoteBookOverride ?? RemoteBook.All)();
        var remote = book.Where(p => p.Serial.Length == 12).ToList();
        for (int i = 0; i < entries.Count; i++)
        {
            var r = remote.FirstOrDefault(p => p.Serial.Equals(entries[i].Serial, System.StringComparison.OrdinalIgnoreCase));
            if (r != null) entries[i] = entries[i] with { Remote = r };
        }
        entries.AddRange(remote.Where(p => !entries.Any(e => e.Serial.Equals(p.Serial, System.StringComparison.OrdinalIgnoreCase)))
            .Select(p => new Entry(p.Serial.ToUpperInvariant(), null, false, "") { Remote = p, Look = _svc.RemoteCached(p.Serial) }));
        string mine = _svc.Config.PrinterSerial;
        return entries.Select(e => e with
                {
                    Name = e.ViaCloud && e.Look == null && e.Remote.Name.Length > 0 ? e.Remote.Name : NameOf(e.Serial, e.Net ?? e.Look)
                })
            .OrderByDescending(e => e.Serial.Equals(mine, System.StringComparison.OrdinalIgnoreCase))
            .ThenBy(e => e.ViaCloud)
            .ThenBy(e => e.Name, System.StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public BoardInfo Net(string serial)
    {
        lock (_gate) return _net.GetValueOrDefault(serial);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            _watchers = 0;
        }
        _svc.StateChanged -= _onState;
        _svc.BoardSeen -= Found;
        _svc.UsbChanged -= _onUsb;
    }

    private sealed class Handle(PrinterDirectory d) : System.IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (System.Threading.Interlocked.Exchange(ref _done, 1) != 0) return;
            lock (d._gate)
            {
                if (--d._watchers > 0) return;
                d._timer?.Dispose();
                d._timer = null;
            }
        }
    }
}

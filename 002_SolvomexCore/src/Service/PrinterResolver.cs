using Solvomex.Core.Discovery;

namespace Solvomex.Core.Service;

/// <summary>
/// Works out where a printer with a given serial number is.
///
/// The address saved in the settings can go stale, and the client then keeps talking to a
/// dead address. This answers: does that address still have our serial? If not, who does?
/// The answer is remembered for next time.
/// </summary>
public sealed class PrinterResolver
{
    private readonly AppConfig _cfg;
    /// <summary>
    /// How long one probe may take before the printer is treated as absent.
    /// </summary>
    public TimeSpan ProbeTimeout { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// How long a miss is remembered, so that callers asking with a hold share one subnet scan
    /// instead of each running their own.
    /// </summary>
    public TimeSpan ScanHold { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>Log a miss at most this often.</summary>
    public TimeSpan MissLogEvery { get; init; } = TimeSpan.FromMinutes(10);

    private readonly Dictionary<string, (DateTime At, DateTime Logged)> _missing = new();
    private readonly object _gate = new();

    public PrinterResolver(AppConfig cfg) => _cfg = cfg;

    /// <summary>
    /// The board answering for the pinned serial number, wherever it now is. Null when none.
    /// </summary>
    public Task<BoardInfo?> ResolveAsync(CancellationToken ct = default)
        => _cfg.HasPrinter ? ResolveAsync(_cfg.PrinterSerial, ct) : Task.FromResult<BoardInfo?>(null);

    /// <param name="serial">The printer to find.</param>
    /// <param name="ct">Cancels the probe and the scan.</param>
    public Task<BoardInfo?> ResolveAsync(string serial, CancellationToken ct)
        => ResolveAsync(serial, ct, "", false);

    /// <summary>
    /// Like the above, but skipping an address already known to be useless, and able to let a
    /// recent miss stand rather than rescanning the subnet.
    /// </summary>
    /// <param name="skipIp">An address the caller already knows is no use; it is not probed.</param>
    /// <param name="hold">Let a recent miss stand - for the polling caller. Leave false when the printer only just disappeared, for anyone acting on it.</param>
    public async Task<BoardInfo?> ResolveAsync(string serial, CancellationToken ct, string skipIp, bool hold)
    {
        var want = serial.ToUpperInvariant();
        if (want.Length != 12) return null;

        var remembered = _cfg.Known(want)?.Ip;
        var ip = !string.IsNullOrEmpty(remembered) ? remembered
               : want == _cfg.PrinterSerial.ToUpperInvariant() ? _cfg.PrinterIp
               : "";

        bool missing;
        lock (_gate) missing = _missing.ContainsKey(want);

        // 1. The remembered address: does it answer, and with our serial?
        if (ip.Length > 0 && ip != skipIp)
        {
            var here = await BoardProbe.ProbeAsync(ip, ProbeTimeout, ct, 80)
                .ConfigureAwait(false);
            if (here is not null && here.Serial == want) return Found(here);
            if (here is not null) Log.Warn($"resolver: {ip} now answers as {here.Serial}, expected {want} - rescanning");
            else if (!missing) Log.Info("resolver: " + ip + " silent - rescanning for " + want);
        }

        if (hold)
        {
            lock (_gate)
                if (_missing.TryGetValue(want, out var seen)
                    && DateTime.UtcNow - seen.At < ScanHold) return null;
        }

        // 2. Every board on the subnet is asked its name.
        var all = await SubnetScanner.ScanAsync(null, ct).ConfigureAwait(false);
        var b = all.FirstOrDefault(x => x.Serial == want);
        if (b is not null) return Found(b);

        var now = DateTime.UtcNow;
        bool log;
        lock (_gate)
        {
            log = !_missing.TryGetValue(want, out var prev) || now - prev.Logged >= MissLogEvery;
            _missing[want] = (now, log ? now : prev.Logged);
        }
        if (log) Log.Warn($"resolver: serial {want} not on the LAN ({all.Count} other SOLVOMEX found)");
        return null;
    }

    private BoardInfo Found(BoardInfo b)
    {
        bool back;
        lock (_gate) back = _missing.Remove(b.Serial);
        if (back) Log.Info("resolver: " + b.Serial + " answers again at " + b.Ip);
        return Remember(b);
    }

    /// <summary>Record an address for a serial number and persist it if it changed.</summary>
    /// <param name="b">The board and the address it answered at.</param>
    private BoardInfo Remember(BoardInfo b)
    {
        bool changed;
        lock (_cfg) changed = _cfg.Remember(b.Serial, b.Ip, b.Host, b.Name);
        if (changed)
        {
            try { lock (_cfg) _cfg.Save(null); }
            catch (Exception ex) { Log.Warn("resolver: could not save config: " + ex.Message); }
            Log.Info($"resolver: {b.Serial} is at {b.Ip} ({b.Host})");
        }
        return b;
    }
}

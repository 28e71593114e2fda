using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.Json;

using Solvomex.Core.Service;
using Solvomex.Core.Update;

namespace Solvomex.Core.Remote;

/* The Relay's entrance-door list: which ways SOLVOMEX can get to the Relay
 * and how close each one is. The list comes from the updater's own page,
 * signed by the same key as everything else it fetches, and the copy kept
 * next to its signature is checked again before it is used - a failed
 * fetch is tried again after an hour. */
public static class RelayDoors
{
    public const string ListUrl = "https://dl.relay-vendor.example/relay/doors.json";
    public const string SigUrl = "https://dl.relay-vendor.example/relay/doors.json.sig";
    public const int FileMax = 1024;
    public const int MaxDoors = 4;

    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static List _list;
    private static DateTime _next; // when the list is fetched again
    private static List _rankedOf;

    /* The environment variable wins, then the address stamped into the
     * assembly's metadata, then the address written below. */
    public static string BuiltIn
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("SOLVOMEX_RELAY_DOOR");
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            var stamped = typeof(RelayDoors).Assembly
                .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "RelayDoor")?.Value;
            if (!string.IsNullOrWhiteSpace(stamped)) return stamped.Trim();
            return "wss://relay.relay-vendor.example/v1";
        }
    }

    /* {"product":"SOLVOMEX-RELAY","v":1,"ttl_h":24,"doors":[...]} - a door
     * that is not a plain wss:// address, or whose prio lies outside
     * 0..255, is skipped. The first MaxDoors doors are kept, ordered by
     * prio and, within one prio, by their place on the page. */
    public static List Parse(byte[] json)
    {
        if (json.Length > FileMax) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return null;
            if (!r.TryGetProperty("product", out var p) || p.GetString() != "SOLVOMEX-RELAY"
                || !r.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number
                || !v.TryGetInt32(out var ver) || ver != 1) return null;
            int ttl = r.TryGetProperty("ttl_h", out var t) && t.TryGetInt32(out var th)
                ? Math.Clamp(th, 1, 168) : 24;
            var picked = new List<(Door D, int Seq)>();
            if (r.TryGetProperty("doors", out var ds) && ds.ValueKind == JsonValueKind.Array)
            {
                int seq = 0;
                foreach (var d in ds.EnumerateArray())
                {
                    if (d.ValueKind != JsonValueKind.Object
                        || !d.TryGetProperty("url", out var u) || u.ValueKind != JsonValueKind.String)
                        continue;
                    int prio = d.TryGetProperty("prio", out var pp) && pp.TryGetInt32(out var pn)
                        ? pn : 1;
                    string reg = d.TryGetProperty("region", out var rg)
                        && rg.ValueKind == JsonValueKind.String
                        ? rg.GetString() : "*";
                    if (prio < 0 || prio > 255) continue;
                    var uri = DoorUri(u.GetString());
                    if (uri != null) picked.Add((new Door(uri, prio, reg), seq++));
                }
            }
            var doors = picked.Take(MaxDoors)
                .OrderBy(x => x.D.Prio)
                .ThenBy(x => x.Seq)
                .Select(x => x.D)
                .ToList();
            return doors.Count == 0 ? null : new List(doors, ttl);
        }
        catch (JsonException) { return null; }
    }

    /* Only an absolute wss:// address with a host, and with no query,
     * fragment or user info, is a door. */
    public static Uri DoorUri(string s)
    {
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Scheme != "wss"
            || u.Query.Length > 0 || u.Fragment.Length > 0
            || string.IsNullOrEmpty(u.Host) || u.UserInfo.Length > 0) return null;
        return u;
    }

    public static bool Verify(byte[] json, byte[] sigText, byte[] key = null)
    {
        var hex = Encoding.ASCII.GetString(sigText).Trim();
        if (hex.Length != 128) return false;
        byte[] sig;
        try { sig = Convert.FromHexString(hex); }
        catch (FormatException) { return false; }
        return DriverManifest.VerifyDetached(json, sig, key);
    }

    public static List Default() =>
        new(new[] { new Door(DoorUri(BuiltIn) ?? new Uri("wss://relay.relay-vendor.example/v1"), 1, "*") },
            24);

    private static string CacheJson => Path.Combine(AppPaths.Root, "relay_doors.json");
    private static string CacheSig => CacheJson + ".sig";

    public static async Task<List> CurrentAsync(HttpClient http, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("SOLVOMEX_RELAY_DOOR")))
            return Default();
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_list != null && DateTime.UtcNow < _next) return _list;
            try
            {
                var json = await http.GetByteArrayAsync(ListUrl, ct).ConfigureAwait(false);
                var sig = await http.GetByteArrayAsync(SigUrl, ct).ConfigureAwait(false);
                if (Verify(json, sig))
                {
                    var l = Parse(json);
                    if (l != null)
                    {
                        _list = l;
                        _next = DateTime.UtcNow.AddHours(l.TtlHours);
                        TryKeep(json, sig);
                        return l;
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException
                or TaskCanceledException or IOException) { }
            /* Nothing fresh: the copy that was trusted at the last start is
             * trusted at this one the same way, after its signature is
             * checked again. */
            _next = DateTime.UtcNow.AddHours(1);
            if (_list == null)
                try
                {
                    if (File.Exists(CacheJson) && File.Exists(CacheSig))
                    {
                        var json = File.ReadAllBytes(CacheJson);
                        var sig = File.ReadAllBytes(CacheSig);
                        if (Verify(json, sig, null))
                            _list = Parse(json);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            // Past the cache too the built-in door is used.
            return _list ?? (_list = Default());
        }
        finally { _gate.Release(); }
    }

    private static void TryKeep(byte[] json, byte[] sig)
    {
        /* Verified already, by the hand that fetched it. */
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllBytes(CacheJson, json);
            File.WriteAllBytes(CacheSig, sig);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /* ---- measured ---- */

    public static TimeSpan RankEvery { get; set; } = TimeSpan.FromMinutes(30);
    public static TimeSpan RankTimeout { get; set; } = TimeSpan.FromSeconds(6);

    private static readonly SemaphoreSlim _rankGate = new(1, 1);
    private static IReadOnlyList<Door> _ranked = Array.Empty<Door>();
    private static DateTime _rankedAt = DateTime.MinValue;
    private static readonly object _rankLock = new();
    private static Task _measuring;

    /* With fewer than two doors there is nothing to choose between: the
     * measure is started in the background (for a new list, or once
     * RankEvery has passed, and never twice at a time) and the doors come
     * back as they are. With more, the measured order is kept per list
     * for RankEvery and measured again after that. */
    public static async Task<IReadOnlyList<Door>> InOrderAsync(List list, CancellationToken ct)
    {
        if (list.Doors.Count < 2)
        {
            lock (_rankLock)
            {
                if ((!ReferenceEquals(_rankedOf, list) || DateTime.UtcNow - _rankedAt >= RankEvery)
                    && _measuring is not { IsCompleted: false })
                {
                    _rankedOf = list;
                    _rankedAt = DateTime.UtcNow;
                    _measuring = Task.Run(() => MeasureAsync(list, CancellationToken.None));
                }
            }
            return list.Doors;
        }
        await _rankGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            lock (_rankLock)
            {
                if (ReferenceEquals(_rankedOf, list)
                    && DateTime.UtcNow - _rankedAt < RankEvery)
                    return _ranked;
            }
            var fresh = Rank(await MeasureAsync(list, ct).ConfigureAwait(false));
            lock (_rankLock)
            {
                _ranked = fresh;
                _rankedOf = list;
                _rankedAt = DateTime.UtcNow;
            }
            return fresh;
        }
        finally { _rankGate.Release(); }
    }

    /* A refusal from a door says the measured order is no longer honest:
     * the next call measures again. */
    public static void Failed()
    {
        lock (_rankLock) _rankedAt = DateTime.MinValue;
    }

    /* Doors that answered, are not paused and gave a time come first,
     * fastest first; the rest follow in the list's own order. */
    public static IReadOnlyList<Door> Rank(
        IReadOnlyList<(Door D, (bool Ok, double? Ms, string Colo, bool Paused) M)> m)
    {
        var r = new List<Door>();
        r.AddRange(m.Where(x => x.M.Ok && !x.M.Paused && x.M.Ms.HasValue).OrderBy(x => x.M.Ms!.Value).Select(x => x.D));
        r.AddRange(m.Where(x => !x.M.Ok || x.M.Paused || !x.M.Ms.HasValue).Select(x => x.D));
        return r;
    }

    private static async Task<(Door D, (bool Ok, double? Ms, string Colo, bool Paused) M)[]> MeasureAsync(
        List list, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(RankTimeout);
        var res = await Task.WhenAll(list.Doors.Select(d => MeasureOneAsync(d, cts.Token)))
            .ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        Log.Info("remote: doors - " + string.Join(", ", res.Select(x =>
            $"{x.D.Url.Host} {(!x.M.Ok ? "no answer" : $"{x.M.Ms:0} ms{(x.M.Colo.Length > 0 ? " " + x.M.Colo : "")}{(x.M.Paused ? " paused" : "")}")}")));
        return res;
    }

    private static async Task<(Door D, (bool Ok, double? Ms, string Colo, bool Paused) M)> MeasureOneAsync(
        Door d, CancellationToken ct)
    {
        try
        {
            return (d, await Health(HealthUri(d), ct).ConfigureAwait(false));
        }
        catch (Exception)
        {
            return (d, (false, default(double?), "", false));
        }
    }

    public static Uri DeviceUri(Door d, string printerId, byte[] ticket)
    {
        var path = d.Url.AbsolutePath.TrimEnd('/');
        return new UriBuilder(d.Url) { Path = path + "/device/" + printerId,
            Query = "t=" + RemoteWire.B64Url(ticket) }.Uri;
    }

    public static Uri HealthUri(Door d)
    {
        var path = d.Url.AbsolutePath.TrimEnd('/');
        return new UriBuilder(d.Url)
        {
            Scheme = Uri.UriSchemeHttps,
            Port = d.Url.IsDefaultPort ? -1 : d.Url.Port,
            Path = path + "/health",
        }.Uri;
    }

    private static readonly Lazy<HttpClient> _healthHttp = new(() => LantebexNet.Client(TimeSpan.FromSeconds(8)));

    public static Func<Uri, CancellationToken, Task<(bool, double?, string, bool)>> Health { get; set; }
        = (u, ct) => RemoteHealth.ServerAsync(_healthHttp.Value, u, ct);

    public sealed record Door(Uri Url, int Prio, string Region);

    public sealed record List(IReadOnlyList<Door> Doors, int TtlHours);
}

using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace Solvomex.Core.Remote;

// RemoteHealth.cs - deciding what one answer says about a link.

// Red, yellow and green for a link: below 500 ms is fine, up to 2 s is a thin connection,
// and anything longer is a poor line even before it goes dead.

public static class RemoteHealth
{
    // how recent a drop on the printer must be to call its link poor
    public static readonly TimeSpan RecentDrop = TimeSpan.FromMinutes(10);

    public const double GoodMs = 500;   // up to here is fine, green
    public const double SlowMs = 2000;  // up to here is thin, yellow; past it is red

    public static HealthGrade Of(double? ms) => ms switch
    {
        null => HealthGrade.Unknown,
        < GoodMs => HealthGrade.Good,
        <= SlowMs => HealthGrade.Slow,
        _ => HealthGrade.Poor,
    };

    // The printer's own figures graded the way the PC reads its own line: a recent drop
    // makes it poor. `UpSince`==0 means it is not online at all.
    public static HealthGrade OfPrinter(Npl.RmHealth h, uint printerNow)
    {
        if (h.UpSince == 0) return HealthGrade.Down;
        if (h.LastDrop != 0 && printerNow != 0 && printerNow - h.LastDrop < RecentDrop.TotalSeconds)
            return HealthGrade.Poor;
        var ms = h.AvgMs ?? h.RttMs;
        return Of(ms);
    }

    // An unknown grade gives way to the other one.
    public static HealthGrade Worse(HealthGrade a, HealthGrade b)
        => a == HealthGrade.Unknown ? b
            : b == HealthGrade.Unknown ? a
            : (HealthGrade)Math.Max((int)a, (int)b);

    // What the PC is on, for the "network type". Empty when nothing obvious is up.
    public static string NetKind()
    {
        List<NetworkInterface> ups;
        try
        {
            ups = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    // A real connection has a way out of the LAN.
                    && n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(System.Net.IPAddress.Any)))
                .ToList();
        }
        catch (NetworkInformationException) { return ""; }
        if (ups.Count == 0) return "";
        return ups[0].NetworkInterfaceType switch
        {
            NetworkInterfaceType.Wireless80211 => "wifi",
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "ethernet",
            NetworkInterfaceType.Ppp or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => "mobile",
            _ => "ethernet",
        };
    }

    // GET <server>/health twice, keeping the last time. `colo` is the server naming its own
    // location, `paused` is the relay declining new links for maintenance, and `ms` is null
    // on a refusal rather than a zero.
    public static async Task<(bool ok, double? ms, string colo, bool paused)> ServerAsync(HttpClient http, Uri health, CancellationToken ct)
    {
        try
        {
            double? best = null;
            var colo = "";
            var paused = false;
            for (var i = 0; i < 2; i++)
            {
                var sw = Stopwatch.StartNew();
                using var r = await http.GetAsync(health, ct).ConfigureAwait(false);
                var text = await r.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                var ms = sw.Elapsed.TotalMilliseconds;
                best = ms;
                if (!r.IsSuccessStatusCode) return (false, null, "", false);
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("colo", out var c) && c.ValueKind == JsonValueKind.String) colo = c.GetString() ?? "";
                paused = doc.RootElement.TryGetProperty("paused", out var p) && p.ValueKind == JsonValueKind.True;
            }
            return (true, best, colo, paused);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        { return (false, null, "", false); }
    }

    public static double? Median(IReadOnlyList<double> ms)
    {
        if (ms.Count == 0) return null;
        var s = ms.OrderBy(x => x).ToList();
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2;
    }
}

// A better grade is taken at once; a worse one only once the median of the last answers
// has stayed worse for `WorseAfter`. `LostAfter` without an answer at all is the link gone.
public sealed class LinkGrade
{
    public static readonly TimeSpan WorseAfter = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan LostAfter = TimeSpan.FromSeconds(30);
    public const int Samples = 5;

    public HealthGrade Grade { get; private set; } = HealthGrade.Unknown;
    public double? Ms { get; private set; }
    public bool Busy { get; private set; }
    public DateTime LastAnswer { get; private set; } = DateTime.MinValue;
    private readonly List<double> _clean = [];
    private DateTime _worseSince = DateTime.MinValue;

    public void Answered(DateTime now, double ms, bool busy)
    {
        LastAnswer = now;
        Busy = busy;
        if (busy)
        {
            // A busy answer doesn't judge the line, and it breaks a run of worse answers.
            _worseSince = DateTime.MinValue;
            return;
        }
        var grade = RemoteHealth.Of(ms);
        if (Grade == HealthGrade.Unknown || grade < Grade)
        {
            _clean.Clear();
            _clean.Add(ms);
            Grade = grade;
            Ms = ms;
            _worseSince = DateTime.MinValue;
            return;
        }
        _clean.Add(ms);
        if (_clean.Count > Samples) _clean.RemoveAt(0);
        var median = RemoteHealth.Median(_clean)!.Value;
        var g = RemoteHealth.Of(median);
        if (g > Grade)
        {
            if (_worseSince == DateTime.MinValue) _worseSince = now;
            if (now - _worseSince < WorseAfter) return;
            Grade = g;
        }
        _worseSince = DateTime.MinValue;
        Ms = median;
    }

    public bool Alive(DateTime now, DateTime jobHeard)
    {
        var since = LastAnswer > jobHeard ? LastAnswer : jobHeard;
        return since != DateTime.MinValue && now - since <= LostAfter;
    }
}

using System.Text.Json;

namespace Solvomex.Core.Discovery;

/// <summary>
/// One printer's state as the board reports it in its JSON status object. Every field
/// reads to a non-nullable default when absent or of the wrong kind.
/// </summary>
public sealed record BoardInfo
{
    public string Serial { get; init; } = "";                 // sn=  — what the board calls itself, upper-case hex
    public int Proto { get; init; }                     // proto=
    public uint JobId { get; init; }                    // jid=
    public string JobVia { get; init; } = "";                 // jvia=
    public string JobEnd { get; init; } = "";                 // jend=
    public bool SpeaksNpl => Proto >= 1;

    public string Ip { get; init; } = "";                     // ip=
    public string Host { get; init; } = "";                   // host=  (may end ".local")

    public string Firmware { get; init; } = "";               // fw=
    public uint PagesPrinted { get; init; }             // pg=
    public bool Ready { get; init; }                    // ready=

    public ushort EngineStatus { get; init; }                 // est=   hex on the wire
    public ushort EngineId { get; init; }                     // eid=   hex on the wire

    public uint MachineFault { get; init; }             // mf=
    public uint JobPhase { get; init; }                 // jst=
    public uint JobRxKb { get; init; }                  // jrx=
    public uint JobPage { get; init; }                  // jpg=
    public uint JobPages { get; init; }                 // jpgs=
    public string JobOwner { get; init; } = "";               // jown=  who asked for the current job
    public string JobName { get; init; } = "";                // jname=
    public string JobUser { get; init; } = "";                // juser=

    /// <summary>The board's job queue, in pool admission order.</summary>
    public IReadOnlyList<QueuedJob> Queue { get; init; } = [];
    public int QueueTotal { get; init; }                // jqn=, else the queue's length
    public string Name { get; init; } = "";                   // name=
    public (int Level, int Bar)? Cal { get; init; }           // cal=   [level, bar]
    public string DirectNet { get; init; } = "";              // dnet=

    /// <summary>
    /// The customer-facing label: the chosen name, else the host part, else the serial.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (Name.Length > 0) return Name;
            var host = ShortHost(Host);
            return host.Length > 0 ? host : Serial;
        }
    }

    /// <summary>"board.local" → "BOARD".</summary>
    public static string ShortHost(string host)
    {
        if (host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            host = host[..^6];
        return host.ToUpperInvariant();
    }

    public bool UsbHold { get; init; }                  // uhold=
    public bool UsbOnEngine { get; init; }                    // ust=   the hold is on the engine right now
    public bool LastJobFailed { get; init; }            // jerr=
    public bool TrayGate { get; init; }                 // tray=  a job waits at the tray gate for TRAY_OK

    public int Rssi { get; init; }                      // rssi=
    public int Channel { get; init; }                   // ch=

    public bool LinkWeak { get; init; }                 // weak=
    public bool ViaDirectAp { get; init; }              // ap=
    public uint UptimeSeconds { get; init; }            // up=
    public string Ssid { get; init; } = "";                   // ssid=

    // --- USB slots. ------------------------------------------------------------------

    public uint UsbPage { get; init; }                  // upg=
    public uint UsbPages { get; init; }                 // upgs=
    public bool ViaUsb { get; init; }

    // --- OTA slots. Old firmware omits them. -------------------------------------------

    public int? Ota { get; init; }                      // ota= >0 updating, <0 cable-only, 0 current, null when absent
    public uint OtaPercent { get; init; }               // otap=

    // --- Remote slots. -----------------------------------------------------------------

    public bool RemoteOn { get; init; }                 // rm=
    public int RemoteLink { get; init; }                // rml=
    public uint RemoteJoins { get; init; }              // rme=
    public string RemoteId { get; init; } = "";               // rid=
    public bool KnowsRemote { get; init; }              // the payload carries rm=
    public bool ViaRemote { get; init; }

    /// <summary>A job the board marks jvia=remote.</summary>
    public bool JobRemote => JobVia == "remote";

    public bool CanOta => Ota is >= 0;
    public bool CableOnly => Ota is < 0;
    public bool Updating => Ota is > 0;
    public bool Idle => JobPhase == 0 && !UsbHold && !Updating;

    /// <summary>A bare JSON object, tolerantly read field by field. Absent fields read as
    /// their defaults.</summary>
    public static BoardInfo Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        return new BoardInfo
        {
            Serial = Str(r, "sn").ToUpperInvariant(),
            Proto = I32(r, "proto"),
            JobId = U32(r, "jid"),
            JobVia = Str(r, "jvia"),
            JobEnd = Str(r, "jend"),
            Ip = Str(r, "ip"),
            Host = Str(r, "host"),
            Firmware = Str(r, "fw"),
            PagesPrinted = U32(r, "pg"),
            Ready = I32(r, "ready") != 0,
            EngineStatus = Hex16(Str(r, "est")),
            EngineId = Hex16(Str(r, "eid")),
            MachineFault = U32(r, "mf"),
            JobPhase = U32(r, "jst"),
            JobRxKb = U32(r, "jrx"),
            JobPage = U32(r, "jpg"),
            JobPages = U32(r, "jpgs"),
            JobOwner = Str(r, "jown"),
            UsbHold = I32(r, "uhold") != 0,
            // A board predating the ust field falls back to the hold itself, except while
            // a pull is in flight (jst 2, 4 or 5).
            UsbOnEngine = r.TryGetProperty("ust", out var ust) && ust.ValueKind == JsonValueKind.Number
                ? ust.GetInt32() != 0
                : I32(r, "uhold") != 0 && U32(r, "jst") is not (2 or 4 or 5),
            LastJobFailed = I32(r, "jerr") != 0,
            TrayGate = I32(r, "tray") != 0,
            Rssi = I32(r, "rssi"),
            Channel = I32(r, "ch"),
            LinkWeak = I32(r, "weak") != 0,
            ViaDirectAp = I32(r, "ap") != 0,
            UptimeSeconds = U32(r, "up"),
            Ssid = Str(r, "ssid"),
            JobName = Str(r, "jname"),
            JobUser = Str(r, "juser"),
            Queue = QueueOf(r),
            QueueTotal = r.TryGetProperty("jqn", out var jqn)
                && jqn.ValueKind == JsonValueKind.Number && jqn.TryGetInt32(out var jqnN)
                ? Math.Max(jqnN, 0) : QueueOf(r).Count,
            Name = Str(r, "name"),
            Cal = CalOf(r),
            DirectNet = Str(r, "dnet"),
            UsbPage = U32(r, "upg"),
            UsbPages = U32(r, "upgs"),
            Ota = r.TryGetProperty("ota", out var ota) && ota.ValueKind == JsonValueKind.Number
                  && ota.TryGetInt32(out var otaN) ? otaN : null,
            OtaPercent = Math.Min(100, U32(r, "otap")),
            KnowsRemote = r.TryGetProperty("rm", out _),
            RemoteOn = I32(r, "rm") != 0,
            RemoteLink = I32(r, "rml"),
            RemoteJoins = U32(r, "rme"),
            RemoteId = Str(r, "rid"),
        };
    }

    // The queue as an array of per-entry objects, in pool admission order. "usb":1 or
    // "via":"usb" marks a USB job; "id" is the board's per-job identity; "t" is the
    // entry's running total, flagged when "k" = 1; "via":"remote" marks a remote job.
    private static IReadOnlyList<QueuedJob> QueueOf(JsonElement r)
    {
        if (!r.TryGetProperty("jq", out var q) || q.ValueKind != JsonValueKind.Array)
            return [];
        var jobs = new List<QueuedJob>();
        foreach (var e in q.EnumerateArray())
            if (e.ValueKind == JsonValueKind.Object)
                jobs.Add(new QueuedJob(
                    Str(e, "u"), Str(e, "n"), U32(e, "p"),
                    I32(e, "usb") != 0 || Str(e, "via") == "usb",
                    U32(e, "id"), U32(e, "t"), I32(e, "k") != 0,
                    Str(e, "via") == "remote"));
        return jobs;
    }

    // The calibration tuple "cal" — [level,bar], both ints. Strict shape check: any other
    // shape, or absent, reads as null.
    private static (int Level, int Bar)? CalOf(JsonElement r)
    {
        if (!r.TryGetProperty("cal", out var v) || v.ValueKind != JsonValueKind.Array
            || v.GetArrayLength() != 2)
            return null;
        var a = v[0]; var b = v[1];
        return a.ValueKind == JsonValueKind.Number && b.ValueKind == JsonValueKind.Number
            && a.TryGetInt32(out var level) && b.TryGetInt32(out var bar) ? (level, bar) : null;
    }

    public bool LooksLikeSolvomex =>
        Serial.Length == 12
        && Serial.All(Uri.IsHexDigit)
        && Firmware.Length > 0;

    // --- mini-json helpers; every value has a safe default -------------------------

    private static string Str(JsonElement r, string k) =>
        r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    private static int I32(JsonElement r, string k) =>
        r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var n) ? n : 0;

    private static uint U32(JsonElement r, string k) =>
        r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetUInt32(out var n) ? n : 0;

    private static ushort Hex16(string s)
    {
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
        if (!ushort.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
            return 0;
        return v;
    }
}

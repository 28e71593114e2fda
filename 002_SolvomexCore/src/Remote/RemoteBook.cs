using System.Text.Json;
using System.Text.Json.Serialization;
using Solvomex.Core.Service;

namespace Solvomex.Core.Remote;

// RemoteBook.cs - printers printed on before, kept as they were last seen.

public sealed record RemotePrinter
{
    public required string Id { get; init; }
    public required string Key { get; init; }         // base64url
    public string Name { get; init; } = "";
    public string Serial { get; init; } = "";         // printer's code, for telling printers apart
    public uint Until { get; init; }                  // unix seconds; 0 = no timetable
    public uint PrinterNow { get; init; }             // unix seconds, as the printer's clock stands
    public DateTimeOffset LastAnswer { get; init; }   // our clock
    public string LastVerdict { get; init; } = "";    // RemoteVerdict name; "" until someone has asked
    public DateTimeOffset Added { get; init; }

    [JsonIgnore] public byte[] KeyBytes => RemoteWire.FromB64Url(Key) ?? [];

    // Time left on the printer's timetable, counted on from its last answer.
    public TimeSpan? Left(DateTimeOffset now)
    {
        if (Until == 0) return null;
        var since = (now - LastAnswer).TotalSeconds;
        var remainNow = (double)Until - PrinterNow - Math.Max(0, since);
        return TimeSpan.FromSeconds(Math.Max(0, remainNow));
    }

    // For showing in the list - the printer's timetable, as it last said it.
    public bool Expired(DateTimeOffset now) => LastVerdict == "Expired" || (Left(now) is { } l && l.TotalSeconds <= 0);

    // As of the last answer.
    public bool Lost => LastVerdict is "Unknown" or "Blocked";
}

public static class RemoteBook
{
    // Where the list lives. Settable so the tests can point it at a scratch file.
    public static string File { get; set; } = DefaultFile;
    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANTEBEX", "SOLVOMEX", "remote.json");

    public static IReadOnlyList<RemotePrinter> All()
    {
        lock (_lock) return Load();
    }

    public static RemotePrinter? Find(string id)
    {
        lock (_lock) return Load().FirstOrDefault(p => p.Id == id);
    }

    // Adding to it, or replacing a printer with a fresh invite if it is already known.
    public static void Put(RemotePrinter p)
    {
        lock (_lock)
        {
            var all = Load(keep: true).Where(x => x.Id != p.Id
                && !(p.Serial.Length == 12 && x.Serial.Equals(p.Serial, StringComparison.OrdinalIgnoreCase))).ToList();
            all.Add(p);
            Save(all);
        }
    }

    public static void Remove(string id)
    {
        lock (_lock) Save(Load(keep: true).Where(x => x.Id != id).ToList());
    }

    // The printer's answer is the better clock, and says what the timetable is now,
    // so the left-to-print count uses it rather than our own clock.
    public static RemotePrinter? Answered(string id, RemoteWire.Welcome w)
    {
        lock (_lock)
        {
            var all = Load();
            var i = all.FindIndex(x => x.Id == id);
            if (i < 0) return null;
            var p = all[i] with
            {
                LastVerdict = w.Verdict.ToString(),
                LastAnswer = DateTimeOffset.UtcNow,
                PrinterNow = w.Now != 0 ? w.Now : all[i].PrinterNow,
                Until = w.Verdict is RemoteVerdict.Ok or RemoteVerdict.Joined ? w.Until : all[i].Until,
                // A printer that used to have a name keeps it when a later answer doesn't.
                Name = w.PrinterName.Length > 0 ? w.PrinterName : all[i].Name,
                Serial = w.Serial.Length > 0 ? w.Serial : all[i].Serial,
            };
            all[i] = p;
            Save(all);
            return p;
        }
    }

    // Connects once to join and keeps the Welcome, so the caller can say
    // what the printer made of it.
    public static async Task<RemotePrinter> JoinAsync(RemoteWire.Invite inv, RemoteIdentity me, CancellationToken ct)
    {
        using var l = await RemoteNplLink.ConnectAsync(new RemoteTarget(inv.PrinterId, inv.PrinterKey, me, RemoteIdentity.DeviceName(), RemoteKind.Windows, inv.Code), ct)
            .ConfigureAwait(false);
        var w = l.Welcome;
        var p = new RemotePrinter
        {
            Id = inv.PrinterId,
            Key = RemoteWire.B64Url(inv.PrinterKey),
            Name = w.PrinterName,
            Serial = w.Serial,
            Until = w.Until,
            PrinterNow = w.Now,
            LastAnswer = DateTimeOffset.UtcNow,
            LastVerdict = w.Verdict.ToString(),
            Added = DateTimeOffset.UtcNow,
        };
        Put(p);
        Log.Info($"remote: joined printer {inv.PrinterId} ({w.Serial}), until {(w.Until == 0 ? "forever" : w.UntilTime!.Value.ToString("u"))}");
        return p;
    }

    // The target address for a printer on this book - what Printer Setup saves.
    public static RemoteTarget Target(RemotePrinter p, RemoteIdentity me)
        => new(p.Id, p.KeyBytes, me, RemoteIdentity.DeviceName(), RemoteKind.Windows);

    // ---- the file ------------------------------------------------------------------

    private static readonly object _lock = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // A writer passes keep: a list it cannot read is not saved over, and the write fails instead.
    private static List<RemotePrinter> Load(bool keep = false)
    {
        try
        {
            return System.IO.File.Exists(File)
                ? JsonSerializer.Deserialize<List<RemotePrinter>>(System.IO.File.ReadAllBytes(File), Json) ?? []
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A lost list means setting printers up again; say so rather than pretend there were none.
            Log.Info($"remote: {File} unreadable - {ex.Message}");
            if (keep) throw new IOException($"{File} unreadable", ex);
            return [];
        }
    }

    private static void Save(List<RemotePrinter> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        var tmp = File + ".tmp";
        System.IO.File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(all, Json));
        System.IO.File.Move(tmp, File, overwrite: true);
    }
}

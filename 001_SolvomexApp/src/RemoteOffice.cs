using System.IO;
using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;

namespace Solvomex.App;

/// <summary>
/// Remote Office's bell on this driver.
///
/// <para>When a printer's join counter rises while a code made here is still pending, the
/// office is read and each device that joined with one of those codes is announced.</para>
/// </summary>
public sealed class RemoteOffice
{
    private readonly object _lock = new();
    private readonly List<(byte[] Code4, DateTime At)> _mine = new();
    // The count remembers only printers that have been read before — remembering a new
    // one against the printer's own counter would treat everybody aboard as just arrived.
    private readonly Dictionary<string, uint> _joinsSeen = new(StringComparer.OrdinalIgnoreCase);
    // The devices remember the highest seq already shown. Only joins newer than that may
    // make the sound, so a later reading does not repeat them.
    private readonly Dictionary<string, uint> _seqSeen = new(StringComparer.OrdinalIgnoreCase);
    private readonly App _app;
    private int _checking;

    public RemoteOffice(App app) { _app = app; }

    /// <summary>An invite that is waiting to be opened.</summary>
    public string? PendingInvite { get; set; }

    /// <summary>Notes the code about to become the phone's or tablet's — so its arrival can be announced.</summary>
    public void Made(byte[] code)
    {
        lock (_lock)
        {
            // Forgotten after ten minutes whether or not the printer ever wrote it, so an
            // unwritable code does not stay here forever.
            _mine.RemoveAll(m => DateTime.UtcNow - m.At > TimeSpan.FromMinutes(10));
            _mine.Add((code[..4].ToArray(), DateTime.UtcNow));
        }
    }

    /// <summary>
    /// Looks at a printer's board reading; a rise of its join counter while a code made here is
    /// pending reads the office once.
    /// </summary>
    public void OnBoard(BoardInfo b)
    {
        if (!b.KnowsRemote || b.ViaRemote || b.Serial.Length != 12) return;

        lock (_lock)
        {
            var joined = _joinsSeen.TryGetValue(b.Serial, out var seen) && b.RemoteJoins > seen;
            // While another reading runs, the count stays as remembered, so this rise is seen again.
            if (joined && _mine.Count > 0 && Interlocked.Exchange(ref _checking, 1) != 0) return;
            _joinsSeen[b.Serial] = b.RemoteJoins;
            // Only a count higher than the one remembered is a join, and only a pending code
            // of our own is worth asking about.
            if (!joined || _mine.Count == 0) return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // Only the Remote Office read — nothing else is needed here.
                var info = (await _app.Service.RemoteOfficeAsync(
                    b.Serial, (c, ct) => c.RmGetAsync(ct, false), b, default).ConfigureAwait(false)).Info;
                if (info is not null) Joined(b.Serial, info);
            }
            catch (Exception e) when (e is IOException or NotSupportedException or InvalidDataException) { }
            finally { Interlocked.Exchange(ref _checking, 0); }
        });
    }

    /// <summary>Announces the joins newer than what was already shown that used a code made here; the name is found by fingerprint.</summary>
    public void Joined(string serial, RmInfo info)
    {
        var arrivals = new List<RmJoin>();
        lock (_lock)
        {
            _seqSeen.TryGetValue(serial, out var last);
            var newer = info.LastJoins.Where(j => j.Seq > last).OrderBy(j => j.Seq);
            foreach (var j in newer)
            {
                var i = _mine.FindIndex(m => m.Code4.AsSpan().SequenceEqual(j.Code4));
                if (i >= 0)
                {
                    _mine.RemoveAt(i);
                    arrivals.Add(j);
                }
            }
            // Every row in this reading is now known — otherwise each later
            // reading would try again and count them as new.
            if (info.LastJoins.Count > 0)
                _seqSeen[serial] = Math.Max(last, info.LastJoins.Max(j => j.Seq));
        }
        foreach (var j in arrivals)
        {
            var name = info.Devices.FirstOrDefault(d => d.Fp.AsSpan().SequenceEqual(j.Fp))?.Name ?? "";
            _app.Bell.OnRemoteJoined(serial, name, RemoteText.Until(j.Until, info.Now));
        }
    }

    /// <summary>Where an invite is left for the driver that is already running.</summary>
    public static string HandOffFile =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "LANTEBEX", "SOLVOMEX", "invite.txt");

    /// <summary>
    /// Reads and clears what <see cref="LeaveHandOff"/> left.
    /// <para>Cleared as soon as it has been read, so the same invite does not come back later.</para>
    /// </summary>
    public static string? TakeHandOff()
    {
        try
        {
            if (!File.Exists(HandOffFile)) return null;
            var link = File.ReadAllText(HandOffFile).Trim();
            File.Delete(HandOffFile);
            return link.Length > 0 ? link : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static void LeaveHandOff(string link)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HandOffFile)!);
            File.WriteAllText(HandOffFile, link);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

using System.Linq;

namespace Solvomex.Core.Service;

/// <summary>
/// The window's job list, gathered by the printer each job went to.
/// </summary>
public static class JobGroups
{
    /// <summary>
    /// What is listed at all. A printed job is reported on the printer's own panel and is not the
    /// machine's history to keep; a cancelled one was asked for and is therefore not news either. A
    /// failure stays, because nobody else knows about it.
    /// </summary>
    public static bool Listed(JobRecord j) => !j.IsTerminal || j.State == JobState.Failed;

    /// <summary>
    /// Build reads nothing, so it is testable without a framework or an HTTP client.
    /// </summary>
    public static IReadOnlyList<JobGroup> Build(
        IEnumerable<JobRecord> jobs, string viewed, Func<string, string> nameOf)
    {
        var v = viewed.ToUpperInvariant();
        return jobs.Where(Listed)
            .GroupBy(j => j.PrinterSerial.Length == 12 ? j.PrinterSerial.ToUpperInvariant() : v)
            .Select(g => Group(g.Key, g.Key == v, g.ToList()))
            // The one open on top; the rest by nameOf, which is the friendly name or a host.
            .OrderByDescending(g => g.Viewed)
            .ThenBy(g => nameOf(g.Serial), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(g => g.Serial, StringComparer.Ordinal)
            .ToList();
    }

    static readonly string[] HandFirst = { "state.service", "state.jam", "state.door", "state.toner", "state.paper" };

    static JobGroup Group(string serial, bool viewed, List<JobRecord> jobs)
    {
        // Open jobs first: those already on their way ahead of the queue, each oldest first.
        // Failures sit below them, newest first.
        var active = jobs.Where(j => !j.IsTerminal).OrderBy(j => j.State == JobState.Queued ? 1 : 0).ThenBy(j => j.Created).ToList();
        var spent = jobs.Where(j => j.State == JobState.Failed).OrderByDescending(j => j.Finished ?? j.Created);

        var (key, health) = Header(active);
        return new JobGroup(serial, viewed, active.Concat(spent).ToList(), key, health);
    }

    /// <summary>Something asking for a hand out-ranks everything else.</summary>
    static (string Key, GroupHealth Health) Header(List<JobRecord> active)
    {
        foreach (var k in HandFirst)
            if (active.Any(j => j.StateKey == k)) return (k, GroupHealth.Hand);
        // A job still waiting for its printer.
        if (active.Any(j => j.MessageKey == "job.waitprinter"))
            return ("state.offline", GroupHealth.Offline);
        if (active.Any(j => j.State is JobState.Sending or JobState.Held or JobState.Printing))
            return (active.Any(j => j.StateKey == "state.warmup") ? "state.warmup" : "state.printing", GroupHealth.Busy);
        // Handed over but not on the engine yet; the row never reads ready with work in it.
        if (active.Any(j => j.MessageKey == "job.inline")) return ("state.waiting", GroupHealth.Busy);
        return ("", GroupHealth.Quiet);
    }

    /// <summary>
    /// What the menu icon says: how many jobs are listed, and whether any printer needs a hand or any job failed.
    /// </summary>
    public static (int Active, bool Attention) Badge(IReadOnlyList<JobGroup> groups)
        => (groups.Sum(g => g.Jobs.Count),
            groups.Any(g => g.Health == GroupHealth.Hand || g.Jobs.Any(j => j.State == JobState.Failed)));
}

public sealed record JobGroup(
    string Serial,
    bool Viewed,
    IReadOnlyList<JobRecord> Jobs,
    string StateKey,
    GroupHealth Health);

/// <summary>How urgent a printer group's header is, which decides both its mark and whether the window brings itself up.</summary>
public enum GroupHealth
{
    Quiet,
    Busy,
    Offline,
    Hand,
}

/// <summary>
/// How one job was to be printed, as the window means it.
/// </summary>
public sealed record JobPrintOptions(int Darkness, bool FullBleedFit, double FullBleedMarginMm)
{
    public static JobPrintOptions Of(AppConfig c) => new JobPrintOptions(c.Darkness, c.FullBleedFit, c.FullBleedMarginMm).Normal();

    public JobPrintOptions Normal() => this with
    {
        Darkness = Math.Clamp(Darkness, -5, 5),
        FullBleedMarginMm = Math.Max(0, Math.Round(FullBleedMarginMm, 1)),
    };

    /// <summary>The margin is only printed when fit is on, so it is only compared then.</summary>
    public bool SameAs(JobPrintOptions other)
        => Darkness == other.Darkness && FullBleedFit == other.FullBleedFit
           && (!FullBleedFit || Math.Abs(FullBleedMarginMm - other.FullBleedMarginMm) < 0.05);
}

using System.Text.Json;
using Solvomex.Core.Job;

namespace Solvomex.Core.Service;

/// <summary>Persisted job ledger.  One JSON line appended per state change
/// (append-only, crash-safe); the newest line per job id wins.</summary>
public sealed class JobStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, JobRecord> _jobs = new();
    private readonly string _path;
    public int MaxHistory { get; }
    public event Action<JobRecord>? Changed;

    public JobStore(string path, int maxHistory = 200)
    {
        _path = path;
        MaxHistory = maxHistory;
        Load();
    }

    private void Load()
    {
        lock (_gate)
        {
            _jobs.Clear();
            if (!File.Exists(_path)) return;
            var lines = 0;
            foreach (var line in File.ReadLines(_path))
            {
                lines++;
                if (line.Length == 0) continue;
                try
                {
                    var r = JsonSerializer.Deserialize<JobRecord>(line, Opts);
                    if (r is not null && r.Id.Length > 0) _jobs[r.Id] = r;
                }
                catch (JsonException) { /* torn line tail — skip */ }
            }
            // Bound disk use: rewrite only beyond 4x the cap, so typical
            // boots don't rewrite the file.
            if (lines > MaxHistory * 4) Compact();
        }
    }

    /// <summary>Rewrite the file to the <see cref="MaxHistory"/> newest jobs,
    /// atomically.  Only the latest snapshot of each kept job is written.</summary>
    private void Compact()
    {
        var keep = _jobs.Values.OrderByDescending(j => j.Created)
                       .Take(MaxHistory).ToList();
        _jobs.Clear();
        foreach (var r in keep) _jobs[r.Id] = r;
        var tmp = _path + ".tmp";
        File.WriteAllLines(tmp, keep.OrderBy(j => j.Created)
                                    .Select(j => JsonSerializer.Serialize(j, Opts)));
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>A random nonzero tag.</summary>
    public static uint NewTag()
    {
        uint t;
        do { t = (uint)Random.Shared.NextInt64(1, 0x1_0000_0000L); }
        while (t == 0);
        return t;
    }

    public JobRecord Create(string name, string file, string printerSerial,
                            PrintRoute route = PrintRoute.Wifi)
    {
        var r = new JobRecord
        {
            Id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" +
                 Guid.NewGuid().ToString("N")[..6],
            Name = name, File = file, Created = DateTime.Now,
            State = JobState.Queued, PrinterSerial = printerSerial,
            Route = route, Tag = NewTag(),
        };
        Update(r);
        return r;
    }

    public void Update(JobRecord r)
    {
        lock (_gate)
        {
            _jobs[r.Id] = r;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, JsonSerializer.Serialize(r, Opts) + "\n");
            // Compaction runs at load, not per change.
        }
        Changed?.Invoke(r);
    }

    /// <summary>Fill in a finished job's outcome.</summary>
    public void Apply(JobRecord r, JobResult res)
    {
        r.PagesPrinted = res.PagesPrinted;
        r.WireBytes    = res.WireBytes;
        r.BoardJobId   = res.JobId;
        r.Message      = res.Message;
        r.State = res.Outcome switch
        {
            JobOutcome.Printed => JobState.Printed,
            JobOutcome.Canceled => JobState.Canceled,
            _ => JobState.Failed,
        };
        // Localized key.
        r.MessageKey = res.Outcome switch
        {
            JobOutcome.Printed => "job.printed",
            JobOutcome.PartiallyPrinted => "job.partial",
            // 0x0008: the board reports the job as expired.
            JobOutcome.Refused when res.RefusalCode == 0x0008
                => "job.remoteexpired",
            JobOutcome.Refused => "job.refused",
            JobOutcome.Busy => "job.busytimeout",
            JobOutcome.Failed => "job.failed",
            JobOutcome.Unreachable => "job.unreachable",
            JobOutcome.Canceled => "job.canceled",
            _ => "",
        };
        r.Finished = DateTime.Now;
        Update(r);
    }

    public IReadOnlyList<JobRecord> All()
    {
        lock (_gate) return _jobs.Values.OrderByDescending(j => j.Created).ToList();
    }

    /// <summary>Jobs not yet finished, oldest first.</summary>
    public IReadOnlyList<JobRecord> Unfinished()
    {
        lock (_gate)
            return _jobs.Values.Where(j => !j.IsTerminal)
                        .OrderBy(j => j.Created).ToList();
    }

    public JobRecord? Get(string id)
    {
        lock (_gate) return _jobs.TryGetValue(id, out var r) ? r : null;
    }

    private static readonly JsonSerializerOptions Opts =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}

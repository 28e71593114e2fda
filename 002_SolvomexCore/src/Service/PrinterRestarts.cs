namespace Solvomex.Core.Service;

/// <summary>
/// Notices a printer restart from the running time the printer reports.
///
/// Running time goes backwards when it restarts, so the time it was seen and how far it had
/// run is enough to say so on the next read.
/// </summary>
public static class PrinterRestarts
{
    /// <summary>
    /// How far running time may lag behind the expected value before it counts as a restart,
    /// so that jitter between readings is not reported as one.
    /// </summary>
    public static readonly TimeSpan Slack = TimeSpan.FromSeconds(20);
    private static readonly Dictionary<string, (uint Uptime, DateTime At)> Last =
        new(StringComparer.OrdinalIgnoreCase);

    /// <param name="serial">The printer's serial number.</param>
    /// <param name="uptimeSeconds">The printer's running time, as carried in the enquiry it answered with.</param>
    /// <param name="nowUtc">When the enquiry was answered.</param>
    public static bool Observe(string serial, uint uptimeSeconds, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(serial) || uptimeSeconds == 0) return false;
        lock (Last)
        {
            var restarted = false;
            if (Last.TryGetValue(serial, out var prev))
            {
                // What the printer would be showing now, were it the same printer.
                var expected = prev.Uptime + (nowUtc - prev.At).TotalSeconds;
                restarted = uptimeSeconds + Slack.TotalSeconds < expected;
                if (restarted)
                {
                    var estRestart = nowUtc - TimeSpan.FromSeconds(uptimeSeconds);
                    Log.Warn(
                        $"printer {serial} restarted at about {estRestart.ToLocalTime():HH:mm:ss} " +
                        $"(running {uptimeSeconds} s now, {prev.Uptime} s at {prev.At.ToLocalTime():HH:mm:ss})");
                }
            }
            Last[serial] = (uptimeSeconds, nowUtc);
            return restarted;
        }
    }

    /// <summary>Forgets every recorded reading.</summary>
    internal static void Reset() { lock (Last) { Last.Clear(); } }
}

using System.Diagnostics;
using Solvomex.Core.Discovery;
using Solvomex.Core.Service;

namespace Solvomex.Core.Update;

/// <summary>
/// Sends firmware to a printer and watches it come back on the new version.
/// </summary>
public sealed class FirmwareUploader
{
    /// <summary>Seconds a printer must be up on the new firmware to count as updated.</summary>
    public const uint ConfirmedUptime = 15;

    public IProgress<OtaProgress>? Progress { get; init; }

    public TimeSpan AnswerTimeout { get; init; } = TimeSpan.FromSeconds(90);
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan RebootWindow { get; init; } = TimeSpan.FromSeconds(120);
    public TimeSpan NotTakenGrace { get; init; } = TimeSpan.FromSeconds(6);

    private async Task<OtaResult> WatchAsync(
        Func<CancellationToken, Task<BoardInfo>> probe,
        string serial,
        string oldVersion,
        string newVersion,
        uint uptime0,
        Stopwatch since,
        bool uncertain,
        CancellationToken ct)
    {
        Report(uncertain ? OtaStage.Verifying : OtaStage.Restarting, 100);
        var window = Stopwatch.StartNew();
        var sawNew = false;
        DateTime? idleOld = null;

        while (window.Elapsed < RebootWindow)
        {
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);

            BoardInfo? info;
            try
            {
                info = await probe(ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                info = null;
            }
            if (info is null || !SameSerial(info.Serial, serial))
                continue;

            // Less uptime than the clock allows since the send: it restarted.
            var rebooted = info.UptimeSeconds + 3u < uptime0 + since.Elapsed.TotalSeconds;

            if (info.Ota is > 0)
            {
                idleOld = null;
                Report(info.Ota == 3 ? OtaStage.Restarting : OtaStage.Verifying, 100);
                continue;
            }

            var isNew = SameVersion(info.Firmware, newVersion);
            var isOld = oldVersion.Length > 0 && SameVersion(info.Firmware, oldVersion);

            if (isNew && (rebooted || !isOld))
            {
                sawNew = true;
                if (info.UptimeSeconds < ConfirmedUptime)
                    continue;
                Log.Info($"firmware update: printer {serial} runs {info.Firmware} (up {info.UptimeSeconds} s) - done");
                return new OtaResult("ok", "updated to " + info.Firmware, info.Firmware);
            }

            if (isOld && (sawNew || rebooted))
                return Fail("rollback", "the printer came back on its previous firmware " + info.Firmware);

            if (uncertain && !rebooted && isOld)
            {
                idleOld ??= DateTime.UtcNow;
                if (DateTime.UtcNow - idleOld.Value >= NotTakenGrace)
                    return Fail("connection", "the answer was lost and the printer did not take the file; it keeps its current firmware");
            }
        }

        return Fail("timeout", $"printer {serial} did not come back within {RebootWindow.TotalSeconds:0} s");
    }

    private static bool SameSerial(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool SameVersion(string a, string b) =>
        DriverManifest.IsValidVersion(a) && DriverManifest.IsValidVersion(b) &&
        DriverManifest.CompareVersions(a, b) == 0;

    private void Report(OtaStage s, int pct) =>
        Progress?.Report(new OtaProgress(s, Math.Clamp(pct, 0, 100)));

    private static OtaResult Fail(string code, string why)
    {
        Log.Warn("firmware update: " + code + " - " + why);
        return new OtaResult(code, why, null);
    }
}

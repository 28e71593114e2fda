using System.Diagnostics;
using System.Net.Sockets;
using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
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

    /// <summary>Bytes of the file per FIRMWARE_DATA frame.</summary>
    public const int Chunk = 4096;

    /// <summary>
    /// Sends the file to the printer over a link from <paramref name="connect"/> (HELLO, serial check,
    /// FIRMWARE_BEGIN, the data, FIRMWARE_RESULT), then watches it restart on the new version through
    /// <paramref name="probe"/>. A refusal comes back with the printer's code (<see cref="OtaCode"/>).
    /// </summary>
    public async Task<OtaResult> UpdateAsync(Func<CancellationToken, Task<INplLink>> connect,
        Func<CancellationToken, Task<BoardInfo?>> probe, string serial, FirmwareFile file)
    {
        var ct = CancellationToken.None;
        Report(OtaStage.Checking, 0);
        BoardInfo? before;
        try { before = await probe(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { before = null; }
        // The printer's uptime at this moment tells a restart from a printer that stayed up.
        var since = Stopwatch.StartNew();
        string old;
        NplFwResult? res = null;
        try
        {
            using var link = await connect(ct).ConfigureAwait(false);
            var c = link.Client;
            var hello = await c.HelloAsync("SOLVOMEX-Windows-firmware", ct).ConfigureAwait(false);
            if (!SameSerial(hello.Serial, serial))
                return Fail(OtaCode.Unreachable, $"the link answers as printer {hello.Serial}, not {serial}");
            old = before?.Firmware is { Length: > 0 } f ? f : hello.Firmware;
            var bytes = file.Bytes.ToArray();
            if (await c.FirmwareBeginAsync(bytes.Length, ct).ConfigureAwait(false) is { } no)
                return Fail(no.Code, no.Message);
            for (int off = 0; off < bytes.Length && res is null;)
            {
                int n = Math.Min(Chunk, bytes.Length - off);
                c.FirmwareData(bytes, off, n);
                off += n;
                Report(OtaStage.Uploading, (int)(100L * off / bytes.Length));
                res = c.TakeEarlyFwResult();
            }
            Report(OtaStage.Verifying, 100);
            res ??= await c.FirmwareResultAsync(AnswerTimeout, ct).ConfigureAwait(false);
            if (res is { Ok: false }) return Fail(res.Code, res.Message);
        }
        catch (Exception e) when (e is IOException or SocketException or TimeoutException)
        {
            return Fail(OtaCode.Connection, e.Message);
        }
        // No answer after the data: the printer may have taken the file all the same.
        return await WatchAsync(probe, serial, old, file.Manifest.Version, before?.UptimeSeconds ?? 0, since, res is null, ct)
            .ConfigureAwait(false);
    }

    private async Task<OtaResult> WatchAsync(
        Func<CancellationToken, Task<BoardInfo?>> probe,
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

/*
 * Uploads a firmware image to one printer over an NPL link, then polls the printer until it
 * reports the new version. UpdateAsync opens the link, checks the printer's serial and OTA
 * capability, starts the transfer and streams 4096-byte frames. It then waits for the printer's
 * verdict and disposes the link before watching begins. WatchAsync probes repeatedly and compares
 * the reported uptime with the time elapsed since the upload began to tell whether the printer
 * restarted. From that it decides success, rollback, a file that was not taken, or a timeout. Most
 * failures are logged and returned as OtaResult codes, while cancellation of ct propagates as an
 * exception.
 */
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
    public uint ConfirmedUptime { get; init; } = 15;

    /// <summary>
    /// This is optional, and null means no progress is reported; Report clamps every percentage to
    /// 0–100.
    /// </summary>
    public IProgress<OtaProgress>? Progress { get; init; }

    /// <summary>
    /// AnswerTimeout limits the wait for the verdict after the last frame. RebootWindow limits the
    /// whole watch loop, and PollInterval is the pause before each probe. NotTakenGrace is how long
    /// an uncertain upload may stay on the old version without a restart.
    /// </summary>
    public TimeSpan AnswerTimeout { get; init; } = TimeSpan.FromSeconds(90);
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan RebootWindow { get; init; } = TimeSpan.FromSeconds(120);
    public TimeSpan NotTakenGrace { get; init; } = TimeSpan.FromSeconds(6);

    /// <summary>Bytes per FIRMWARE_DATA frame.</summary>
    private const int Chunk = 4096;

    /// <summary>
    /// Sends <paramref name="file"/> to the printer <paramref name="serial"/> and watches it
    /// come back: "ok" once it runs the manifest's version, else the printer's refusal code or
    /// one of OtaCode's.
    /// </summary>
    public async Task<OtaResult> UpdateAsync(
        Func<CancellationToken, Task<INplLink>> connect,
        Func<CancellationToken, Task<BoardInfo?>> probe,
        string serial,
        FirmwareFile file,
        CancellationToken ct = default)
    {
        Report(OtaStage.Checking, 0);
        INplLink link;
        try
        {
            link = await connect(ct).ConfigureAwait(false);
        }
        catch (Exception e) when ((e is IOException or SocketException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            return Fail(OtaCode.Unreachable, e.Message);
        }

        // The bytes are copied into an array because FirmwareData takes an array, an offset and a
        // count.
        var image = file.Bytes.ToArray();
        string oldVersion;
        uint uptime0;
        // The stopwatch starts before the handshake, so the elapsed time covers the whole upload
        // when WatchAsync compares it with uptime0.
        var since = Stopwatch.StartNew();
        NplFwResult? answer = null;
        using (link)
        {
            var client = link.Client;
            try
            {
                var hello = await client.HelloAsync("SOLVOMEX-Windows-firmware", ct).ConfigureAwait(false);
                // The serial comparison ignores case. A different printer answering on the link is
                // reported as Unreachable.
                if (!SameSerial(hello.Serial, serial))
                    return Fail(OtaCode.Unreachable, "the printer there is " + hello.Serial + ", not " + serial);
                var info = BoardInfo.Parse(await client.StatusAsync(ct).ConfigureAwait(false));
                if (!info.CanOta)
                    return Fail(info.CableOnly ? OtaCode.Cable : OtaCode.NotCapable,
                        $"printer {serial} takes no firmware over the air");
                // The firmware version from the status reply is preferred, and the one from the
                // hello reply is used when the status version is empty.
                oldVersion = info.Firmware.Length > 0 ? info.Firmware : hello.Firmware;
                uptime0 = info.UptimeSeconds;

                // A result instead of READY is the printer turning the file away.
                if (await client.FirmwareBeginAsync(image.Length, ct).ConfigureAwait(false) is { } refused)
                    return Fail(refused.Code, refused.Message);

                // The loop stops early if the printer posts a result mid-upload. For a 10000-byte
                // image, frames of 4096, 4096 and 1808 bytes report 40, 81 and 100 percent.
                for (var off = 0; off < image.Length && answer is null; off += Chunk)
                {
                    ct.ThrowIfCancellationRequested();
                    var n = Math.Min(Chunk, image.Length - off);
                    client.FirmwareData(image, off, n);
                    // The 100L multiplier keeps (off + n) * 100 from overflowing int for images
                    // over about 21 MB.
                    Report(OtaStage.Uploading, (int)((off + n) * 100L / image.Length));
                    answer = client.TakeEarlyFwResult();
                }
            }
            catch (Exception e) when (e is IOException or InvalidDataException or System.Text.Json.JsonException)
            {
                // An IOException maps to Connection, and malformed data or bad JSON maps to
                // Protocol.
                return Fail(e is IOException ? OtaCode.Connection : OtaCode.Protocol, NplClosedException.Describe(e));
            }

            if (answer is null)
            {
                Report(OtaStage.Verifying, 100);
                try
                {
                    // An IOException here leaves answer null, which WatchAsync then treats as an
                    // uncertain outcome.
                    answer = await client.FirmwareResultAsync(AnswerTimeout, ct).ConfigureAwait(false);
                }
                catch (IOException e)
                {
                    // The printer may have taken the file and restarted before its answer came.
                    Log.Info("firmware update: the answer was lost (" + e.Message + ") - watching the printer");
                }
            }
        }

        // A refusal ends the update here. Both an accepted answer and no answer at all go on to
        // watching.
        if (answer is { Ok: false })
            return Fail(answer.Code, answer.Message);
        // The uncertain flag is true only when no verdict arrived.
        return await WatchAsync(probe, serial, oldVersion, file.Manifest.Version, uptime0, since,
            answer is null, ct).ConfigureAwait(false);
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
        // The stage reads Verifying when no verdict arrived, and Restarting when the printer
        // accepted the file.
        Report(uncertain ? OtaStage.Verifying : OtaStage.Restarting, 100);
        var window = Stopwatch.StartNew();
        var sawNew = false;
        DateTime? idleOld = null;

        while (window.Elapsed < RebootWindow)
        {
            // The delay comes first, so the first probe happens one PollInterval after watching
            // starts.
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);

            BoardInfo? info;
            try
            {
                info = await probe(ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A failed probe counts the same as no reply, and the loop simply tries again.
                info = null;
            }
            if (info is null || !SameSerial(info.Serial, serial))
                continue;

            // Less uptime than the clock allows since the send: it restarted.
            var rebooted = info.UptimeSeconds + 3u < uptime0 + since.Elapsed.TotalSeconds;

            // The restart test above allows 3 s of slack. With uptime0 at 500 and 60 s elapsed, an
            // uptime of 20 counts as restarted (23 < 560), but 558 does not (561). A positive Ota
            // value resets the idle timer; a value of 3 is reported as Restarting, and other
            // values as Verifying.
            if (info.Ota is > 0)
            {
                idleOld = null;
                Report(info.Ota == 3 ? OtaStage.Restarting : OtaStage.Verifying, 100);
                continue;
            }

            var isNew = SameVersion(info.Firmware, newVersion);
            // An empty oldVersion never counts as old. SameVersion rejects invalid strings, so an
            // unreadable version matches neither the old nor the new version.
            var isOld = oldVersion.Length > 0 && SameVersion(info.Firmware, oldVersion);

            // A matching new version counts only after a restart, or when it differs from the old
            // version. If the old and new versions are equal, a restart is required.
            if (isNew && (rebooted || !isOld))
            {
                sawNew = true;
                // Success waits until the printer has been up for ConfirmedUptime seconds (15 by
                // default) on the new version.
                if (info.UptimeSeconds < ConfirmedUptime)
                    continue;
                Log.Info($"firmware update: printer {serial} runs {info.Firmware} (up {info.UptimeSeconds} s) - done");
                return new OtaResult(OtaCode.Ok, "updated to " + info.Firmware, info.Firmware);
            }

            // Seeing the old version after the new one appeared, or after a restart, counts as
            // Rollback.
            if (isOld && (sawNew || rebooted))
                return Fail(OtaCode.Rollback, "the printer came back on its previous firmware " + info.Firmware);

            // This applies only when the verdict was lost: the old version shown without a restart
            // for NotTakenGrace means the file was not taken.
            if (uncertain && !rebooted && isOld)
            {
                idleOld ??= DateTime.UtcNow;
                if (DateTime.UtcNow - idleOld.Value >= NotTakenGrace)
                    return Fail(OtaCode.Connection, "the answer was lost and the printer did not take the file; it keeps its current firmware");
            }
        }

        // The loop ran out of RebootWindow without reaching a decision.
        return Fail(OtaCode.Timeout, $"printer {serial} did not come back within {RebootWindow.TotalSeconds:0} s");
    }

    private static bool SameSerial(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both strings must be valid versions, so an invalid string never counts as equal, not even to
    /// itself.
    /// </summary>
    private static bool SameVersion(string a, string b) =>
        DriverManifest.IsValidVersion(a) && DriverManifest.IsValidVersion(b) &&
        DriverManifest.CompareVersions(a, b) == 0;

    private void Report(OtaStage s, int pct) =>
        Progress?.Report(new OtaProgress(s, Math.Clamp(pct, 0, 100)));

    /// <summary>
    /// Logs a warning and returns a result whose Version is null.
    /// </summary>
    private static OtaResult Fail(string code, string why)
    {
        Log.Warn("firmware update: " + code + " - " + why);
        return new OtaResult(code, why, null);
    }
}

// A stand-in for the printer's firmware update over NPL, for tests: FW_BEGIN (size and a proof for
// the firmware domain), FW_DATA collected, checked and answered with FW_RESULT, then a restart after
// which the board runs the version the image carried, its uptime from zero.
// The image this stand-in takes (FirmwareImage builds one): a head line "NPFW <model> <version>\n",
// any bytes, and in its last 32 bytes the SHA-256 of everything before them. Refusals come as
// FW_RESULT with OtaCode's codes: auth, busy, updating, size, length, image, model, older, corrupt.
using System.Security.Cryptography;
using System.Text;
using Solvomex.Core.Npl;
using Solvomex.Core.Update;

namespace PrinterStandIn;

public sealed partial class StandInPrinter
{
    /// <summary>How long a restart after an update keeps the board silent.</summary>
    public TimeSpan RestartTime { get; set; } = TimeSpan.FromMilliseconds(300);

    private NplSession? _installer;        // the connection an image is coming in on
    private volatile bool _restarting;
    private int _otaStage = 1, _otaPercent; // status ota (1 receiving, 2 checking) and otap while Updating

    /// <summary>An image in the form this stand-in takes, <paramref name="size"/> bytes long.</summary>
    public static byte[] FirmwareImage(string model, string version, int size)
    {
        var b = new byte[size];
        new Random(size).NextBytes(b);
        var head = Encoding.ASCII.GetBytes($"NPFW {model} {version}\n");
        head.CopyTo(b, 0);
        SHA256.HashData(b.AsSpan(0, size - 32)).CopyTo(b, size - 32);
        return b;
    }

    /// <summary>FW_BEGIN: null when the image may come, else the refusal's code.</summary>
    internal string? BeginInstall(NplSession s, long size)
    {
        lock (_gate)
        {
            if (_active is not null) return OtaCode.Busy;
            if (Updating) return OtaCode.Updating;
            if (size is < 64 or > FirmwareManifest.MaxSize) return OtaCode.Size;
            (_installer, Updating, _otaStage, _otaPercent) = (s, true, 1, 0);
            return null;
        }
    }

    internal void InstallProgress(int percent, bool checking)
    {
        lock (_gate) (_otaPercent, _otaStage) = (percent, checking ? 2 : 1);
    }

    internal void EndInstall()
    {
        lock (_gate) (_installer, Updating) = (null, false);
    }

    /// <summary>A refusal's code when the image's head line does not fit this board.</summary>
    internal string? CheckHead(string head)
    {
        var p = head.Split(' ');
        if (p.Length != 3 || p[0] != "NPFW" || !FirmwareManifest.IsStrictVersion(p[2])) return OtaCode.Image;
        if (p[1] != Model) return OtaCode.Model;
        lock (_gate) return DriverManifest.CompareVersions(p[2], Firmware) > 0 ? null : OtaCode.Older;
    }

    /// <summary>The image is in: the board goes silent for RestartTime and comes back on it.</summary>
    internal void Restart(string version)
    {
        lock (_gate) _installer = null;        // its connection closing does not end the install
        _restarting = true;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(RestartTime, _stop.Token); }
            catch (OperationCanceledException) { return; }
            lock (_gate) (Firmware, _started, _installer, Updating) = (version, DateTime.UtcNow, null, false);
            _restarting = false;
        });
    }
}

internal sealed partial class NplSession
{
    private byte[]? _fw;                   // the image between FW_BEGIN and FW_RESULT
    private int _fwGot;
    private string? _fwVersion;            // from its head line, once that is in

    private bool FirmwareBegin(NplReader r)
    {
        var size = r.U32();
        if (!CryptographicOperations.FixedTimeEquals(r.Bytes(32), NplAuth.Proof(NplAuth.FirmwareDomain, _nonce, _p.Serial)))
            return FwResult(OtaCode.Auth, "the firmware proof does not match");
        if (_p.BeginInstall(this, size) is { } no)
            return FwResult(no, $"an image of {size} bytes is not taken now");
        (_fw, _fwGot, _fwVersion) = (new byte[size], 0, null);
        Send(new NplWriter(NplSpec.FwReady));
        return true;
    }

    private bool FirmwareData(byte[] data)
    {
        if (_fw is not { } fw) return true;    // frames already underway when a refusal went out
        if (_fwGot + data.Length > fw.Length)
            return FwResult(OtaCode.Length, "more data than FW_BEGIN announced");
        data.CopyTo(fw, _fwGot);
        _fwGot += data.Length;
        _p.InstallProgress((int)(_fwGot * 100L / fw.Length), _fwGot == fw.Length);
        if (_fwVersion is null)
        {
            var end = Array.IndexOf(fw, (byte)'\n', 0, Math.Min(_fwGot, 64));
            if (end < 0 && _fwGot < 64) return true;
            var head = end < 0 ? "" : Encoding.ASCII.GetString(fw, 0, end);
            if (_p.CheckHead(head) is { } no) return FwResult(no, $"the image \"{head}\" is not for this printer");
            _fwVersion = head.Split(' ')[2];
        }
        if (_fwGot < fw.Length) return true;
        if (!SHA256.HashData(fw.AsSpan(0, fw.Length - 32)).SequenceEqual(fw.AsSpan(fw.Length - 32)))
            return FwResult(OtaCode.Corrupt, "the image's checksum does not match");
        _fw = null;
        Send(new NplWriter(NplSpec.FwResult).U8(1).Str(OtaCode.Ok).Str("installed, restarting").Str(_fwVersion));
        _p.Restart(_fwVersion);
        return false;                          // the connection goes down with the restart
    }

    /// <summary>A refusal: the upload ends, the connection stays.</summary>
    private bool FwResult(string code, string message)
    {
        if (_fw is not null) _p.EndInstall();
        _fw = null;
        Send(new NplWriter(NplSpec.FwResult).U8(0).Str(code).Str(message).Str(_p.Firmware));
        return true;
    }
}

using System.Text;

namespace Solvomex.Core.Update;

/// <summary>
/// The removable drive a printer in update mode presents. The firmware file
/// is copied to its root; nothing on it is ever deleted.
/// </summary>
public sealed record UpdateDrive(
    string Root,
    string Label,
    string Model = "",
    string Serial = "",
    string Firmware = "")
{
    /// <summary>The printer keeps a log on the drive - it tells what the
    /// printer is and which firmware already runs on it.</summary>
    public static readonly string[] LogFiles = { "SOLVOMEX_LOG.TXT", "LBP2900_LOG.TXT" };

    public const string LabelWifi = "SOLVOMEX-FW";
    public const string LabelLegacy = "LBP2900-FW";

    /// <summary>
    /// The first known log file at the drive's root, or null.
    /// </summary>
    public static string? FindLog(string root)
    {
        foreach (var name in LogFiles)
        {
            var p = Path.Combine(root, name);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    public static bool IsUpdateLabel(string? label) =>
        string.Equals(label, LabelWifi, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(label, LabelLegacy, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The drive of a printer in update mode, or null. Removable and labelled
    /// AND holding a log is the whole identification. Errors are swallowed per
    /// drive - some drives refuse any query.
    /// </summary>
    public static UpdateDrive? Find()
    {
        try
        {
            foreach (var info in DriveInfo.GetDrives())
            {
                try
                {
                    if (info.DriveType != DriveType.Removable || !info.IsReady || !IsUpdateLabel(info.VolumeLabel))
                        continue;

                    var log = FindLog(info.RootDirectory.FullName);
                    if (log is null) continue;

                    var head = ReadHead(log);
                    var (model, serial) = ReadIdentity(head);
                    return new UpdateDrive(info.RootDirectory.FullName, info.VolumeLabel, model, serial, ReadFirmware(head));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// The first 4 KB of the log, or empty when it cannot be read.
    /// </summary>
    static string ReadHead(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var buf = new byte[4096];
            int got = f.Read(buf, 0, buf.Length);
            return Encoding.ASCII.GetString(buf, 0, got);
        }
        catch (Exception) { return ""; }
    }

    public static (string Model, string Serial) ReadIdentity(string log)
    {
        var model = "";
        var serial = "";
        foreach (var line in log.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (key.Equals("Model", StringComparison.OrdinalIgnoreCase) && model.Length == 0)
                model = value;
            else if (key.Equals("Board serial", StringComparison.OrdinalIgnoreCase) && serial.Length == 0)
                serial = value.ToUpperInvariant();
        }
        return (model, serial);
    }

    /// <summary>
    /// The "Firmware" line of the log: a value that is not a valid version is
    /// treated as nothing instead of guessed.
    /// </summary>
    public static string ReadFirmware(string log)
    {
        foreach (var line in log.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0 || !line[..colon].Trim().Equals("Firmware", StringComparison.OrdinalIgnoreCase))
                continue;
            var v = line[(colon + 1)..].Trim().TrimStart('v', 'V');
            return DriverManifest.IsValidVersion(v) ? v : "";
        }
        return "";
    }

    /// <summary>
    /// True only for an SOLVOMEX whose serial matches the given one exactly -
    /// another printer's drive must never produce a match.
    /// </summary>
    public bool IsPrinter(string serial) =>
        Model.Equals("SOLVOMEX", StringComparison.OrdinalIgnoreCase) &&
        serial.Length > 0 && Serial.Equals(serial, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Copies the firmware to the drive's root. A drive short of space or
    /// already holding a .bin is refused; nothing is removed.
    /// </summary>
    public static void CopyFirmware(FirmwareFile fw, string driveRoot, IProgress<int>? percent = null)
    {
        ReadOnlyMemory<byte> data = fw.Bytes;
        try
        {
            var free = new DriveInfo(driveRoot).AvailableFreeSpace;
            if (free < data.Length)
                throw new IOException($"the printer's drive has {free / 1024} KB free, the file needs {data.Length / 1024} KB");
        }
        catch (ArgumentException) { }

        var other = Directory.EnumerateFiles(driveRoot, "*.bin").FirstOrDefault();
        if (other is not null)
            throw new IOException("the printer's drive already holds " + Path.GetFileName(other));

        using var f = new FileStream(Path.Combine(driveRoot, fw.Manifest.File), FileMode.Create,
            FileAccess.Write, FileShare.None, 64 * 1024,
            FileOptions.WriteThrough);
        for (var off = 0; off < data.Length; off += 64 * 1024)
        {
            var n = Math.Min(64 * 1024, data.Length - off);
            f.Write(data.Span.Slice(off, n));
            percent?.Report((int)((off + n) * 100L / data.Length));
        }
        f.Flush(true);
    }
}

using System.Globalization;

namespace Solvomex.Core.Update;

/// <summary>
/// Which firmware generation a printer takes — and so which signed channel and
/// which binary it may be offered. There are two generations, 4 M and 8 M, each
/// with its own product name and folder; no code path may present one firmware
/// binary under the other channel's manifest.
/// </summary>
public sealed record FirmwareChannel(string Product, string Folder)
{
    /// <summary>The 4 M generation every unclassifiable caller falls back to.</summary>
    public static readonly FirmwareChannel Wifi4M = new("SOLVOMEX", "solvomex/firmware");

    /// <summary>
    /// The 8 M generation.
    /// </summary>
    public static readonly FirmwareChannel Wifi8M = new("SOLVOMEX-8M", "solvomex/firmware-8m");

    public static readonly FirmwareChannel[] All = [Wifi4M, Wifi8M];

    /// <summary>Where the channel's latest signed manifest is published.</summary>
    public string LatestUrl => "https://dl.firmware-host.example/" + Folder + "/latest/";

    /// <summary>The prefix a versioned file is fetched under: <c>…/v{version}/{file}</c>.</summary>
    public string DownloadRoot => "https://dl.firmware-host.example/" + Folder + "/";

    /// <summary>
    /// Which channel a printer running <paramref name="printerVersion"/> must
    /// use — 4M always for an unreadable answer.
    /// </summary>
    public static FirmwareChannel For(string printerVersion)
        => MajorOf(printerVersion) >= Wifi8MMajor ? Wifi8M : Wifi4M;

    /// <summary>
    /// The lowest major version that belongs to the 8 M generation.
    /// </summary>
    public const int Wifi8MMajor = 3;

    public static int MajorOf(string version)
        => DriverManifest.IsValidVersion(version)
           && int.TryParse(version.Trim().TrimStart('v', 'V').Split('.')[0],
                           NumberStyles.None, CultureInfo.InvariantCulture, out var m)
               ? m : -1;
}

/*
 * Holds the user's settings and the printers seen so far, stored as indented camel-case JSON. Load
 * reads the file, then tidies it: it settles the window choice, upper-cases serial keys, drops
 * null or empty entries and moves a legacy UsbSerial into PrinterSerial. A file that fails to read
 * is copied aside, and defaults are returned. Remember records a printer's address and name under
 * its upper-cased serial and reports whether anything changed, so the caller knows to Save.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Solvomex.Core.Raster;

namespace Solvomex.Core.Service;

public sealed class AppConfig
{
    public string PrinterSerial { get; set; } = "";
    public string FirmwareHeld { get; set; } = "";
    public string FirmwareArmed { get; set; } = "";
    /// <summary>
    /// Load drops null and empty entries from this list.
    /// </summary>
    public List<string> FirmwareNotForced { get; set; } = new();
    /// <summary>
    /// Load upper-cases these keys and drops entries whose value is null.
    /// </summary>
    public Dictionary<string, string> FirmwareRolledBack { get; set; } = new();
    public string PrinterIp { get; set; } = "";
    public string PrinterHost { get; set; } = "";
    /// <summary>
    /// Keyed by the upper-cased 12-character serial; Remember and Known both upper-case before
    /// looking up.
    /// </summary>
    public Dictionary<string, KnownPrinter> Printers { get; set; } = new();
    /// <summary>
    /// Zero means not yet assigned; EnsureQueueSource fills it in.
    /// </summary>
    public uint QueueSource { get; set; }
    public double PrintableLeftMm { get; set; } = 5.8;
    public double PrintableTopMm { get; set; } = 0.3;
    public double ShiftXMm { get; set; }
    public double ShiftYMm { get; set; } = 2;
    public int Darkness { get; set; }
    public int WhitePoint { get; set; } = 247;
    public bool TextAntialias { get; set; }
    public bool FullBleedFit { get; set; } = true;
    public double FullBleedMarginMm { get; set; } = 5;
    public string Language { get; set; } = "";
    public bool ShowWindowOnPrint { get; set; } = true;
    public bool ShowWindowOnError { get; set; }
    public int WaitForPrinterMinutes { get; set; } = 10;
    public int KeepDoneDays { get; set; } = 3;
    /// <summary>
    /// Read only by Load, which moves it into PrinterSerial and then clears it, so a later Save
    /// writes it empty.
    /// </summary>
    public string UsbSerial { get; set; } = "";

    public void ResetPrintSettings()
    {
        // The defaults live only in the property initialisers, so a fresh instance supplies them.
        // The printer, the language, the window choices and the timeouts are left alone.
        var d = new AppConfig();
        PrintableLeftMm = d.PrintableLeftMm;
        PrintableTopMm = d.PrintableTopMm;
        ShiftXMm = d.ShiftXMm;
        ShiftYMm = d.ShiftYMm;
        WhitePoint = d.WhitePoint;
        Darkness = d.Darkness;
        FullBleedFit = d.FullBleedFit;
        FullBleedMarginMm = d.FullBleedMarginMm;
        TextAntialias = d.TextAntialias;
    }

    [JsonIgnore]
    public bool HasPrinter => PrinterSerial.Length == 12;

    public bool Remember(string serial, string ip, string host, string? name)
    {
        var key = serial.ToUpperInvariant();
        // The same 12-character rule as HasPrinter; a shorter or longer serial is not stored and
        // reports no change.
        if (key.Length != 12) return false;
        bool dirty = false;
        if (!Printers.TryGetValue(key, out var k)) { Printers[key] = k = new(); dirty = true; }
        // An empty ip or host keeps the stored value rather than erasing it.
        if (ip.Length > 0 && k.Ip != ip) { k.Ip = ip; dirty = true; }
        if (host.Length > 0 && k.Host != host) { k.Host = host; dirty = true; }
        // A null name rewrites nothing.
        if (name != null && k.Name != name) { k.Name = name; dirty = true; }
        if (key == PrinterSerial.ToUpperInvariant())
        {
            if (ip.Length > 0 && PrinterIp != ip) { PrinterIp = ip; dirty = true; }
            if (host.Length > 0 && PrinterHost != host) { PrinterHost = host; dirty = true; }
        }
        return dirty;
    }

    public KnownPrinter? Known(string serial)
        => Printers.TryGetValue(serial.ToUpperInvariant(), out var k) ? k : null;

    /// <summary>
    /// Assigns a tag on first use and returns the stored one afterwards; the new value is kept only
    /// once the caller saves.
    /// </summary>
    public uint EnsureQueueSource() => QueueSource == 0 ? QueueSource = JobStore.NewTag() : QueueSource;

    [JsonIgnore]
    public PlacementSettings Placement => new()
    {
        PrintableLeftMm = PrintableLeftMm,
        PrintableTopMm = PrintableTopMm,
        ShiftXMm = ShiftXMm,
        ShiftYMm = ShiftYMm,
    };

    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static AppConfig Load(string? path = null)
    {
        path ??= AppPaths.ConfigFile;
        try
        {
            if (File.Exists(path))
            {
                // A file containing only JSON null deserialises to null, which falls back to
                // defaults.
                var c = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Opts) ?? new AppConfig();
                c.NormalizeWindowChoice();
                c.Printers = c.Printers.Where(p => p.Value != null)
                    .ToDictionary(p => p.Key.ToUpperInvariant(), p => p.Value);
                c.FirmwareNotForced = (c.FirmwareNotForced ?? []).Where(k => !string.IsNullOrEmpty(k)).ToList();
                c.FirmwareRolledBack = (c.FirmwareRolledBack ?? []).Where(p => p.Value != null)
                    .ToDictionary(p => p.Key.ToUpperInvariant(), p => p.Value);
                // A stored UsbSerial is taken only when no valid PrinterSerial exists.
                if (!c.HasPrinter && c.UsbSerial.Length == 12) c.PrinterSerial = c.UsbSerial;
                c.UsbSerial = "";
                return c;
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // Keeps the unreadable file as path.bad for inspection; a failed copy is ignored, and
            // defaults are returned either way.
            try { File.Copy(path, path + ".bad", overwrite: true); } catch { }
        }
        return new AppConfig();
    }

    /// <summary>
    /// Exactly one of the two window choices holds; a file that says both or neither is set back to one.
    /// </summary>
    public void NormalizeWindowChoice()
    {
        // With both set, the print choice wins; with neither set, the error choice is switched on.
        if (ShowWindowOnPrint && ShowWindowOnError) ShowWindowOnError = false;
        if (!ShowWindowOnPrint && !ShowWindowOnError) ShowWindowOnError = true;
    }

    public void Save(string? path = null)
    {
        path ??= AppPaths.ConfigFile;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous file whole.
        File.Move(tmp, path, true);
    }
}

public sealed class KnownPrinter
{
    /// <summary>
    /// Empty means not known yet; Remember never overwrites a value with an empty one.
    /// </summary>
    public string Ip { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>The name the printer reports for itself; empty when it answered once and didn't say.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// A human label for a printer that may be switched off, so its jobs never show as an anonymous
    /// serial number: the name it gave, else a host it can be found at, else the serial itself.
    /// </summary>
    public string DisplayName(string serial)
        => Name.Length > 0 ? Name : Host.Length > 0 ? Discovery.BoardInfo.ShortHost(Host) : serial;
}

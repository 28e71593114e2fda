namespace Solvomex.Core.Usb;

using Solvomex.Core.Discovery;

/// <summary>Everything the menus and dialogs need to know about<br/>
/// the printer, gathered in one place so every surface asks the<br/>
/// same question and gets the same answer.</summary>
public sealed record UsbState(bool Connected, int Devices, string Serial,
PrinterCondition? Condition, bool PortBusy, bool Printing,
/// <summary>Other printing devices connected.</summary>
string Other = "")
{
    /// <summary>No printer, nothing in use.</summary>
    public static UsbState None { get; } = new(false, 0, "", null, false, false);

    /// <summary>Details of the printer's board, when known.</summary>
    public BoardInfo? Board { get; init; }

    /// <summary>Some printer is connected, but not an SOLVOMEX.</summary>
    public bool OtherPrinter => !Connected && Other.Length > 0;

    /// <summary>The marketing name derived from the other printer when it is serial-shaped;<br/>
    /// otherwise the other printer's own name.</summary>
    public string OtherName => NameFor(Other) is { Length: > 0 } n ? n : Other;

    /// <summary>The marketing name derived from the serial (SOLVOMEX-XXXX), or "" when unknown.</summary>
    public string Name => NameFor(Serial);

    /// <summary>The marketing name derived from a serial of 12 hex digits, or "" for<br/>
    /// anything else.</summary>
    public static string NameFor(string serial) =>
        serial.Length == 12 && ulong.TryParse(serial,
            System.Globalization.NumberStyles.HexNumber, null, out var n)
            ? "SOLVOMEX-" + ((n + 1) & 0xFFFF).ToString("X4")
            : "";

    /// <summary>Nothing in the way and nothing occupying the port: this is the only state<br/>
    /// a print may start from.</summary>
    public bool Ready => Connected && !PortBusy && !Printing && Condition is null or PrinterCondition.Ready;

    /// <summary>The person has to attend to the machine - paper, door, jam, toner, service -<br/>
    /// before a print can go on.</summary>
    public bool NeedsHand => Connected && NeedsPerson(Condition);

    /// <summary>A status that needs a person at the machine.</summary>
    public static bool NeedsPerson(PrinterCondition? c) => c is PrinterCondition.PaperOut
        or PrinterCondition.Jam
        or PrinterCondition.CoverOpen or PrinterCondition.NoCartridge
        or PrinterCondition.ServiceError;

    /// <summary>Key into lang.ini describing the printer's state.</summary>
    public string Key =>
        !Connected ? "usb.notconnected" :
        Printing ? KeyFor(Condition, "state.printing") :
        !PortBusy ? KeyFor(Condition) : "usb.inuse";

    /// <summary>Key into lang.ini for a printer condition; a missing condition, or one<br/>
    /// without words of its own, falls back to <paramref name="otherwise"/>.</summary>
    public static string KeyFor(PrinterCondition? c, string otherwise = "state.ready") => c switch
    {
        PrinterCondition.PaperOut     => "state.paper",
        PrinterCondition.PaperReloaded=> "state.resuming",
        PrinterCondition.Jam          => "state.jam",
        PrinterCondition.CoverOpen    => "state.door",
        PrinterCondition.NoCartridge  => "state.toner",
        PrinterCondition.ServiceError => "state.service",
        PrinterCondition.Warming      => "state.warmup",
        PrinterCondition.Printing     => "state.printing",
        PrinterCondition.Updating     => "state.ota.usb",
        PrinterCondition.Unsupported  => "state.nomodel",
        _ => otherwise,
    };
}

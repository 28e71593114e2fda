using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Solvomex.Core.Service;

public sealed class JobRecord
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string File { get; set; } = "";
    public string PrinterSerial { get; set; } = "";
    public DateTime Created { get; set; }
    public DateTime? Finished { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public JobState State { get; set; }
    public string Message { get; set; } = "";
    public string MessageKey { get; set; } = "";

    [JsonIgnore]
    public string StateKey { get; set; } = "";
    public int Pages { get; set; }
    public int PagesPrinted { get; set; }
    /// <summary>How many pages are already inside the printer, which is not the same as how many the engine has turned.</summary>
    public int PagesSent { get; set; }
    public int Copies { get; set; } = 1;
    /// <summary>What we actually put on the wire, so the UI can show what is going over the wire.</summary>
    public long WireBytes { get; set; }
    public string Paper { get; set; } = "";
    public string Turn { get; set; } = "";

    /// <summary>The printer's id for this job once it has been sent, so cancel and hold can reach it.</summary>
    public int? BoardJobId { get; set; }

    public uint Tag { get; set; }

    [JsonIgnore]
    public uint BoardId { get; set; }

    /// <summary>A two-sided copy waits at the printer's flip gate for the stack to be turned.</summary>
    [JsonIgnore]
    public bool Flipping { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PrintRoute Route { get; set; }
    public bool AutoRoute { get; set; }
    /// <summary>Where the job came from: the printer's own panel, as opposed to our window or AirPrint.</summary>
    public bool Remote { get; set; }
    /// <summary>How many times this page list has been printed, so a wanted copy stays distinguishable from a mistake.</summary>
    public int Attempts { get; set; }
    public int[]? PageList { get; set; }
    /// <summary>What the window had been told when this was sent, so a retry produces it again.</summary>
    public JobPrintOptions Options { get; set; }

    [JsonIgnore]
    public bool IsTerminal => State is JobState.Printed or JobState.Canceled or JobState.Failed;

    /// <summary>Nothing left to do with it, and the file still there to do it with.</summary>
    [JsonIgnore]
    public bool CanRetry => State is JobState.Failed or JobState.Canceled && System.IO.File.Exists(File);
}

namespace Solvomex.Core.Remote;

// One status check, three answers:
//
//   1. is the Internet on?
//   2. is the server reachable, and how fast
//   3. is the printer reachable, and how fast

public sealed record RemoteCheck(DateTime At,
                                 string NetKind,
                                 bool ServerOk,
                                 double? ServerMs,
                                 string ServerHost, string ServerColo,
                                 bool ServerPaused,
                                 bool PrinterOk,
                                 double? PrinterMs,
                                 Exception PrinterWhy)
{
    public bool Internet => NetKind.Length > 0 || ServerOk;

    // The time the printer adds on top of the server round trip. null until both ran.
    public double? HopMs => PrinterMs is double p && ServerMs is double s ? Math.Max(0, p - s) : null;

    // Which part failed: "net", "server" or "printer"; null when everything answered.
    public string? Broken => !ServerOk ? (Internet ? "server" : "net")
                           : !PrinterOk ? "printer" : null;
    public HealthGrade Grade => Broken != null ? HealthGrade.Down : RemoteHealth.Of(PrinterMs);
}

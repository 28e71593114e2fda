// A stand-in for the remote-printing relay, for local runs: starts the printer stand-in and the relay on
// loopback with the printer on it, and says which SOLVOMEX_RELAY_DOOR points the program at it.
//   dotnet run --project stubs/RelayStandIn -- [--port 8443] [--npl-port 9120] [--http-port 8080] [--out pages]
// Needs the certificate from make-cert.sh. Runs until Ctrl+C (or SIGTERM).
using System.Globalization;
using System.Runtime.InteropServices;
using PrinterStandIn;
using Solvomex.Core.Npl;

namespace RelayStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        var o = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2) o[args[i].TrimStart('-')] = args[i + 1];
        if (args.Length % 2 != 0) { Console.Error.WriteLine("options: --port N --npl-port N --http-port N --out DIR"); return 2; }
        int Int(string k, int d) => o.TryGetValue(k, out var v) ? int.Parse(v, CultureInfo.InvariantCulture) : d;

        using var printer = new StandInPrinter(Path.GetFullPath(o.GetValueOrDefault("out", "pages")),
            Int("npl-port", NplSpec.TcpPort), Int("http-port", 8080));
        using var relay = new Relay(Int("port", 8443));
        relay.Attach(new StandInOnRelay(printer));
        Console.WriteLine($"printer stand-in {printer.Serial}: NPL on 127.0.0.1:{printer.NplPort}, "
                          + $"http://127.0.0.1:{printer.HttpPort}/api/info; relay id {printer.Remote.PrinterId}");
        Console.WriteLine($"relay stand-in: SOLVOMEX_RELAY_DOOR={relay.Door}");
        using var done = new ManualResetEventSlim();
        using var stopInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
        using var stopTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
        done.Wait();
        return 0;
    }
}

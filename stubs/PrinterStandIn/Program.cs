// A stand-in for the printer, for tests and local runs: the console start of StandInPrinter.
//   dotnet run --project stubs/PrinterStandIn -- [--npl-port 9120] [--http-port 8080] [--out pages]
//       [--serial 5E1F00A0B001] [--sheet-ms 500] [--retry-ms 1000]
// Listens on 127.0.0.1 only; port 0 picks a free one. Runs until Ctrl+C (or SIGTERM).
using System.Globalization;
using System.Runtime.InteropServices;
using Solvomex.Core.Npl;

namespace PrinterStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        var o = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (!args[i].StartsWith("--")) return Usage($"unknown argument {args[i]}");
            o[args[i][2..]] = args[i + 1];
        }
        if (args.Length % 2 != 0) return Usage($"{args[^1]} needs a value");
        int Int(string k, int d) => o.TryGetValue(k, out var v) ? int.Parse(v, CultureInfo.InvariantCulture) : d;

        using var p = new StandInPrinter(Path.GetFullPath(o.GetValueOrDefault("out", "pages")),
            Int("npl-port", NplSpec.TcpPort), Int("http-port", 8080), o.GetValueOrDefault("serial", "5E1F00A0B001").ToUpperInvariant())
        {
            SheetTime = TimeSpan.FromMilliseconds(Int("sheet-ms", 500)),
            RetryMs = Int("retry-ms", 1000),
        };
        Console.WriteLine($"printer stand-in {p.Serial}: NPL on 127.0.0.1:{p.NplPort}, "
                          + $"http://127.0.0.1:{p.HttpPort}/api/info, pages into {p.OutputDir}");
        using var done = new ManualResetEventSlim();
        using var stopInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
        using var stopTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
        done.Wait();
        return 0;
    }

    private static int Usage(string why)
    {
        Console.Error.WriteLine(why);
        Console.Error.WriteLine("options: --npl-port N --http-port N --out DIR --serial HEX12 --sheet-ms N --retry-ms N");
        return 2;
    }
}

// A stand-in for the remote-printing relay, for local runs: starts the relay on loopback and says which
// SOLVOMEX_RELAY_DOOR points the program at it. Usage: dotnet run --project stubs/RelayStandIn [port]
using RelayStandIn;

using var relay = new Relay(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine($"relay stand-in: SOLVOMEX_RELAY_DOOR={relay.Door}");
Console.WriteLine("Ctrl+C ends it.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;

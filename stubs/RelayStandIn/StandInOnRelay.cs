// A stand-in for a printer's link to the relay, for tests and local runs: puts the printer stand-in
// (stubs/PrinterStandIn) behind the relay stand-in. Its remote list (RemoteList) gives the id, the static
// key, the tickets and the verdicts; its NPL session answers over the sealed channel as it does on TCP.
using PrinterStandIn;
using Solvomex.Core.Remote;

namespace RelayStandIn;

public sealed class StandInOnRelay(StandInPrinter p) : IRelayPrinter
{
    public string PrinterId => p.Remote.PrinterId;
    public byte[] PrivateKey => p.Remote.PrivateKey;
    public string Name => p.Name;
    public string Serial => p.Serial;
    public uint Now => p.Remote.Now;
    public IEnumerable<byte[]> Tickets() => p.Remote.Tickets();
    public (RemoteVerdict Verdict, uint Until) Admit(byte[] deviceKey, RemoteKind kind, string name, byte[]? code) =>
        p.Remote.Admit(deviceKey, kind, name, code);
    public Task ServeAsync(Stream channel, CancellationToken ct) => p.ServeAsync(channel, ct);
}

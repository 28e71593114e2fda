// A stand-in for the printer's end of a relayed channel, for tests and local runs: the Noise IK responder
// (Noise.Handshake as the responder, over the printer's static key), the hello it reads from message 1,
// the welcome it answers with in message 2 (the printer's verdict, its grant's end and its clock), and
// then the printer's NPL session over the sealed channel (SealedStream). What the printer decides comes
// from IRelayPrinter; the byte layouts are those RemoteWire writes and reads on the PC's side.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Solvomex.Core.Remote;

namespace RelayStandIn;

/// <summary>A printer as the relay reaches it.</summary>
public interface IRelayPrinter
{
    /// <summary>16 characters of [a-z2-7]: what the relay routes by.</summary>
    string PrinterId { get; }
    /// <summary>The printer's static X25519 private key; an invite hands out its public half.</summary>
    byte[] PrivateKey { get; }
    string Name { get; }
    string Serial { get; }
    /// <summary>The printer's clock, Unix seconds: the welcome's "now".</summary>
    uint Now { get; }
    /// <summary>The tickets the printer lets the relay pass: one per known device, one per open invite.</summary>
    IEnumerable<byte[]> Tickets();
    /// <summary>The printer's word on a device that proved its key (and, joining, sent a code).</summary>
    (RemoteVerdict Verdict, uint Until) Admit(byte[] deviceKey, RemoteKind kind, string name, byte[]? code);
    /// <summary>The printer's NPL session over an opened channel, until either end closes it.</summary>
    Task ServeAsync(Stream channel, CancellationToken ct);
}

public sealed class PrinterEnd(IRelayPrinter p)
{
    public sealed record Hello(RemoteKind Kind, string Name, byte[]? Code);

    public async Task AnswerAsync(WebSocket ws, CancellationToken ct)
    {
        var m1 = await SealedStream.ReceiveAsync(ws, new byte[1024], ct);
        if (m1 is null) return;
        var hs = new Noise.Handshake(false, RemoteWire.Prologue(p.PrinterId), p.PrivateKey, null);
        var plain = hs.Read1(m1);
        if (plain is null || ParseHello(plain) is not { } hello)
        {
            await Relay.CloseAsync(ws, RemoteWire.CloseBad, ct);
            return;
        }
        var (verdict, until) = p.Admit(hs.RemoteStatic!, hello.Kind, hello.Name, hello.Code);
        var welcome = Welcome(verdict, until, p.Now, p.Name, p.Serial);
        var (m2, transport) = hs.Write2(RandomNumberGenerator.GetBytes(Noise.KeyLength), welcome);
        await ws.SendAsync(m2, WebSocketMessageType.Binary, true, ct);
        if (verdict is not (RemoteVerdict.Ok or RemoteVerdict.Joined))
        {
            await Relay.CloseAsync(ws, (int)WebSocketCloseStatus.NormalClosure, ct);
            return;
        }
        using var s = new SealedStream(ws, transport);
        await p.ServeAsync(s, ct);
        await Relay.CloseAsync(ws, (int)WebSocketCloseStatus.NormalClosure, ct);
    }

    /// <summary>1, kind, name length, name, flag, and the 16-byte code when the flag is 1; null for
    /// anything else.</summary>
    public static Hello? ParseHello(ReadOnlySpan<byte> b)
    {
        if (b.Length < 4 || b[0] != 1) return null;
        var nl = b[2];
        if (nl > RemoteWire.NameBytes || 3 + nl + 1 > b.Length) return null;
        var name = Encoding.UTF8.GetString(b.Slice(3, nl));
        var flag = b[3 + nl];
        var rest = b[(4 + nl)..];
        if (flag == 0 && rest.Length == 0) return new Hello((RemoteKind)b[1], name, null);
        if (flag == 1 && rest.Length == RemoteWire.CodeLength) return new Hello((RemoteKind)b[1], name, rest.ToArray());
        return null;
    }

    /// <summary>Verdict, until and now (u32 little-endian), name and serial each after a length byte.</summary>
    public static byte[] Welcome(RemoteVerdict v, uint until, uint now, string name, string serial)
    {
        var n = Encoding.UTF8.GetBytes(RemoteWire.DeviceName(name));
        var s = Encoding.ASCII.GetBytes(serial);
        var w = new byte[11 + n.Length + s.Length];
        w[0] = (byte)v;
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(1), until);
        BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(5), now);
        w[9] = (byte)n.Length;
        n.CopyTo(w, 10);
        w[10 + n.Length] = (byte)s.Length;
        s.CopyTo(w, 11 + n.Length);
        return w;
    }
}

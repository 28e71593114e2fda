namespace Solvomex.Core.Npl;

public sealed record RmLogLine(byte[] Fp, uint At, ushort Pages);
/// <summary>A standing-join request. Until is the session's end and Code4 the display
/// confirmation code.</summary>
public sealed record RmJoin(uint Seq, byte[] Fp, uint Until, byte[] Code4);
/// <summary>A successful long-session invite from the host's terminal. LifeS is the host-decided
/// session lifetime in seconds, returned so a shim can size its own poll timeout.</summary>
public sealed record RmInviteOk(string Id, byte[] Key, byte[] Code, int LifeS);
public sealed record RmDone(byte Of, byte Code, string Message)
{
    public bool Ok => Code == 0;
}
/// <summary>A host-evaluated NP-R setting's address (Key) plus its coarse result code and message;
/// Ok when the code is zero.</summary>
public sealed record NplSetResult(byte Key, byte Code, string Message)
{
    public bool Ok => Code == 0;
}

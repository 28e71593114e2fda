namespace Solvomex.Core.Remote;

// Everything needed to reach one remote printer and prove who this device is.
public sealed record RemoteTarget(string PrinterId,
                                  byte[] PrinterKey,
                                  RemoteIdentity Me,
                                  string DeviceName,
                                  RemoteKind Kind = RemoteKind.Windows,
                                  byte[]? InviteCode = null);

namespace Solvomex.Core.Npl;

/// <summary>The key hello: protocol version, firmware, serial, model and nonce.</summary>
public sealed record NplHello(ushort Proto, string Firmware, string Serial, string Model, string Nonce);

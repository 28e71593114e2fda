/*
 * Holds an outcome code, a message and an optional version; Ok is true only when Code equals
 * OtaCode.Ok.
 */
namespace Solvomex.Core.Update;

public sealed record OtaResult(string Code, string Message, string? Version = null)
{
    public bool Ok => Code == OtaCode.Ok;
}

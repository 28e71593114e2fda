namespace Solvomex.Core.Npl;

/// <summary>
/// The printer did not answer or closed the connection.
/// </summary>
public sealed class NplClosedException : IOException
{
    /// <summary>
    /// The printer's own reason for leaving. 0 when none was given.
    /// </summary>
    public ushort Code { get; }

    public NplClosedException(string message, ushort code = 0, Exception? inner = null)
        : base(message, inner) => Code = code;

    /// <summary>
    /// The whole cause chain, one log-sized string, at most five causes deep.
    /// </summary>
    public static string Describe(Exception ex)
    {
        var parts = new List<string>();
        for (var x = ex; x is not null && parts.Count < 5; x = x.InnerException)
            parts.Add(x.GetType().Name + ": " + x.Message);
        return string.Join(" <- ", parts);
    }
}

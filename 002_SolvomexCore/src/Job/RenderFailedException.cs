/*
 * Wraps any rasterizing failure in one exception type that callers can catch.
 */
namespace Solvomex.Core.Job;

/// <summary>A document failed to rasterize; the message reads "render failed: {inner message}" and the
/// original exception is kept as the inner exception.</summary>
public sealed class RenderFailedException : Exception
{
    /// <summary>
    /// A null inner throws NullReferenceException here.
    /// </summary>
    public RenderFailedException(Exception inner) : base($"render failed: {inner.Message}", inner) { }
}

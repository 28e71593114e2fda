namespace Solvomex.Core.Job;

/// <summary>Reports on the calling thread, without posting to a synchronization context.</summary>
public sealed class ImmediateProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

namespace Solvomex.Core.Update;

/// <summary>A pass that can be canceled: each pass runs on a fresh token that is<br/>
/// disposed when the pass ends.</summary>
public sealed class CancelableStep
{
    CancellationTokenSource? _cts;

    /// <summary>A pass is running and hasn't been asked to stop.</summary>
    public bool CanCancel => _cts is { IsCancellationRequested: false };

    /// <summary>The running pass was asked to stop - false when no pass is running.</summary>
    public bool Canceled => _cts?.IsCancellationRequested ?? false;

    /// <summary>Starts a pass, retiring any token an old one left behind.</summary>
    public CancellationToken Begin() { _cts?.Dispose(); _cts = new(); return _cts.Token; }

    /// <summary>Asks the pass to stop. False is a pass that has already ended.</summary>
    public bool Cancel()
    {
        if (!CanCancel) return false;
        _cts!.Cancel();
        return true;
    }

    /// <summary>Ends the pass.</summary>
    public void End() { _cts?.Dispose(); _cts = null; }

    /// <summary>Begin, do the work, End, and report whether it<br/>
    /// ran to its own end rather than being asked to stop.</summary>
    /// <param name="work">The pass body; takes the pass's cancellation token.</param>
    /// <returns>(Completed, the body's result)</returns>
    /// <remarks>
    /// OperationCanceledException classifies as canceled only when Canceled is true.<br/>
    /// A timeout token throws the same exception but leaves Canceled false, so it<br/>
    /// propagates to the caller.
    /// </remarks>
    public async Task<(bool Completed, T? Value)> RunAsync<T>(Func<CancellationToken, Task<T>> work)
    {
        var ct = Begin();
        try { var value = await work(ct); return (!Canceled, value); }
        catch (OperationCanceledException) when (Canceled) { return (false, default); }
        finally { End(); }
    }
}

using System.IO.Pipes;

namespace Solvomex.Core.Service;

public sealed partial class SpoolPipe
{
    /// <summary>
    /// One listener: a pipe instance under <see cref="Security"/>'s DACL that takes one
    /// connection, hands it to <see cref="ReceiveAsync"/> and opens again, until stopped.
    /// </summary>
    private async System.Threading.Tasks.Task ListenAsync()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var s = NamedPipeServerStreamAcl.Create(_pipe, PipeDirection.In, Listeners,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, Security());
                await s.WaitForConnectionAsync(ct).ConfigureAwait(false);
                await ReceiveAsync(s).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException)
            {
                return;
            }
            catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
            {
                Log.Warn($"spool: pipe {_pipe}: {e.Message}");
                await System.Threading.Tasks.Task.Delay(1000, ct).ContinueWith(_ => { }).ConfigureAwait(false);
            }
        }
    }
}

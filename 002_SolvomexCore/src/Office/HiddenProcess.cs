using System.Diagnostics;

namespace Solvomex.Core.Office;

/// <summary>Starts a program with no window and waits for it a limited time; on a time-out
/// or a cancel the program ends together with everything it started.</summary>
public static class HiddenProcess
{
    public enum Outcome { Exited, TimedOut, Canceled }

    public static (Outcome Outcome, int ExitCode) Run(string exe, string args, string cwd, TimeSpan limit, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = cwd,
        };
        using var p = Process.Start(psi)!;
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(limit);
        try
        {
            p.WaitForExitAsync(wait.Token).GetAwaiter().GetResult();
            return (Outcome.Exited, p.ExitCode);
        }
        catch (OperationCanceledException)
        {
        }

        try
        {
            p.Kill(entireProcessTree: true);
            p.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
        }

        return (ct.IsCancellationRequested ? Outcome.Canceled : Outcome.TimedOut, -1);
    }
}

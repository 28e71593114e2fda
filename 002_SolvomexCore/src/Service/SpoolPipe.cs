using System;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Solvomex.Core.Service;

/// <summary>
/// The job contract between the queue and the service over a named pipe: each connection
/// carries one document, which is kept only if it arrives as a whole PDF.
/// <para>
/// It holds <see cref="Listeners"/> instances at once, so the next client can connect
/// while the current one is being served.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed partial class SpoolPipe : System.IDisposable
{
    /// <summary>How many pipe instances listen at once.</summary>
    public const int Listeners = 2;

    private readonly string _pipe;
    private readonly string _incomingDir;
    private readonly string _prefix;
    private int _seq;

    /// <summary>
    /// The name this document should have in the spool. Asked before the first bytes,
    /// and again while the document comes in until it gives one.
    /// </summary>
    public System.Func<string?>? DocumentNameProvider { get; set; }
    public event System.Action<string, string?>? Claimed;

    public string PipeName => _pipe;

    private readonly System.Threading.CancellationTokenSource _stop = new();
    private System.Threading.Tasks.Task[] _listeners = System.Array.Empty<System.Threading.Tasks.Task>();

    public SpoolPipe(string pipeName, string incomingDir, string prefix = "")
    {
        _pipe = pipeName;
        _incomingDir = incomingDir;
        _prefix = prefix;
        System.IO.Directory.CreateDirectory(incomingDir);

        foreach (var f in System.IO.Directory.EnumerateFiles(incomingDir, prefix + "*.part"))
        {
            try
            {
                System.IO.File.Delete(f);
            }
            catch (System.Exception)
            {
            }
        }
    }

    public void Start()
    {
        if (_listeners.Length > 0)
        {
            return;
        }

        _listeners = System.Linq.Enumerable.Range(0, Listeners)
            .Select(_ => System.Threading.Tasks.Task.Run(ListenAsync))
            .ToArray();
    }

    /// <summary>
    /// The pipe's DACL. Network logons are denied ahead of the allows; LocalSystem, the
    /// builtin Administrators and the current user get full control, everyone else
    /// read/write.
    /// </summary>
    private static PipeSecurity Security()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        var current = WindowsIdentity.GetCurrent().User;
        if (current is not null)
        {
            security.AddAccessRule(new PipeAccessRule(current, PipeAccessRights.FullControl, AccessControlType.Allow));
        }

        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    private async System.Threading.Tasks.Task ReceiveAsync(NamedPipeServerStream s)
    {
        var ct = _stop.Token;

        var name = AskName();

        var stamp = $"{System.DateTime.Now:yyyyMMdd-HHmmss-fff}";
        var seq = System.Threading.Interlocked.Increment(ref _seq);

        var part = System.IO.Path.Combine(_incomingDir, $"{_prefix}{stamp}-{seq}.part");
        long n = 0;
        try
        {
            await using (var f = new System.IO.FileStream(part, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 65536, useAsync: true))
            {
                var buf = new byte[65536];
                int got;
                while ((got = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    await f.WriteAsync(buf.AsMemory(0, got), ct).ConfigureAwait(false);
                    n += got;
                    name ??= AskName();
                }
            }
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.OperationCanceledException or System.UnauthorizedAccessException)
        {
            Delete(part);

            if (!ct.IsCancellationRequested)
            {
                Log.Warn($"spool: a document on pipe {_pipe} broke off after {n:N0} B ({e.Message}) - dropped");
            }

            return;
        }

        if (n == 0)
        {
            Delete(part);
            return;
        }

        if (!IsWholePdf(part))
        {
            Delete(part);
            Log.Warn($"spool: a document on pipe {_pipe} ended after {n:N0} B without the end of a PDF (canceled in Windows?) - dropped");
            return;
        }

        var pdf = MoveIn(part, _incomingDir, _prefix, stamp, seq);

        Log.Info($"spool: received {System.IO.Path.GetFileName(pdf)} ({n:N0} B){(name is null ? "" : " \"" + name + "\"")}");
        Claimed?.Invoke(pdf, name);
    }

    /// <summary>
    /// Moves a finished <c>.part</c> file in under the first free <c>.pdf</c> name,
    /// trying up to a hundred alternatives.
    /// </summary>
    internal static string MoveIn(string part, string dir, string prefix, string stamp, int seq)
    {
        var k = 0;
        while (true)
        {
            var to = System.IO.Path.Combine(dir, k == 0 ? prefix + stamp + ".pdf" : $"{prefix}{stamp}-{seq}-{k}.pdf");
            try
            {
                System.IO.File.Move(part, to);
                return to;
            }
            catch (System.IO.IOException) when (k < 100 && System.IO.File.Exists(to) && System.IO.File.Exists(part))
            {
                k++;
            }
        }
    }

    /// <summary>
    /// Ends where a PDF ends. PDF allows bytes after '%%EOF', but a file ending anywhere
    /// else is one that finished short.
    /// </summary>
    public static bool IsWholePdf(string path)
    {
        try
        {
            using var f = System.IO.File.OpenRead(path);
            var n = (int)System.Math.Min(1024, f.Length);
            if (n < 5)
            {
                return false;
            }

            f.Seek(-n, System.IO.SeekOrigin.End);
            var tail = new byte[n];
            f.ReadExactly(tail);
            return System.Text.Encoding.ASCII.GetString(tail).Contains("%%EOF", System.StringComparison.Ordinal);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    private string? AskName()
    {
        try
        {
            var n = DocumentNameProvider?.Invoke()?.Trim();
            return System.String.IsNullOrEmpty(n) ? null : n;
        }
        catch
        {
            return null;
        }
    }

    private static void Delete(string path)
    {
        try
        {
            System.IO.File.Delete(path);
        }
        catch (System.Exception)
        {
        }
    }

    public void Dispose()
    {
        if (_stop.IsCancellationRequested)
        {
            return;
        }

        _stop.Cancel();
        try
        {
            System.Threading.Tasks.Task.WaitAll(_listeners, System.TimeSpan.FromSeconds(3));
        }
        catch (System.Exception)
        {
        }
    }
}

using System.Linq;

namespace Solvomex.Core.Service;

/// <summary>
/// The job contract between the queue and the service: watch the queue's own spool
/// file and move documents out of it as they arrive. An empty file is waited on for
/// <see cref="EmptyWatch"/> after its last write; a file with bytes in it is moved into
/// the incoming directory as soon as it can be. The directories are created if missing.
/// </summary>
public sealed class SpoolWatcher : System.IDisposable
{
    /// <summary>How long the spool file may sit empty after its last write before the watcher gives up on it.</summary>
    public static readonly System.TimeSpan EmptyWatch = System.TimeSpan.FromSeconds(2);

    /// <summary>How long to wait between tries while a document's still being written.</summary>
    public static readonly System.TimeSpan RetryInterval = System.TimeSpan.FromMilliseconds(5);

    private readonly string _spoolFile;
    private readonly string _incomingDir;
    private readonly string _prefix;
    private readonly System.IO.FileSystemWatcher? _fsw;
    private readonly System.Threading.Thread _thread;
    private readonly System.Threading.AutoResetEvent _signal = new(false);
    private volatile bool _disposed;

    public System.TimeSpan PollInterval { get; }

    /// <summary>
    /// The name to give the claimed document. Asked once the spool file is there,
    /// until it gives one.
    /// </summary>
    public System.Func<string?>? DocumentNameProvider { get; set; }

    public event System.Action<string, string?>? Claimed;

    public SpoolWatcher(string spoolFile, string incomingDir, System.TimeSpan? pollInterval = null, string prefix = "")
    {
        _spoolFile = spoolFile;
        _incomingDir = incomingDir;
        _prefix = prefix;
        PollInterval = pollInterval ?? System.TimeSpan.FromSeconds(2);

        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(spoolFile)!);
        System.IO.Directory.CreateDirectory(incomingDir);

        try
        {
            _fsw = new System.IO.FileSystemWatcher(System.IO.Path.GetDirectoryName(spoolFile)!, System.IO.Path.GetFileName(spoolFile))
            {
                NotifyFilter = System.IO.NotifyFilters.FileName
                    | System.IO.NotifyFilters.Size
                    | System.IO.NotifyFilters.LastWrite
                    | System.IO.NotifyFilters.CreationTime,
                EnableRaisingEvents = true,
            };
            _fsw.Changed += (_, _) => Wake();
            _fsw.Created += (_, _) => Wake();
            _fsw.Renamed += (_, _) => Wake();
        }
        catch (System.Exception e)
        {
            Log.Warn($"spool: FileSystemWatcher unavailable, polling only: {e.Message}");
        }

        _thread = new System.Threading.Thread(Run)
        {
            IsBackground = true,
            Name = "spool " + System.IO.Path.GetFileName(spoolFile),
            Priority = System.Threading.ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    private void Wake()
    {
        try
        {
            _signal.Set();
        }
        catch (System.ObjectDisposedException)
        {
        }
    }

    private void Run()
    {
        while (!_disposed)
        {
            try
            {
                // Claim everything that's ready right away, then sleep until something
                // moves or the timeout passes. The timeout is the backstop for anything
                // that happened between up here and waiting.
                do
                {
                }
                while (!_disposed && ClaimOne());
                _signal.WaitOne(PollInterval);
            }
            catch (System.ObjectDisposedException)
            {
                break;
            }
            catch (System.Exception e)
            {
                Log.Warn($"spool: {e.Message}");
                System.Threading.Thread.Sleep(PollInterval);
            }
        }
    }

    /// <returns>true if a document was claimed - go look for the next one.</returns>
    private bool ClaimOne()
    {
        string? name = null; // asked once, the first time the file looks like a document

        while (!_disposed)
        {
            System.IO.FileInfo info;
            try
            {
                info = new System.IO.FileInfo(_spoolFile);
                info.Refresh();
            }
            catch (System.Exception)
            {
                return false;
            }

            if (!info.Exists)
            {
                return false;
            }

            if (info.Length == 0)
            {
                if ((System.DateTime.UtcNow - info.LastWriteTimeUtc) > EmptyWatch)
                {
                    return false;
                }

                name ??= AskName();
                System.Threading.Thread.Sleep(RetryInterval);
                continue;
            }

            try
            {
                name ??= AskName();
                var to = System.IO.Path.Combine(_incomingDir, $"{_prefix}{System.DateTime.Now:yyyyMMdd-HHmmss-fff}.pdf");
                if (System.IO.File.Exists(to))
                {
                    to = System.IO.Path.Combine(_incomingDir, $"{_prefix}{System.DateTime.Now:yyyyMMdd-HHmmss-fff}-{System.Environment.TickCount64 % 1000:000}.pdf");
                }

                System.IO.File.Move(_spoolFile, to);
                Log.Info($"spool: claimed {System.IO.Path.GetFileName(to)} ({new System.IO.FileInfo(to).Length:N0} B){(name is null ? "" : " \"" + name + "\"")}");
                Claimed?.Invoke(to, name);
                return true;
            }
            catch (System.IO.FileNotFoundException)
            {
                return false;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                System.IO.Directory.CreateDirectory(_incomingDir);
            }
            catch (System.IO.IOException)
            {
                name ??= AskName();
                System.Threading.Thread.Sleep(RetryInterval);
            }
            catch (System.UnauthorizedAccessException)
            {
                name ??= AskName();
                System.Threading.Thread.Sleep(RetryInterval);
            }
        }

        return false;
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

    /// <summary>
    /// What's already waiting in the incoming dir - documents that were claimed but not
    /// yet printed - in name order.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> Leftovers()
    {
        return System.IO.Directory.EnumerateFiles(_incomingDir, "*.pdf").OrderBy(f => f, System.StringComparer.Ordinal);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_fsw is not null)
        {
            _fsw.EnableRaisingEvents = false;
            _fsw.Dispose();
        }

        Wake();
        _thread.Join(System.TimeSpan.FromSeconds(2));
        _signal.Dispose();
    }
}

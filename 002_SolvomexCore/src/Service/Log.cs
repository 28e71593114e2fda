/*
 * Writes timestamped, level-tagged lines to one file per day under the directory given to Init,
 * and raises LineWritten with each line so listeners can follow the log live. Before Init, Write
 * still builds the line and raises the event but writes no file. Init also deletes older log
 * files. One lock guards the path state and file access, and Tail reads the file of the most
 * recent write under that same lock.
 */
using System.Text;

namespace Solvomex.Core.Service;

/// <summary>File logging for the service.  Up to <see cref="KeepDays"/> of
/// history, one file per day; readable live.</summary>
public static class Log
{
    private static readonly object Gate = new();
    private static string? _dir;
    private static string? _todayPath;
    private static DateTime _today;
    public static int KeepDays{get;set;}=14;
    public static event Action<string>? LineWritten;

    public static void Init(string dir)
    {
        lock (Gate)
        {
            _dir = dir;
            // Failures creating or pruning the directory are swallowed, so Init never throws;
            // pruning happens only here.
            try { Directory.CreateDirectory(dir); Prune(dir); } catch { }
        }
    }

    public static void Info(string msg) => Write("I", msg);
    public static void Warn(string msg) => Write("W", msg);
    public static void Error(string msg) => Write("E", msg);
    public static void Error(string msg, Exception ex) =>
        Write("E", $"{msg}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string lvl, string msg)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {lvl} {msg}";
        lock (Gate)
        {
            try
            {
                if (_dir is not null)
                {
                    var today = DateTime.Today;
                    // The path is rebuilt when the date changes, so the first write after midnight
                    // starts a new dated file.
                    if (_todayPath is null || today != _today)
                    {
                        _today = today;
                        _todayPath = Path.Combine(_dir,
                            $"solvomex-{today:yyyyMMdd}.log");
                    }
                    File.AppendAllText(_todayPath, line + Environment.NewLine,
                                       Encoding.UTF8);
                }
            }
            catch { }
        }
        // Listeners run outside the lock, and any exception they throw is swallowed instead of
        // reaching the caller.
        try { LineWritten?.Invoke(line); } catch { }
    }

    private static void Prune(string dir)
    {
        // Age is judged by last write time: with KeepDays 14, a file untouched for more than 14
        // days is deleted.
        var cutoff = DateTime.Now.AddDays(-KeepDays);
        foreach (var f in Directory.EnumerateFiles(dir, "solvomex-*.log"))
        {
            try
            {
                if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
            }
            catch { }
        }
    }

    /// <summary>Last <paramref name="maxLines"/> lines of today's log.</summary>
    public static IReadOnlyList<string> Tail(int maxLines = 500)
    {
        lock (Gate)
        {
            try
            {
                if (_todayPath is null || !File.Exists(_todayPath)) return Array.Empty<string>();
                var all = File.ReadAllLines(_todayPath, Encoding.UTF8);
                return all.Length <= maxLines ? all : all[^maxLines..];
            }
            catch { return Array.Empty<string>(); }
        }
    }
}

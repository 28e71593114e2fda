/*
 * Decides how to move the print queues from earlier names to the current single queue. Existence
 * and port lookups are passed in as delegates, so the decisions can be tested without touching the
 * system.
 */
namespace Solvomex.Core.Service;

public static class QueueMigration
{
    public static readonly string[] ToRemove =
    {
        AppPaths.QueueNameUsb,
        AppPaths.QueueNameWifi,
        AppPaths.OldQueueNameUsb,
        AppPaths.OldQueueNameWifi,
    };

    /// <summary>
    /// The queue counts as installed when the current name exists, or when both queues of a
    /// USB/Wi-Fi pair exist under either naming.
    /// </summary>
    public static bool IsInstalled(System.Func<string, bool> exists)
    {
        if (exists(AppPaths.QueueName))
        {
            return true;
        }

        return exists(AppPaths.QueueNameUsb) && exists(AppPaths.QueueNameWifi)
            || exists(AppPaths.OldQueueNameUsb) && exists(AppPaths.OldQueueNameWifi);
    }

    public static bool NeedsPortUpdate(System.Func<string, bool> exists, System.Func<string, string> portOf)
    {
        // Any queue from ToRemove forces an update. Otherwise the current queue is checked for the
        // expected port, compared ignoring case, and a null port gives false.
        if (System.Linq.Enumerable.Any(ToRemove, exists))
        {
            return true;
        }

        if (exists(AppPaths.QueueName) && portOf(AppPaths.QueueName) is { } port)
        {
            return !System.String.Equals(port, AppPaths.PipePortName, System.StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    public static string? CurrentNameOf(string name)
    {
        return IsOurs(name) ? AppPaths.QueueName : null;
    }

    public static string? DefaultToSet(string? before, string? now, System.Func<string, bool> exists)
    {
        // The previous default wins over the current one. An empty-string previous default with no
        // current default also selects the queue, but a null previous default does not.
        var ours = IsOurs(before) ? CurrentNameOf(before!)
            : IsOurs(now) ? CurrentNameOf(now!)
            : before is { Length: 0 } && System.String.IsNullOrEmpty(now) ? AppPaths.QueueName
            : null;

        // Null is returned when nothing qualifies, when the current default already matches
        // ignoring case, or when the queue does not exist.
        if (ours is null || Is(now, ours) || !exists(ours))
        {
            return null;
        }

        return ours;
    }

    public enum DefaultRead
    {
        Name,
        None,
        Unreadable,
    }

    public static DefaultRead ReadFailure(int win32Error)
    {
        // Error 2 counts as no default set; every other code counts as unreadable.
        return win32Error == 2 ? DefaultRead.None : DefaultRead.Unreadable;
    }

    public static bool IsOurs(string? name)
    {
        // A null name is never ours. Matching against the own-name list ignores case.
        return name is not null && System.Linq.Enumerable.Any(AppPaths.OwnQueueNames, n => Is(name, n));
    }

    private static bool Is(string? a, string? b)
    {
        return a is not null && System.String.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
    }
}

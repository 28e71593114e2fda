namespace Solvomex.Core.Remote;

/// <summary>The printer is off or has no Internet; nothing was sent.</summary>
public sealed class RemoteOfflineException : IOException
{
    public RemoteOfflineException() : base(
        "The printer is off or has no Internet - nothing was sent") { }
}

/// <summary>The printer answered but refused this device.</summary>
public sealed class RemoteRefusedException : IOException
{
    public RemoteWire.Welcome Welcome { get; }

    public RemoteRefusedException(RemoteWire.Welcome w) : base(
        $"The printer refused this device ({w.Verdict})")
    {
        Welcome = w;
    }
}

/// <summary>The printer is busy with other devices.</summary>
public sealed class RemoteBusyException : IOException
{
    public RemoteBusyException() : base(
        "The printer is busy with other devices - try again in a moment") { }
}

/// <summary>None of the relay servers could be reached.</summary>
public sealed class RemoteUnreachableException : IOException
{
    public RemoteUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
}

/*
 * Wraps an NplClient over one of two routes and gives each a way to cancel a job outside the
 * running session. The TCP route keeps host and port so a cancel can open a second session, which
 * goes through hello and auth before sending the cancel. The USB route builds its connection on
 * the device stream and hands cancels to the device. On close it may first wait briefly for the
 * device's empty packet after an exact multiple of 64 bytes.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Solvomex.Core.Usb;

namespace Solvomex.Core.Npl;

/// <summary>A live link. Dispose ends the whole session.</summary>
public interface INplLink : IDisposable
{
    NplClient Client { get; }
    string Route { get; }
    /// <summary>Cancels a job beside the session: the TCP link opens a side connection, the USB link asks
    /// the device.</summary>
    Task<bool> CancelOutOfBandAsync(uint id, CancellationToken ct);

    /// <summary>
    /// Neither link here overrides this default, so both report false.
    /// </summary>
    public bool KeepWhileQueued => false;
}

public sealed class TcpNplLink : INplLink
{
    private readonly string _host; private readonly int _port;
    public NplClient Client { get; }
    public string Route => "wifi";
    public string Host => _host;

    private TcpNplLink(string host, int port, NplClient c) { _host = host; _port = port; Client = c; }

    public static async Task<TcpNplLink> ConnectAsync(string host, int port, CancellationToken ct)
    {
        var conn = await NplConnection.ConnectTcpAsync(host, port, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        return new TcpNplLink(host, port, new NplClient(conn));
    }

    public async Task<bool> CancelOutOfBandAsync(uint id, CancellationToken ct)
    {
        // Each cancel uses a fresh connection, disposed through the client when the method
        // returns.
        var conn = await NplConnection.ConnectTcpAsync(_host, _port, TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        using var c = new NplClient(conn);
        await c.HelloAsync("SOLVOMEX-Windows-cancel", ct).ConfigureAwait(false);
        await c.AuthAsync(ct).ConfigureAwait(false);
        return await c.CancelAsync(id, ct).ConfigureAwait(false);
    }

    public void Dispose() => Client.Dispose();
}

/// <summary>NPL over a USB device. Given an open device; the out-of-band cancel goes to the device.</summary>
[SupportedOSPlatform("windows")]
public sealed class UsbNplLink : INplLink
{
    private readonly NpUsbDevice _dev;
    public NplClient Client { get; }
    public string Route => "usb";
    public NpUsbDevice Device => _dev;

    public UsbNplLink(NpUsbDevice dev)
    {
        _dev = dev;
        Client = new NplClient(new NplConnection(dev.AsStream()));
    }

    public Task<bool> CancelOutOfBandAsync(uint id, CancellationToken ct)
    {
        // The result is true whenever _dev.Cancel returns; if it throws, the exception comes
        // straight out of this call instead of through the task.
        _dev.Cancel(id);
        return Task.FromResult(true);
    }

    public void Dispose()
    {
        // The wait only decides whether to log; the client is disposed either way.
        if (WaitsForEmptyPacket(Client.Connection.LastFrameBytes, () => _dev.EmptyPacketAfterData, EmptyPacketWait))
            Service.Log.Info($"usb: printer {_dev.Info.Serial} - closed without the empty packet after a {Client.Connection.LastFrameBytes}-byte reply");
        Client.Dispose();
    }

    /// <summary>True when the last reply was a whole number of 64-byte packets and the empty packet after it
    /// did not show up within max.</summary>
    internal static bool WaitsForEmptyPacket(int lastFrame, Func<bool> emptySeen, TimeSpan max)
    {
        // Only exact multiples of 64 wait. An 8-byte header with a 56-byte payload (64) polls,
        // while an 18-byte reply returns false at once.
        if (lastFrame <= 0 || lastFrame % 64 != 0) return false;
        var until = DateTime.UtcNow + max;
        while (!emptySeen())
        {
            if (DateTime.UtcNow >= until) return true;
            // Polls every 5 ms, blocking the calling thread for at most max.
            Thread.Sleep(5);
        }
        return false;
    }

    /// <summary>How long the close waits for the empty packet.</summary>
    public static readonly TimeSpan EmptyPacketWait = TimeSpan.FromMilliseconds(300);
}

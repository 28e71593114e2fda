using System.Diagnostics;
using System.Text.Json;
using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
using Solvomex.Core.Remote;

namespace Solvomex.Core.Service;

/// <summary>
/// The rest of the service: looks at a printer reached through the relay, the watch kept on it
/// while the window shows it, and the two gates a printer holds for the user (the duplex flip and
/// the paper tray).
/// </summary>
public sealed partial class PrintService
{
    /// <summary>
    /// One look at a remote printer: HELLO and STATUS through the relay. Unless <paramref name="fresh"/>,
    /// a look younger than <see cref="RemoteLookEvery"/> is taken as it is.
    /// </summary>
    private async Task<(BoardInfo? Info, Exception? Why)> RemoteLookAsync(RemotePrinter p, CancellationToken ct, bool fresh)
    {
        lock (_remoteLookLock)
        {
            if (!fresh && _looks.TryGetValue(p.Id, out var last) && DateTime.UtcNow - last.At < RemoteLookEvery)
                return (last.Info, last.Why);
        }
        var (info, why, rtts) = await LookAsync(p, "SOLVOMEX-Windows-status", 1, ct).ConfigureAwait(false);
        KeepLook(p.Id, info, why, rtts, info is null ? null : rtts[0]);
        return (info, why);
    }

    /// <summary>
    /// Keeps looking at a printer reached only through the relay, while someone watches it, and
    /// publishes what it says when it is the chosen printer. A remote job on it answers for it.
    /// </summary>
    public async Task WatchRemoteAsync(RemotePrinter p, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                bool printing;
                lock (_remoteLookLock) printing = _remoteJobs.ContainsKey(p.Id);
                var wait = WatchEvery;
                if (!printing)
                {
                    var (info, why) = await RemoteLookAsync(p, ct, true).ConfigureAwait(false);
                    if (p.Serial.Equals(_cfg.PrinterSerial, StringComparison.OrdinalIgnoreCase))
                    {
                        _lastProbe = DateTime.UtcNow;
                        Publish(info);
                    }
                    if (why is RemoteRefusedException) wait = WatchRefusedRetry;
                    else if (why is not null) wait = WatchRetry;
                }
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Lets the job's copy waiting at the printer's flip gate go on with its backs. False when
    /// that job is not at the gate.
    /// </summary>
    public bool ContinueDuplex(string jobId)
    {
        NplClient? client;
        uint board;
        lock (_pending)
        {
            var f = _flights.Values.FirstOrDefault(x => x.Job.Id == jobId);
            client = f?.Link?.Client;
            board = f?.Npl?.BoardId ?? 0;
        }
        if (client?.Dup is not { State: NplDupState.Gate } gate || board == 0 || gate.JobId != board) return false;
        try
        {
            client.FlipGo(gate.JobId, gate.Token);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            return false;
        }
        Log.Info($"job {jobId}: stack turned - the backs go on");
        return true;
    }

    /// <summary>The link a job opened, kept with its flight so the flip gate can be answered on it.</summary>
    private INplLink Keep(JobRecord r, INplLink link)
    {
        lock (_pending)
        {
            var f = _flights.Values.FirstOrDefault(x => x.Job == r);
            if (f is not null) f.Link = link;
        }
        return link;
    }

    /// <summary>
    /// Tells the printer that the paper is in the tray, over its cable or the network, so the
    /// job held at its tray gate goes on.
    /// </summary>
    public async Task TrayOkAsync(string serial, BoardInfo? board)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var ct = cts.Token;
        var link = await SetLinkAsync(serial, board, OnCable(ListUsb(), serial) is not null, ct).ConfigureAwait(false);
        using (link)
        {
            var client = link.Client;
            var hello = await client.HelloAsync("SOLVOMEX-Windows-tray", ct).ConfigureAwait(false);
            if (!hello.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase))
                throw new IOException("the printer there is " + hello.Serial + ", not " + serial);
            if (!client.Proto5) throw new NotSupportedException("the printer's firmware has no tray gate");
            await client.AuthAsync(ct).ConfigureAwait(false);
            var ours = await client.TrayOkAsync(ct).ConfigureAwait(false);
            Log.Info($"printer {serial}: paper confirmed -> {(ours ? "the gate opens" : "no gate was waiting")}");
        }
    }
}

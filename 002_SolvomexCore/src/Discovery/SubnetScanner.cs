/*
 * Gathers IPv4 addresses from the subnets of working adapters and probes each one on port 80, with
 * a limit on how many probes run at once. UsableNics picks the addresses, Candidates expands each
 * into hosts, and the first ScanAsync passes them to the probing overload. Probes share one
 * dictionary keyed by serial under a lock, so a printer that answers at several addresses is kept
 * and reported once.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;

namespace Solvomex.Core.Discovery;

public static class SubnetScanner
{
    public static TimeSpan ProbeTimeout { get; set; } = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Read once per scan to size the semaphore; with 0, every probe waits until cancellation.
    /// </summary>
    public static int Parallelism { get; set; } = 64;

    public sealed record Nic(string Name, IPAddress Address, IPAddress Mask, IPAddress Gateway);

    public static List<Nic> UsableNics()
    {
        var nics = new List<Nic>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up) continue;
            if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            var props = adapter.GetIPProperties();
            var gateway = props.GatewayAddresses
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gateway is null) continue;

            foreach (var unicast in props.UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                if (IsApipa(unicast.Address)) continue;
                nics.Add(new Nic(adapter.Name, unicast.Address, unicast.IPv4Mask, gateway));
            }
        }
        return nics;
    }

    public static bool IsApipa(IPAddress a)
    {
        var bytes = a.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254;
    }

    public static List<IPAddress> Candidates(IPAddress address, IPAddress mask)
    {
        var a = address.GetAddressBytes();
        var m = mask.GetAddressBytes();
        if (a.Length != 4 || m.Length != 4)
            return new List<IPAddress>();

        uint ip = (uint)(a[0] << 24 | a[1] << 16 | a[2] << 8 | a[3]);
        uint mk = (uint)(m[0] << 24 | m[1] << 16 | m[2] << 8 | m[3]);

        if (System.Numerics.BitOperations.PopCount(mk) < 24)
            mk = 0xFFFFFF00;

        uint network = ip & mk;
        uint broadcast = network | ~mk;
        uint total = broadcast - network;
        var list = new List<IPAddress>((int)Math.Min(254, total));

        for (uint i = network + 1; i < broadcast; i++)
        {
            if (i == ip) continue;
            list.Add(new IPAddress(new[] { (byte)(i >> 24), (byte)(i >> 16), (byte)(i >> 8), (byte)i }));
        }
        return list;
    }

    public static async Task<List<BoardInfo>> ScanAsync(
        Action<BoardInfo>? found = null,
        CancellationToken ct = default)
    {
        var candidates = new List<IPAddress>();
        var nics = UsableNics();
        foreach (var nic in nics)
            candidates.AddRange(Candidates(nic.Address, nic.Mask));

        return await ScanAsync(candidates, found, ct).ConfigureAwait(false);
    }

    public static async Task<List<BoardInfo>> ScanAsync(
        IEnumerable<IPAddress> targets,
        Action<BoardInfo>? found,
        CancellationToken ct)
    {
        var results = new Dictionary<string, BoardInfo>(StringComparer.OrdinalIgnoreCase);
        var gate = new object();
        using var sem = new SemaphoreSlim(Parallelism);

        var probes = targets
            .Distinct()
            .Select(async ip =>
            {
                // ToList starts every task at once, but each waits here, so at most Parallelism
                // probes run; the wait sits outside try, so Release follows only a successful
                // wait.
                await sem.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    var info = await BoardProbe.ProbeAsync(ip.ToString(), ProbeTimeout, ct, 80).ConfigureAwait(false);
                    if (info is null) return;
                    bool isNew;
                    lock (gate)
                    {
                        // Serials match case-insensitively and the first probe to answer wins;
                        // found runs outside the lock, possibly from several threads at once.
                        isNew = !results.ContainsKey(info.Serial);
                        if (isNew) results[info.Serial] = info;
                    }
                    if (isNew) found?.Invoke(info);
                }
                finally
                {
                    sem.Release();
                }
            })
            .ToList();

        await Task.WhenAll(probes).ConfigureAwait(false);
        return results.Values
            .OrderBy(b => b.Serial, StringComparer.Ordinal)
            .ToList();
    }
}

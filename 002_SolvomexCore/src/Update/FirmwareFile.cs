using System.Net.Http;
using System.Security.Cryptography;

namespace Solvomex.Core.Update;

/// <summary>
/// A firmware file that exactly matches its signed manifest. The whole binary is
/// held in memory — firmware tops out at 4 MB, and one buffer holds exactly the
/// bytes whose digest was checked.
/// </summary>
public sealed class FirmwareFile
{
    readonly byte[] _bytes;

    public FirmwareManifest Manifest { get; }
    public ReadOnlyMemory<byte> Bytes => _bytes;
    public long Length => _bytes.Length;

    FirmwareFile(FirmwareManifest m, byte[] bytes)
    {
        Manifest = m;
        _bytes = bytes;
    }

    /// <summary>
    /// Wraps bytes that must already match <paramref name="m"/>; a wrong-length or
    /// wrong-digest file is refused.
    /// </summary>
    public static FirmwareFile FromBytes(byte[] bytes, FirmwareManifest m)
    {
        if (bytes.Length != m.Size)
            throw new InvalidDataException($"firmware file is {bytes.Length} bytes, the manifest says {m.Size}");
        var owned = (byte[])bytes.Clone();
        var sha = Convert.ToHexString(SHA256.HashData(owned)).ToLowerInvariant();
        if (sha != m.Sha256)
            throw new InvalidDataException("firmware file SHA-256 does not match the manifest");
        return new FirmwareFile(m, owned);
    }

    /// <summary>
    /// Get one firmware binary, checking its size as it arrives and its SHA-256
    /// before it leaves.
    /// A file can only be trusted if the manifest in hand is trusted.
    /// </summary>
    /// <remarks>
    /// <paramref name="idle"/> is a watchdog reset by every chunk. A transfer that
    /// stalls is cancelled and fails; a slow one that keeps moving is not. This
    /// fails the transfer rather than silently finishing short.
    /// </remarks>
    public static async Task<FirmwareFile> DownloadAsync(
        HttpClient http, FirmwareManifest m, IProgress<int>? percent,
        CancellationToken ct = default, string? baseOverride = null,
        TimeSpan? idle = null)
    {
        var idleLimit = idle ?? TimeSpan.FromSeconds(30);
        using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
        watchdog.CancelAfter(idleLimit);  // head lost is also a stall

        // One body bigger than the manifest's size is refused as it arrives — a
        // redirect or stream cannot make the in-memory buffer bigger than the
        // file promises. The buffer holds exactly m.Size, so reading into it
        // needs no MemoryStream re-allocation and its slack.
        using var resp = await http.GetAsync(m.DownloadUrl(baseOverride),
            HttpCompletionOption.ResponseHeadersRead,
            watchdog.Token).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync(watchdog.Token).ConfigureAwait(false);
        var buf = new byte[m.Size];
        long done = 0;
        var chunk = new byte[64 * 1024];
        int n;
        while ((n = await src.ReadAsync(chunk, watchdog.Token).ConfigureAwait(false)) > 0)
        {
            watchdog.CancelAfter(idleLimit);  // any byte resets the budget
            if (done + n > m.Size)
                throw new InvalidDataException($"download larger than the manifest's {m.Size} bytes");
            Buffer.BlockCopy(chunk, 0, buf, (int)done, n);
            done += n;
            percent?.Report((int)(done * 100 / m.Size));
        }

        if (done != m.Size)
            throw new InvalidDataException($"download is {done} bytes, the manifest says {m.Size}");
        return FromBytes(buf, m);
    }
}

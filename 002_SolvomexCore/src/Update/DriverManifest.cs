using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Solvomex.Core.Update;

/// <summary>A driver installer release as described by its signed manifest: the<br/>
/// version, the installer file, its SHA-256 and size, and release notes. Nothing<br/>
/// fetched is acted on before the manifest's signature checks out, and the<br/>
/// downloaded installer must match the size and hash the manifest names.</summary>
public sealed record DriverManifest(string Version, string File, string Sha256, long Size, string Notes)
{
    /// <summary>Product id of the 64-bit driver.</summary>
    public const string Product = "SOLVOMEX-DRIVER";

    /// <summary>Manifest file of the 64-bit driver.</summary>
    public const string ManifestName = "driver_manifest.json";

    /// <summary>Product id of the 32-bit driver.</summary>
    public const string ProductX86 = "SOLVOMEX-DRIVER-X86";

    /// <summary>Manifest file of the 32-bit driver.</summary>
    public const string ManifestNameX86 = "driver_manifest_x86.json";

    /// <summary>Where the latest release is published.</summary>
    public const string DefaultBaseUrl = "https://dl.printer-vendor.example/solvomex/windows/latest/";

    /// <summary>The trusted Ed25519 release key.</summary>
    public static readonly byte[] ReleasePublicKey = Convert.FromHexString("97bdcafc8faffc9d2e230c8283c7b197a3e1e1bfb406ac4c85e924c0c2e84668");

    /// <summary>This process runs as 32-bit x86.</summary>
    public static bool IsX86Edition => RuntimeInformation.ProcessArchitecture == Architecture.X86;

    /// <summary>The product id matching this process's architecture.</summary>
    public static string ThisProduct => IsX86Edition ? ProductX86 : Product;

    /// <summary>The manifest file matching this process's architecture.</summary>
    public static string ThisManifestName => IsX86Edition ? ManifestNameX86 : ManifestName;

    /// <summary>Verifies a detached Ed25519 signature over data, against the trusted key - or in test: an overridden key.</summary>
    public static bool VerifyDetached(byte[] data, byte[] sig, byte[]? publicKey = null)
    {
        try
        {
            if (sig == null || sig.Length != 64) return false;

            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey ?? ReleasePublicKey, 0));
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(sig);
        }
        catch (Exception) { return false; } // wrong key length, corrupt point: all verify-false
    }

    /// <summary>Parses a manifest for this process's product.</summary>
    public static DriverManifest Parse(byte[] json) => Parse(json, ThisProduct);

    /// <summary>Throws if the manifest is malformed or names a product other<br/>
    /// than the one that reads the file.</summary>
    public static DriverManifest Parse(byte[] json, string expectedProduct)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(json).RootElement; }
        catch (JsonException e) { throw new InvalidDataException("manifest is not JSON: " + e.Message); }

        string Str(string k) => root.TryGetProperty(k, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        var size = root.TryGetProperty("size", out var sp) && sp.ValueKind == JsonValueKind.Number && sp.TryGetInt64(out var n) ? n : 0;
        var product = Str("product");
        if (product != expectedProduct) throw new InvalidDataException("manifest is for product '" + product + "', not " + expectedProduct);
        var m = new DriverManifest(Str("version"), Str("file"), Str("sha256").ToLowerInvariant(), size, Str("notes"));

        if (!IsValidVersion(m.Version) ||
            m.File.Length == 0 || m.Size <= 0 || m.Sha256.Length != 64 || !m.Sha256.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("manifest fields missing or malformed");
        // the file name becomes a path under the download folder - a hostile manifest cannot point outside it
        if (m.File != Path.GetFileName(m.File) || m.File.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !m.File.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("manifest file name '" + m.File + "' is not a plain installer name");
        return m;
    }

    /// <summary>Fetches the manifest and its detached signature and returns the parsed<br/>
    /// manifest once the signature checks out; a failed check is retried once. Replies<br/>
    /// are capped, so a mirror that streams without end can't hold this process's memory.</summary>
    public static async Task<DriverManifest> FetchVerifiedAsync(HttpClient http, string baseUrl, CancellationToken ct = default)
    {
        for (int attempt = 0; ; attempt++)
        {
            var json = await GetCappedAsync(http, baseUrl + ThisManifestName, 65536, ct).ConfigureAwait(false);
            var sig = await GetCappedAsync(http, baseUrl + ThisManifestName + ".sig", 1024, ct).ConfigureAwait(false);
            if (VerifyDetached(json, sig)) return Parse(json);
            if (attempt >= 1) throw new InvalidDataException("manifest signature invalid");
        }
    }

    internal static async Task<byte[]> GetCappedAsync(HttpClient http, string url, int cap, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var ms = new MemoryStream();
        var buf = new byte[8192];
        int r;
        while ((r = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            if (ms.Length + r > cap) throw new InvalidDataException($"{url} is larger than {cap} bytes");
            ms.Write(buf, 0, r);
        }
        return ms.ToArray();
    }

    /// <summary>Downloads the installer the manifest names into <paramref name="dir"/> and<br/>
    /// checks its size and SHA-256. A transfer that goes idle for longer than<br/>
    /// <paramref name="idle"/>, or that stays below <paramref name="minRate"/> bytes per second<br/>
    /// over a <paramref name="rateWindow"/>, is given up so it can be retried on a new<br/>
    /// connection. Anything that fails leaves no partial file behind.</summary>
    public static async Task<string> DownloadVerifiedAsync(HttpClient http, string baseUrl,
        DriverManifest m, string dir, IProgress<int> percent,
        CancellationToken ct = default, TimeSpan? idle = null, long minRate = 32 * 1024,
        TimeSpan? rateWindow = null, string? url = null)
    {
        var window = rateWindow ?? TimeSpan.FromSeconds(60);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, m.File);
        var idleLimit = idle ?? TimeSpan.FromSeconds(30);
        try
        {
            // the idle watchdog is linked to the caller's token and rearmed by every buffer that arrives
            using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
            watchdog.CancelAfter(idleLimit);
            using var resp = await http.GetAsync(url ?? baseUrl + m.File, HttpCompletionOption.ResponseHeadersRead, watchdog.Token).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            await using (var src = await resp.Content.ReadAsStreamAsync(watchdog.Token).ConfigureAwait(false))
            await using (var dst = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[81920];
                long done = 0; long markBytes = 0; var markAt = Stopwatch.StartNew();
                int n;
                while ((n = await src.ReadAsync(buf, watchdog.Token).ConfigureAwait(false)) > 0)
                {
                    watchdog.CancelAfter(idleLimit); // a buffer arrived - the clock starts over
                    done += n;
                    // a mirror that trickles keeps rearming the watchdog: check its rate once per window
                    if (markAt.Elapsed >= window)
                    {
                        var rate = (done - markBytes) / markAt.Elapsed.TotalSeconds;
                        if (rate < minRate)
                            throw new InvalidDataException($"download too slow ({rate / 1024.0:0.#} KB/s) - retrying on a new connection later");
                        markBytes = done; markAt.Restart();
                    }
                    if (done > m.Size) throw new InvalidDataException($"download larger than the manifest's {m.Size} bytes");
                    await dst.WriteAsync(buf.AsMemory(0, n), watchdog.Token).ConfigureAwait(false);
                    percent?.Report((int)(done * 100 / m.Size));
                }
            }
            var size = new FileInfo(path).Length;
            if (size != m.Size) throw new InvalidDataException($"download is {size} bytes, the manifest says {m.Size}");

            await using var f = System.IO.File.OpenRead(path);
            var got = Convert.ToHexString(await SHA256.HashDataAsync(f, ct).ConfigureAwait(false)).ToLowerInvariant();
            if (got != m.Sha256) throw new InvalidDataException("download SHA-256 does not match the manifest");
            return path;
        }
        catch // nothing half-downloaded is mistakable for a finished file
        {
            try { System.IO.File.Delete(path); } catch { }
            throw;
        }
    }

    /// <summary>Compares two version strings part by part as numbers, not<br/>
    /// lexically (so "1.10.0" is newer than "1.9.0"). A version that doesn't parse<br/>
    /// sorts below one that does; two that don't parse compare equal.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var (la, lb) = (TryParseVer(a), TryParseVer(b));
        if (la is null || lb is null) return (la is not null).CompareTo(lb is not null);
        for (var i = 0; i < 3; i++) if (la[i] != lb[i]) return la[i].CompareTo(lb[i]);
        return 0;
    }

    /// <summary>True for major.minor.revision, each a non-negative whole number.</summary>
    public static bool IsValidVersion(string? v) => TryParseVer(v) is not null;

    /// <remarks>
    /// A leading "v" is ignored. Returns the three parts as ints, or null where the<br/>
    /// string isn't three whole numbers.
    /// </remarks>
    static int[]? TryParseVer(string? v)
    {
        if (string.IsNullOrEmpty(v)) return null;
        v = v.Trim().TrimStart('v', 'V');
        var p = v.Split('.');
        if (p.Length != 3) return null;
        var nums = new int[3];
        for (int k = 0; k < 3; k++)
            if (p[k].Length == 0 || !p[k].All(char.IsAsciiDigit) || !int.TryParse(p[k], out nums[k])) return null;
        return nums;
    }
}

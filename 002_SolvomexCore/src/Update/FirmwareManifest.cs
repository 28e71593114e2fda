using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Solvomex.Core.Update;

/// <summary>
/// The signed firmware offer: version, one file name, its size and its SHA-256.
/// Parsing takes no fallbacks — a manifest without every such field is refused,
/// because firmware is the one payload here that must never be installed on a
/// guess. The minisign signature rides in a detached <c>manifest.json.sig</c>
/// beside it, not in the file, so the checked bytes stay the plain published JSON.
///
/// Trust model: the manifest is the single authority. Every field except the
/// note lines must be present and valid; an absent, wrong-typed or null field
/// is a refusal, never a default.
/// </summary>
public sealed record FirmwareManifest(
    string Version, string File, string Sha256, long Size, string Notes)
{
    public const string Product = "SOLVOMEX";
    public const string ManifestName = "manifest.json";

    /// <summary>
    /// Where the 4M generation's latest manifest is published.
    /// </summary>
    public const string DefaultBaseUrl =
        "https://dl.firmware-host.example/solvomex/firmware/latest/";

    public const string DownloadRoot =
        "https://dl.firmware-host.example/solvomex/firmware/";

    /// <summary>The largest firmware size accepted: 4 MB.</summary>
    public const long MaxSize = 4L * 1024 * 1024;

    public string NotesVi { get; init; } = "";
    public string NotesZh { get; init; } = "";
    public string NotesMy { get; init; } = "";
    public string NotesHi { get; init; } = "";

    /// <summary>The channel this manifest was read from.</summary>
    public FirmwareChannel Channel { get; init; } = FirmwareChannel.Wifi4M;

    /// <summary>
    /// The notes in <paramref name="language"/>, or the default notes when that
    /// translation is blank or unknown.
    /// </summary>
    public string NotesFor(string language)
    {
        var localized = language switch
        {
            "vi" => NotesVi,
            "zh" => NotesZh,
            "my" => NotesMy,
            "hi" => NotesHi,
            _ => ""
        };
        return string.IsNullOrWhiteSpace(localized) ? Notes : localized;
    }

    /// <summary>
    /// One X.Y.Z firmware version, nothing looser.
    /// </summary>
    static readonly Regex StrictVersion = new(@"^\d{1,5}\.\d{1,5}\.\d{1,5}$", RegexOptions.CultureInvariant);

    /// <summary>True when <paramref name="v"/> may become a manifest version: exactly X.Y.Z.</summary>
    public static bool IsStrictVersion(string? v) => v is not null && StrictVersion.IsMatch(v);

    /// <summary>
    /// Reads one firmware manifest and enforces every safety invariant.
    /// A refusal throws with the product and field named, so an operator can
    /// tell a wrong product from a malformed version.
    /// The file name must be a plain name — no path separators, no traversal,
    /// no device-name tricks — so what gets fetched is always a file inside the
    /// versioned directory.
    /// </summary>
    public static FirmwareManifest Parse(byte[] json, FirmwareChannel? channel = null)
    {
        // One manifest is one channel's firmware statement: never inherit
        // another generation's. Unspecified means 4M.
        var ch = channel ?? FirmwareChannel.Wifi4M;
        JsonElement r;
        try
        {
            using var doc = JsonDocument.Parse(json);
            r = doc.RootElement.Clone();
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("manifest is not JSON: " + e.Message);
        }

        if (r.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("manifest is not a JSON object");

        string Str(string k)
            => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
               ? v.GetString() ?? "" : "";  // null string → absent, not "null"

        var size = r.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number &&
                   s.TryGetInt64(out var n)
            ? n
            : 0L;

        var product = Str("product");
        if (product != ch.Product)
            throw new InvalidDataException($"manifest is for product '{product}', not {ch.Product}");

        var raw = new FirmwareManifest(Str("version"), Str("file"), Str("sha256").ToLowerInvariant(), size, Str("notes"))
        {
            NotesVi = Str("notes_vi"),
            NotesZh = Str("notes_zh"),
            NotesMy = Str("notes_my"),
            NotesHi = Str("notes_hi"),
            Channel = ch
        };

        if (!IsStrictVersion(raw.Version))
            throw new InvalidDataException($"manifest version '{raw.Version}' is not X.Y.Z");

        // The size must lie within the firmware range.
        if (raw.Size <= 0 || raw.Size > MaxSize)
            throw new InvalidDataException($"manifest size {raw.Size} is not a firmware size");

        if (raw.Sha256.Length != 64 || !raw.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("manifest sha256 malformed");

        // A plain file name only: it is appended to the versioned download folder and fetched as-is.
        if (raw.File.Length == 0 || raw.File != Path.GetFileName(raw.File) || raw.File.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            raw.File.Contains('/') || raw.File.Contains('\\') || raw.File.StartsWith('.') ||
            !raw.File.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"manifest file name '{raw.File}' is not a plain firmware file name");

        return raw;
    }

    /// <summary>
    /// Gets the latest signed firmware manifest: exactly
    /// <paramref name="baseUrl"/> + manifest.json, never relative resolution
    /// against a possibly redirected URL. A failed signature earns one more
    /// fetch in case the files were replaced mid-read; then it is refused.
    /// </summary>
    public static async Task<FirmwareManifest> FetchVerifiedAsync(HttpClient http, string baseUrl,
        CancellationToken ct = default, byte[]? publicKey = null,
        FirmwareChannel? channel = null)
        => await FetchVerifiedOrNoneAsync(http, baseUrl, channel ?? FirmwareChannel.Wifi4M,
                ct, publicKey, false).ConfigureAwait(false)
           ?? throw new InvalidDataException("no manifest");

    /// <summary>
    /// One channel's firmware manifest: <paramref name="baseOverride"/> (this
    /// channel only — never substituted with another firmware generation)
    /// or that channel's own released base. Exactly that base + manifest.json;
    /// never relative resolution against a possibly redirected URL. A failed
    /// signature earns one more fetch in case the files were replaced
    /// mid-read; then it is refused.
    /// </summary>
    /// <returns>The parsed, signature-checked manifest for the CHANNEL's
    /// file set; <b>null when the channel's mirror has no manifest</b>.</returns>
    public static Task<FirmwareManifest?> FetchVerifiedOrNoneAsync(HttpClient http,
        FirmwareChannel channel, string? baseOverride = null,
        CancellationToken ct = default, byte[]? publicKey = null)
        => FetchVerifiedOrNoneAsync(http, baseOverride ?? channel.LatestUrl,
            channel, ct, publicKey, notFoundIsNone: true);

    static async Task<FirmwareManifest?> FetchVerifiedOrNoneAsync(HttpClient http, string baseUrl,
        FirmwareChannel channel, CancellationToken ct, byte[]? publicKey, bool notFoundIsNone)
    {
        for (var attempt = 0;; attempt++)
        {
            var json = await GetCappedOrNoneAsync(http, baseUrl + ManifestName, 64 * 1024, ct)
                .ConfigureAwait(false);
            if (json is null)
            {
                if (notFoundIsNone) return null;
                throw new HttpRequestException(baseUrl + ManifestName + ": 404",
                    null, System.Net.HttpStatusCode.NotFound);
            }
            var sig = await DriverManifest.GetCappedAsync(http, baseUrl + ManifestName + ".sig", 1024, ct)
                .ConfigureAwait(false);
            if (DriverManifest.VerifyDetached(json, sig, publicKey))
                return Parse(json, channel);
            if (attempt >= 1) throw new InvalidDataException("manifest signature invalid");
        }
    }

    static async Task<byte[]?> GetCappedOrNoneAsync(HttpClient http, string url, int cap,
                                                    CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var ms = new MemoryStream();
        var buf = new byte[8192];
        int n;
        while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            if (ms.Length + n > cap) throw new InvalidDataException($"{url} is larger than {cap} bytes");
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Where the firmware binary lives: <c>…/v{version}/{file}</c> — versioned
    /// (cacheable forever), escaped so a hostile name cannot redirect the URL.
    /// </summary>
    public string DownloadUrl(string? baseOverride = null)
    {
        // An explicit override still carries the checked file name.
        if (baseOverride is { Length: > 0 })
            return baseOverride + Uri.EscapeDataString(File);
        return $"{Channel.DownloadRoot}v{Version}/{Uri.EscapeDataString(File)}";
    }

    /// <summary>True when this manifest is newer than the printer's firmware.</summary>
    public bool IsNewerThan(string printerVersion)
        => DriverManifest.IsValidVersion(printerVersion)
           && DriverManifest.CompareVersions(Version, printerVersion) > 0;
}

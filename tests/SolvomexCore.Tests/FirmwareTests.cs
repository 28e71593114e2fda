/*
 * Runs the whole firmware update against a StandInPrinter on loopback. It probes the board over
 * HTTP and picks its channel, then serves a signed manifest and image from a small in-process HTTP
 * server. The manifest is fetched and checked against the test's Ed25519 public key, the image is
 * downloaded, and it is uploaded over an NPL link while the uploader watches the board come back.
 * UpdateAsync holds that shared sequence, and the three facts vary only the version and the
 * signing key. Each test instance makes its own temp folder and key, and Dispose deletes the
 * folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using PrinterStandIn;
using Solvomex.Core.Discovery;
using Solvomex.Core.Job;
using Solvomex.Core.Npl;
using Solvomex.Core.Update;
using Xunit;

namespace Solvomex.Core.Tests;

/// <summary>The firmware update as the App runs it: release check, download, route, upload, watch.</summary>
public sealed class FirmwareTests : IDisposable
{
    /// <summary>
    /// Handed to every StandInPrinter this instance makes, and deleted recursively in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fw-").FullName;
    /// <summary>
    /// The release key. UpdateAsync always verifies against its public half, so a manifest signed
    /// with any other key fails the check.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task UpdateOverTheNetworkEndsOnTheNewVersion()
    {
        using var printer = Printer();
        // 5.1.0 is newer than the 5.0.0 the printer starts with, so the image should be taken.
        var (result, stages) = await UpdateAsync(printer, "5.1.0", _key);

        // The code and message go into the failure text, so a failed run shows why the update
        // stopped.
        Assert.True(result.Ok, result.Code + " " + result.Message);
        Assert.Equal("5.1.0", result.Version);
        Assert.Equal("5.1.0", printer.Firmware);
        // A report of Uploading at 100 shows that the whole image went out before the uploader
        // moved on to watching.
        Assert.Contains(new OtaProgress(OtaStage.Uploading, 100), stages);
    }

    [Fact]
    public async Task OlderImageIsRefused()
    {
        using var printer = Printer();
        // 4.9.0 is below the printer's 5.0.0.
        var (result, _) = await UpdateAsync(printer, "4.9.0", _key);

        Assert.Equal(OtaCode.Older, result.Code);
        // FirmwareForce.Refused must count Older as a refusal.
        Assert.True(FirmwareForce.Refused(result.Code));
        Assert.Equal("5.0.0", printer.Firmware);
    }

    [Fact]
    public async Task ManifestWithABadSignatureIsNotTaken()
    {
        using var printer = Printer();
        var other = new Ed25519PrivateKeyParameters(new SecureRandom());
        // Here the manifest is signed with a fresh key but checked against _key, so the fetch
        // throws before any download or upload, and the printer keeps 5.0.0.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync(printer, "5.1.0", other));
        Assert.Equal("5.0.0", printer.Firmware);
    }

    /// <summary>
    /// Every test starts from a fresh printer on 5.0.0.
    /// </summary>
    private StandInPrinter Printer() => new(_dir) { Firmware = "5.0.0" };

    /// <summary>Publishes <paramref name="version"/> signed with <paramref name="signer"/>, then
    /// checks, downloads and sends it as FirmwareUpdater does.</summary>
    private async Task<(OtaResult, List<OtaProgress>)> UpdateAsync(StandInPrinter printer, string version,
        Ed25519PrivateKeyParameters signer)
    {
        // One 60-second budget covers the probe, the manifest fetch, the download and the upload
        // together.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var ct = cts.Token;
        // The probe asks the printer's own HTTP port. The same function is handed to the uploader,
        // which probes again after the upload.
        Task<BoardInfo?> Probe(CancellationToken c) => BoardProbe.ProbeAsync("127.0.0.1", TimeSpan.FromSeconds(2), c, printer.HttpPort);
        // A null probe means nothing answered on loopback, so the test stops here instead of going
        // on without a board.
        var board = await Probe(ct) ?? throw new InvalidOperationException("the stand-in does not answer");
        // The channel chosen from the board's firmware supplies the product written into the
        // manifest.
        var channel = FirmwareChannel.For(board.Firmware);

        // The manifest's sha256 and size are computed from this exact array, so the download is
        // checked against the bytes the server serves.
        var image = StandInPrinter.FirmwareImage(printer.Model, version, 150_000);
        // The raw string uses $$, so single braces stay JSON and double braces interpolate. The
        // signature is made over these exact bytes, so they must not change after signing.
        var json = Encoding.UTF8.GetBytes(
            $$"""{"product":"{{channel.Product}}","version":"{{version}}","file":"np-{{version}}.bin","sha256":"{{Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant()}}","size":{{image.Length}},"notes":"test"}""");
        // Signs with an Ed25519 signer; GenerateSignature below gives the detached signature
        // served as manifest.json.sig.
        var sign = new Ed25519Signer();
        sign.Init(true, signer);
        sign.BlockUpdate(json, 0, json.Length);
        // The image's path matches the manifest's "file" field, np-<version>.bin.
        using var server = new FileServer(new()
        {
            ["/manifest.json"] = json,
            ["/manifest.json.sig"] = sign.GenerateSignature(),
            [$"/np-{version}.bin"] = image,
        });
        using var http = new HttpClient();

        // Verification always uses _key's public key, whichever key signed. A null result means no
        // release and is turned into an exception.
        var m = await FirmwareManifest.FetchVerifiedOrNoneAsync(http, channel, server.Url, ct,
                    _key.GeneratePublicKey().GetEncoded())
                ?? throw new InvalidOperationException("no release");
        // Downloads from the same server the manifest came from.
        var file = await FirmwareFile.DownloadAsync(http, m, null, ct, server.Url);

        // Progress may be reported from other threads, so every add takes the list's lock.
        var stages = new List<OtaProgress>();
        // The short poll interval and windows keep a whole update well inside the 60-second
        // budget.
        var uploader = new FirmwareUploader
        {
            Progress = new ImmediateProgress<OtaProgress>(p => { lock (stages) stages.Add(p); }),
            PollInterval = TimeSpan.FromMilliseconds(100),
            RebootWindow = TimeSpan.FromSeconds(20),
            NotTakenGrace = TimeSpan.FromSeconds(2),
            AnswerTimeout = TimeSpan.FromSeconds(20),
            ConfirmedUptime = 0,
        };
        // Receives each route that FirmwareRoute.Connect actually took.
        var used = new List<FirmwareVia>();
        // The cable connector always throws IOException, so only the network connector over
        // TcpNplLink can open a link. The assertion below requires exactly one Network entry.
        var result = await uploader.UpdateAsync(
            FirmwareRoute.Connect(FirmwareVia.Network, _ => throw new IOException("no cable"),
                async c => await TcpNplLink.ConnectAsync("127.0.0.1", printer.NplPort, c), used.Add),
            Probe, board.Serial, file, ct);
        Assert.Equal([FirmwareVia.Network], used);
        return (result, stages);
    }

    /// <summary>The release server: GET of the files it was given, 404 for anything else.</summary>
    private sealed class FileServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor reads back.
        /// </summary>
        private readonly TcpListener _l = new(IPAddress.Loopback, 0);
        public string Url { get; }

        public FileServer(Dictionary<string, byte[]> files)
        {
            _l.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)_l.LocalEndpoint).Port}/";
            // Accepts connections in the background, one request each, since every reply says
            // Connection: close.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        using var tcp = await _l.AcceptTcpClientAsync();
                        var s = tcp.GetStream();
                        var head = "";
                        var buf = new byte[4096];
                        // Reads until the blank line that ends the header. If the peer closes
                        // first (0 bytes read), the loop stops with a partial head. A request body
                        // is never read.
                        while (!head.Contains("\r\n\r\n"))
                        {
                            var n = await s.ReadAsync(buf);
                            if (n == 0) break;
                            head += Encoding.ASCII.GetString(buf, 0, n);
                        }
                        // "GET /manifest.json HTTP/1.1" splits into GET, /manifest.json and the
                        // protocol, so the second token is the path. A head with fewer than two
                        // tokens gives "", which matches no file and gets a 404.
                        var path = head.Split(' ') is [_, var p, ..] ? p : "";
                        var body = files.GetValueOrDefault(path);
                        await s.WriteAsync(Encoding.ASCII.GetBytes(
                            $"HTTP/1.1 {(body is null ? "404 Not Found" : "200 OK")}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
                        if (body is not null) await s.WriteAsync(body);
                    }
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException or IOException) { }
            });
        }

        /// <summary>
        /// Stopping the listener makes the pending accept throw, and the filtered catch lets the
        /// loop's task end quietly.
        /// </summary>
        public void Dispose() => _l.Stop();
    }
}

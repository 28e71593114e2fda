using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using PrinterStandIn;
using Solvomex.Core.Discovery;
using Solvomex.Core.Job;
using Solvomex.Core.Npl;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;
using Xunit;

namespace Solvomex.Core.Tests;

public class CoreTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EncodedPageDecodesBackToItsRows(bool v32)
    {
        const int width = 203, height = 300;
        var rnd = new Random(7);
        var written = new List<byte[]>();
        for (int y = 0; y < height; y++)
        {
            var line = new byte[(width + 7) / 8];
            if (y % 50 < 20) Array.Fill(line, (byte)0xFF);                       // runs of paper
            else if (y % 50 < 40) rnd.NextBytes(line);                            // noise
            else { Array.Fill(line, (byte)0xFF); line[y % line.Length] = 0x00; }  // a mark moving along
            if (y >= 100 && y < 140) line = written[y - 32].ToArray();            // repeats 32 rows up
            written.Add(line);
        }
        var page = NplClient.EncodePage(width, height, c => { foreach (var l in written) c.WriteLine(l); }, v32);

        Assert.Equal(v32 ? 3 : 1, page.Enc);
        var image = PageImage.Decode(page.WidthPx, page.Rows, page.Enc, page.CodedLength, page.Zlib);
        Assert.Equal(height, image.Height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                Assert.Equal((written[y][x >> 3] & (0x80 >> (x & 7))) == 0, image.IsBlack(x, y));
    }

    [Fact]
    public async Task RemoteStreamTalksToANoiseResponder()
    {
        var printerPriv = RandomNumberGenerator.GetBytes(Noise.KeyLength);
        var printerPub = Noise.PublicKey(printerPriv);
        var me = new RemoteIdentity(RandomNumberGenerator.GetBytes(32));
        var (client, server) = await WebSocketPair();

        var printer = Task.Run(async () =>
        {
            var buf = new byte[8192];
            var r = await server.ReceiveAsync(buf, default);
            var hs = new Noise.Handshake(false, RemoteWire.Prologue("p1"), printerPriv, null);
            var hello = hs.Read1(buf.AsSpan(0, r.Count))!;
            Assert.Equal(me.PublicKey, hs.RemoteStatic);
            Assert.Equal((byte)RemoteKind.Windows, hello[1]);
            var welcome = new byte[] { (byte)RemoteVerdict.Ok, 0, 0, 0, 0, 1, 0, 0, 0, 2, (byte)'P', (byte)'1', 1, (byte)'S' };
            var (m2, t) = hs.Write2(RandomNumberGenerator.GetBytes(Noise.KeyLength), welcome);
            await server.SendAsync(m2, WebSocketMessageType.Binary, true, default);
            r = await server.ReceiveAsync(buf, default);
            var asked = t.Rx.Open(buf.AsSpan(0, r.Count))!;
            await server.SendAsync(t.Tx.Seal(asked.Reverse().ToArray()), WebSocketMessageType.Binary, true, default);
        });

        var (s, w) = await RemoteStream.OpenAsync(client, "p1", printerPub, me, RemoteKind.Windows, "PC", null, default);
        Assert.Equal("P1", w.PrinterName);
        s.Write("hello"u8);
        await s.FlushAsync();
        var back = new byte[5];
        await s.ReadExactlyAsync(back);
        Assert.Equal("olleh", Encoding.ASCII.GetString(back));
        await printer;
    }

    static async Task<(WebSocket Client, WebSocket Server)> WebSocketPair()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var c = new TcpClient();
        await c.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
        var s = await l.AcceptTcpClientAsync();
        l.Stop();
        return (WebSocket.CreateFromStream(c.GetStream(), false, null, TimeSpan.Zero),
                WebSocket.CreateFromStream(s.GetStream(), true, null, TimeSpan.Zero));
    }

    [Fact]
    public async Task BoardProbeReadsAnInfoAnswer()
    {
        const string json = "{\"sn\":\"a1b2c3d4e5f6\",\"fw\":\"5.2.0\",\"proto\":5,\"name\":\"Office\",\"est\":\"4541\",\"mf\":3,\"jst\":2,\"jq\":[{\"id\":7,\"usb\":1}],\"cal\":[12,-30]}";
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var serve = Task.Run(async () =>
        {
            using var c = await l.AcceptTcpClientAsync();
            var st = c.GetStream();
            var head = new StringBuilder();
            var buf = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await st.ReadAsync(buf) > 0) head.Append((char)buf[0]);
            Assert.StartsWith("GET /api/info ", head.ToString());
            var body = Encoding.UTF8.GetBytes(json);
            await st.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\n\r\n"));
            await st.WriteAsync(body);
        });

        var b = await BoardProbe.ProbeAsync("127.0.0.1", TimeSpan.FromSeconds(10), default, ((IPEndPoint)l.LocalEndpoint).Port);
        await serve;
        l.Stop();

        Assert.NotNull(b);
        Assert.Equal("A1B2C3D4E5F6", b!.Serial);
        Assert.Equal("127.0.0.1", b.Ip);
        Assert.True(b.SpeaksNpl);
        Assert.Equal(("Office", 0x4541, 3u, 2u), (b.Name, (int)b.EngineStatus, b.MachineFault, b.JobPhase));
        Assert.Single(b.Queue);
        Assert.False(BoardInfo.Parse("{\"sn\":\"xyz\",\"fw\":\"1\"}").LooksLikeSolvomex);
    }

    [Fact]
    public void JobStoreReloadsItsLedger()
    {
        var path = Path.Combine(Path.GetTempPath(), "solvomex-" + Guid.NewGuid().ToString("N"), "jobs.jsonl");
        var store = new JobStore(path);
        var a = store.Create("a.pdf", "/tmp/a.pdf", "A1B2C3D4E5F6");
        var b = store.Create("b.pdf", "/tmp/b.pdf", "A1B2C3D4E5F6", PrintRoute.Usb);
        store.Apply(a, new JobResult(JobOutcome.Printed, "", 2, 2, 9, 100, TimeSpan.Zero));
        File.AppendAllText(path, "{\"Id\":\"torn");

        var again = new JobStore(path);
        Assert.Equal(JobState.Printed, again.Get(a.Id)!.State);
        Assert.Equal("job.printed", again.Get(a.Id)!.MessageKey);
        Assert.Equal(PrintRoute.Usb, again.Get(b.Id)!.Route);
        Assert.Equal([b.Id], again.Unfinished().Select(j => j.Id));
    }
}

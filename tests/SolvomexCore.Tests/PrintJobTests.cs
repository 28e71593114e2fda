/*
 * Prints PDFs through an NplPrintJob set up like PrintService.MakeJob, over TCP to a
 * StandInPrinter on loopback. It checks both the result the job returns and what the printer
 * recorded: pages received, job outcome and refusal codes. Pdf writes a tiny hand-built PDF,
 * BlackAt measures black around a point of a received page, and HoldPrinterAsync takes the printer
 * with a second client so a job has to wait or is refused. Each test gets its own printer with
 * short sheet and retry times, and one 120-second token shared by all its steps.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PrinterStandIn;
using Solvomex.Core.Job;
using Solvomex.Core.Npl;
using Solvomex.Core.Raster;
using Solvomex.Core.Service;
using Xunit;

namespace Solvomex.Core.Tests;

/// <summary>NplPrintJob as PrintService.MakeJob builds it, printing to the printer stand-in on loopback.</summary>
public sealed class PrintJobTests : IDisposable
{
    // A6 pages keep the 600 dpi renders small.
    const double W = 297.64, H = 419.53;
    /// <summary>
    /// The GUID keeps folders apart between instances and runs.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "printjob-" + Guid.NewGuid().ToString("N"));
    readonly StandInPrinter _printer;
    /// <summary>
    /// The 120-second limit starts when the instance is built and covers the whole test.
    /// </summary>
    readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(120)).Token;
    /// <summary>
    /// Every progress report, added under its own lock.
    /// </summary>
    readonly List<JobProgress> _progress = new();

    /// <summary>
    /// 100 ms sheets and 200 ms retries keep each print short.
    /// </summary>
    public PrintJobTests() => _printer = new StandInPrinter(_dir) { SheetTime = TimeSpan.FromMilliseconds(100), RetryMs = 200 };

    public void Dispose()
    {
        _printer.Dispose();
        // An IOException on delete is ignored, so a file still held does not fail a test that
        // passed.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>One page per box, each box black on white: (x, y, w, h) in points from the top left.</summary>
    internal static byte[] Pdf(params (double X, double Y, double W, double H)[] boxes)
    {
        // Catalog is object 1, Pages is object 2, and box i gets page 3+2i with content 4+2i. So
        // two boxes give kids 3 and 5 and contents 4 and 6. All text is ASCII, so character
        // offsets equal byte offsets for the xref.
        var sb = new StringBuilder("%PDF-1.4\n");
        var at = new List<int>();
        // The offset is recorded before appending, so it points at the object's start. The object
        // number is the count after the add.
        void Obj(string body) { at.Add(sb.Length); sb.Append($"{at.Count} 0 obj\n{body}\nendobj\n"); }
        Obj("<< /Type /Catalog /Pages 2 0 R >>");
        Obj($"<< /Type /Pages /Count {boxes.Length} /Kids [{string.Join(" ", boxes.Select((_, i) => $"{3 + 2 * i} 0 R"))}] >>");
        foreach (var b in boxes)
        {
            // PDF y runs up from the bottom, so the box's top-left y is flipped. For (30, 30, 100,
            // 100) the lower-left y is 419.53 - 30 - 100 = 289.53. Invariant formatting keeps '.'
            // as the decimal point.
            var c = FormattableString.Invariant($"0 g {b.X} {H - b.Y - b.H} {b.W} {b.H} re f\n");
            // The arguments are evaluated before Obj runs: for the first box at.Count is 2, so
            // Contents is 4 while this page becomes object 3.
            Obj(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {W} {H}] /Contents {at.Count + 2} 0 R >>"));
            // Length counts characters, equal to bytes for this ASCII stream.
            Obj($"<< /Length {c.Length} >>\nstream\n{c}endstream");
        }
        var xref = sb.Length;
        // One free entry 0 plus one in-use entry per object, each with a ten-digit byte offset.
        sb.Append($"xref\n0 {at.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in at) sb.Append($"{o:D10} 00000 n \n");
        // startxref gives the byte offset where the xref table begins.
        sb.Append($"trailer\n<< /Size {at.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>As PrintService.MakeJob builds it, with a default AppConfig and no printer calibration.</summary>
    NplPrintJob MakeJob(int? port = null, Action<JobProgress>? on = null)
    {
        var cfg = new AppConfig();
        var options = JobPrintOptions.Of(cfg);
        var p = port ?? _printer.NplPort;
        // The job calls this factory to open its own link to the printer's NPL port.
        return new NplPrintJob(async c => await TcpNplLink.ConnectAsync("127.0.0.1", p, c).ConfigureAwait(false), _printer.Serial,
            new Halftone(cfg.WhitePoint, 0, Math.Clamp(options.Darkness, -5, 5)), cfg.Placement)
        {
            SourceId = cfg.EnsureQueueSource(),
            Backlog = () => [new NplQueueItem(77, 3, false)],
            Paper = null,                  // no paper chosen: the page's own size
            Turn = PageTurn.Auto,
            JobName = "test.pdf",
            Pages = null,
            Copies = 1,
            FullBleedFit = options.FullBleedFit,
            FullBleedMarginMm = options.FullBleedMarginMm,
            TextAntialias = cfg.TextAntialias,
            Progress = new ImmediateProgress<JobProgress>(x => { lock (_progress) _progress.Add(x); on?.Invoke(x); }),
        };
    }

    /// <summary>The black share around a point of the page (pt from the top left), on the device grid.</summary>
    static double BlackAt(PageImage page, double xPt, double yPt)
    {
        // Built like the job's own placer for an A6 page, so its offsets say which device pixel
        // holds page point 0, 0.
        var placer = new PagePlacer(new Halftone(), new AppConfig().Placement, PageGeometry.ForPage(W, H));
        // Points become device pixels as pt / 72 × Dpi. At 600 dpi, 80 pt is 666 pixels, less the
        // placer's offset.
        int x = (int)(xPt / 72 * DeviceGrid.Dpi) - placer.SourceXAtDevice0, y = (int)(yPt / 72 * DeviceGrid.Dpi) - placer.SourceYAtDevice0;
        // A 60 by 60 pixel window centred on the point.
        return page.BlackShare(x - 30, y - 30, 60, 60);
    }

    async Task<INplLink> HoldPrinterAsync()
    {
        // A second client completes hello, auth and a job request, so the printer is busy until
        // that job ends.
        var other = await TcpNplLink.ConnectAsync("127.0.0.1", _printer.NplPort, _ct);
        await other.Client.HelloAsync("SOLVOMEX-Windows", _ct);
        await other.Client.AuthAsync(_ct);
        // The grant must be Ok, or the printer would not actually be held.
        Assert.IsType<NplGrant.Ok>(await other.Client.RequestJobAsync(0, 1, "other.pdf", "someone @ PC2", _ct));
        return other;
    }

    [Fact]
    public async Task TwoPagePdfPrintsWithBlackWhereThePdfIsBlack()
    {
        // Box centres: page 1 at 80, 80 (30 + 50) and page 2 at 210, 330 (160 + 50, 280 + 50).
        // Each page must be black at its own box and white at the other's.
        var res = await MakeJob().PrintPdfAsync(Pdf((30, 30, 100, 100), (160, 280, 100, 100)), _ct);

        Assert.Equal(JobOutcome.Printed, res.Outcome);
        Assert.Equal((2, 2), (res.PagesSent, res.PagesPrinted));
        var job = Assert.Single(_printer.Jobs);
        // The job id the job returns must be the printer's own id for it.
        Assert.Equal((uint)res.JobId!, job.Id);
        var pages = job.Files.Select(PageImage.Load).ToList();
        Assert.Equal(2, pages.Count);
        Assert.True(BlackAt(pages[0], 80, 80) > 0.95);
        Assert.True(BlackAt(pages[0], 210, 330) < 0.02);
        Assert.True(BlackAt(pages[1], 210, 330) > 0.95);
        Assert.True(BlackAt(pages[1], 80, 80) < 0.02);
        Assert.Contains(_progress, p => p is { Phase: "sent", Page: 2 });
        Assert.Contains(_progress, p => p.Printed == 2 && p.BoardId == job.Id);
    }

    [Fact]
    public async Task CancelWhilePagesGoOutEndsCanceledAtThePrinter()
    {
        // Five-second sheets keep the job printing while pages are still going out, so the cancel
        // lands mid-job.
        _printer.SheetTime = TimeSpan.FromSeconds(5);
        NplPrintJob? job = null;
        // The lambda reads job only when progress arrives, which is after the assignment.
        // CancelAsync is not awaited, so the progress callback does not block.
        job = MakeJob(on: p => { if (p is { Phase: "sent", Page: 1 }) _ = job!.CancelAsync(); });

        var res = await job.PrintPdfAsync(Pdf((30, 30, 50, 50), (30, 30, 50, 50), (30, 30, 50, 50)), _ct);

        Assert.Equal(JobOutcome.Canceled, res.Outcome);
        var atPrinter = Assert.Single(_printer.Jobs);
        Assert.Equal(NplSpec.OutCanceled, atPrinter.Outcome);
        // Fewer than the three pages reached the printer.
        Assert.True(atPrinter.Received < 3);
    }

    [Fact]
    public async Task JobWaitIsWaitedOutThenThePdfPrints()
    {
        using var other = await HoldPrinterAsync();
        // Continuations run asynchronously, so completing this inside the progress callback does
        // not run the test's code on the job's thread.
        var queued = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var run = MakeJob(on: p => { if (p.Phase == "queued") queued.TrySetResult(); })
            .PrintPdfAsync(Pdf((30, 30, 100, 100)), _ct);
        await queued.Task.WaitAsync(TimeSpan.FromSeconds(60));
        // Ending the holder's job frees the printer, and the queued job then goes ahead.
        other.Client.EndJob();

        var res = await run;

        Assert.Equal(JobOutcome.Printed, res.Outcome);
        Assert.Equal(1, res.PagesPrinted);
        // The queued message names the holder's user string.
        Assert.Contains(_progress, p => p.Phase == "queued" && p.Message!.Contains("someone @ PC2"));
        // Both the held job and this one end printed at the printer.
        Assert.Equal([NplSpec.OutPrinted, NplSpec.OutPrinted], _printer.Jobs.Select(j => j.Outcome));
    }

    [Fact]
    public async Task RefusedBusyAndUnreachableComeBackAsTheirOutcomes()
    {
        var pdf = Pdf((30, 30, 100, 100));
        // A printer that is updating refuses with EUpdating.
        _printer.Updating = true;
        var refused = await MakeJob().PrintPdfAsync(pdf, _ct);
        Assert.Equal((JobOutcome.Refused, NplSpec.EUpdating), (refused.Outcome, refused.RefusalCode));

        _printer.Updating = false;
        // With no queue room and the printer held, the job is refused as busy instead of waiting.
        _printer.QueueLimit = 0;
        using (await HoldPrinterAsync())
        {
            var busy = await MakeJob().PrintPdfAsync(pdf, _ct);
            Assert.Equal((JobOutcome.Busy, NplSpec.EBusy), (busy.Outcome, busy.RefusalCode));
        }

        // Takes a free port and stops listening at once, so connecting to it fails and the job
        // ends Unreachable.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var closed = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var gone = await MakeJob(closed).PrintPdfAsync(pdf, _ct);
        Assert.Equal(JobOutcome.Unreachable, gone.Outcome);
    }
}

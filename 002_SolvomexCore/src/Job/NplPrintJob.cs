using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
using Solvomex.Core.Raster;
using Solvomex.Core.Render;
using Solvomex.Core.Service;
using Solvomex.Core.Usb;

namespace Solvomex.Core.Job;

public sealed partial class NplPrintJob
{
    public string JobName { get; init; } = "document";
    public IProgress<JobProgress>? Progress { get; init; }
    /// <summary>
    /// Job-wide text choice: on for interactive, off for automated proofs.
    /// </summary>
    public bool TextAntialias { get; init; }
    /// <summary>
    /// The hold-screen verdict (PhotoPage.FullBleedFit): an essentially one-photograph
    /// page is enlarged until it reaches the printable edge.
    /// </summary>
    public bool FullBleedFit { get; init; } = true;
    public double FullBleedMarginMm { get; init; } = 5d;

    /// <summary>The document's pages to print, zero-based, in print order; null = all of them.
    /// Each copy (<see cref="Copies"/>) repeats them.</summary>
    public required IReadOnlyList<int>? Pages { get; init; }
    /// <summary>The source id (the PC's client number on the air) whose sheets ARE
    /// this job - queued sheets count. Zero for a self-test, which has no sheets.</summary>
    public uint SourceId { get; init; }
    /// <summary>The paper face the pages ride on; null = the page's own size.</summary>
    public PhotoPaper? Paper { get; init; }
    public PageTurn Turn { get; init; }
    /// <summary>What is waiting behind this job, for the printer's queue screen.</summary>
    public Func<IReadOnlyList<NplQueueItem>>? Backlog { get; init; }
    public TimeSpan SilenceLimit { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// How long the LAST sheet out may stay "still printing" before the job
    /// stops waiting for it: the printer's final engine status can stay there
    /// after every sheet it was sent has come out.
    /// </summary>
    public TimeSpan SheetOutTimeout { get; init; } = TimeSpan.FromSeconds(8);
    /// <summary>
    /// How long to sit in the printer's queue, waiting out a hold, before giving up.
    /// </summary>
    public TimeSpan QueueLinkTolerance { get; init; } = TimeSpan.FromSeconds(25);
    public TimeSpan QueueRetryOnLoss { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Gap between queue refreshes: how often the job asks "what is ahead of
    /// you" and how often the page screen hears it.
    /// </summary>
    public TimeSpan QueueEvery { get; init; } = TimeSpan.FromSeconds(10);
    public int StatusEveryAsks { get; init; } = 5;
    /// <summary>The identity we want signed throughout: the job says WHO it is,
    /// and finally switches the printer TO say it so its own screen never carries
    /// a colleague's name. Deliberately short: after "&lt;user&gt; @ " the
    /// printer screen truncates at 18 characters.</summary>
    public string ClientName { get; init; } = "SOLVOMEX-Windows";
    /// <summary>
    /// Copies per sheet.
    /// </summary>
    public int Copies { get; init; } = 1;

    /// <summary>
    /// The requester's display name ("user @ HOST"), as said: the job says who it is,
    /// the printer decides if it agrees and switches to say it. Only the service can
    /// name the PC truly, so the tray's submitter sets this from the Controller's answer;
    /// the service's acceptance uses the computed default.
    /// </summary>
    public string Who { get; init; } = JobText.RequestingUserName;

    /// <summary>The printer's job number, in ITS OWN space. Zero = the printer never
    /// accepted a job number: no EndJob card exists, and none must be invented.</summary>
    public uint BoardId => _id;

    private double Mark() => _tl.Elapsed.TotalSeconds;
    public bool CancelRequested => Volatile.Read(ref _cancelRequested) != 0;

    // Every answer from the printer is timestamped, so "it stopped" is never a guess.
    public DateTime LastAnsweredUtc { get; private set; } = DateTime.MinValue;
    private readonly Stopwatch _tl = new();
    private readonly Func<CancellationToken, Task<INplLink>> _connect;
    private readonly string? _expectedSerial;
    private readonly Halftone _halftone;
    private readonly PlacementSettings _placement;
    private readonly CancellationTokenSource _cancel = new();
    private volatile INplLink? _link;
    private uint _id;            // OUR job number on the air: what the cancel names
    private int _cancelRequested;
    private volatile int _outSheets;
    private volatile string? _hold;
    private volatile int _holdClass;       // which print-enable reason is withholding
    // The printer's print_condition word reported on the last page
    // exchange: it rides along with every ordinary progress report, so
    // the card can be driven by printer-sourced words without a second
    // channel. CLEARED while a print-enable withholds - the hold's OWN
    // reason has the field then, so the printer's words are never told twice.
    private PrinterCondition? _lineCondition;
    private string? _queueSig = "";   // what the last refresh carried: identical
    private DateTime _queueAt = DateTime.MinValue;  // ones wait a full QueueEvery - actual socket writes only
    private NplClient? _jobClient;
    private double _tHeld;
    public NplPrintJob(Func<CancellationToken, Task<INplLink>> connect,
        string? expectedSerial, Halftone? halftone = null, PlacementSettings? placement = null)
    { _connect = connect; _expectedSerial = expectedSerial;
      _halftone = halftone ?? new Halftone(247, 0, 0);
      _placement = placement ?? PlacementSettings.Default; }
    // The stages of one sheet, measured - so a slow job says WHERE
    // its time went. -1 means the stage never happened.
    private double _tGo = -1, _tSent = -1, _tSheet = -1, _tDone = -1;

    public async Task CancelAsync()
    {
        if (Interlocked.Exchange(ref _cancelRequested, 1) != 0) return;
        try
        {
            var id = _id;
            if (id == 0) return;  // not accepted yet: no job number on the air to name
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            bool replied;
            var link = _link;
            if (link is not null)
            {
                // The job's own connection still holds the port and IS the live
                // link - dialing a second one would be refused.
                replied = await link.CancelOutOfBandAsync(id, cts.Token).ConfigureAwait(false);
            }
            else
            {
                using var l = await _connect(cts.Token).ConfigureAwait(false);
                _ = await l.Client.HelloAsync(ClientName + "-cancel", cts.Token).ConfigureAwait(false);
                await l.Client.AuthAsync(cts.Token).ConfigureAwait(false);
                replied = await l.Client.CancelAsync(id, cts.Token).ConfigureAwait(false);
            }
            Log.Info($"cancel: CANCEL {id} -> {(replied ? "done" : "not found")}");
        }
        catch (Exception e) when (e is IOException or OperationCanceledException
            or InvalidDataException or System.Net.Sockets.SocketException)
        { Log.Warn("cancel: could not tell the printer: " + e.Message); }
        // reached even on a timeout: the job must never be left asking a
        // printer we have given up on
        finally { _cancel.Cancel(); }
    }

    private void Report(string phase, int page, int pages, long wire, string? msg = null)
    {
        // The printer's reason for a hold beats the line's.
        var c = _hold is null
            ? (phase == "queued" && _lineCondition is { } lc && NeedsHand(lc) ? lc : (PrinterCondition?)null)
            : JobText.ConditionOfHold(_holdClass);
        // Our job number rides every report once the printer has
        // accepted one (0 = none yet, or never reached).
        // ONE place, ONE sourced word: the printer's print_condition is the
        // source - for mid-life words the USB line shows; for a hold the hold's
        // OWN reason is the truer word. The key is DERIVED from the chosen words
        // (UsbState.KeyFor), so the card and the line never disagree.
        string? usb = _hold is null
            ? (c is { } cc ? UsbState.KeyFor(cc, "state.printing") : null)
            : UsbStateKey(_holdClass);
        Progress?.Report(new JobProgress(phase, page, pages, wire, msg, _outSheets, usb, c, _id) { FlipSeconds = _flipSeconds });
    }

    private static bool NeedsHand(PrinterCondition c) =>
        c is PrinterCondition.PaperOut or (>= PrinterCondition.Jam and <= PrinterCondition.ServiceError);

    // The job's own connection tells the printer's queue screen what is
    // waiting, between pages.
    private void ReportQueue(NplClient c, uint head)
    {
        if (SourceId == 0 || Backlog is null) return;
        var items = Backlog();
        if (c.SendQueue(SourceId, head, Who, items))
        { _queueSig = Sig(items); _queueAt = DateTime.UtcNow; }
    }

    // The same refresh for the HOLD path: a due payload is RETURNED as a
    // frame instead - only when it changed or the refresh interval is due.
    private byte[]? QueueDue()
    {
        if (SourceId == 0 || Backlog is null) return null;
        var items = Backlog();
        var s = Sig(items);
        if (s == _queueSig && DateTime.UtcNow - _queueAt < QueueEvery) return null;
        _queueSig = s; _queueAt = DateTime.UtcNow;
        return NplClient.QueueFrame(SourceId, _id, Who, items);
    }

    private static string Sig(IReadOnlyList<NplQueueItem> items) =>
        string.Join(",", items.Select(i => $"{i.Tag}/{i.Pages}/{i.Usb}"));

    /// <summary>The printer's active print_condition reason -> OUR state key.</summary>
    private static string? UsbStateKey(int hold) =>
        UsbState.KeyFor(JobText.ConditionOfHold(hold), "state.printing");

    private NplPage Encode(PdfiumDocument doc, int p, bool v32, CancellationToken ct)
    {
        GrayPage g;
        PageGeometry geometry;
        try { (g, geometry) = SheetRender.Render(doc, p, Paper, Turn, TextAntialias); }
        catch (Exception e) when (e is not OperationCanceledException)
            { throw new RenderFailedException(e); }
        var raster = new SheetRaster(g, geometry, _halftone, _placement, FullBleedFit, FullBleedMarginMm);
        var bits = new byte[DeviceGrid.Stride];
        return NplClient.EncodePage(raster.WidthPx, raster.Rows, coder =>
        {
            for (var r = 0; r < raster.Rows; r++)
            {
                raster.Row(r, bits);
                coder.WriteLine(bits.AsSpan(0, raster.Stride));
                if ((r & 1023) == 0) ct.ThrowIfCancellationRequested();
            }
        }, v32);
    }

    /// <summary>True when a page of this size is the paper, either way round.</summary>
    public static bool SameSheet(double wPt, double hPt, PhotoPaper p) =>
        (Math.Abs(wPt - p.WidthPt) < SheetPlan.Slack && Math.Abs(hPt - p.HeightPt) < SheetPlan.Slack)
        || (Math.Abs(wPt - p.HeightPt) < SheetPlan.Slack && Math.Abs(hPt - p.WidthPt) < SheetPlan.Slack);

    private static string T(double s) =>
        s < 0 ? "-" : s.ToString("0.0", CultureInfo.InvariantCulture) + "s";

    private void Drop(ref INplLink? link)
    {
        _link = null;
        link?.Dispose();
        link = null;
    }

    // The printer keeps saying "printing" while the last sheet travels out:
    // ask until it stops, or until SheetOutTimeout, reporting as we go.
    private async Task WaitForSheetOutAsync(NplClient client, int sent, int pages, long wire)
    {
        var until = DateTime.UtcNow + SheetOutTimeout;
        while (DateTime.UtcNow < until)
        {
            BoardInfo info;
            try { info = BoardInfo.Parse(await client.StatusAsync(CancellationToken.None).ConfigureAwait(false)); }
            catch (Exception e) when (e is IOException or JsonException) { break; }
            if (info.EngineStatus != 0x4541) return;
            Report("printing", sent, pages, wire);
            await Task.Delay(300).ConfigureAwait(false);
        }
    }

    private static string CanceledText(int printed) =>
        printed <= 0 ? "canceled" : $"canceled; {printed} sheet(s) had already come out";
}

/// <summary>The sheet PLAN for one content size: which paper face the page
/// rides on and how it is scaled - aspect-preserving fit, never cropped.</summary>
/// <param name="Rotate">fit the page landscape (content turned 90°).</param>
/// <param name="Actual">print at true size (the page is the paper).</param>
/// <param name="ContentWPt">content after rotation (pt).</param>
/// <param name="ContentHPt">content after rotation (pt).</param>
/// <param name="SheetWPt">paper face to ride (pt).</param>
/// <param name="SheetHPt">paper face to ride (pt).</param>
/// <param name="Geometry">the printer vocabulary turn.</param>
public sealed record SheetPlan(
    bool Rotate,
    bool Actual,
    double ContentWPt,
    double ContentHPt,
    double SheetWPt,
    double SheetHPt,
    PageGeometry Geometry)
{
    /// <summary>How close (pt) a page must be to the paper to count as the paper.</summary>
    public const double Slack = 1.5;

    public static SheetPlan For(double wPt, double hPt, PhotoPaper? paper, PageTurn turn)
    {
        if (wPt <= 0 || hPt <= 0) throw new ArgumentOutOfRangeException(nameof(wPt));
        var rotate = turn switch
        {
            PageTurn.Portrait => false,
            PageTurn.Landscape => true,
            _ => wPt > hPt,                     // Landscape source: fill the roll
        };
        var cw = rotate ? hPt : wPt;
        var ch = rotate ? wPt : hPt;
        // no paper chosen: the page's own size is the sheet
        var swRaw = paper is null ? Math.Min(wPt, hPt) : Math.Min(paper.WidthPt, paper.HeightPt);
        var shRaw = paper is null ? Math.Max(wPt, hPt) : Math.Max(paper.WidthPt, paper.HeightPt);
        var actual = Math.Abs(cw - swRaw) < Slack && Math.Abs(ch - shRaw) < Slack;
        var geometry = actual ? PageGeometry.ForPage(wPt, hPt) : PageGeometry.ForPage(swRaw, shRaw);
        return new SheetPlan(rotate, actual, cw, ch, swRaw, shRaw, geometry);
    }

    /// <summary>The scale that fits the content into the sheet (actual =
    /// exactly 1).</summary>
    public double Scale => Actual ? 1d : Math.Min(SheetWPt / ContentWPt, SheetHPt / ContentHPt);
}

public static class PageTurns
{
    public static string Key(PageTurn t) => t switch
    {
        PageTurn.Portrait => "portrait",
        PageTurn.Landscape => "landscape",
        _ => "",
    };

    public static PageTurn Parse(string? key) => key switch
    {
        "portrait" => PageTurn.Portrait,
        "landscape" => PageTurn.Landscape,
        _ => PageTurn.Auto,
    };
}

/*
 * Prints one PDF on one printer. Opens the document and orders its pages, connects, says HELLO and
 * checks that the printer is the one expected, proves who it is, then asks for a job: a JOB_WAIT
 * keeps the job in the printer's queue (asking again after the printer's retry time), a refusal
 * ends it. Once granted, each page is rendered, encoded and announced; its data goes out when the
 * printer says go. JOB_END, then the printer's JOB_DONE gives the verdict. Events that arrive in
 * between (sheets out, holds, the duplex gate) become progress reports.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
using Solvomex.Core.Render;
using Solvomex.Core.Service;
using Solvomex.Core.Usb;

namespace Solvomex.Core.Job;

public sealed partial class NplPrintJob
{
    private int _pages, _sent;      // sheets in the job, sheets handed to the printer
    private long _wire;
    private volatile bool _allSent;
    private double _heldAt;

    public async Task<JobResult> PrintPdfAsync(byte[] pdf, CancellationToken ct)
    {
        _tl.Restart();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _cancel.Token);
        var token = cts.Token;
        INplLink? link = null;
        try
        {
            using var doc = Open(pdf);
            var order = PageOrder.Of(Pages, Copies, doc.PageCount);
            if (order is null) return Result(JobOutcome.Failed, "the document has none of the pages asked for");
            _pages = order.Length;

            // Ask for the job; while the printer has another one, keep our place in its queue.
            uint ticket = 0;
            var asks = 0;
            var ahead = "";
            while (true)
            {
                try
                {
                    link ??= await OpenAsync(token).ConfigureAwait(false);
                    var q = link.Client;
                    var grant = await q.RequestJobAsync(ticket, _pages, JobName, Who, token).ConfigureAwait(false);
                    LastAnsweredUtc = DateTime.UtcNow;
                    if (grant is NplGrant.Ok ok) { _id = ok.JobId; break; }
                    if (grant is NplGrant.No no) return Refusal(no.Code, no.Message);
                    var w = (NplGrant.Wait)grant;
                    ticket = w.Ticket;
                    if (asks++ % Math.Max(1, StatusEveryAsks) == 0)
                    {
                        var board = BoardInfo.Parse(await q.StatusAsync(token).ConfigureAwait(false));
                        LastAnsweredUtc = DateTime.UtcNow;
                        ahead = board.JobUser;
                        _lineCondition = PrinterConditions.Of(board);
                    }
                    Report("queued", 0, _pages, 0, $"{w.Position} job(s) ahead at the printer"
                        + (ahead.Length > 0 ? $", now printing for {ahead}" : ""));
                    if (q.Proto3 && QueueDue() is { } frame) q.Connection.Send(frame);
                    if (!link.KeepWhileQueued) Drop(ref link);
                    await Task.Delay(w.RetryMs, token).ConfigureAwait(false);
                }
                catch (Exception e) when (ticket != 0 && IsLinkLoss(e, token)
                                          && DateTime.UtcNow - LastAnsweredUtc < QueueLinkTolerance)
                {
                    Log.Info($"job: lost the printer while queued ({e.Message}); dialing again");
                    Drop(ref link);
                    await Task.Delay(QueueRetryOnLoss, token).ConfigureAwait(false);
                }
            }
            _tGo = Mark();
            var c = link!.Client;
            c.Side = c.Proto3 ? QueueDue : null;
            ReportQueue(c, _id);

            var i = 0;
            while (true)
            {
                while (i < _pages && c.Done is null)
                {
                    Report("render", i + 1, _pages, _wire);
                    var page = Encode(doc, order[i], c.Proto2, token);
                    var g = await c.PageBeginAsync(page, (ushort)(i + 1), SilenceLimit, token).ConfigureAwait(false);
                    if (g == PageGrant.Silent) return Lost("the printer stopped answering");
                    LastAnsweredUtc = DateTime.UtcNow;
                    if (g == PageGrant.Go)
                    {
                        var t0 = Stopwatch.GetTimestamp();
                        var bytes = c.SendPageData(page);
                        _wire += bytes;
                        if (c.AgainFrom == 0)
                        {
                            c.MarkSent(bytes, t0);
                            _sent = Math.Max(_sent, ++i);
                            Report("sent", i, _pages, _wire);
                            ReportQueue(c, _id);
                            continue;
                        }
                        g = PageGrant.Again;
                    }
                    if (g == PageGrant.Again) i = Math.Clamp(c.TakeAgain() - 1, 0, _pages - 1);
                    else if (g == PageGrant.Refused)
                    {
                        var no = c.TakeLateRefusal();
                        return Refusal(no?.Code ?? 0, no?.Message ?? "");
                    }
                }
                if (c.Done is not null) break;
                _allSent = true;
                _tSent = Mark();
                c.EndJob();
                await c.WaitDoneAsync(SilenceLimit, token).ConfigureAwait(false);
                if (c.Done is not null || c.AgainFrom == 0) break;
                // The printer wants pages again after the end (a jam, say): from that page on.
                _allSent = false;
                i = Math.Clamp(c.TakeAgain() - 1, 0, _pages - 1);
            }

            var done = c.Done;
            if (done is null) return Lost("the printer stopped answering");
            LastAnsweredUtc = DateTime.UtcNow;
            _tDone = Mark();
            if (done.SheetsOut > _outSheets) _outSheets = done.SheetsOut;
            var printed = done.SheetsOut;
            switch (done.Outcome)
            {
                case NplSpec.OutPrinted:
                    await WaitForSheetOutAsync(c, _sent, _pages, _wire).ConfigureAwait(false);
                    return Result(JobOutcome.Printed, "printed", printed);
                case NplSpec.OutCanceled:
                    return Result(JobOutcome.Canceled, CanceledText(printed), printed);
                default:
                    var why = done.Message.Length > 0 ? done.Message : $"the printer ended the job ({done.End})";
                    return Result(printed > 0 ? JobOutcome.PartiallyPrinted : JobOutcome.Failed, why, printed);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return Result(JobOutcome.Canceled, CanceledText(_outSheets), _outSheets);
        }
        catch (RenderFailedException e)
        {
            return Result(JobOutcome.Failed, e.Message, _outSheets);
        }
        catch (NplClosedException e) when (e.Code != 0)
        {
            return Refusal(e.Code, e.Message);
        }
        catch (Exception e) when (IsLinkLoss(e, token))
        {
            return Lost(e.Message);
        }
        finally
        {
            Drop(ref link);
            Log.Info($"job {_id}: go {T(_tGo)}, all sent {T(_tSent)}, first sheet {T(_tSheet)}, done {T(_tDone)}, held {T(_tHeld)}");
        }
    }

    private static PdfiumDocument Open(byte[] pdf)
    {
        try { return new PdfiumDocument(pdf); }
        catch (Exception e) { throw new RenderFailedException(e); }
    }

    // A fresh link, greeted and proven: the printer must be the one this job is for.
    private async Task<INplLink> OpenAsync(CancellationToken ct)
    {
        INplLink? link = await _connect(ct).ConfigureAwait(false);
        _link = link;
        try
        {
            var c = link.Client;
            _jobClient = c;
            c.OnEvent = OnJobEvent;
            c.OnDup = OnDup;
            var hello = await c.HelloAsync(ClientName, ct).ConfigureAwait(false);
            LastAnsweredUtc = DateTime.UtcNow;
            if (_expectedSerial is { Length: > 0 } want && !want.Equals(hello.Serial, StringComparison.OrdinalIgnoreCase))
                throw new NplClosedException($"the printer at this address is {hello.Serial}, not {want}");
            await c.AuthAsync(ct).ConfigureAwait(false);
            LastAnsweredUtc = DateTime.UtcNow;
            return link;
        }
        catch { Drop(ref link); throw; }
    }

    private void OnJobEvent(NplJobEvent e)
    {
        LastAnsweredUtc = DateTime.UtcNow;
        if (_id == 0 || e.JobId != _id) return;
        if (e.SheetsOut > _outSheets)
        {
            if (_outSheets == 0) _tSheet = Mark();
            _outSheets = e.SheetsOut;
        }
        if (e.Hold != 0)
        {
            if (_hold is null) _heldAt = Mark();
            _holdClass = e.Hold;
            _hold = JobText.HoldSentence(e.Hold);
            _lineCondition = null;
            Report("held", _sent, _pages, _wire, _hold);
            return;
        }
        if (_hold is not null) { _tHeld += Mark() - _heldAt; _hold = null; _holdClass = 0; }
        Report(_allSent ? "printing" : "sent", _sent, _pages, _wire);
    }

    private int _flipSeconds;

    // The duplex gate: the fronts are out and the stack waits to be turned over.
    private void OnDup(NplDupEvent d)
    {
        LastAnsweredUtc = DateTime.UtcNow;
        if (_id == 0 || d.JobId != _id) return;
        // Every report carries the gate's seconds while the copy waits there, job events too.
        _flipSeconds = d.State == NplDupState.Gate ? d.SecondsLeft : 0;
        if (d.State == NplDupState.Gate)
            Report("held", _sent, _pages, _wire, "Turn the printed stack over and put it back in the tray");
        else
            Report(_allSent ? "printing" : "sent", _sent, _pages, _wire);
    }

    // An ERR with a code is the printer's answer, not a lost link.
    private static bool IsLinkLoss(Exception e, CancellationToken token) =>
        e is NplClosedException { Code: not 0 } ? false
        : e is IOException or SocketException or InvalidDataException or JsonException or TimeoutException
          || e is OperationCanceledException && !token.IsCancellationRequested;

    // The link went away or fell silent: nothing out yet means the printer was not reached.
    private JobResult Lost(string why) =>
        Result(_outSheets == 0 ? JobOutcome.Unreachable : JobOutcome.PartiallyPrinted, why, _outSheets);

    private JobResult Refusal(ushort code, string message) =>
        Result(code == NplSpec.EBusy ? JobOutcome.Busy : JobOutcome.Refused,
            message.Length > 0 ? message : $"the printer refused the job (code {code})", _outSheets, code);

    private JobResult Result(JobOutcome outcome, string message, int printed = 0, ushort code = 0) =>
        new(outcome, message, _sent, printed, _id == 0 ? null : (int)_id, _wire, _tl.Elapsed)
        { RefusalCode = code, SendRate = _jobClient?.SendRate };
}

/*
 * Lays out a document through the built-in macro. It warms LibreOffice, installs the macro layout
 * into the shared profile, and writes a job file carrying a fresh token. It then starts soffice up
 * to MaxAttempts times, until both a parsed answer and a non-empty PDF appear. The FallBack flag
 * tells LayoutAsync whether the plain conversion may follow, which LayoutAsync allows only for
 * default options. Missed reports that some attempt ran without making a PDF, so crash dumps get
 * removed afterwards.
 */
using System.Diagnostics;
using System.Text;

using Solvomex.Core.Job;
using Solvomex.Core.Service;

namespace Solvomex.Core.Office;

public sealed partial class OfficeConverter
{
    /// <summary>
    /// The macro built in to this program — see <see cref="OfficeLayout"/> for why —
    /// run in a LibreOffice on this program's profile: the job is written to the
    /// profile's mail folder, and the answer is read back from it.
    ///
    /// A failure in here — no LibreOffice that warms up, a time spent, a layout it
    /// refused — names itself by its key; the second value says whether the plain
    /// conversion may still be tried in its place.
    /// </summary>
    private static (Result Result, bool FallBack, bool Missed) MacroLocked(
        string soffice, OfficeSession s, OfficeOptions options, string outDir, CancellationToken ct)
    {
        // Every failure keeps the session's work directory in the result, so the caller can still
        // remove it.
        Result Fail(string key) => new(null, key, Canceled: false, WorkDir: s.WorkDir);

        // A LibreOffice that cannot even convert the small warm-up file gives a plain failure,
        // with fallback allowed and no attempt missed yet.
        if (!WarmLocked(soffice))
            return (Fail("file.office.failed"), true, false);

        OfficeLayout.Install(ProfileDir);
        string mail = OfficeLayout.MailDir(ProfileDir);
        Directory.CreateDirectory(mail);

        // A new token is made per call and handed to ParseResult along with the answer, so the
        // result file is read against this job's token.
        string token = Guid.NewGuid().ToString("N");
        string pdf = Path.Combine(outDir, "document.pdf");
        string resultFile = Path.Combine(mail, "result.txt");
        File.WriteAllText(
            Path.Combine(mail, "job.txt"),
            OfficeLayout.JobText(token, s.Input, pdf, resultFile, options),
            new UTF8Encoding(false));

        string args = OfficeLayout.Args(OfficeDoc.ProfileUrl(ProfileDir));
        var watch = Stopwatch.StartNew();

        bool missed = false;
        try
        {
            for (int n = 1; n <= MaxAttempts; n++)
            {
                // Both files are cleared before each start, so a file left by an earlier attempt
                // cannot pass for this attempt's answer.
                if (File.Exists(resultFile)) File.Delete(resultFile);
                if (File.Exists(pdf)) File.Delete(pdf);

                var (ran, code) = HiddenProcess.Run(soffice, args, s.WorkDir, Limit, ct);

                if (ran == HiddenProcess.Outcome.Canceled)
                    return (new Result(null, null, Canceled: true, WorkDir: s.WorkDir), false, missed);
                if (ran == HiddenProcess.Outcome.TimedOut)
                {
                    Log.Warn($"office: {Path.GetFileName(s.Source)}: no layout in {Limit.TotalSeconds:0} s - stopped");
                    return (Fail("file.office.slow"), false, missed);
                }

                string? refused = null;
                OfficeLayoutInfo? info = null;
                if (File.Exists(resultFile))
                    info = OfficeLayout.ParseResult(File.ReadAllText(resultFile, Encoding.UTF8), token, out refused);

                // A refusal stops the retries at once: with default options it counts as an
                // ordinary failure, otherwise it gets the layout key, and fallback stays allowed
                // either way.
                if (info is null && refused != null)
                {
                    Log.Warn("office: " + Path.GetFileName(s.Source) + ": layout refused: " + refused);
                    return (Fail(options.IsDefault ? "file.office.failed" : "file.office.layout"), true, missed);
                }

                // Zero pages is an answer rather than a miss: no PDF, no fallback, and the info is
                // kept in the result.
                if (info is not null && info.Pages == 0)
                {
                    Log.Info($"office: {Path.GetFileName(s.Source)}: nothing to print ({options.Key})");
                    return (new Result(null, "file.office.empty", Canceled: false, WorkDir: s.WorkDir, Info: info), false, missed);
                }

                if (info is not null && File.Exists(pdf) && new FileInfo(pdf).Length > 0)
                {
                    Log.Info(
                        $"office: {Path.GetFileName(s.Source)} -> PDF ({info.Kind}, {info.Pages} page(s), {options.Key}) in {watch.ElapsedMilliseconds} ms (attempt {n})");
                    return (new Result(pdf, null, Canceled: false, WorkDir: s.WorkDir, Info: info), false, missed);
                }

                // Reached when soffice ended without a readable answer or a non-empty PDF; with
                // MaxAttempts at 3, that allows three starts before the failure below.
                missed = true;
                Log.Info($"office: {Path.GetFileName(s.Source)}: layout attempt {n} made no PDF (exit {code})");
            }

            return (Fail(options.IsDefault ? "file.office.failed" : "file.office.layout"), true, missed);
        }
        finally
        {
            try
            {
                // Only an IOException is swallowed here, so a result file that cannot be removed
                // does not replace the result already being returned.
                if (File.Exists(resultFile)) File.Delete(resultFile);
            }
            catch (IOException)
            {
            }
        }
    }
}

/*
 * Opens a source file as a session and lays it out into a PDF with LibreOffice. Open copies the
 * file into a fresh temporary work directory. LayoutAsync then gives each layout its own outN
 * folder and takes the single-conversion semaphore. Spreadsheets and turned pages go through the
 * macro, falling back to ConvertLocked's plain conversion only for default options. Both roads
 * retry soffice up to MaxAttempts times, and any run that made no PDF leads to crash dumps being
 * cleared once the semaphore is released.
 */
using System.Diagnostics;

using Solvomex.Core.Job;
using Solvomex.Core.Service;

namespace Solvomex.Core.Office;

public sealed partial class OfficeConverter
{
    /// <summary>Copies the file into a work directory of its own, for as many layouts as the print needs.</summary>
    public OfficeSession? Open(string source, out string? errorKey)
    {
        errorKey = null;
        // Without soffice no copy is made, so there is no work directory to remove and only the
        // key is returned.
        if (Soffice == null)
        {
            errorKey = "file.office.missing";
            return null;
        }

        // A new GUID folder per call keeps two sessions of the same source from sharing a copy.
        string workDir = Path.Combine(Path.GetTempPath(), "LANTEBEX_SOLVOMEX_convert", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(workDir);
            string input = Path.Combine(workDir, OfficeDoc.WorkName(source));
            File.Copy(source, input);
            return new OfficeSession(this, source, workDir, input);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A failure while creating the folder or copying can leave a half-made directory,
            // which is removed before the unreadable key is returned.
            Log.Warn("office: " + Path.GetFileName(source) + ": " + e.Message);
            CleanUp(workDir);
            errorKey = "file.unreadable";
            return null;
        }
    }

    public async Task<Result> ConvertAsync(string source, CancellationToken ct)
    {
        // The session is not disposed here; the result's WorkDir holds the PDF, and removing it is
        // left to whoever uses the result.
        OfficeSession? s = Open(source, out string? errorKey);
        if (s == null)
            return new Result(null, errorKey, Canceled: false, WorkDir: null);
        return await LayoutAsync(s, OfficeOptions.Default, ct);
    }

    internal async Task<Result> LayoutAsync(OfficeSession s, OfficeOptions options, CancellationToken ct)
    {
        string? exe = Soffice;
        if (exe == null)
            return new Result(null, "file.office.missing", Canceled: false, WorkDir: s.WorkDir);

        // NextLayout counts per session, so the first layout writes to out1 and the second to
        // out2, and a new layout cannot overwrite a PDF an earlier one returned.
        string outDir = Path.Combine(s.WorkDir, "out" + s.NextLayout());
        bool missed = false;
        try
        {
            Directory.CreateDirectory(outDir);
            // Canceling while waiting throws OperationCanceledException, caught below as a
            // canceled result; the outN folder already made stays inside the work directory.
            await _one.WaitAsync(ct);
            try
            {
                Directory.CreateDirectory(ProfileDir);

                // Spreadsheets and turned pages need the macro; any other document goes straight
                // to the plain conversion.
                if (s.Spreadsheet || options.Turn != default)
                {
                    var (result, fallBack, macroMissed) =
                        await Task.Run(() => MacroLocked(exe, s, options, outDir, ct));
                    missed |= macroMissed;
                    if (!fallBack) return result;
                    // The plain conversion takes no options, so a failed layout with non-default
                    // options is returned as it stands.
                    if (!options.IsDefault) return result;
                    Log.Info("office: " + Path.GetFileName(s.Source) + ": laying it out by the plain road instead");
                }

                var (plain, plainMissed) = await Task.Run(() => ConvertLocked(exe, s, outDir, ct));
                missed |= plainMissed;
                return plain;
            }
            finally
            {
                _one.Release();
                // Runs after the release, so the next conversion does not wait on the dump
                // clean-up.
                if (missed) RemoveCrashDumps(exe);
            }
        }
        catch (OperationCanceledException)
        {
            return new Result(null, null, Canceled: true, WorkDir: s.WorkDir);
        }
        catch (Exception e)
        {
            Log.Error("office: convert", e);
            return new Result(null, "file.office.failed", Canceled: false, WorkDir: s.WorkDir);
        }
    }

    private static (Result Result, bool Missed) ConvertLocked(
        string soffice, OfficeSession s, string outDir, CancellationToken ct)
    {
        string args = OfficeDoc.ConvertArgs(OfficeDoc.ProfileUrl(ProfileDir), outDir, s.Input);
        var watch = Stopwatch.StartNew();

        bool missed = false;
        for (int n = 1; n <= MaxAttempts; n++)
        {
            var (ran, code) = HiddenProcess.Run(soffice, args, cwd: s.WorkDir, Limit, ct);

            if (ran == HiddenProcess.Outcome.Canceled)
                return (new Result(null, null, Canceled: true, WorkDir: s.WorkDir), missed);
            // A conversion that has not answered in two minutes has stopped. Said instead of waited on.
            if (ran == HiddenProcess.Outcome.TimedOut)
            {
                Log.Warn($"office: {Path.GetFileName(s.Source)}: no result in {Limit.TotalSeconds:0} s - stopped");
                return (new Result(null, "file.office.slow", Canceled: false, WorkDir: s.WorkDir), missed);
            }

            // Any PDF in this layout's own folder is taken, since each layout gets a fresh outN
            // folder.
            string? pdf = Directory.EnumerateFiles(outDir, "*.pdf").FirstOrDefault();
            if (pdf != null && new FileInfo(pdf).Length > 0)
            {
                Log.Info(
                    $"office: {Path.GetFileName(s.Source)} -> PDF in {watch.ElapsedMilliseconds} ms (attempt {n})");

                // A successful plain conversion marks the profile warm too, so later warm-up calls
                // return at once.
                if (!File.Exists(WarmMark)) File.WriteAllText(WarmMark, DateTime.Now.ToString("s"));
                return (new Result(pdf, null, Canceled: false, WorkDir: s.WorkDir), missed);
            }

            missed = true;
            Log.Info($"office: {Path.GetFileName(s.Source)}: attempt {n} made no PDF (exit {code})");
        }

        // All three attempts made no PDF; no fallback exists past this point.
        return (new Result(null, "file.office.failed", Canceled: false, WorkDir: s.WorkDir), missed);
    }

    public static void CleanUp(string? workDir)
    {
        // A null work directory comes from a result whose Open failed, so there is nothing to
        // remove.
        if (workDir == null) return;
        try
        {
            if (Directory.Exists(workDir))
                Directory.Delete(workDir, true);
        }
        catch (Exception e)
        {
            // Failures are logged rather than thrown, so disposing a session whose files are still
            // held does not break the caller.
            Log.Warn("office: clean up: " + e.Message);
        }
    }
}

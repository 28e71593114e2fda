using System.Diagnostics;

using Solvomex.Core.Job;
using Solvomex.Core.Service;

namespace Solvomex.Core.Office;

public sealed partial class OfficeConverter
{
    /// <summary>Written into the profile once a conversion has come through.</summary>
    private static string WarmMark => Path.Combine(ProfileDir, "lantebex-warm");

    public static bool Warm => File.Exists(WarmMark);

    /// <summary>Starts LibreOffice once — the slowest thing here, a second or two, which is
    /// all it otherwise costs the first document — and marks the profile so the next start
    /// is not asked its questions either. Asked once in the background, the moment anyone
    /// might print: by the time somebody does, there is nothing left to wait for.</summary>
    public void WarmUpInBackground()
    {
        if (Soffice == null || Warm) return;
        _ = Task.Run(() => WarmUpAsync(TimeSpan.FromSeconds(30)));
    }

    /// <summary>Waits <paramref name="delay"/>, then converts a small file once, in turn with the others.</summary>
    public async Task<bool> WarmUpAsync(TimeSpan delay)
    {
        string? exe = Soffice;
        if (exe == null) return false;
        if (Warm) return true;

        if (delay > TimeSpan.Zero)
            await Task.Delay(delay);

        await _one.WaitAsync();
        try
        {
            return await Task.Run(() => WarmLocked(exe));
        }
        finally
        {
            _one.Release();
        }
    }

    private static bool WarmLocked(string exe)
    {
        if (Warm) return true;

        string dir = Path.Combine(Path.GetTempPath(), "LANTEBEX_SOLVOMEX_convert", "warmup-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(ProfileDir);
            Directory.CreateDirectory(dir);
            string input = Path.Combine(dir, "warmup.txt");
            File.WriteAllText(input, "LANTEBEX SOLVOMEX");

            var watch = Stopwatch.StartNew();
            int runs = 0;
            bool done = false;
            while (!done && runs < MaxAttempts)
            {
                runs++;
                HiddenProcess.Run(exe, OfficeDoc.ConvertArgs(OfficeDoc.ProfileUrl(ProfileDir), dir, input), dir, Limit, CancellationToken.None);
                done = File.Exists(Path.Combine(dir, "warmup.pdf"));
            }

            if (done) File.WriteAllText(WarmMark, DateTime.Now.ToString("s"));
            Log.Info($"office: warm-up {(done ? "done" : "FAILED")} in {runs} run(s), {watch.ElapsedMilliseconds} ms");
            return done;
        }
        catch (Exception e)
        {
            Log.Warn("office: warm-up: " + e.Message);
            return false;
        }
        finally
        {
            CleanUp(dir);
            RemoveCrashDumps(exe);
        }
    }

    /// <summary>The dumps a LibreOffice that fell over leaves beside soffice.exe.</summary>
    private static void RemoveCrashDumps(string soffice)
    {
        try
        {
            foreach (string dump in Directory.EnumerateFiles(Path.GetDirectoryName(soffice)!, "*.dmp"))
                File.Delete(dump);
        }
        catch (Exception e)
        {
            Log.Warn("office: crash dumps: " + e.Message);
        }
    }
}

using System.IO;
using Solvomex.Core.Service;

namespace Solvomex.App.Setup;

/// <summary>
/// Keeps the user's default printer on our queue across a setup that renames or replaces it.
/// <para>The default printer is the user's own, so it is read before the elevated run and set
/// after it, in the user's session; the note of it lives in the user's folder.</para>
/// </summary>
internal static class DefaultPrinterMigration
{
    private static string NoteFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "LANTEBEX", "SOLVOMEX", "default-printer.txt");

    /// <summary>Notes where the default printer points ("" for none); an unreadable one is not noted.</summary>
    public static void Remember()
    {
        if (!Winspool.TryDefaultPrinter(out var name)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(NoteFile)!);
            File.WriteAllText(NoteFile, name ?? "");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Points the default printer at our queue where it pointed at one of ours before
    /// (or at nothing, and still does); the note is used once.</summary>
    public static void Apply()
    {
        string? before = null;
        try
        {
            if (File.Exists(NoteFile)) { before = File.ReadAllText(NoteFile).Trim(); File.Delete(NoteFile); }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        if (!Winspool.TryDefaultPrinter(out var now)) return;
        if (QueueMigration.DefaultToSet(before, now, Winspool.PrinterExists) is not { } set) return;
        try
        {
            Winspool.MakeDefault(set);
            Log.Info($"default printer: {now ?? "none"} -> {set}");
        }
        catch (System.ComponentModel.Win32Exception e) { Log.Warn("default printer: " + e.Message); }
    }
}

/*
 * Holds the queue, spool-file and pipe names, and builds file and directory paths under a settable
 * Root in the common application data folder. Every path is a computed property that reads Root
 * each time, so setting Root before use moves all of them together. The route helpers give the USB
 * name for PrintRoute.Usb and the WIFI name for any other route. EnsureDirectories creates the
 * folder tree, and EnsureDirectoriesSafe does the same but hides any failure.
 */
namespace Solvomex.Core.Service;

/// <summary>
/// Locations and endpoint names shared by the tray and the helper.
///
/// USB and WIFI are two separate spooler queues, each with its own spool
/// file and pipe.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Changing Root affects every derived path on its next read, but not a path string a caller
    /// has already stored.
    /// </summary>
    public static string Root { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LANTEBEX", "SOLVOMEX");

    public const string ProductName = "LANTEBEX SOLVOMEX Driver";
    public const string QueueName = "LANTEBEX SOLVOMEX";
    public const string QueueNameUsb = "LANTEBEX SOLVOMEX - USB";
    public const string QueueNameWifi = "LANTEBEX SOLVOMEX - WIFI";
    public const string OldQueueNameUsb = "SOLVOMEX - USB";
    public const string OldQueueNameWifi = "SOLVOMEX - WIFI";
    public const string SpoolFileNameUsb = "usb_job.pdf";
    public const string SpoolFileNameWifi = "wifi_job.pdf";
    public const string LegacySpoolFileName = "lantebex_job.pdf";
    public const string PipeNameOne = "LANTEBEX_SOLVOMEX";
    public const string PipeNameUsb = "LANTEBEX_SOLVOMEX_USB";
    public const string PipeNameWifi = "LANTEBEX_SOLVOMEX_WIFI";

    /// <summary>
    /// Lists the five queue names, with the current names first and the older USB and WIFI names
    /// last.
    /// </summary>
    public static readonly string[] OwnQueueNames =
    {
        QueueName, QueueNameUsb, QueueNameWifi, OldQueueNameUsb, OldQueueNameWifi,
    };
    public static readonly string[] QueueNamesNewestFirst =
    {
        QueueName, QueueNameUsb, QueueNameWifi, OldQueueNameUsb, OldQueueNameWifi,
    };

    public static string SpoolDir => Path.Combine(Root, "spool");
    public static string IncomingDir => Path.Combine(SpoolDir, "incoming");
    public static string DoneDir => Path.Combine(SpoolDir, "done");
    public static string LogDir => Path.Combine(Root, "logs");
    public static string ConfigFile => Path.Combine(Root, "config.json");
    public static string JobsFile => Path.Combine(Root, "jobs.jsonl");

    public static string SpoolFileUsb => Path.Combine(SpoolDir, SpoolFileNameUsb);
    public static string SpoolFileWifi => Path.Combine(SpoolDir, SpoolFileNameWifi);
    public static string LegacySpoolFile => Path.Combine(SpoolDir, LegacySpoolFileName);
    /// <summary>
    /// Any route other than Usb maps to the WIFI spool file, so a new PrintRoute value would end up
    /// on WIFI.
    /// </summary>
    public static string SpoolFile(Service.PrintRoute route) =>
        route == Service.PrintRoute.Usb ? SpoolFileUsb : SpoolFileWifi;
    /// <summary>
    /// This builds the full local pipe path for the single shared pipe, for example
    /// \\.\pipe\LANTEBEX_SOLVOMEX.
    /// </summary>
    public static string PipePortName => @"\\.\pipe\" + PipeNameOne;
    public static string PipeName(Service.PrintRoute route) =>
        route == Service.PrintRoute.Usb ? PipeNameUsb : PipeNameWifi;
    /// <summary>
    /// PipePort(PrintRoute.Usb) gives \\.\pipe\LANTEBEX_SOLVOMEX_USB, and any other route gives the
    /// _WIFI pipe.
    /// </summary>
    public static string PipePort(Service.PrintRoute route) => @"\\.\pipe\" + PipeName(route);

    /// <summary>
    /// Creates the spool, incoming, done and log directories.
    /// </summary>
    public static void EnsureDirectories()
    {
        // CreateDirectory also creates missing parent folders and does nothing for a folder that
        // already exists, so Root is created here too.
        Directory.CreateDirectory(SpoolDir);
        Directory.CreateDirectory(IncomingDir);
        Directory.CreateDirectory(DoneDir);
        Directory.CreateDirectory(LogDir);
    }

    /// <summary>
    /// Calls EnsureDirectories, but any exception is swallowed and the caller gets no sign that it
    /// failed.
    /// </summary>
    public static void EnsureDirectoriesSafe()
    {
        try
        {
            // If a step fails partway, the folders created before it stay in place and the later
            // ones are not created.
            EnsureDirectories();
        }
        catch
        {
            // Best effort: callers handle a missing directory on their own path.
        }
    }
}

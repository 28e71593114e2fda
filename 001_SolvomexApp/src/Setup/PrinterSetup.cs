using Microsoft.Win32;
using Solvomex.Core.Service;

namespace Solvomex.App.Setup;

/// <summary>
/// What setup puts into Windows: the "LANTEBEX SOLVOMEX" queue on the local port that is the
/// service's pipe, the queues of before taken away, the invite link scheme, and the start with
/// the user's session.
/// </summary>
internal static class PrinterSetup
{
    /// <summary>A driver every Windows has whose output is a PDF - what the pipe takes (SpoolPipe).</summary>
    public const string Driver = "Microsoft Print To PDF";

    /// <summary>The scheme of the invite links (RemoteWire.Invite.AppLink) this program opens.</summary>
    public const string InviteScheme = "quarinex";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "LANTEBEX SOLVOMEX";
    private static string SchemeKey => @"Software\Classes\" + InviteScheme;

    public static bool IsElevated()
    {
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    /// <summary>The queue on the pipe, the queues of before and their ports gone, the link scheme registered.</summary>
    public static void Install(Action<string> log)
    {
        // The ports the queues of before printed to go with them once nothing uses them.
        var oldPorts = QueueMigration.ToRemove.Append(AppPaths.QueueName).Select(Winspool.PortOf)
            .OfType<string>().Where(p => !p.Equals(AppPaths.PipePortName, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var old in QueueMigration.ToRemove.Where(Winspool.PrinterExists))
        {
            Winspool.DeletePrinterByName(old);
            log("removed the printer " + old);
        }

        Winspool.AddLocalPort(AppPaths.PipePortName);
        if (!Winspool.PrinterExists(AppPaths.QueueName))
        {
            Winspool.AddPrinter(AppPaths.QueueName, AppPaths.PipePortName, Driver, AppPaths.ProductName);
            log($"added the printer {AppPaths.QueueName} on {AppPaths.PipePortName}");
        }
        else if (!AppPaths.PipePortName.Equals(Winspool.PortOf(AppPaths.QueueName), StringComparison.OrdinalIgnoreCase))
        {
            Winspool.SetPort(AppPaths.QueueName, AppPaths.PipePortName);
            log($"moved the printer {AppPaths.QueueName} to {AppPaths.PipePortName}");
        }

        foreach (var port in oldPorts.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try { Winspool.DeleteLocalPort(port); log("removed the port " + port); }
            catch (System.ComponentModel.Win32Exception e) { log($"kept the port {port}: {e.Message}"); }   // another printer still prints to it
        }

        using (var k = Registry.CurrentUser.CreateSubKey(SchemeKey))
        {
            k.SetValue("", "URL:" + AppPaths.ProductName);
            k.SetValue("URL Protocol", "");
            using var cmd = k.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        log($"links {InviteScheme}: open {Environment.ProcessPath}");
    }

    /// <summary>Takes away what <see cref="Install"/> and <see cref="SetUserAutostart"/> put in.</summary>
    public static void Uninstall(Action<string> log)
    {
        foreach (var name in QueueMigration.ToRemove.Prepend(AppPaths.QueueName).Where(Winspool.PrinterExists))
        {
            Winspool.DeletePrinterByName(name);
            log("removed the printer " + name);
        }
        Winspool.DeleteLocalPort(AppPaths.PipePortName);
        Registry.CurrentUser.DeleteSubKeyTree(SchemeKey, false);
        SetUserAutostart(false);
        log("removed the port, the link scheme and the autostart");
    }

    /// <summary>The program starts in the tray when the user logs on (or no longer does).</summary>
    public static void SetUserAutostart(bool on)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) k.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --tray");
        else k.DeleteValue(RunValue, false);
    }

    /// <summary>A queue of before is still there, or ours prints somewhere other than the pipe.</summary>
    public static bool NeedsUpdate() => QueueMigration.NeedsPortUpdate(Winspool.PrinterExists, n => Winspool.PortOf(n)!);
}

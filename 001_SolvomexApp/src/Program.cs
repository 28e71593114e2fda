using Solvomex.Core.Service;

namespace Solvomex.App;

internal static class Program
{
    private const string MutexName = @"Global\LantebexSolvomexDriver.Instance";
    private const string ShowEventName = @"Global\LantebexSolvomexDriver.Show";
    private const string SetupMutexName = @"Global\LantebexSolvomexDriverSetup";

    [STAThread]
    private static int Main(string[] args)
    {
        AppPaths.EnsureDirectoriesSafe();
        Log.Init(AppPaths.LogDir);

        // ── Admin tasks (installer / uninstaller / setup) ──────────────────
        if (args.Length > 0)
        {
            switch (args[0])
            {
                case "--install":
                    return RunElevated(args, Install);
                case "--uninstall":
                    return RunElevated(args, Uninstall);
                case "--setup-admin":
                    return RunElevated(args, () => SetupAdmin(args));
                case "--quit":
                    // Asks every running driver to exit, then waits until none of them is left.
                    try
                    {
                        using var ev = EventWaitHandle.OpenExisting(App.ExitEventName);
                        ev.Set();
                    }
                    catch { }
                    for (var i = 0; i < 100; i++)
                    {
                        try
                        {
                            using var m = Mutex.OpenExisting(MutexName);
                            Thread.Sleep(100);
                        }
                        catch (WaitHandleCannotBeOpenedException) { return 0; }
                        catch (UnauthorizedAccessException) { Thread.Sleep(100); }
                    }
                    return 1;
            }
        }

        // ── Driver ─────────────────────────────────────────────────────────
        var tray = args.Contains("--tray");
        var invite = args.FirstOrDefault(a => a.StartsWith(Setup.PrinterSetup.InviteScheme + ":",
                                             StringComparison.OrdinalIgnoreCase));

        // The first start after an update waits until setup has finished.
        var afterSetup = args.Contains("--after-setup");
        if (afterSetup)
        {
            // Wait for setup to finish. Don't see the setup mutex → means it's done (or it was never running) → go on.
            WaitForSetup(TimeSpan.FromMinutes(5));
        }
        else if (SetupRunning())
        {
            // We can see that setup is running. START NOTHING AT ALL here.
            //   - Note: if not, there are TWO DRIVER INSTANCES → BOTH READ THE SAME PRINT JOB and BOTH PRINT.
            // Leave it for setup: setup will start the new build when it finishes.
            Log.Info("start: the driver's setup is running - not starting now (setup starts the new build)");
            return 0;
        }

        using var mutex = new Mutex(true, MutexName, out var firstInstance);

        if (!firstInstance)
        {
            // Another driver is running → it shows itself.
            // We relay the invite to it first, then ask it to show.
            if (invite is not null) RemoteOffice.LeaveHandOff(invite);
            try
            {
                using var ev = EventWaitHandle.OpenExisting(ShowEventName);
                ev.Set();
            }
            catch { }
            return 0;
        }

        var cfg = AppConfig.Load();
        L10n.Init(cfg.Language);

        // An invite to open needs the main window, so only a start without one stays in the tray.
        var app = new App(cfg, tray && invite is null, ShowEventName) { StartInvite = invite };
        app.InitializeComponent();
        return app.Run();
    }

    /// <summary>
    /// Whether a setup is running right now.
    /// <para>Setup tells us with a mutex that lives as long as the setup process.</para>
    /// </summary>
    private static bool SetupRunning()
    {
        try
        {
            using var m = Mutex.OpenExisting(SetupMutexName);
            return true;
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch (UnauthorizedAccessException) { return true; }
    }

    private static void WaitForSetup(TimeSpan max)
    {
        var end = DateTime.UtcNow + max;
        while (DateTime.UtcNow < end && SetupRunning()) Thread.Sleep(200);
    }

    private static int RunElevated(string[] args, Action work)
    {
        if (!Setup.PrinterSetup.IsElevated())
        {
            // Remember where the default printer points only around the two setup runs,
            // and put it back once the elevated run has succeeded.
            var migrationRemembered = args[0] is "--install" or "--setup-admin";
            if (migrationRemembered) Setup.DefaultPrinterMigration.Remember();
            int elevatedCode;
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!,
                                                                  string.Join(' ', args.Select(a => "\"" + a + "\"")))
                { UseShellExecute = true, Verb = "runas" };
                using var p = System.Diagnostics.Process.Start(psi);
                p?.WaitForExit();              // setup waits until it's done
                elevatedCode = p?.ExitCode ?? 1;
            }
            catch (System.ComponentModel.Win32Exception)   // user cancels the UAC dialog
            {
                return 5;
            }
            if (elevatedCode == 0 && migrationRemembered) Setup.DefaultPrinterMigration.Apply();
            // After a successful install, start the driver in the tray.
            if (elevatedCode == 0 && args[0] == "--install")
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        Environment.ProcessPath!, "--tray") { UseShellExecute = true });
                }
                catch { }
            }
            // The elevated run's exit code is passed on to the caller.
            return elevatedCode;
        }

        try
        {
            work();
            return 0;
        }
        catch (Exception exc)
        {
            Log.Error("setup", exc);
            System.Windows.MessageBox.Show(exc.Message, L10n.T("setup.failed"),
                                           System.Windows.MessageBoxButton.OK,
                                           System.Windows.MessageBoxImage.Error);
            return 1;
        }
    }

    private static void Install()
    {
        L10n.Init(AppConfig.Load().Language);
        Setup.PrinterSetup.Install(s => Log.Info("install: " + s));
        System.Windows.MessageBox.Show(L10n.T("setup.done"), "LANTEBEX SOLVOMEX Driver",
                                       System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private static void SetupAdmin(string[] args)
    {
        void log(string s) => Log.Info("setup: " + s);
        L10n.Init(AppConfig.Load().Language);

        var errors = new List<string>();

        // The printer is installed only when it was asked for.
        if (args.Contains("--queue"))
        {
            try { Setup.PrinterSetup.Install(log); }
            catch (Exception exc) { Log.Error("setup: printer", exc); errors.Add(exc.Message); }
        }

        // Any step that failed makes the whole setup fail.
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
    }

    private static void Uninstall()
    {
        L10n.Init(AppConfig.Load().Language);

        // Close the running program — otherwise the file can't be deleted.
        try
        {
            using var ev = EventWaitHandle.OpenExisting(App.ExitEventName);
            ev.Set();
            Thread.Sleep(800);
        }
        catch { }

        Setup.PrinterSetup.Uninstall(s => Log.Info("uninstall: " + s));

        System.Windows.MessageBox.Show(L10n.T("setup.removed"), "LANTEBEX SOLVOMEX Driver",
                                       System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }
}

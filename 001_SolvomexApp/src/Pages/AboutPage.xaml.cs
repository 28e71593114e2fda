/*
 * Code-behind for an information page: it fills every label from localized strings, builds the
 * light-pattern and key tables in code, and shows the updater's state. It also serves support
 * work: it can open the log folder, follow the live log, or save a zip of recent logs to the
 * desktop. The live log depends on the _logShown flag and the subscription to Log.LineWritten
 * staying in step; ShowLog_Click and Detach are the only places that change them. Refresh is
 * public so the owner can call it again whenever the updater's state changes.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows.Media;
using Solvomex.App.Controls;
using Solvomex.App.Update;
using Solvomex.Core.Service;

namespace Solvomex.App.Pages;

public partial class AboutPage
{
    // About page.
    //
    // It answers five questions: what is this, where, how old, where do I
    // get help, and what do the lights on the box mean.

    /// <summary>Help center.</summary>
    public const string SupportUrl = "https://www.support.example";

    public const string CompanyName = "Contoso Imaging Supplies";

    /// <summary>
    /// Gives access to Config, Service and Updater, which SaveLog_Click and Refresh read each time
    /// they run.
    /// </summary>
    private readonly App _app;

    public AboutPage(App app)
    {
        _app = app;
        // Must run before any named element is touched, because those fields are null until the
        // XAML has loaded.
        InitializeComponent();

        AppLine.Text = L10n.F("about.app", SelfUpdater.CurrentVersion);
        ProductLine.Text = L10n.T("about.product");
        SupportLabel.Text = L10n.T("about.support");
        SupportText.Text = SupportUrl;
        SupportLink.NavigateUri = new Uri(SupportUrl);
        WarrantyLine.Text = L10n.T("about.warranty");
        CompanyLine.Text = CompanyName;
        CopyrightLine.Text = L10n.T("about.copyright");

        LightsTitle.Text = L10n.T("about.lights");
        LightsNote.Text = L10n.T("about.lights.note");
        KeyTitle.Text = L10n.T("about.key");
        // FillRows adds columns, rows and children without clearing the grid first, so each grid
        // is filled once, here.
        FillRows(LightsGrid, Lights);
        FillRows(KeyGrid, KeyRows);

        SupportTitle.Text = L10n.T("about.support.title");
        SupportNote.Text = L10n.T("about.support.text");
        SaveLog.Content = L10n.T("about.log.save");
        ShowLog.Content = L10n.T("about.log.show");
        OpenLogFolder.Content = L10n.T("log.openfolder");

        // Sets the update line from the updater's current state; if there is no updater yet, the
        // line keeps its XAML default.
        Refresh();
    }

    // The live log. Starting it is the operator's choice; until they ask
    // there is no reason to follow it.

    private bool _logShown;

    /// <summary>
    /// Showing loads the last 500 lines and then subscribes, so new lines are appended after them;
    /// hiding unsubscribes and empties the box, so a hidden log does no work.
    /// </summary>
    private void ShowLog_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _logShown = !_logShown;
        ShowLog.Content = L10n.T(_logShown ? "about.log.hide" : "about.log.show");
        LogFrame.Visibility = _logShown ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        if (_logShown)
        {
            LogText.Text = string.Join(Environment.NewLine, Log.Tail(500)) + Environment.NewLine;
            LogText.ScrollToEnd();
            Log.LineWritten += OnLine;
        }
        else
        {
            Log.LineWritten -= OnLine;
            LogText.Clear();
        }
    }

    /// <summary>
    /// The handler only queues the work with BeginInvoke, so the code writing the log is not held
    /// up, and LogText is only touched on the page's dispatcher.
    /// </summary>
    private void OnLine(string line) => Dispatcher.BeginInvoke(() =>
    {
        // A call already queued before hiding or Detach still runs; this check drops it, so the
        // box stays empty.
        if (!_logShown) return;
        // Caps the box: past 300,000 characters the oldest 100,000 are cut, so 300,010 becomes
        // 200,010 before the new line is added; the cut can fall mid-line.
        if (LogText.Text.Length > 300000) LogText.Text = LogText.Text[100000..];
        LogText.AppendText(line + Environment.NewLine);
        LogText.ScrollToEnd();
    });

    /// <summary>Stops following the live log.</summary>
    public void Detach()
    {
        // Without this, the Log event still holds OnLine and, through it, this page after the page
        // is left.
        Log.LineWritten -= OnLine;
        // Clearing the flag makes any OnLine call still queued return at once.
        _logShown = false;
    }

    private void OpenLogFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A failure to start the explorer is only logged; the page carries on.
        try { Process.Start(new ProcessStartInfo("explorer.exe", AppPaths.LogDir) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn($"about: open log folder: {ex.Message}"); }
    }

    // Pack the last seven days of logs into a zip on the desktop, then
    // hand the explorer to that file. Support gets one thing to attach
    // instead of four paths to copy one by one.
    private void SaveLog_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // The name has minute resolution, so a second save in the same minute finds the file
            // already there; ZipFile.Open in Create mode then throws IOException, which ends in
            // the failure branch below.
            var name = $"LANTEBEX-SOLVOMEX-log-{DateTime.Now:yyyyMMdd-HHmm}.zip";
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name);

            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Cut-off is exactly seven days back from now, e.g. a save at 10:00 keeps files
                // last written at or after 10:00 seven days earlier; only files directly in the
                // log folder are included, not subfolders.
                var since = DateTime.Now.AddDays(-7);
                foreach (var f in new DirectoryInfo(AppPaths.LogDir).EnumerateFiles().Where(f => f.LastWriteTime >= since))
                {
                    var entry = zip.CreateEntry(f.Name, CompressionLevel.Optimal);
                    // Sharing ReadWrite and Delete lets the copy open a log the app is still
                    // writing to, without blocking that writer or a delete.
                    using var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var dst = entry.Open();
                    src.CopyTo(dst);
                }

                // A few plain text lines for support: which printer, which
                // connection, which version.
                using (var w = new StreamWriter(zip.CreateEntry("info.txt").Open()))
                {
                    var cfg = _app.Config;
                    // Only the printer object may be null here; then the printer line carries just
                    // the serial or "none".
                    var b = _app.Service.Printer;
                    w.WriteLine("driver " + SelfUpdater.CurrentVersion);
                    w.WriteLine($"windows {Environment.OSVersion.VersionString}, {(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit");
                    w.WriteLine($"saved {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
                    // The connection label checks ViaRemote first, then ViaUsb, and otherwise says
                    // network.
                    w.WriteLine("printer " + (cfg.HasPrinter ? cfg.PrinterSerial : "none") +
                                (b != null ? $", firmware {b.Firmware}, {(b.ViaRemote ? "from outside" : b.ViaUsb ? "cable" : "network")}" : ""));
                    w.WriteLine("usb " + (_app.Service.Usb.Connected ? "connected" : "not connected"));
                }
            }

            // The note shows only the file name; the full path goes to the log line below.
            SaveNote.Text = L10n.F("about.log.saved", name);
            SaveNote.Foreground = Palette.Brush(Color.FromRgb(0x1F, 0x7A, 0x34));
            SaveNote.Visibility = System.Windows.Visibility.Visible;
            Log.Info($"about: the log saved for support ({path})");

            // Select it in the explorer window so it can be dragged straight
            // into a mail.
            try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
            catch (Exception) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SaveNote.Text = L10n.F("about.log.failed", ex.Message);
            SaveNote.Foreground = Palette.Brush(Palette.Bad);
            SaveNote.Visibility = System.Windows.Visibility.Visible;
        }
    }

    private static readonly Color Blue = Color.FromRgb(0x1E, 0x6F, 0xD9);
    private static readonly Color Green = Color.FromRgb(0x2E, 0x9E, 0x44);
    private static readonly Color Red = Color.FromRgb(0xD9, 0x30, 0x25);

    /// <summary>Table of lights – one row per pattern, coloured by the lamp itself.</summary>
    private static readonly (Color Dot, string Key)[] Lights =
    [
        (Blue, "light.blue.solid"),
        (Blue, "light.blue.blink"),
        (Green, "light.green.beat"),
        (Green, "light.green.fast"),
        (Green, "light.green.slow"),
        (Red, "light.red.blink"),
        (Red, "light.red.solid"),
        (Red, "light.red.2"),
        (Red, "light.red.3"),
    ];

    /// <summary>
    /// Same shape as Lights and laid out by the same FillRows, into KeyGrid.
    /// </summary>
    private static readonly (Color Dot, string Key)[] KeyRows =
    [
        (Blue, "key.hold3"),
        (Blue, "key.hold8"),
    ];

    /// <summary>
    /// Builds three columns: a 20 px dot, a 230 px pattern text, and the rest for the meaning. Each
    /// row key yields two strings, e.g. "light.red.2" reads "light.red.2.p" and "light.red.2.m".
    /// </summary>
    private static void FillRows(System.Windows.Controls.Grid g, (Color Dot, string Key)[] rows)
    {
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(20) });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        for (int i = 0; i < rows.Length; i++)
        {
            // Auto height lets a wrapped text make its row taller; the dot is top-aligned with a 4
            // px margin so it sits beside the first line.
            g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = new SolidColorBrush(rows[i].Dot),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
            };
            var pattern = new System.Windows.Controls.TextBlock
            {
                Text = L10n.T(rows[i].Key + ".p"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 10, 5),
            };
            var indication = new System.Windows.Controls.TextBlock
            {
                Text = L10n.T(rows[i].Key + ".m"),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 5),
            };

            // The dot sets no column, so it stays in column 0, the default.
            System.Windows.Controls.Grid.SetRow(dot, i);
            System.Windows.Controls.Grid.SetRow(pattern, i);
            System.Windows.Controls.Grid.SetRow(indication, i);
            System.Windows.Controls.Grid.SetColumn(pattern, 1);
            System.Windows.Controls.Grid.SetColumn(indication, 2);

            g.Children.Add(dot);
            g.Children.Add(pattern);
            g.Children.Add(indication);
        }
    }

    /// <summary>
    /// Maps the updater's phase to one line and a dot colour. Idle and Checking share the same
    /// text, as do Downloading and Installing, and any phase not listed falls to the error text in
    /// the Busy colour.
    /// </summary>
    public void Refresh()
    {
        var u = _app.Updater;
        if (u == null) return;

        // Empty when no check has run yet, so the "latest" and "none" texts then show no time.
        var when = u.LastCheck?.ToString("HH:mm", L10n.Culture) ?? "";
        var (text, colour) = u.Status switch
        {
            SelfUpdater.Phase.DevBuild => (L10n.T("about.upd.dev"), Palette.Gray),
            SelfUpdater.Phase.Idle or SelfUpdater.Phase.Checking => (L10n.T("about.upd.checking"), Palette.Info),
            SelfUpdater.Phase.UpToDate => (L10n.F("about.upd.latest", when), Palette.Good),
            SelfUpdater.Phase.NoRelease => (L10n.F("about.upd.none", when), Palette.Good),
            SelfUpdater.Phase.Pending => (L10n.F("about.upd.pending", u.Manifest?.Version ?? ""), Palette.Info),
            SelfUpdater.Phase.Downloading or SelfUpdater.Phase.Installing => (L10n.F("update.updating", u.Manifest?.Version ?? ""), Palette.Info),
            SelfUpdater.Phase.Failed => (L10n.F("about.upd.failed", u.Error), Palette.Bad),
            _ => (L10n.F("about.upd.error", u.Error), Palette.Busy),
        };
        UpdLine.Text = text;
        UpdDot.Fill = Palette.Brush(colour);
    }

    private void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // RequestNavigate is not acted on by itself (there is no frame). Hand
        // it to the browser.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn($"about: open link: {ex.Message}"); }
        // Marked handled even when starting the browser failed, so the hyperlink takes no further
        // action.
        e.Handled = true;
    }
}

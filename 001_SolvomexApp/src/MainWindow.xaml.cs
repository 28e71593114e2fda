/*
 * Shows the app's tabbed window and three header popups: the jobs panel, the bell of notices and
 * the language menu. Public Show* methods redraw badges, overlays and panels from the App's
 * services, and mouse and key input inside the window is reported back to App as activity. Relabel
 * is where localized text is set and every page and the job list are rebuilt, so it runs in the
 * constructor and again after a language change. The serials shown in an open jobs panel are
 * recomputed on each activation change, popup open or close, and refresh, then published through a
 * volatile array so other threads can query them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Solvomex.App.Controls;
using Solvomex.App.Pages;
using Solvomex.App.Update;
using Solvomex.Core.Service;
using Solvomex.Core.Update;

namespace Solvomex.App;

/// <summary>The app window: a header, four tabs and an auto-hide line at the bottom. Closing
/// it hides it instead of quitting. Pages are rebuilt on a language change.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The owning App. The window reads config and services through it and reports activity and
    /// hiding back to it.
    /// </summary>
    private readonly App _app;
    /// <summary>
    /// The live page instances. Relabel replaces them, and they are kept so the old ones can be
    /// detached and update and firmware redraws reach the current pages.
    /// </summary>
    private JobsPage? _jobs;
    private PrinterPage? _printer;
    private AboutPage? _about;
    /// <summary>
    /// Built on first use, then set to null by Relabel so the next use builds it again in the new
    /// language.
    /// </summary>
    private JobListView? _jobList;

    // Serials of the printers listed in the jobs panel while it is open and the window is
    // active. Read off the UI thread.
    private volatile string[] _watching = Array.Empty<string>();

    public MainWindow(App app)
    {
        // Set first, so the whole window tree built below inherits the current language's reading
        // direction.
        FlowDirection = L10n.Flow;
        _app = app;
        InitializeComponent();
        // Needs _app. It also creates the pages and, through ShowJobs, the first job list. The
        // popup toggles are assigned later because Relabel does not use them.
        Relabel();

        // Cancelling the close keeps the window object so it can be shown again. App is told that
        // the user hid it.
        Closing += (_, e) => { e.Cancel = true; Hide(); _app.OnWindowHiddenByUser(); };
        // Preview events reach the window before any child can handle the input, so every click,
        // wheel turn or key press inside counts as activity.
        PreviewMouseDown += (_, _) => _app.OnWindowTouched();
        PreviewMouseWheel += (_, _) => _app.OnWindowTouched();
        PreviewKeyDown += (_, _) => _app.OnWindowTouched();
        // Activation counts as activity only when App did not activate the window itself, so an
        // automatic show is not taken for the user.
        Activated += (_, _) => { if (!_app.SelfActivating) _app.OnWindowTouched(); };
        // Whenever the window comes on screen, the firmware state is checked.
        Tabs.SelectedItem = _app.Config.HasPrinter ? TabJobs : TabPrinter;
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) _app.Firmware.CheckOnOpen(); };
        // The watched set depends on the window being active and the jobs panel being open, so
        // each of these four events recomputes it.
        Activated += (_, _) => NoteWatching();
        Deactivated += (_, _) => NoteWatching();
        JobsPopup.Opened += (_, _) => NoteWatching();
        JobsPopup.Closed += (_, _) => NoteWatching();

        // Each toggle lets a click handler learn, through ClickClosedIt, whether the press on the
        // button had just closed its popup, so that same click does not reopen it.
        _jobsToggle = new PopupToggle(JobsPopup, JobsButton);
        // Closing the bell panel marks every notice read, so the next build draws no unread dots
        // or semibold titles.
        BellPopup.Closed += (_, _) => _app.Bell.MarkAllRead();
        _bellToggle = new PopupToggle(BellPopup, BellButton);
        _langToggle = new PopupToggle(LangMenu, LangPill);
    }

    private readonly PopupToggle _jobsToggle, _bellToggle, _langToggle;

    /// <summary>Refreshes the job list and the badge on the jobs button: the count, capped at
    /// 9+, in the busy colour when flagged.</summary>
    public void ShowJobs()
    {
        // Relabel nulls the list, so it may need building here.
        _jobList ??= new JobListView(_app);

        // Refresh is told whether the panel is open, and its result goes to JobGroups.Badge, which
        // gives the count and whether to use the busy colour.
        var (n, amber) = JobGroups.Badge(_jobList.Refresh(JobsPopup.IsOpen));
        JobsBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts above nine are capped, so 12 shows as 9+ and 3 shows as 3 in the current culture.
        JobsCount.Text = n > 9 ? "9+" : n.ToString(L10n.Culture);
        // When the badge is not flagged it uses one fixed colour.
        JobsBadge.Background = Palette.Brush(amber ? Palette.Busy : Color.FromRgb(0x8a, 0x80, 0x8c));
        // The groups may have changed, so the watched serials are published again.
        NoteWatching();
    }

    /// <summary>
    /// Publishes the listed serials only while the panel is open, the window is active and a list
    /// exists. Otherwise it publishes an empty array. A new array is assigned whole, so a reader on
    /// another thread sees either the old set or the new one.
    /// </summary>
    private void NoteWatching()
        => _watching = JobsPopup.IsOpen && IsActive && _jobList is not null
            ? _jobList.Groups.Select(g => g.Serial).ToArray()
            : Array.Empty<string>();

    /// <summary>Whether this printer's group is on screen in the jobs panel. Safe to call off
    /// the UI thread.</summary>
    public bool Watching(string serial) => Array.IndexOf(_watching, serial.ToUpperInvariant()) >= 0;

    /// <summary>Toggles the jobs panel; a click that only closed it does not reopen it.</summary>
    private void Jobs_Click(object sender, MouseButtonEventArgs e)
    {
        // A click on the button while the panel is open closes it.
        if (JobsPopup.IsOpen) { JobsPopup.IsOpen = false; return; }
        // The popup may already have closed on this same press before the handler ran.
        // ClickClosedIt reports that case, and the click then leaves the panel closed.
        if (_jobsToggle.ClickClosedIt()) return;
        OpenJobs();
    }

    /// <summary>Opens the jobs panel and closes the bell. The list is built once and rebuilt
    /// after a language change. <paramref name="serial"/>, when given, is revealed once the
    /// list has rendered.</summary>
    private void OpenJobs(string? serial = null)
    {
        // The jobs panel and the bell panel are never open together.
        BellPopup.IsOpen = false;
        _jobList ??= new JobListView(_app);
        // The heading is read again on every open and uppercased with the current culture.
        JobsHead.Text = L10n.T("jobs.title").ToUpper(L10n.Culture);
        // Hosting the root again picks up a list that Relabel rebuilt.
        JobsHost.Content = _jobList.Root;
        JobsPopup.IsOpen = true;
        // This runs after IsOpen is set, so Refresh is told the panel is open and the watched set
        // includes its groups.
        ShowJobs();
        // Queued at Loaded priority, after layout, so the row to reveal exists when Reveal runs.
        if (serial is not null)
            Dispatcher.BeginInvoke(() => _jobList.Reveal(serial),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>The bell badge. New statuses collect silently until the panel opens; while it
    /// is open anything new is seen and the rows redraw in place.</summary>
    public void ShowBell()
    {
        // While the panel is open, new notices are already in view, so they count as seen and the
        // badge drops to zero.
        if (BellPopup.IsOpen) _app.Bell.MarkAllSeen();
        var n = _app.Bell.Unseen;
        BellBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        BellCount.Text = n > 9 ? "9+" : n.ToString(L10n.Culture);
        // A closed panel is not redrawn, because Bell_Click builds it fresh when it opens.
        if (BellPopup.IsOpen) BuildBell();
    }

    private void Bell_Click(object sender, MouseButtonEventArgs e)
    {
        if (BellPopup.IsOpen) { BellPopup.IsOpen = false; return; }
        if (_bellToggle.ClickClosedIt()) return;
        // Opening the bell closes the jobs panel.
        JobsPopup.IsOpen = false;
        // The rows are built before the panel opens, so its first frame shows current notices.
        BuildBell();
        BellPopup.IsOpen = true;
        // Opening counts every notice as seen. Read state is left to row clicks, Read all and the
        // close handler.
        _app.Bell.MarkAllSeen();
    }

    private void BellReadAll_Click(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the click ends at this link.
        e.Handled = true;
        _app.Bell.MarkAllRead();
    }

    private void BellClear_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        _app.Bell.Clear();
        // The list is rebuilt at once to drop the cleared notices.
        BuildBell();
    }

    private void BuildBell()
    {
        // Labels are set on every build, so a language change shows the next time the panel opens.
        BellHead.Text = L10n.T("bell.title").ToUpper(L10n.Culture);
        BellClear.Text = L10n.T("bell.clear");
        BellReadAll.Text = L10n.T("bell.readall");
        var all = _app.Bell.All();
        // Clear is only offered when there is a notice that isn't still open.
        BellClear.Visibility = all.Any(n => n.State != NoticeState.Open)
            ? Visibility.Visible : Visibility.Collapsed;
        // Read all is offered only while some notice is unread.
        BellReadAll.Visibility = all.Any(n => !n.Read) ? Visibility.Visible : Visibility.Collapsed;
        // Rows are recreated each time, so every handler captures the notice as it is now.
        BellList.Children.Clear();
        // An empty bell shows a single muted line in place of rows.
        if (all.Count == 0)
        {
            BellList.Children.Add(new TextBlock
            {
                Text = L10n.T("bell.empty"), Foreground = Palette.Brush(Palette.Muted),
                Margin = new Thickness(12, 10, 12, 14),
            });
            return;
        }
        foreach (var n in all) BellList.Children.Add(BellRow(n));
    }

    /// <summary>The part of a message before its first " – ", or all of it.</summary>
    private static string Short(string s)
    {
        // Ordinal search for the separator with its spaces. Because the test is i > 0, a separator
        // at the very start leaves the text whole. For example, "Paper jam – open the tray" gives
        // "Paper jam".
        var i = s.IndexOf(" – ", StringComparison.Ordinal);
        return i > 0 ? s[..i] : s;
    }

    /// <summary>How long a notice took to resolve, in hours and minutes or in minutes; null
    /// under a minute.</summary>
    private static string? After(TimeSpan t)
    {
        // Rounded to whole minutes. 29 s gives 0 and so null, 90 s gives 2 minutes, and 125
        // minutes gives dur.hmin with 2 and 5.
        var min = (int)Math.Round(t.TotalMinutes);
        if (min < 1) return null;
        return min >= 60 ? L10n.F("dur.hmin", min / 60, min % 60) : L10n.F("dur.min", min);
    }

    private UIElement BellRow(Notice n)
    {
        // A whole print gets the check stroke in the good colour. Remote joins get a plus in
        // purple. NeedsHand gets an upright stroke and dot in the busy colour. Partial prints,
        // failures and any other kind fall to the last arm: the same stroke and dot in the bad
        // colour.
        var (c, geo) = n.Kind switch
        {
            NoticeKind.Printed when !n.Partial =>
                (Palette.Good, "M 5,12 L 10,17 L 19,7"),
            NoticeKind.RemoteJoined =>
                (Palette.Purple, "M 12,5 L 12,19 M 5,12 L 19,12"),
            NoticeKind.NeedsHand =>
                (Palette.Busy, "M 12,6 L 12,13 M 12,17.5 L 12,18"),
            _ => (Palette.Bad, "M 12,6 L 12,13 M 12,17.5 L 12,18"),
        };
        // Printed chooses the partial or the full wording. Every kind not listed, NeedsHand
        // included, names the printer instead of the job.
        var title = n.Kind switch
        {
            NoticeKind.Printed => L10n.F(n.Partial ? "bell.partial" : "bell.printed", n.JobName),
            NoticeKind.Failed => L10n.F("bell.failed", n.JobName),
            NoticeKind.RemoteJoined => L10n.F("bell.remotejoined", n.JobName),
            _ => L10n.F("bell.hand", n.PrinterName),
        };
        // For NeedsHand and Failed, n.Key is looked up as a text key and cut at its first " – ".
        // For RemoteJoined, the key is passed as a format argument. Every other kind has no detail
        // line.
        var detail = n.Kind switch
        {
            NoticeKind.NeedsHand => Short(L10n.T(n.Key)) + "  ·  " + n.JobName,
            NoticeKind.Failed => Short(L10n.T(n.Key)),
            NoticeKind.RemoteJoined => L10n.F("bell.remotejoined.for", n.Key),
            _ => "",
        };

        // Columns: the unread dot, the mark, the words, the dismiss. The dot has its own
        // column so reading a row can stop showing it without the rest of the row moving.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var dot = new Ellipse
        {
            Width = 7, Height = 7, Fill = Palette.Brush(Palette.Purple),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 11, 0, 0),
            Visibility = n.Read ? Visibility.Hidden : Visibility.Visible,
        };
        grid.Children.Add(dot);

        // The circle behind the glyph uses a brush built from the mark colour with an extra
        // argument. The glyph is stroked in the plain colour and scaled evenly into 14 by 14.
        var mark = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = Palette.Brush(c, 34), Margin = new Thickness(0, 1, 11, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(geo), Width = 14, Height = 14,
                Stretch = Stretch.Uniform, Stroke = Palette.Brush(c),
                StrokeThickness = 2.6, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid.SetColumn(mark, 1);
        grid.Children.Add(mark);

        var text = new StackPanel();
        // Unread rows get a semibold title. The tooltip carries the full title when the ellipsis
        // cuts it.
        text.Children.Add(new TextBlock
        {
            Text = title, FontSize = 13,
            FontWeight = n.Read ? FontWeights.Normal : FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
            ToolTip = title,
        });
        // The detail line is added only when there is text. Failures show it in the bad colour and
        // the rest in amber text.
        if (detail.Length > 0)
            text.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 12,
                Foreground = Palette.Brush(n.Kind == NoticeKind.Failed ? Palette.Bad : Palette.AmberText),
                TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(0, 1, 0, 0),
            });
        var when = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
        // The time of n.At appears as 24-hour hours and minutes.
        when.Children.Add(new TextBlock
        {
            Text = $"{n.PrinterName}  ·  {n.At:HH:mm}", FontSize = 11.5,
            Foreground = Palette.Brush(Palette.Muted), VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
        });
        // An open notice gets a busy chip. A resolved one gets the time taken, or the quick
        // wording when ResolvedAt is missing or After returns null because it was under a minute.
        // For example, 45 minutes gives bell.resolved with dur.min 45. Any other state gets no
        // chip.
        if (n.State == NoticeState.Open) when.Children.Add(Chip(L10n.T("bell.open"), Palette.Busy));
        else if (n.State == NoticeState.Resolved) when.Children.Add(Chip(
            n.ResolvedAt is { } done && After(done - n.At) is { } took ? L10n.F("bell.resolved", took) : L10n.T("bell.resolved.quick"),
            Palette.Good));
        text.Children.Add(when);
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);

        // The dismiss cross stays hidden until the pointer is over the row. Hidden still reserves
        // its column, so the text does not shift on hover.
        var x = new TextBlock
        {
            Text = "✕", FontSize = 11, Foreground = Palette.Brush(Palette.Muted),
            Margin = new Thickness(8, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand, Visibility = Visibility.Hidden, ToolTip = L10n.T("bell.remove"),
        };
        // Marked handled so the row's own click handler, which marks the notice read and may open
        // jobs, does not also run.
        x.MouseLeftButtonUp += (_, e) => { e.Handled = true; _app.Bell.Remove(n.Id); };
        Grid.SetColumn(x, 3);
        grid.Children.Add(x);

        // The resting background is clear when read and tinted when unread. It is captured once,
        // so it follows Read at build time.
        var rest = n.Read ? Brushes.Transparent : Palette.Brush(Palette.Tint);
        var row = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(6, 8, 10, 8), Margin = new Thickness(0, 1, 0, 1),
            Background = rest, Cursor = Cursors.Hand, Child = grid,
        };
        // Hovering swaps in a fixed highlight and shows the cross. Leaving restores both.
        row.MouseEnter += (_, _) => { row.Background = Palette.Brush(Color.FromRgb(0xf3, 0xe6, 0xf3)); x.Visibility = Visibility.Visible; };
        row.MouseLeave += (_, _) => { row.Background = rest; x.Visibility = Visibility.Hidden; };
        row.MouseLeftButtonUp += (_, _) =>
        {
            _app.Bell.MarkRead(n.Id);
            // An open notice that is not a print result closes the bell and opens the jobs panel
            // at its printer. The open is queued so it runs after this mouse event has been
            // processed.
            if (n.State == NoticeState.Open && n.Kind != NoticeKind.Printed)
            {
                BellPopup.IsOpen = false;
                Dispatcher.BeginInvoke(() => OpenJobs(n.Serial),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        };
        return row;
    }

    /// <summary>The jobs page's pill, a little smaller, for a notice's state.</summary>
    private static Border Chip(string text, Color c)
    {
        // Reuses the jobs page pill and shrinks its padding and margin. The font is shrunk only
        // when the pill's child is a TextBlock.
        var b = JobsPage.Pill(text, c);
        b.Padding = new Thickness(7, 1, 7, 1);
        b.Margin = new Thickness(8, 0, 0, 0);
        if (b.Child is TextBlock t) t.FontSize = 10.5;
        return b;
    }

    public bool OnStatusTab => Tabs.SelectedItem == TabJobs;

    /// <summary>One line at the bottom of the window warning that it will hide itself; null
    /// removes it.</summary>
    public void ShowAutoHide(int? secondsLeft)
    {
        // A number shows the seconds left in the bar. Null collapses the bar.
        if (secondsLeft is { } s) { AutoHideText.Text = L10n.F("window.autohide", s); AutoHideBar.Visibility = Visibility.Visible; }
        else AutoHideBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>Switches to the Jobs tab, but only once a printer is set up.</summary>
    public void ShowStatusTab()
    {
        // Without a configured printer, the current tab stays selected.
        if (_app.Config.HasPrinter) Tabs.SelectedItem = TabJobs;
    }

    /// <summary>Marks the Printer tab with a dot while a firmware update is offered.</summary>
    public void ShowFirmwareDot(bool on) => TabPrinter.Tag = on ? "dot" : null;

    /// <summary>Shows the firmware update on the printer page.</summary>
    public void ShowFirmware() => _printer?.ShowFirmware();

    // Whether the firmware overlay is up, so it stays while the update it started is busy.
    private bool _fwShown;

    /// <summary>
    /// Mirrors the app updater's phase on the update overlay. The About page is refreshed on every
    /// non-null call.
    /// </summary>
    public void ShowUpdate(SelfUpdater? u)
    {
        // With no updater, nothing is changed.
        if (u is null) return;
        _about?.Refresh();
        var m = u.Manifest;
        switch (u.Status)
        {
            case SelfUpdater.Phase.Downloading:
                UpdateOverlay.Visibility = Visibility.Visible;
                // The version is left empty when there is no manifest.
                UpdateText.Text = L10n.F("update.updating", m?.Version ?? "");
                // During download the bar is determinate and the percent also shows as text.
                UpdateBar.Value = u.Percent; UpdateBar.IsIndeterminate = false; UpdatePct.Text = u.Percent + "%";
                UpdateRetry.Visibility = Visibility.Collapsed;
                break;
            case SelfUpdater.Phase.Installing:
                UpdateOverlay.Visibility = Visibility.Visible;
                UpdateText.Text = L10n.T("update.installing"); UpdateBar.IsIndeterminate = true; UpdatePct.Text = "";
                UpdateRetry.Visibility = Visibility.Collapsed;
                break;
            // An error shows on the overlay only if the overlay was already up.
            case SelfUpdater.Phase.Error when UpdateOverlay.Visibility == Visibility.Visible:
                UpdateText.Text = L10n.F("update.error", u.Error);
                UpdateBar.IsIndeterminate = false; UpdatePct.Text = "";
                UpdateRetry.Visibility = Visibility.Visible;
                break;
            // Any other phase hides the overlay. This includes an error that arrives while the
            // overlay is hidden.
            default:
                UpdateOverlay.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private void UpdateRetry_Click(object sender, RoutedEventArgs e) => _app.Updater.Retry();

    public void ShowFirmwareForce(FirmwareUpdater f)
    {
        // The overlay shows while an update is forced. Past that, it stays up only while an update
        // it was already showing is busy. Once hidden, Busy alone does not bring it back.
        var show = f.Forced || (_fwShown && f.Busy);
        _fwShown = show;
        FwOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;

        var mine = _app.Config.PrinterSerial;
        FwTitle.Text = L10n.T("fw.force.title");
        // The body names this app's printer, its current version (or ? when empty) and the
        // manifest version (or ? when there is no manifest).
        FwBody.Text = L10n.F("fw.force.body", _app.Printers.NameOf(mine), f.PrinterVersion.Length > 0 ? f.PrinterVersion : "?", f.Manifest?.Version ?? "?");

        string? line = null;
        // By default there is no status line, normal text colour and a visible button.
        bool bad = false, offerRetry = true;
        if (f.Busy)
        {
            offerRetry = false;
            // Download and upload report a percent. Other busy phases show a moving bar with no
            // number.
            var loading = f.Status is FirmwareUpdater.Phase.Downloading or FirmwareUpdater.Phase.Uploading;
            FwProgress.Visibility = Visibility.Visible;
            FwBar.IsIndeterminate = !loading;
            if (loading) FwBar.Value = f.Percent;
            FwPct.Text = loading ? f.Percent + "%" : "";
            // Any busy phase not listed reads as restarting.
            line = f.Status switch
            {
                FirmwareUpdater.Phase.Downloading => L10n.F("fw.downloading", f.Percent),
                FirmwareUpdater.Phase.Checking => L10n.T("fw.checking"),
                FirmwareUpdater.Phase.Uploading => L10n.F("fw.uploading", f.Percent),
                FirmwareUpdater.Phase.Verifying => L10n.T("fw.verifying"),
                _ => L10n.T("fw.restarting"),
            };
        }
        else
        {
            FwProgress.Visibility = Visibility.Collapsed;
            // When nothing is running, PrinterUpdating and Waiting each get their own line and no
            // button.
            if (f.PrinterUpdating) { line = L10n.T("fw.force.other"); offerRetry = false; }
            else if (f.Waiting) { line = L10n.T("fw.force.waiting"); offerRetry = false; }
            else if (f.StatusFor(mine) == FirmwareUpdater.Phase.Failed)
            {
                // A failure recorded for this printer's serial shows the error in the bad colour
                // and relabels the button as retry.
                line = f.ErrorText(); bad = true;
            }
        }
        FwState.Text = line ?? "";
        FwState.Foreground = new SolidColorBrush(bad ? Palette.Bad : Palette.Deep);
        // With no line, for example idle with no failure, the status collapses and the button
        // offers the update.
        FwState.Visibility = line is null ? Visibility.Collapsed : Visibility.Visible;
        FwButton.Content = L10n.T(bad ? "fw.force.retry" : "fw.force.update");
        FwButton.Visibility = offerRetry ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FwButton_Click(object sender, RoutedEventArgs e)
    {
        _app.Firmware.UpdateNowOrWhenFree();
        // Redraws at once instead of waiting for the updater to report.
        ShowFirmwareForce(_app.Firmware);
    }

    /// <summary>
    /// Applies the current language: fixed texts first, then fresh pages, then every other view
    /// that holds localized text.
    /// </summary>
    public void Relabel()
    {
        Title = L10n.T("app.title");
        RoleText.Text = L10n.T("about.copyright");
        TabJobs.Header = L10n.T("nav.jobs");
        TabPrinter.Header = L10n.T("nav.printer");
        TabSettings.Header = L10n.T("nav.settings");
        TabAbout.Header = L10n.T("nav.about");
        UpdateRetry.Content = L10n.T("update.retry");

        // The previous Jobs, Printer and About pages have Detach called before they are replaced.
        // The Settings page has no field, so it gets no call.
        _jobs?.Detach(); _printer?.Detach(); _about?.Detach();
        TabJobs.Content = _jobs = new JobsPage(_app);
        TabPrinter.Content = _printer = new PrinterPage(_app);
        TabSettings.Content = new SettingsPage(_app);
        TabAbout.Content = _about = new AboutPage(_app);

        // The pages are new, so update and firmware state are drawn onto them again.
        ShowUpdate(_app.Updater);
        ShowFirmwareDot(_app.Firmware.Offered);
        BellButton.ToolTip = L10n.T("bell.title");
        JobsButton.ToolTip = L10n.T("jobs.title");
        ShowBell();
        // Dropping the list makes the next ShowJobs or OpenJobs build it in the new language. An
        // open panel is reopened so it hosts the new root.
        _jobList = null;
        if (JobsPopup.IsOpen) OpenJobs(); else ShowJobs();

        // First throws if the current code is not among the listed languages.
        LangName.Text = L10n.Languages.First(l => l.Code == L10n.Code).Native;
        LangFlag.Content = Flag(L10n.Code);
        LangMenu.FontFamily = L10n.UiFont;
        LangMenu.Items.Clear();
        // The automatic entry passes an empty code and has no flag. Each language is then listed
        // by its own name with its flag.
        AddLang(L10n.T("settings.lang.auto"), "", null);
        foreach (var (code, native) in L10n.Languages) AddLang(native, code, Flag(code));
    }

    /// <summary>Takes a pending join link: switches to the Printer tab and opens the join
    /// dialog once the window is idle.</summary>
    public void ShowInvite()
    {
        // The link is taken and cleared before use, so a second call does nothing.
        var link = _app.Remote.PendingInvite;
        if (link is null) return;
        _app.Remote.PendingInvite = null;
        Tabs.SelectedItem = TabPrinter;
        // Queued at ApplicationIdle so the dialog opens after the tab switch has settled.
        Dispatcher.BeginInvoke(() => JoinWindow.Open(_app, this, link),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void AddLang(string name, string code, UIElement? flag)
    {
        var item = new MenuItem { Header = name, Icon = flag };
        // ChangeLanguage gets this item's code, which is empty for automatic.
        item.Click += (_, _) => _app.ChangeLanguage(code);
        LangMenu.Items.Add(item);
    }

    private void LangPill_Click(object sender, MouseButtonEventArgs e)
    {
        if (LangMenu.IsOpen) { LangMenu.IsOpen = false; return; }
        if (_langToggle.ClickClosedIt()) return;
        // The menu is placed under the pill each time it opens.
        LangMenu.PlacementTarget = LangPill;
        LangMenu.Placement = PlacementMode.Bottom;
        LangMenu.IsOpen = true;
    }

    /// <summary>A small flag for a language code, drawn from rectangles, stars, a disc and
    /// lines; any other code gets the Union flag.</summary>
    public static UIElement Flag(string code)
    {
        // The canvas is 22 by 14. LeftToRight keeps flags unmirrored under right-to-left
        // languages, and clipping trims shapes that run past the edges.
        var cv = new Canvas { Width = 22, Height = 14, ClipToBounds = true, FlowDirection = FlowDirection.LeftToRight };
        // Codes are compared exactly. Any code not matched below falls to the last branch.
        if (code == "vi")
        {
            Rect(0, 0, 22, 14, Rgb(0xda, 0x25, 0x1d));
            Star(11, 7, 5, Rgb(0xff, 0xd7, 0x00));
        }
        else if (code == "zh")
        {
            Rect(0, 0, 22, 14, Rgb(0xee, 0x1c, 0x25));
            Star(4.5, 4.5, 3.2, Brushes.Yellow);
            Star(9.5, 1.7, 1.1, Brushes.Yellow);
            Star(11, 4, 1.1, Brushes.Yellow);
            Star(11, 6.8, 1.1, Brushes.Yellow);
            Star(9.5, 9, 1.1, Brushes.Yellow);
        }
        else if (code == "my")
        {
            Rect(0, 0, 22, 5, Rgb(0xfe, 0xcb, 0x00));
            // Each band starts slightly above where the previous one ends (5 against 4.66, then
            // 9.33), so no gap shows between them.
            Rect(0, 4.66, 22, 4.67, Rgb(0x34, 0xb2, 0x33));
            Rect(0, 9.33, 22, 4.67, Rgb(0xea, 0x28, 0x39));
            Star(11, 7, 5, Brushes.White);
        }
        else if (code == "ar")
        {
            Rect(0, 0, 22, 5, Rgb(0xce, 0x11, 0x26));
            Rect(0, 4.66, 22, 4.67, Brushes.White);
            Rect(0, 9.33, 22, 4.67, Brushes.Black);
            Rect(6.5, 6.2, 9, 1.8, Rgb(0x00, 0x7a, 0x3d));
        }
        else if (code == "th")
        {
            // Each later rectangle paints over the middle of the one before, leaving bands of 2.33
            // at the top and bottom.
            Rect(0, 0, 22, 14, Rgb(0xa5, 0x19, 0x31));           // red
            Rect(0, 2.33, 22, 9.34, Rgb(0xf4, 0xf5, 0xf8));      // white
            Rect(0, 4.66, 22, 4.68, Rgb(0x2d, 0x2a, 0x4a));      // navy
        }
        else if (code == "lo")
        {
            Rect(0, 0, 22, 14, Rgb(0xce, 0x11, 0x26));
            Rect(0, 3.5, 22, 7, Rgb(0x00, 0x28, 0x68));
            // A 5.6 disc placed at 8.2, 4.2 is centred on 11, 7, the middle of the canvas.
            cv.Children.Add(new Ellipse { Width = 5.6, Height = 5.6, Fill = Brushes.White, Margin = new Thickness(8.2, 4.2, 0, 0) });
        }
        else if (code == "km")
        {
            Rect(0, 0, 22, 14, Rgb(0x03, 0x2e, 0xa1));
            Rect(0, 3.5, 22, 7, Rgb(0xe0, 0x00, 0x25));
            Rect(6.5, 7.5, 9, 1.8, Brushes.White);   // the body of Angkor Wat
            Rect(10, 4.4, 2, 3.2, Brushes.White);    // the three towers
            Rect(7.4, 5.6, 1.6, 2, Brushes.White);
            Rect(13, 5.6, 1.6, 2, Brushes.White);
        }
        else if (code == "hi")
        {
            Rect(0, 0, 22, 5, Rgb(0xff, 0x99, 0x33));
            Rect(0, 4.66, 22, 4.67, Brushes.White);
            Rect(0, 9.33, 22, 4.67, Rgb(0x13, 0x88, 0x08));
            // The wheel in the middle of the white band: a ring with a cross in it.
            var navy = Rgb(0x00, 0x00, 0x80);
            // The ring spans 9 to 13 by 5 to 9, so it centres on 11, 7 where the two lines cross.
            cv.Children.Add(new Ellipse { Width = 4, Height = 4, Stroke = navy, StrokeThickness = 1, Margin = new Thickness(9, 5, 0, 0) });
            cv.Children.Add(new System.Windows.Shapes.Line { X1 = 11, Y1 = 5.4, X2 = 11, Y2 = 8.6, Stroke = navy, StrokeThickness = 1 });
            cv.Children.Add(new System.Windows.Shapes.Line { X1 = 9.4, Y1 = 7, X2 = 12.6, Y2 = 7, Stroke = navy, StrokeThickness = 1 });
        }
        else
        {
            // Drawn back to front: the field, wide white diagonals, thin red diagonals, a white
            // cross, then a red cross. Each cross is centred on 11, 7.
            var red = new SolidColorBrush(Color.FromRgb(0xc8, 0x10, 0x2e));
            cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = 22, Height = 14, Fill = new SolidColorBrush(Color.FromRgb(0x01, 0x21, 0x69)) });
            cv.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 0, X2 = 22, Y2 = 14, Stroke = Brushes.White, StrokeThickness = 3 });
            cv.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 14, X2 = 22, Y2 = 0, Stroke = Brushes.White, StrokeThickness = 3 });
            cv.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 0, X2 = 22, Y2 = 14, Stroke = red, StrokeThickness = 1.4 });
            cv.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 14, X2 = 22, Y2 = 0, Stroke = red, StrokeThickness = 1.4 });
            cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = 5, Height = 14, Fill = Brushes.White, Margin = new Thickness(8.5, 0, 0, 0) });
            cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = 22, Height = 5, Fill = Brushes.White, Margin = new Thickness(0, 4.5, 0, 0) });
            cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = 2.5, Height = 14, Fill = red, Margin = new Thickness(9.75, 0, 0, 0) });
            cv.Children.Add(new System.Windows.Shapes.Rectangle { Width = 22, Height = 2.5, Fill = red, Margin = new Thickness(0, 5.75, 0, 0) });
        }
        return cv;

        // Rect and Star capture cv, so every shape they make goes onto this canvas. Rect places a
        // shape by its top-left margin.
        static SolidColorBrush Rgb(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));
        void Rect(double x, double y, double w, double h, System.Windows.Media.Brush fill)
        {
            var r = new System.Windows.Shapes.Rectangle { Width = w, Height = h, Fill = fill };
            r.Margin = new Thickness(x, y, 0, 0);
            cv.Children.Add(r);
        }
        void Star(double cx, double cy, double r, System.Windows.Media.Brush fill)
        {
            // Ten points alternate between radius r and r times 0.38, starting straight up at -90
            // degrees and stepping 36 degrees. For example, r = 5 puts the tips 5 from the centre
            // and the inner corners 1.9 from it.
            const double inner = 0.38;
            var pts = new System.Windows.Media.PointCollection();
            for (var i = 0; i < 10; i++)
            {
                var a = -Math.PI / 2 + i * Math.PI / 5;
                var rr = i % 2 == 0 ? r : r * inner;
                pts.Add(new System.Windows.Point(cx + rr * Math.Cos(a), cy + rr * Math.Sin(a)));
            }
            cv.Children.Add(new System.Windows.Shapes.Polygon { Points = pts, Fill = fill });
        }
    }
}

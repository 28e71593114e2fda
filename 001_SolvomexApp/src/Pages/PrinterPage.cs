/*
 * Shows the chosen printer's spec card, a right column holding either Wi-Fi rows or a cloud-link
 * sheet plus a USB card, a remote-office card built from the printer's own remote answer, a picker
 * popup filled from the printer directory, and a firmware row driven by the updater. Service
 * state, USB and directory events are marshalled through Dispatcher.BeginInvoke and repaint by
 * clearing and refilling row panels. While the page is visible, a 5-second DispatcherTimer asks
 * the office printer for its remote state and, for a printer reachable only through the cloud,
 * starts paced cloud checks whose results feed the next ShowCurrent. The remote card and the
 * firmware row each keep a string signature, so a repaint with an unchanged signature touches no
 * controls. The constructor subscribes to service events that only Detach removes; Loaded and
 * Unloaded manage just the directory watch and its Changed handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Solvomex.App.Controls;
using Solvomex.App.Update;
using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;
using Solvomex.Core.Update;

namespace Solvomex.App.Pages;

/// <summary>Printer status: the current printer card, its specs, the printer picker, the remote-office card and the firmware row.</summary>
public partial class PrinterPage : UserControl
{
    /// <summary>
    /// The remote card's on/off switch. BuildHead replaces it on every rebuild, so it refers only
    /// to the switch currently on screen.
    /// </summary>
    private ToggleSwitch _switch;

    /// <summary>Quiet between remote checks.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(60);

    /// <summary>Quick re-check while the printer is down.</summary>
    public static readonly TimeSpan CheckEveryDown = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Gives access to Config, Service, Printers, Firmware and Remote, which every painter below
    /// reads afresh instead of caching.
    /// </summary>
    private readonly App _app;

    /// <summary>
    /// Kept in a field so Detach can unsubscribe the same delegate instance; an identical new
    /// lambda would not match and would stay attached.
    /// </summary>
    private readonly Action<MachineState, BoardInfo?> _onState;

    /// <summary>
    /// USB change handler, stored for the same reason as _onState.
    /// </summary>
    private readonly Action<Solvomex.Core.Usb.UsbState> _onUsb;

    /// <summary>
    /// Directory change handler. It is attached on Loaded and detached on Unloaded and in Detach.
    /// </summary>
    private readonly Action _onDir;

    /// <summary>
    /// The directory watch handle, held only while the page is loaded. Unloaded and Detach dispose
    /// it and set it back to null.
    /// </summary>
    private IDisposable? _watch;

    /// <summary>
    /// Pairs the picker popup with its card, so Picker_Click can tell when the same click has just
    /// closed the popup and must not reopen it.
    /// </summary>
    private readonly PopupToggle _pickerToggle;

    /// <summary>
    /// Border of the current firmware row. AddFirmwareRow makes a new one on every ShowCurrent, and
    /// ShowFirmware does nothing while it is still null.
    /// </summary>
    private Border? _fwRow;

    /// <summary>
    /// Value text inside the firmware row. Its Tag records the row it was built for, which lets
    /// ShowFirmware detect a text block left over from a row that has since been replaced.
    /// </summary>
    private TextBlock? _fwText;

    /// <summary>
    /// Board info the firmware row was last painted from; ShowFirmware reads it for the installed
    /// version, the updating flag and the cloud-only case.
    /// </summary>
    private BoardInfo? _fwInfo;

    /// <summary>
    /// Whether the reload glyph's spin animation is running, so ShowSpin starts or stops it only on
    /// a change.
    /// </summary>
    private bool _spinning;

    /// <summary>
    /// Layout signature of the firmware row's last full rebuild; see the shape string in
    /// ShowFirmware.
    /// </summary>
    private string _fwShape = "";

    /// <summary>
    /// Filled path data for the badge on each picker row.
    /// </summary>
    private const string PrinterGlyph =
        "M6 3h12v5H6zM4 9h16a2 2 0 0 1 2 2v6h-4v4H6v-4H2v-6a2 2 0 0 1 2-2zm4 8v3h8v-3zm10-5a1 1 0 1 0 0 2 1 1 0 0 0 0-2z";

    /// <summary>
    /// Stroked path data used both as the Wi-Fi card icon and in the picker's Wi-Fi chip.
    /// </summary>
    private const string WifiIconData =
        "M 1,5 A 11,11 0 0 1 17,5 M 4,8.5 A 7,7 0 0 1 14,8.5 M 7,12 A 3,3 0 0 1 11,12";

    /// <summary>
    /// Filled path data for the picker's USB chip.
    /// </summary>
    private const string UsbIcon =
        "M12 1l3 4h-2v9.3l3-2.1V10h-1V7h4v3h-1v3.3l-5 3.5V19a2 2 0 1 1-2 0v-2.2l-5-3.5V11a2 2 0 1 1 2 0v1.2l3 2.1V5H9z";

    /// <summary>The plus laid over the cloud glyph.</summary>
    private const string CloudPlus = " M 12.3,11.4 L 12.3,16.4 M 9.8,13.9 L 14.8,13.9";

    public PrinterPage(App app)
    {
        _app = app;
        InitializeComponent();
        // TrimEnd strips any trailing colons from the translated label before it is shown as the
        // card caption.
        CurrentLabel.Text = L10n.T("printer.current").TrimEnd(':');
        PrinterHead.Text = L10n.T("spec.printer");
        WifiHead.Text = L10n.T("spec.wifi");
        ReloadButton.ToolTip = L10n.T("printer.reload");
        ForgetButton.ToolTip = L10n.T("printer.forget");
        RenameButton.ToolTip = L10n.T("printer.rename");
        ChooseTitle.Text = L10n.T("printer.none.title");
        ChooseSub.Text = L10n.T("printer.none.sub");
        AddLinkText.Text = L10n.T("picker.add");
        // The add link's icon is the cloud outline with CloudPlus appended, so a single Path draws
        // both shapes.
        AddLinkIcon.Data = Geometry.Parse("M 7,19 L 17.5,19 A 4.5,4.5 0 0 0 18.2,10.05 A 6.2,6.2 0 0 0 6.1,11.2 A 3.9,3.9 0 0 0 7,19 Z" + CloudPlus);
        _pickerToggle = new PopupToggle(PickerPopup, Picker);

        // State changes repaint the remote card as well, because its visibility and content come
        // from the same service printer that ShowCurrent reads.
        _onState = (s, b) => Dispatcher.BeginInvoke(() => { ShowCurrent(s, b); ShowRemote(); });
        _app.Service.StateChanged += _onState;
        // Hooks the remote timer and visibility handler before the first paint below.
        InitRemote();

        UsbHead.Text = L10n.T("spec.usb");
        // USB changes also repaint the current card: CloudOnly, the engine row, the Wi-Fi fallback
        // and the card title all read Service.Usb.
        _onUsb = u => Dispatcher.BeginInvoke(() => { ShowUsb(u); ShowCurrent(_app.Service.State, _app.Service.Printer); });
        _app.Service.UsbChanged += _onUsb;
        // Paints once from the service's current values, so the page is filled before any event
        // arrives.
        ShowCurrent(_app.Service.State, _app.Service.Printer);
        ShowUsb(_app.Service.Usb);

        // A directory change updates the reload spin, the closed picker's subtitle and, when it is
        // open, the picker list itself.
        _onDir = () => Dispatcher.BeginInvoke(() => { ShowSpin(); ShowPickerSub(); RefreshLists(); });
        Loaded += (_, _) =>
        {
            // The ??= keeps a single watch if Loaded fires again without an Unloaded in between.
            _watch ??= _app.Printers.Watch();
            // Removing before adding leaves exactly one subscription however many times Loaded
            // fires.
            _app.Printers.Changed -= _onDir;
            _app.Printers.Changed += _onDir;
            ShowPickerSub();
            // Each load asks the updater to refresh its firmware data if it considers it stale.
            _app.Firmware.CheckIfStale();
        };
        Unloaded += (_, _) =>
        {
            // Leaving the visual tree ends the watch and the directory subscription; the service
            // subscriptions stay until Detach.
            _watch?.Dispose();
            _watch = null;
            _app.Printers.Changed -= _onDir;
        };
    }

    /// <summary>
    /// Drops every outside subscription this page made, stops the directory watch, and stops the
    /// remote timer.
    /// </summary>
    public void Detach()
    {
        _app.Service.StateChanged -= _onState;
        _app.Service.UsbChanged -= _onUsb;
        _app.Printers.Changed -= _onDir;
        _watch?.Dispose();
        _watch = null;
        // Only stops the timer; the Tick and IsVisibleChanged handlers belong to this control and
        // need no removal.
        DetachRemote();
    }

    // ---- spec cards ----

    private void ShowUsb(Solvomex.Core.Usb.UsbState u)
    {
        // Rebuilt from scratch on each call, so repeated USB events never stack rows.
        UsbRows.Children.Clear();
        // The USB card hides only when the printer is cloud-only and no cable at all is attached,
        // whether to this printer or another; ShowCurrent applies the same rule.
        UsbCard.Visibility = CloudOnly() && !u.Connected && !u.OtherPrinter ? Visibility.Collapsed : Visibility.Visible;
        // A cable to another printer gives one busy-coloured row and no name row.
        if (u.OtherPrinter)
        {
            AddRow(UsbRows, L10n.T("spec.usb.cable"), L10n.F("spec.usb.other", JobsPage.OtherLabel(u)), last: true, leadColor: Palette.Busy);
            BalanceRight();
            return;
        }
        // Without a cable the name is derived from the configured serial by UsbState.NameFor; an
        // empty result drops the name row.
        string name = u.Connected ? u.Name : Solvomex.Core.Usb.UsbState.NameFor(_app.Config.PrinterSerial);
        if (name.Length > 0) AddRow(UsbRows, L10n.T("spec.usb.name"), name);
        // A connected value reads "connected · short state", so AddRow colours the lead green and
        // the " · state" tail red only when the printer needs a hand.
        string cable = !u.Connected ? L10n.T("usb.notconnected") : L10n.T("spec.usb.connected") + " · " + Short(L10n.T(u.Key));
        AddRow(UsbRows, L10n.T("spec.usb.cable"), cable, last: true,
            leadColor: u.Connected ? Palette.Good : Color.FromRgb(138, 128, 140),
            tailColor: u.NeedsHand ? Palette.Bad : null);
        // Row counts changed, so the right column's split is recomputed.
        BalanceRight();
    }

    /// <summary>
    /// Takes the machine state and network board either from a service event or, after a picker
    /// choice, from that choice's own network info.
    /// </summary>
    private void ShowCurrent(MachineState s, BoardInfo? b)
    {
        var c = _app.Config;
        // With no configured printer only the choose card shows; the spec grid, forget and rename
        // buttons collapse.
        bool has = c.HasPrinter;
        Specs.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        ForgetButton.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        ChooseCard.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        RenameButton.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        if (!has)
        {
            CardTitle.Text = L10n.T("printer.picker.none");
            ShowPickerSub();
            return;
        }
        // The title comes from the directory, passed the network board or, failing that, the USB
        // board.
        CardTitle.Text = _app.Printers.NameOf(c.PrinterSerial, b ?? _app.Service.Usb.Board);
        ShowPickerSub();

        // Today's jobs: created today, and either carrying a serial that is not exactly 12
        // characters or matching the current serial regardless of case. Any job whose serial has
        // another length counts for every printer.
        var today = _app.Service.Store.All()
            .Where(j => j.Created.Date == DateTime.Today && (j.PrinterSerial.Length != 12 || j.PrinterSerial.Equals(c.PrinterSerial, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var grey = Color.FromRgb(138, 128, 140);
        var usb = _app.Service.Usb;
        // Most rows take the network board and fall back to the USB board; the engine row below
        // still distinguishes a network board b from a cable-only one.
        var board = b ?? usb.Board;

        PrinterRows.Children.Clear();
        AddRow(PrinterRows, L10n.T("spec.model"), "SOLVOMEX");
        // Prefers the serial the live board reports over the configured one.
        AddRow(PrinterRows, L10n.T("spec.serial"), b?.Serial ?? c.PrinterSerial);
        // Added here so the firmware row sits between the serial and pages rows; it paints itself
        // through ShowFirmware.
        AddFirmwareRow(board);
        // Formatted with N0 in the UI culture, so 12345 pages read "12,345" in an English culture;
        // with no board the row shows a dash.
        AddRow(PrinterRows, L10n.T("spec.pages"), board != null ? L10n.F("spec.pages.fmt", board.PagesPrinted.ToString("N0", L10n.Culture)) : "–");
        if (b != null)
        {
            // Shows Ready only when the board is ready and not updating, otherwise the short state
            // sentence; the engine status is four hex digits, so 42 shows as 0x002A.
            AddRow(PrinterRows, L10n.T("spec.engine"), $"{(b.Ready && !b.Updating ? L10n.T("state.ready") : Short(L10n.State(s)))} · 0x{b.EngineStatus:X4}");
        }
        else if (usb.Connected)
        {
            // Cable only: the USB state, coloured red when it needs a hand and green when ready,
            // with a grey " · USB" tail.
            AddRow(PrinterRows, L10n.T("spec.engine"), Short(L10n.T(usb.Key)) + " · USB",
                leadColor: usb.NeedsHand ? Palette.Bad : usb.Ready ? Palette.Good : null,
                tailColor: grey);
        }
        else
        {
            AddRow(PrinterRows, L10n.T("spec.engine"), L10n.T("state.offline"));
        }
        // Uptime needs a board; Uptime below picks days, hours or minutes.
        AddRow(PrinterRows, L10n.T("spec.uptime"), board == null ? "–" : Uptime(board.UptimeSeconds));
        // Jobs counted today, with their PagesPrinted summed.
        AddRow(PrinterRows, L10n.T("spec.today"), L10n.F("printer.today.fmt", today.Count, today.Sum(j => j.PagesPrinted)), last: true);

        WifiRows.Children.Clear();
        // Repeats ShowUsb's rule because ShowCurrent also runs on state changes and after cloud
        // checks, without ShowUsb.
        UsbCard.Visibility = CloudOnly() && !usb.Connected && !usb.OtherPrinter ? Visibility.Collapsed : Visibility.Visible;
        // For a cloud-only printer the Wi-Fi slot becomes the cloud sheet, which sets its own head
        // and icon.
        if (CloudOnly())
        {
            ShowCloudSheet(b);
            BalanceRight();
            return;
        }
        // Head and icon are reset every time because an earlier cloud sheet may have replaced
        // them.
        WifiHead.Text = L10n.T("spec.wifi");
        WifiIcon.Data = Geometry.Parse(WifiIconData);

        // Network details come from the live board, else from the USB board only when it reports a
        // non-empty SSID.
        var net = b ?? (usb.Board is { Ssid: { Length: > 0 } } ub ? ub : null);
        if (net == null)
        {
            AddRow(WifiRows, L10n.T("spec.ssid"), L10n.T("wifi.notconnected"), leadColor: grey);
        }
        else
        {
            string kind = L10n.T(net.ViaDirectAp ? "spec.link.direct" : "spec.link.lan");
            // For example a LAN board on SSID "Office" seen over USB gives "Office · <lan> · <via
            // usb>"; an empty SSID leaves just the link kind. The tail turns grey when the details
            // arrived over USB.
            string ssid = (net.Ssid.Length > 0 ? net.Ssid + " · " + kind : kind) + (net.ViaUsb ? " · " + L10n.T("spec.viausb") : "");
            AddRow(WifiRows, L10n.T("spec.ssid"), ssid, tailColor: net.ViaUsb ? grey : null);
        }
        // && binds tighter than ||, so this is "no network, or a direct-AP link that reports RSSI
        // 0"; either case shows a dash and no bars.
        bool noSignal = net == null || net.ViaDirectAp && net.Rssi == 0;
        // Channel 0 leaves out the channel part; bars come from Bars, while -1 tells AddRow to
        // draw none.
        AddRow(WifiRows, L10n.T("spec.signal"),
            noSignal ? "–" : SignalText(net!) + (net!.Channel != 0 ? $" · {L10n.T("spec.channel").ToLower(L10n.Culture)} {net.Channel}" : ""),
            noSignal ? -1 : Bars(net!.Rssi));
        AddRow(WifiRows, L10n.T("spec.ip"), net?.Ip is { Length: > 0 } ip ? ip : "–");
        // A direct-network name, when present, takes the place of the host row.
        if (net?.DirectNet is { Length: > 0 } dnet)
        {
            AddRow(WifiRows, L10n.T("spec.dnet"), dnet, last: true);
        }
        else
        {
            AddRow(WifiRows, L10n.T("spec.host"), net?.Host is { Length: > 0 } host ? host : "–", last: true);
        }
        BalanceRight();
    }

    /// <summary>Share the right column's height by row count between the Wi-Fi and USB cards.</summary>
    private void BalanceRight()
    {
        // Splits the right column by star heights: Wi-Fi gets its row count plus one, USB at least
        // two. With 5 Wi-Fi rows and 2 USB rows the stars are 6 and 3, so Wi-Fi takes two-thirds
        // of the remaining height. The 10-pixel gap exists only while USB shows.
        RightCol.RowDefinitions[0].Height = new GridLength(WifiRows.Children.Count + 1, GridUnitType.Star);
        bool usb = UsbCard.Visibility == Visibility.Visible;
        RightCol.RowDefinitions[1].Height = new GridLength(usb ? 10 : 0);
        RightCol.RowDefinitions[2].Height = usb
            ? new GridLength(Math.Max(1, UsbRows.Children.Count) + 1, GridUnitType.Star)
            : new GridLength(0);
    }

    /// <summary>One label/value row; with colours, the value splits at its first " · " into a lead and a tail.</summary>
    private static void AddRow(Panel host, string label, string value, int bars = -1, bool last = false, Color? leadColor = null, Color? tailColor = null)
    {
        // Label docks left and fills; the value group is docked right, so long labels never push
        // the value off the edge.
        var panel = new DockPanel { LastChildFill = true };
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Bars only for values of zero or more; callers pass -1 to leave them out.
        if (bars >= 0) right.Children.Add(SignalBars(bars));
        var text = new TextBlock
        {
            FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap,
            Foreground = Palette.Brush(Color.FromRgb(42, 42, 42)), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 230, ToolTip = value,
        };
        // Only the first separator matters: "A · B · C" splits into "A" and " · B · C".
        int split = value.IndexOf(" · ", StringComparison.Ordinal);
        if (leadColor == null && tailColor == null)
        {
            // Without any colour the value stays a single plain string and the split is ignored.
            text.Text = value;
        }
        else
        {
            // The tail keeps the separator itself, so the tail colour also covers the dot; with no
            // separator the tail is empty and only the lead run is added.
            string head = split < 0 ? value : value[..split];
            string tail = split >= 0 ? value[split..] : "";
            var lead = new Run(head);
            if (leadColor is { } lc) lead.Foreground = Palette.Brush(lc);
            text.Inlines.Add(lead);
            if (tail.Length > 0)
            {
                var rest = new Run(tail);
                if (tailColor is { } tc) rest.Foreground = Palette.Brush(tc);
                text.Inlines.Add(rest);
            }
        }
        right.Children.Add(text);
        DockPanel.SetDock(right, Dock.Right);
        panel.Children.Add(right);
        panel.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Foreground = Palette.Brush(Palette.Muted), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 0, 10, 0) });
        // The last row of a card gets no bottom border, so cards do not end on a rule.
        host.Children.Add(new Border
        {
            Child = panel, Padding = new Thickness(0, 4, 0, 4), BorderBrush = Palette.Brush(Palette.Line),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1),
        });
    }

    private static UIElement SignalBars(int lit)
    {
        // Colour follows the lit count: 3 or more good, 2 a yellow-green, 1 busy, 0 bad.
        var color = lit >= 3 ? Palette.Good : lit == 2 ? Color.FromRgb(138, 168, 46) : lit == 1 ? Palette.Busy : Palette.Bad;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 8, 2) };
        // Four bars of heights 4, 7, 10 and 13; the first lit ones take the colour and the rest
        // take the line colour.
        for (int i = 0; i < 4; i++)
        {
            panel.Children.Add(new Rectangle
            {
                Width = 3.5, Height = 4 + 3 * i, RadiusX = 1, RadiusY = 1, Margin = new Thickness(0, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Bottom, Fill = Palette.Brush(i < lit ? color : Palette.Line),
            });
        }
        return panel;
    }

    /// <summary>
    /// Thresholds: -50 dBm gives 4 bars, -60 gives 3, -70 gives 2, and anything below -77 gives 1.
    /// </summary>
    private static int Bars(int rssi) => rssi >= -55 ? 4 : rssi >= -66 ? 3 : rssi >= -77 ? 2 : 1;

    private static string SignalText(BoardInfo b)
    {
        // Uses the same thresholds as Bars, so the word and the bar count always agree.
        string key = b.Rssi >= -55 ? "signal.good" : b.Rssi >= -66 ? "signal.fair" : b.Rssi >= -77 ? "signal.weak" : "signal.bad";
        return $"{L10n.T(key)} · {b.Rssi} dBm";
    }

    private static string Uptime(uint s)
    {
        // 93784 s is 1 day 2 h 3 min, shown through the day/hour form; 3700 s shows 1 h 1 min; 30
        // s shows one minute because of Math.Max.
        var t = TimeSpan.FromSeconds(s);
        if (t.TotalDays >= 1) return L10n.F("spec.uptime.dh", (int)t.TotalDays, t.Hours);
        if (t.TotalHours >= 1) return L10n.F("spec.uptime.hm", t.Hours, t.Minutes);
        return L10n.F("spec.uptime.m", Math.Max(1, t.Minutes));
    }

    // ---- LANTEBEX Cloud ----

    /// <summary>The Wi-Fi card's slot, shown as the cloud link: kind, state, reason, server and time left.</summary>
    private void ShowCloudSheet(BoardInfo? b)
    {
        // The slot gets the cloud head and a plain cloud icon; ShowCurrent puts the Wi-Fi ones
        // back when the printer is no longer cloud-only.
        WifiHead.Text = L10n.T("spec.cloud");
        WifiIcon.Data = Geometry.Parse("M 7,19 L 17.5,19 A 4.5,4.5 0 0 0 18.2,10.05 A 6.2,6.2 0 0 0 6.1,11.2 A 3.9,3.9 0 0 0 7,19 Z");

        string serial = _app.Config.PrinterSerial;
        var entry = _app.Service.RemoteEntry(serial);
        var look = _app.Service.LastLook(serial);
        // A stored check counts only when it is for this serial, compared case-insensitively, and
        // less than ten minutes old.
        RemoteCheck? check = _check is { } c && _checkSerial.Equals(serial, StringComparison.OrdinalIgnoreCase) && c.At > DateTime.Now.AddMinutes(-10) ? c : null;
        if (entry != null)
        {
            // Each paint offers a check; AutoCheck itself decides whether one is due.
            AutoCheck(entry, look); // the card lives on this page
        }

        // Fresh means the check is no older than the service's last look, comparing the check time
        // converted to UTC with look.At; with no look any check is fresh.
        bool fresh = check != null && (look == null || check.At.ToUniversalTime() >= look.At);
        AddRow(WifiRows, L10n.T("spec.cloud.kind"), L10n.T("spec.link.remote"));

        // The state row: one answer, the first that applies
        var link = _app.Service.Link(serial);
        bool alive = link is { Alive: true };
        HealthGrade grade;
        string stateText;
        string? reason = null;
        // Down wins first when the link is not alive, the check found a broken leg, and either the
        // check is fresh or the last look brought no info. A refused printer gives the refused
        // reason, otherwise the key is built from the broken leg.
        if (!alive && check?.Broken is { } down && (fresh || look is { Info: null }))
        {
            grade = HealthGrade.Down;
            stateText = RemoteText.Grade(grade);
            reason = L10n.T(check.PrinterWhy is RemoteRefusedException ? "check.short.refused" : "check.short." + down);
        }
        else if (link is { Busy: true } && look?.Info != null)
        {
            grade = HealthGrade.Good;
            stateText = L10n.T("state.printing");
        }
        else if (link != null && link.Grade != HealthGrade.Unknown && link.Ms is { } rt && look?.Info != null)
        {
            grade = link.Grade;
            stateText = RemoteText.Grade(grade) + " · " + RemoteText.Ms(rt) + " ms";
        }
        else if (look?.Why is { } err)
        {
            grade = HealthGrade.Down;
            stateText = RemoteText.Grade(grade);
            reason = L10n.T(err switch
            {
                RemoteRefusedException r when r.Welcome is { Verdict: RemoteVerdict.Expired } => "remote.left.expired",
                RemoteRefusedException => "check.short.refused",
                RemoteOfflineException => entry != null && RemoteText.LongGone(entry) ? "check.short.gone" : "check.short.printer",
                _ => "check.short.server",
            });
        }
        else { grade = HealthGrade.Unknown; stateText = "–"; }
        AddRow(WifiRows, L10n.T("spec.cloud.state"), stateText, leadColor: RemoteText.GradeColor(grade));
        if (check != null)
        {
            // The state row was just appended, so the last child gets the check's numbers as its
            // tooltip.
            if (WifiRows.Children[^1] is FrameworkElement row)
            {
                row.ToolTip = CheckText(check);
            }
        }
        if (reason != null)
        {
            AddRow(WifiRows, L10n.T("check.why"), reason, leadColor: Palette.Bad);
        }
        // Server city and time appear only from a check whose server leg succeeded.
        var server = check is { ServerOk: true } ? check : null;
        var where = "LANTEBEX Cloud" + (server != null && server.ServerColo.Length > 0 ? " · " + RemoteText.City(server.ServerColo) : "")
            + (server != null ? " · " + RemoteText.Ms(server.ServerMs) + " ms" : "");
        AddRow(WifiRows, L10n.T("remote.h.server"), where);
        // Time left on the lease.
        if (entry != null)
        {
            // LeftLine returns both the text and its colour for the lease's remaining time.
            var (left, lc) = RemoteText.LeftLine(entry);
            AddRow(WifiRows, L10n.T("spec.cloud.left"), left, last: true, leadColor: lc);
        }
        else AddRow(WifiRows, L10n.T("spec.cloud.left"), "–", last: true);
    }

    /// <summary>The check's numbers, for the row's tooltip.</summary>
    private static string CheckText(RemoteCheck c)
    {
        // Builds three lines (the PC's network kind, the cloud server and the printer), each
        // showing its time or a down word.
        var sb = new System.Text.StringBuilder();
        sb.Append(L10n.T("check.pc")).Append(": ").Append(L10n.T("check.net." + (c.NetKind.Length > 0 ? c.NetKind : "none")));
        sb.Append("\nLANTEBEX Cloud").Append(c.ServerColo.Length > 0 ? " (" + RemoteText.City(c.ServerColo) + ")" : "").Append(": ").Append(c.ServerOk ? RemoteText.Ms(c.ServerMs) + " ms" : L10n.T("health.down"));
        sb.Append('\n').Append(L10n.T("spec.printer")).Append(": ").Append(c.PrinterOk ? RemoteText.Ms(c.PrinterMs) + " ms" : L10n.T("health.down"));
        // The all-ok line needs both no broken leg and a printer time; its total is the printer
        // time.
        if (c.Broken == null && c.PrinterMs is { } total)
        {
            sb.Append("\n\n").Append(L10n.F("check.all.ok", RemoteText.Ms(total)));
        }
        // The check's time is local HH:mm:ss in the UI culture.
        sb.Append('\n').Append(L10n.F("check.at", c.At.ToString("HH:mm:ss", L10n.Culture)));
        return sb.ToString();
    }

    // ---- remote office ----

    private string _checkSerial = "";

    /// <summary>Check the remote printer again once its pace allows - quicker while it is down.</summary>
    private void AutoCheck(Solvomex.Core.Remote.RemotePrinter rp, PrintService.RemoteLook? look)
    {
        // Skips while a check runs, while the page is hidden, or when the lease is lost or
        // expired.
        if (_checking || !IsVisible || rp.Lost || rp.Expired(DateTimeOffset.UtcNow)) return;
        bool down = look is { Info: null };
        // Pace: 60 s normally, 20 s when the last look had no info. A try at 10:00:00 blocks the
        // next one until 10:01:00, or until 10:00:20 while the printer is down.
        if (DateTime.Now - _checkTried < (down ? CheckEveryDown : CheckEvery)) return;
        _checkTried = DateTime.Now; // at the ask - a failed one is still a try
        // Not awaited; the result lands in _check and CheckAsync repaints when it ends.
        CheckAsync(rp);
    }

    private async Task CheckAsync(Solvomex.Core.Remote.RemotePrinter rp)
    {
        // Set on the UI thread before the first await, so a tick arriving meanwhile sees it and
        // returns.
        _checking = true;
        try
        {
            // The service call runs through Task.Run; the await resumes on the dispatcher, so the
            // field writes and repaint below happen on the UI thread. The trailing 1 is passed as
            // given.
            _check = await Task.Run(() => _app.Service.CheckRemoteAsync(rp, CancellationToken.None, 1));
            // The serial is recorded only on success, so a failed check leaves the previous result
            // and its serial paired.
            _checkSerial = rp.Serial;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or OperationCanceledException or System.Net.Http.HttpRequestException)
        {
            Log.Warn("remote: check failed - " + ex.Message);
        }
        finally { _checking = false; }
        // Repaints only in the cloud-only case, the only time the cloud sheet is shown.
        if (CloudOnly()) ShowCurrent(_app.Service.State, _app.Service.Printer);
    }

    // The remote card's own poll
    private readonly DispatcherTimer _rmTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Serial of the printer _rmInfo came from; ShowRemote ignores _rmInfo when the current office
    /// printer differs.
    /// </summary>
    private string _rmSerial = "";
    /// <summary>
    /// Last successful remote answer from the office printer.
    /// </summary>
    private RmInfo? _rmInfo;
    /// <summary>
    /// UTC time of that answer; its age drives the device countdowns and the ending-soon test.
    /// </summary>
    private DateTime _rmAt;
    /// <summary>
    /// Keeps AskOfficeAsync from overlapping itself: while one ask runs, further calls return at
    /// once.
    /// </summary>
    private bool _rmAsking;

    /// <summary>Poll the office printer and the cloud link while the page is visible.</summary>
    private void InitRemote()
    {
        // Each tick, when visible: ask the office printer (not awaited), repaint the card, and
        // offer a cloud check.
        _rmTimer.Tick += (_, _) => { if (IsVisible) { AskOfficeAsync(); ShowRemote(); CloudDue(); } };
        // Becoming visible starts the timer and refreshes at once instead of waiting 5 s; hiding
        // stops it.
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) { _rmTimer.Start(); _ = AskOfficeAsync(); ShowRemote(); CloudDue(); } else _rmTimer.Stop(); };
        ShowRemote();
    }

    private void DetachRemote()
    {
        // The timer is the card's only recurring work, so stopping it ends polling.
        _rmTimer.Stop();
    }

    /// <summary>While the current printer is reachable only through the cloud, check it on the page's timer.</summary>
    private void CloudDue()
    {
        // Read before the guard but used only after it; for a printer that is not cloud-only
        // nothing is checked.
        string serial = _app.Config.PrinterSerial;
        if (!CloudOnly()) return;
        var entry = _app.Service.RemoteEntry(serial);
        if (entry != null) AutoCheck(entry, _app.Service.LastLook(serial));
    }

    /// <summary>The office printer to ask - it must be the one this page is on.</summary>
    private BoardInfo? OfficePrinter()
    {
        // Uses the service's printer when it is reached locally and matches the configured serial;
        // otherwise a connected USB board with a matching serial; otherwise none.
        string serial = _app.Config.PrinterSerial;
        var b = _app.Service.Printer;
        if (b == null || b.ViaRemote || !b.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase))
            b = _app.Service.Usb is { Connected: true, Board: { } u } && u.Serial.Equals(serial, StringComparison.OrdinalIgnoreCase)
                ? u : null;
        if (b == null) return null;
        // A board seen only over its direct access point, without USB, is not asked.
        if (b.ViaDirectAp && !b.ViaUsb) return null;
        return b;
    }

    /// <summary>Ask the office printer for its remote state; the answer, or why it failed, stays for the card.</summary>
    private async Task AskOfficeAsync(bool probe = false)
    {
        // No office printer, a board with no remote support, or an ask already running means no
        // request and no repaint; the running ask repaints when it ends.
        var b = OfficePrinter();
        if (b == null || !b.KnowsRemote || _rmAsking) return;
        _rmAsking = true;
        try
        {
            // probe is passed through to RmGetAsync; ProbeAsync sets it, and plain polls leave it
            // false.
            var (info, done) = await _app.Service.RemoteOfficeAsync(b.Serial, (c, ct) => c.RmGetAsync(ct, probe), b);
            // Success stores the answer with its serial and time, clears the error, and reports
            // the answer to Remote.Joined.
            if (info != null) { _rmInfo = info; _rmSerial = b.Serial; _rmAt = DateTime.UtcNow; _rmError = ""; _app.Remote.Joined(b.Serial, info); }
            else _rmError = done?.Message ?? "";
        }
        catch (Exception ex) when (ex is System.IO.IOException or NotSupportedException or System.IO.InvalidDataException or OperationCanceledException)
        {
            _rmError = L10n.T("remote.office.lost");
        }
        finally { _rmAsking = false; }
        // Repaints after every ask, success or failure; the signature test skips rebuilding when
        // nothing moved.
        ShowRemote();
    }

    /// <summary>Send one change, then ask again. The answer - or why it failed - stays on the card.</summary>
    private async Task OfficeAsync(Func<NplClient, CancellationToken, Task<RmDone>> op)
    {
        // Unlike AskOfficeAsync, this sends whether or not the board reports remote support.
        var b = OfficePrinter();
        if (b == null) return;
        try
        {
            var done = await _app.Service.RemoteOfficeAsync(b.Serial, op, b);
            // A failed code becomes a translated sentence through RmText; success clears the
            // error.
            _rmError = done.Ok ? "" : RmText(done.Code);
        }
        catch (Exception ex) when (ex is System.IO.IOException or NotSupportedException or System.IO.InvalidDataException or OperationCanceledException)
        {
            _rmError = L10n.T("remote.office.lost");
        }
        // Asks again so the card shows the printer's state after the change, then has the service
        // refresh its own state (not awaited).
        await AskOfficeAsync();
        _app.Service.RefreshStateAsync();
    }

    /// <summary>
    /// Any code not listed falls back to the generic bad-request text.
    /// </summary>
    internal static string RmText(byte code) => code switch
    {
        NplSpec.RmcFace => L10n.T("remote.err.face"),
        NplSpec.RmcNoDevice => L10n.T("remote.err.nodevice"),
        NplSpec.RmcNoTime => L10n.T("remote.err.notime"),
        NplSpec.RmcOff => L10n.T("remote.err.off"),
        NplSpec.RmcFull => L10n.T("remote.full"),
        _ => L10n.T("remote.err.bad"),
    };

    /// <summary>An open menu holds the card still: a rebuild underneath it would lose the click.</summary>
    private int _rmHold;

    private void HoldWhileOpen(ContextMenu menu)
    {
        // Counts opens, so several menus can hold the card at once.
        menu.Opened += (_, _) => _rmHold++;
        // Closing floors the count at zero and repaints once, applying any rebuild that was
        // skipped while the menu was open.
        menu.Closed += (_, _) => { _rmHold = Math.Max(0, _rmHold - 1); ShowRemote(); };
    }

    /// <summary>The office card: the state head, then actions, details, devices and the support line. Rebuilt only when its signature moves.</summary>
    private void ShowRemote()
    {
        if (_rmHold > 0) return; // a timer tick under an open menu would rebuild its rows from under it
        var b = OfficePrinter();
        // Shown only for a usable office printer that knows the remote feature.
        bool show = b != null && b.KnowsRemote;
        RemoteCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the signature on hide makes the next show rebuild instead of matching stale
        // text.
        if (!show) { _rmSig = ""; RemoteHost.Children.Clear(); return; }

        // An answer from a different printer is ignored, so switching printers never shows another
        // printer's devices.
        var info = _rmInfo != null && _rmSerial.Equals(b!.Serial, StringComparison.OrdinalIgnoreCase) ? _rmInfo : null;
        // Until an answer arrives, the board's own remote flag and link value drive the card.
        bool on = info?.On ?? b!.RemoteOn;
        int link = (int?)(info?.Link) ?? b!.RemoteLink;
        var since = DateTime.UtcNow - _rmAt;
        string sig = Sig(b!, info, on, link, since);
        // Same signature means the rows on screen are already right, so nothing is rebuilt.
        if (sig == _rmSig) return;
        _rmSig = sig;

        RemoteHost.Children.Clear();
        BuildHead(b!, info, on, link);
        if (_rmError.Length > 0) RemoteHost.Children.Add(new TextBlock { Text = _rmError, Foreground = Palette.Brush(Palette.Bad), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        // When switched off, only the head and any error line show.
        if (!on) return;
        BuildActions(b!, info);
        // Details need the toggle to be open and the answer to carry health data.
        if (_rmDetails && info?.Health is { } hh) BuildDetails(b!, info, hh);
        // Device boxes need an answer; the board flags alone carry no device list.
        if (info != null) BuildDevices(info, since);
        // The support footer appears only when the answer has a non-empty id.
        if (info?.Id is { Length: > 0 }) BuildFooter(info!);
    }

    /// <summary>The answer's identity, for the change test: it moves when the answer does.</summary>
    private string Sig(BoardInfo b, RmInfo? info, bool on, int link, TimeSpan since)
    {
        var sb = new System.Text.StringBuilder();
        // Includes the UI language code, so a language switch rebuilds the card, plus every flag
        // and text that changes what BuildHead and BuildActions draw.
        sb.Append(L10n.Code).Append('|').Append(on).Append('|').Append(link).Append('|').Append(_rmBusy).Append('|').Append(_rmDetails).Append('|').Append(_rmError).Append('|').Append(b.Rssi).Append('|').Append(SelfAddable(b));
        if (info != null)
        {
            sb.Append('|').Append(info.Id).Append('|').Append(info.Blocked).Append('|').Append(info.Log.Count);
            if (info.Health is { } h) sb.Append('|').Append(h);
            // Each device adds its remaining-time text, so countdowns repaint when the shown text
            // changes, not on every tick.
            foreach (var d in info.Devices) sb.Append('|').Append(Convert.ToHexString(d.Fp)).Append(d.Name).Append(d.Last).Append(RemoteText.Left(d.Until, info.Now, since)).Append(info.Connected(d.Fp)).Append(info.IsBlocked(d.Fp));
        }
        return sb.ToString();
    }

    private void BuildHead(BoardInfo b, RmInfo? info, bool on, int link)
    {
        var panel = new DockPanel();
        _switch = new ToggleSwitch
        {
            OnText = L10n.T("switch.on"), OffText = L10n.T("switch.off"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12, 2, 0, 0),
            IsOn = on, Busy = _rmBusy,
        };
        // The wanted state goes to SwitchAsync, whose task is discarded; SwitchAsync confirms
        // before anything is sent.
        _switch.Toggled += want => _ = SwitchAsync(want);
        DockPanel.SetDock(_switch, Dock.Right);
        panel.Children.Add(_switch);

        var left = new StackPanel();
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(new Path
        {
            Data = Geometry.Parse("M 7,19 L 17.5,19 A 4.5,4.5 0 0 0 18.2,10.05 A 6.2,6.2 0 0 0 6.1,11.2 A 3.9,3.9 0 0 0 7,19 Z"),
            Width = 18, Height = 15, Stretch = Stretch.Uniform, Stroke = Palette.Brush(Palette.Purple), StrokeThickness = 1.9,
            StrokeLineJoin = PenLineJoin.Round, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        title.Children.Add(new TextBlock { Text = L10n.T("remote.office.title"), FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush(Palette.Deep), VerticalAlignment = VerticalAlignment.Center });
        left.Children.Add(title);

        var state = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        if (!on)
        {
            state.Children.Add(new TextBlock { Text = L10n.T("remote.off.explain"), Style = (Style)FindResource("Muted"), TextWrapping = TextWrapping.Wrap });
        }
        else
        {
            // StateLine turns the link value into a dot colour and a sentence.
            var (color, text) = StateLine(info, link);
            state.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = Palette.Brush(color), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            state.Children.Add(new TextBlock { Text = text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        }
        left.Children.Add(state);
        panel.Children.Add(left);
        RemoteHost.Children.Add(panel);
    }

    private static (Color, string) StateLine(RmInfo? info, int link)
    {
        // Link values map as: 3 up, 2 no time, 4 paused, 5 no network; any other value reads as
        // connecting.
        switch (link)
        {
            case 3:
                // With health data, the round-trip time is preferred over the average, and the
                // grade comes from RemoteHealth.OfPrinter using the printer's own clock.
                if (info?.Health is { } h && (h.RttMs ?? h.AvgMs) is { } ms)
                {
                    var grade = RemoteHealth.OfPrinter(h, info.Now);
                    return (RemoteText.GradeColor(grade), L10n.F("remote.state.uphealth", RemoteText.Grade(grade), ms));
                }
                return (Palette.Good, L10n.T("remote.state.up"));
            case 2:
                return (Palette.Busy, L10n.T("remote.state.notime"));
            case 4:
                return (Palette.Busy, L10n.T("remote.state.paused"));
            case 5:
                return (Palette.Bad, L10n.T("remote.state.nonet"));
            default:
                return (Palette.Busy, L10n.T("remote.state.connecting"));
        }
    }

    /// <summary>This PC may add itself when it holds no live remote entry for the printer.</summary>
    private bool SelfAddable(BoardInfo b)
    {
        // True when there is no entry, or the entry is lost or expired.
        var p = _app.Service.RemoteEntry(b.Serial);
        return p == null || p.Lost || p.Expired(DateTimeOffset.UtcNow);
    }

    private void BuildActions(BoardInfo b, RmInfo? info)
    {
        var wrap = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Ten or more devices counts as full: both add buttons are disabled with a tooltip, and a
        // muted note is appended.
        bool full = info?.Devices is { Count: >= 10 };
        var share = new Button { Content = L10n.T("remote.share"), Style = (Style)FindResource("Primary"), MinWidth = 180, Margin = new Thickness(0, 0, 10, 6), IsEnabled = !full };
        if (full) share.ToolTip = L10n.T("remote.full");
        share.Click += (_, _) => Share();
        wrap.Children.Add(share);
        // The add-this-PC button appears only when SelfAddable allows it.
        if (SelfAddable(b))
        {
            var self = new Button { Content = L10n.T("remote.self"), MinWidth = 180, Margin = new Thickness(0, 0, 10, 6), IsEnabled = !full };
            if (full) self.ToolTip = L10n.T("remote.full");
            self.Click += (_, _) => Share(self: true);
            wrap.Children.Add(self);
        }
        // The details toggle - opening it probes the printer afresh.
        if (info?.Health != null)
        {
            var more = new TextBlock { Text = L10n.T(_rmDetails ? "remote.details.hide" : "remote.details") + (_rmDetails ? "  ▴" : "  ▾"), Foreground = Palette.Brush(Palette.Purple), FontWeight = FontWeights.SemiBold, FontSize = 12.5, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 3, 0, 6) };
            // Flips the toggle, repaints at once (the flag is part of the signature), and starts a
            // fresh probe only when opening.
            more.MouseLeftButtonUp += (_, _) => { _rmDetails = !_rmDetails; ShowRemote(); if (_rmDetails) _ = ProbeAsync(); };
            wrap.Children.Add(more);
        }
        if (full)
        {
            wrap.Children.Add(new TextBlock { Text = L10n.T("remote.full"), Style = (Style)FindResource("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 6) });
        }
        RemoteHost.Children.Add(wrap);
    }

    /// <summary>Ask the printer afresh with a probe, then again once it has had time to answer.</summary>
    private async Task ProbeAsync()
    {
        // A second call during a probe returns at once.
        if (_rmProbing) return;
        _rmProbing = true;
        ShowRemote();
        // Probes, waits 1.5 s, then asks again, so the second answer can carry what the probe
        // measured.
        await AskOfficeAsync(probe: true);
        await Task.Delay(1500);
        await AskOfficeAsync();
        _rmProbing = false;
        ShowRemote();
    }

    /// <summary>The details box: server, latency, uptime, drops, Wi-Fi, live devices and security.</summary>
    private void BuildDetails(BoardInfo b, RmInfo info, RmHealth h)
    {
        // Two columns, with auto-sized labels and values filling the rest; the local Row appends
        // one grid row per call.
        var g = new Grid { Margin = new Thickness(0, 2, 0, 4) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        void Row(string label, string value, Color? color = null)
        {
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var a = new TextBlock { Text = label, Style = (Style)FindResource("Muted"), FontSize = 12.5, Margin = new Thickness(0, 3, 16, 3) };
            var v = new TextBlock { Text = value, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3), Foreground = Palette.Brush(color ?? Color.FromRgb(42, 42, 42)) };
            Grid.SetRow(a, r); Grid.SetRow(v, r); Grid.SetColumn(v, 1);
            g.Children.Add(a); g.Children.Add(v);
        }
        var server = RemoteText.City(h.Colo);
        // The city is added only when RemoteText.City resolves the colo code to a non-empty name.
        Row(L10n.T("remote.h.server"), "LANTEBEX Cloud" + (server.Length > 0 ? " · " + server + " (" + L10n.T("remote.auto") + ")" : ""));
        // Shows round-trip, average and maximum; the colour grades the average, or the round-trip
        // when there is no average.
        Row(L10n.T("remote.h.latency"),
            h.RttMs != null || h.AvgMs != null
                ? L10n.F("remote.h.latency.fmt", RemoteText.Ms(h.RttMs), RemoteText.Ms(h.AvgMs), RemoteText.Ms(h.MaxMs))
                : "–",
            RemoteText.GradeColor(RemoteHealth.Of(h.AvgMs ?? h.RttMs)));
        // UpSince of 0 shows down in red; otherwise local start time (HH:mm if today, else short
        // date-time) and a span measured on the printer's clock.
        if (h.UpSince != 0)
        {
            var since = DateTimeOffset.FromUnixTimeSeconds(h.UpSince).ToLocalTime();
            // The span is clamped at zero when the printer's Now is not past UpSince.
            var span = info.Now > h.UpSince ? TimeSpan.FromSeconds(info.Now - h.UpSince) : TimeSpan.Zero;
            Row(L10n.T("remote.h.since"), since.ToString(since.Date == DateTime.Today ? "HH:mm" : "g", L10n.Culture) + "  (" + RemoteText.Span(span) + ")");
        }
        else Row(L10n.T("remote.h.since"), L10n.T("health.down"), Palette.Bad);
        // No last drop shows "0"; otherwise count, when and why, in amber when any drops are
        // recorded.
        Row(L10n.T("remote.h.drops"), h.LastDrop == 0 ? "0" : L10n.F("remote.h.drops.last", h.Drops, RemoteText.When(h.LastDrop), RemoteText.Why(h.LastWhy)), h.Drops > 0 ? Palette.AmberText : null);
        // Colours differ from the word: good at -66 dBm or better, amber down to -77, red below.
        if (b.Rssi != 0) Row(L10n.T("remote.h.wifi"), $"{L10n.T("signal." + (b.Rssi >= -55 ? "good" : b.Rssi >= -66 ? "fair" : b.Rssi >= -77 ? "weak" : "bad"))} · {b.Rssi} dBm", b.Rssi >= -66 ? Palette.Good : b.Rssi >= -77 ? Palette.AmberText : Palette.Bad);
        if (info.Seen != null)
        {
            // The live count is shown only when the answer includes seen data; Connected must be
            // exactly true to count.
            int live = info.Devices.Count(d => info.Connected(d.Fp) == true);
            Row(L10n.T("remote.h.live"), live == 0 ? L10n.T("remote.h.live.none") : L10n.F("remote.h.live.n", live, info.Devices.Count), live > 0 ? Palette.Good : null);
        }
        Row(L10n.T("remote.h.secure"), L10n.T("remote.h.secure.v"));
        var box = new Border { Background = Palette.Brush(Palette.Tint), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 2, 0, 6), Child = g };
        RemoteHost.Children.Add(box);
    }

    private void BuildDevices(RmInfo info, TimeSpan since)
    {
        RemoteHost.Children.Add(new TextBlock { Text = L10n.F("remote.devices.title", info.Devices.Count), FontWeight = FontWeights.SemiBold, FontSize = 13, Foreground = Palette.Brush(Palette.Deep), Margin = new Thickness(0, 10, 0, 2) });
        if (info.Devices.Count == 0)
        {
            RemoteHost.Children.Add(new TextBlock { Text = L10n.T("remote.devices.none"), Style = (Style)FindResource("Muted") });
            return;
        }
        // One box per device, in the order the answer lists them.
        foreach (var d in info.Devices) RemoteHost.Children.Add(DeviceBox(info, d, since));
    }

    private Border DeviceBox(RmInfo info, RmDevice d, TimeSpan since)
    {
        var panel = new DockPanel();

        // Actions (right).
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        // Captured once so each button's lambda sends this device's fingerprint.
        byte[] fp = d.Fp;
        // Devices without a name fall back to their kind's label.
        string name = d.Name.Length > 0 ? d.Name : RemoteText.Kind(d.Kind);
        bool blocked = info.IsBlocked(fp);
        if (!blocked)
        {
            var ext = SmallButton(L10n.T("remote.extend") + "  ▾");
            var menu = new ContextMenu { FontFamily = L10n.UiFont };
            // Four duration codes, 1 to 4, each paired with its label key; picking one sends op 1
            // with that code.
            foreach (var (code, key) in new[] { ((byte)1, "remote.dur.15m"), ((byte)2, "remote.dur.1h"), ((byte)3, "remote.dur.1month"), ((byte)4, "remote.dur.forever") })
            {
                var item = new MenuItem { Header = L10n.T(key) };
                item.Click += (_, _) => OfficeAsync((c, ct) => c.RmDeviceAsync(1, fp, code, ct));
                menu.Items.Add(item);
            }
            // The menu holds the card while open, so a timer rebuild cannot remove it mid-click.
            HoldWhileOpen(menu);
            ext.ContextMenu = menu;
            // The button opens its context menu below itself on a plain click.
            ext.Click += (_, _) => { menu.PlacementTarget = ext; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true; };
            actions.Children.Add(ext);
        }
        var remove = SmallButton(L10n.T("remote.remove"));
        remove.Click += (_, _) =>
        {
            // A null answer means cancelled and nothing is sent; remove sends op 2.
            if (AskWindow.Ask(Window.GetWindow(this)!, L10n.T("remote.remove"), L10n.F("remote.confirm.remove", name), L10n.T("remote.remove"), L10n.T("remote.cancel"), null, false) == null) return;
            _ = OfficeAsync((c, ct) => c.RmDeviceAsync(2, fp, 0, ct));
        };
        actions.Children.Add(remove);
        if (blocked)
        {
            var unblock = SmallButton(L10n.T("remote.unblock"));
            // Unblock sends op 4 and needs no confirmation.
            unblock.Click += (_, _) => _ = OfficeAsync((c, ct) => c.RmDeviceAsync(4, fp, 0, ct));
            actions.Children.Add(unblock);
        }
        else
        {
            var block = SmallButton(L10n.T("remote.block"));
            block.Click += (_, _) =>
            {
                // The confirmation wording depends on whether the printer allows unblocking later;
                // blocking sends op 3.
                string what = L10n.F(info.CanUnblock ? "remote.confirm.block2" : "remote.confirm.block", name);
                if (AskWindow.Ask(Window.GetWindow(this)!, L10n.T("remote.block"), what, L10n.T("remote.block"), L10n.T("remote.cancel"), null, true) == null) return;
                _ = OfficeAsync((c, ct) => c.RmDeviceAsync(3, fp, 0, ct));
            };
            actions.Children.Add(block);
        }
        panel.Children.Add(actions);

        // Text (left, fills).
        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), Opacity = blocked ? 0.55 : 1 };
        var title = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, ToolTip = name };
        title.Inlines.Add(new Run(name) { FontWeight = FontWeights.SemiBold });
        if (blocked) title.Inlines.Add(new Run("   ⦸ " + L10n.T("remote.dev.blocked")) { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush(Palette.Bad) });
        else if (info.Connected(fp) == true) title.Inlines.Add(new Run("   ● " + L10n.T("remote.dev.live")) { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush(Palette.Good) });
        left.Children.Add(title);
        var timeLeft = RemoteText.Left(d.Until, info.Now, since);
        // Ending soon when both times are known and Until is at or before the printer's Now plus
        // the answer's age. With Now 1000, an answer 30 s old and Until 1020, it already counts.
        bool endingSoon = d.Until != 0 && info.Now != 0 && d.Until <= info.Now + since.TotalSeconds;
        // Pages summed over the answer's log entries with the same fingerprint.
        int recent = info.Log.Where(l => l.Fp.AsSpan().SequenceEqual(fp)).Sum(l => l.Pages);
        var meta = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Palette.Brush(Palette.Muted), Margin = new Thickness(0, 2, 0, 0) };
        meta.Inlines.Add(new Run(RemoteText.Kind(d.Kind) + "  ·  "));
        meta.Inlines.Add(new Run(timeLeft) { Foreground = Palette.Brush(endingSoon ? Palette.Bad : Color.FromRgb(43, 43, 43)), FontWeight = FontWeights.SemiBold });
        meta.Inlines.Add(new Run("  ·  " + (d.Last == 0 ? L10n.T("remote.last.never") : L10n.F("remote.last", RemoteText.When(d.Last)))));
        if (recent > 0) meta.Inlines.Add(new Run("  ·  " + L10n.F("remote.dev.recent", recent)));
        // Idle when the last use, or the add time if never used, is more than 90 days (7,776,000
        // s) before the printer's Now.
        if (info.Now != 0 && (d.Last != 0 ? d.Last : d.Added) + 90u * 86400u < info.Now) meta.Inlines.Add(new Run("  ·  " + L10n.T("remote.idle")) { Foreground = Palette.Brush(Palette.AmberText) });
        left.Children.Add(meta);
        panel.Children.Add(left);

        return new Border
        {
            Child = panel, CornerRadius = new CornerRadius(10), BorderBrush = Palette.Brush(Palette.Line), BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 9, 10, 9), Margin = new Thickness(0, 6, 0, 0), Background = Brushes.White,
        };
    }

    private Button SmallButton(string text) => new()
    {
        Content = text, Style = (Style)FindResource("Small"), Height = 26, FontSize = 11.5, Padding = new Thickness(11, 0, 11, 0), Margin = new Thickness(6, 0, 0, 0),
    };

    private void BuildFooter(RmInfo info)
    {
        // Groups the id in fours with dashes: a 10-character id gives (10+3)/4 = 3 groups, for
        // example "ABCD-EFGH-IJ".
        string id = string.Join("-", Enumerable.Range(0, (info.Id.Length + 3) / 4).Select(i => info.Id.Substring(i * 4, Math.Min(4, info.Id.Length - i * 4))));
        // The hidden-count text depends on CanUnblock and appears only for a positive blocked
        // count.
        string hidden = info.Blocked > 0 ? L10n.F(info.CanUnblock ? "remote.blocked.old" : "remote.blocked.n", info.Blocked) : "";
        string text = L10n.F("remote.support", id) + (hidden.Length > 0 ? "  ·  " + hidden : "");
        var g = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The unblock-all link appears only when unblocking is allowed and something is blocked;
        // it sends op 5.
        if (info.CanUnblock && info.Blocked > 0)
        {
            var clear = new TextBlock { Text = L10n.T("remote.unblock"), Foreground = Palette.Brush(Palette.Purple), FontWeight = FontWeights.SemiBold, FontSize = 11.5, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            clear.MouseLeftButtonUp += (_, _) => OfficeAsync((c, ct) => c.RmDeviceAsync(5, new byte[8], 0, ct));
            DockPanel.SetDock(clear, Dock.Right);
            g.Children.Add(clear);
        }
        // A read-only borderless TextBox lets the support id be selected and copied.
        g.Children.Add(new TextBox { Text = text, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0), FontSize = 11.5, Foreground = Palette.Brush(Palette.Muted) });
        RemoteHost.Children.Add(g);
    }

    private async Task SwitchAsync(bool want)
    {
        // Turning on asks once and sends op 1; turning off offers an extra choice and sends op 2
        // for a true answer, op 0 for false; null cancels either way.
        var window = Window.GetWindow(this)!;
        byte op;
        if (want)
        {
            if (AskWindow.Ask(window, L10n.T("remote.office.title"), L10n.T("remote.confirm.on"), L10n.T("remote.turnon"), L10n.T("remote.cancel"), null, false) == null) return;
            op = 1;
        }
        else
        {
            bool? r = AskWindow.Ask(window, L10n.T("remote.office.title"), L10n.T("remote.confirm.off"), L10n.T("remote.turnoff"), L10n.T("remote.cancel"), L10n.T("remote.off.wipe"), true);
            if (r == null) return;
            op = r == true ? (byte)2 : (byte)0;
        }
        // The busy flag shows on the switch and is part of the signature, so the card rebuilds
        // around the request.
        _rmBusy = true;
        ShowRemote();
        await OfficeAsync((c, ct) => c.RmSetAsync(op, ct));
        _rmBusy = false;
        // Turning off closes the details box as well.
        if (!want) _rmDetails = false;
        ShowRemote();
    }

    private void Share(bool self = false)
    {
        var b = OfficePrinter();
        if (b == null) return;
        // Opens the share window, then asks the office printer again, not awaited.
        ShareWindow.Open(_app, Window.GetWindow(this), b, self);
        _ = AskOfficeAsync();
        // Adding this PC clears the signature to force a rebuild even when the answer has not
        // moved yet.
        if (self) { _rmSig = ""; ShowRemote(); }
    }

    /// <summary>
    /// Error line under the card head; empty means none, and it is part of the signature.
    /// </summary>
    private string _rmError = "";

    /// <summary>
    /// Signature of the card now on screen; empty forces the next ShowRemote to rebuild.
    /// </summary>
    private string _rmSig = "";

    /// <summary>
    /// Busy: a switch request is in flight. Details: the details box is open. Probing: a probe
    /// cycle is running.
    /// </summary>
    private bool _rmBusy, _rmDetails, _rmProbing;
    /// <summary>
    /// Last cloud check result; ShowCloudSheet uses it only while its serial matches and it is
    /// under ten minutes old.
    /// </summary>
    private RemoteCheck? _check;
    /// <summary>
    /// Local time of the last check start, the base for AutoCheck's pacing.
    /// </summary>
    private DateTime _checkTried;
    /// <summary>
    /// True while a cloud check runs, so AutoCheck starts at most one at a time.
    /// </summary>
    private bool _checking;

    // ---- printer picker ----

    private sealed record Choice(string Serial, BoardInfo? Net, bool Cable, PrinterDirectory.Entry Entry)
    {
        /// <summary>
        /// A choice counts as cloud when its directory entry is reached through the cloud.
        /// </summary>
        public bool Cloud => Entry.ViaCloud;
    }

    /// <summary>
    /// Built fresh from the directory on each call, so the counts and the list always match its
    /// current entries.
    /// </summary>
    private List<Choice> Choices() => _app.Printers.Entries()
        .Select(e => new Choice(e.Serial, e.Net, e.Cable, e))
        .ToList();

    /// <summary>
    /// Cloud entries show the name stored in the entry; other choices ask the directory with their
    /// network info.
    /// </summary>
    private string NameOf(Choice c) => c.Cloud ? c.Entry.Name : _app.Printers.NameOf(c.Serial, c.Net);

    /// <summary>The current printer is reachable only through the cloud: the live link says so, or there is no nearer link and a remote entry exists.</summary>
    private bool CloudOnly()
    {
        // The order decides: a live board for this serial reached via remote means yes, reached
        // locally means no; otherwise yes only when no cable is connected and a remote entry
        // exists.
        var c = _app.Config;
        if (!c.HasPrinter) return false;
        var b = _app.Service.Printer;
        if (b?.ViaRemote == true && b.Serial.Equals(c.PrinterSerial, StringComparison.OrdinalIgnoreCase)) return true;
        if (b?.ViaRemote == false && b.Serial.Equals(c.PrinterSerial, StringComparison.OrdinalIgnoreCase)) return false;
        return !_app.Service.Usb.Connected && _app.Service.RemoteEntry(c.PrinterSerial) != null;
    }

    /// <summary>The closed card's subtitle: how many printers were found, with a warning when the current one shares its name.</summary>
    private void ShowPickerSub()
    {
        var all = Choices();
        int cloud = all.Count(x => x.Cloud);
        // With 5 choices of which 2 are cloud, the text is built from 3 and 2; no choices gives
        // the not-found text.
        string found = all.Count == 0 ? L10n.T("printer.notfound") : cloud > 0 ? L10n.F("printer.found.cloud", all.Count - cloud, cloud) : L10n.F("printer.found", all.Count);
        PickerSub.Inlines.Clear();
        string current = _app.Config.PrinterSerial;
        // The amber warning appears when other directory entries share the current printer's plain
        // name.
        if (_app.Config.HasPrinter && _app.Printers.SameName(_app.Printers.PlainNameOf(current, null), current).Count > 0)
            PickerSub.Inlines.Add(new Run(L10n.T("printer.samename") + "  ·  ") { Foreground = Palette.Brush(Palette.AmberText) });
        // A running sweep prefixes the scanning text.
        PickerSub.Inlines.Add(new Run((_app.Printers.Sweeping ? L10n.T("printer.scanning") + "  ·  " : "") + found + "  ·  " + L10n.T("printer.picker.hint")));
    }

    /// <summary>A directory change while the picker is open refills it, in place.</summary>
    private void RefreshLists()
    {
        // A closed picker needs nothing, since BuildMenu runs on every open.
        if (PickerPopup.IsOpen) BuildMenu();
    }

    private void Picker_Click(object sender, MouseButtonEventArgs e)
    {
        // A click on the open picker closes it.
        if (PickerPopup.IsOpen) { PickerPopup.IsOpen = false; return; }
        // A click that has just closed the popup through the toggle must not reopen it.
        if (_pickerToggle.ClickClosedIt()) return;
        BuildMenu();
        PickerPopup.IsOpen = true;
    }

    /// <summary>"Add a printer not shown": opens the join form once the popup has closed.</summary>
    private void AddLink_Click(object sender, MouseButtonEventArgs e)
    {
        // Marks the click handled so it stays off the card underneath, then closes the popup.
        e.Handled = true;
        PickerPopup.IsOpen = false;
        // The join window opens at Input priority, after the popup has finished closing.
        Dispatcher.BeginInvoke(() => JoinWindow.Open(_app, Window.GetWindow(this), null), DispatcherPriority.Input);
    }

    private void AddLink_Hover(object sender, MouseEventArgs e)
    {
        // Hover tint on, plain background off.
        AddLinkRow.Background = AddLinkRow.IsMouseOver ? Palette.Brush(Color.FromRgb(243, 230, 243)) : Brushes.Transparent;
    }

    /// <summary>Take a cloud printer off this PC's list; forget it as current too when nothing nearer holds it.</summary>
    private void ForgetCloud(Core.Remote.RemotePrinter p, string name)
    {
        // Anything but Yes leaves the entry in place.
        if (MessageBox.Show(Window.GetWindow(this)!, L10n.F("remote.confirm.forget", name), L10n.T("remote.mine.forget"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        bool current = p.Serial.Equals(_app.Config.PrinterSerial, StringComparison.OrdinalIgnoreCase);
        // Held means the printer is still seen on the network or on a cable.
        bool held = _app.Printers.Net(p.Serial) is not null || _app.Service.CableSerials.Contains(p.Serial, StringComparer.OrdinalIgnoreCase);
        // Removes the entry from RemoteBook by its id.
        Core.Remote.RemoteBook.Remove(p.Id);
        Log.Info($"remote: {p.Serial} ({p.Id}) taken off this PC's printers");
        // Forgets the current printer only when nothing nearer still reaches it.
        if (current && !held) _app.Service.ForgetMachine();
        // Repaints the current card, USB card and subtitle, since the printer's cloud status just
        // changed.
        ShowCurrent(_app.Service.State, _app.Service.Printer);
        ShowUsb(_app.Service.Usb);
        ShowPickerSub();
    }

    /// <summary>
    /// Hover wash on the rename button.
    /// </summary>
    private void Rename_Hover(object sender, MouseEventArgs e) => RenameButton.Background =
        RenameButton.IsMouseOver ? (Brush)FindResource("B.Wash") : Brushes.Transparent;

    private void Forget_Hover(object sender, MouseEventArgs e)
    {
        bool hover = ForgetButton.IsMouseOver;
        var red = Palette.Bad;
        ForgetButton.BorderBrush = hover ? Palette.Brush(red) : (Brush)FindResource("B.Purple");
        // On hover the border, glyph and a red fill at alpha 22 take the bad colour; off hover
        // they go back to purple and transparent.
        ForgetButton.Background = hover ? new SolidColorBrush(Color.FromArgb(22, red.R, red.G, red.B)) : Brushes.Transparent;
        ForgetGlyph.Stroke = hover ? Palette.Brush(red) : (Brush)FindResource("B.Purple");
    }

    private void Forget_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true; // the click stays with the button
        // Without a printer there is nothing to forget.
        if (!_app.Config.HasPrinter) return;
        if (MessageBox.Show(Window.GetWindow(this)!, L10n.F("printer.forget.ask", CardTitle.Text), L10n.T("printer.forget"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _app.Service.ForgetMachine();
        // Paints offline at once without waiting for a service event.
        ShowCurrent(MachineState.Offline, null);
        ShowUsb(_app.Service.Usb);
    }

    private void Rename_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        var c = _app.Config;
        if (!c.HasPrinter) return;
        // Takes the live board from the directory, else the service, else the USB board.
        var live = _app.Printers.Net(c.PrinterSerial) ?? _app.Service.Printer ?? _app.Service.Usb.Board;
        // A board for a different serial is dropped, so the rename window receives only this
        // printer's board or none.
        if (live != null && !live.Serial.Equals(c.PrinterSerial, StringComparison.OrdinalIgnoreCase)) live = null;
        var w = new RenameWindow(_app, c.PrinterSerial.ToUpperInvariant(), live) { Owner = Window.GetWindow(this) };
        if (w.ShowDialog() == true)
        {
            // a refresh reruns ShowCurrent, which applies the new name
            _app.Service.RefreshStateAsync();
            _app.Printers.AskKnownAsync(); // the directory learns the cable name
        }
    }

    /// <summary>
    /// Starts a sweep without awaiting; the directory's Changed event drives the spin and the
    /// lists.
    /// </summary>
    private void Reload_Click(object sender, MouseButtonEventArgs e) => _app.Printers.SweepAsync();

    /// <summary>Spin the reload glyph while a sweep runs; start and stop only when that changes.</summary>
    private void ShowSpin()
    {
        bool on = _app.Printers.Sweeping;
        if (on == _spinning) return;
        _spinning = on;
        // A null animation removes the running one; the spin lasts 0.9 s per turn and repeats
        // forever.
        ReloadSpin.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty,
            on ? new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
            { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever } : null);
    }

    /// <summary>Fill the open menu with one row per printer.</summary>
    private void BuildMenu()
    {
        PopupList.Children.Clear();
        var choices = Choices();
        int cloud = choices.Count(c => c.Cloud);
        // The head repeats the subtitle's count, upper-cased in the UI culture.
        PopupHead.Text = (_app.Printers.Sweeping ? L10n.T("printer.scanning") + "  ·  " : "")
            + (choices.Count == 0 ? L10n.T("printer.notfound") : cloud > 0 ? L10n.F("printer.found.cloud", choices.Count - cloud, cloud) : L10n.F("printer.found", choices.Count)).ToUpper(L10n.Culture);
        string current = _app.Config.PrinterSerial;
        foreach (var c in choices)
        {
            // The current printer is matched by serial, case-insensitively.
            PopupList.Children.Add(ChoiceRow(c, c.Serial.Equals(current, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>Chip colours: blue = Wi-Fi, purple = USB, plum = cloud.</summary>
    private static readonly Color ChipWifi = Palette.Info;

    private static readonly Color ChipUsb = Palette.Purple;

    private static readonly Color ChipCloud = Palette.Deep;

    private Border ChoiceRow(Choice c, bool current)
    {
        // The current row rests on the tint and others are transparent; MouseLeave restores this
        // resting colour.
        var rest = current ? Palette.Tint : Colors.Transparent;
        var hover = Color.FromRgb(243, 230, 243);
        var row = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 1, 0, 1),
            Background = new SolidColorBrush(rest), Cursor = Cursors.Hand,
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The current printer gets the badge brush and a white glyph; others a pale fill and a
        // deep glyph.
        var badge = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
            Background = current ? (Brush)FindResource("BadgeBrush") : new SolidColorBrush(Color.FromRgb(239, 230, 240)),
            Child = new Path
            {
                Data = Geometry.Parse(PrinterGlyph), Stretch = Stretch.Uniform, Width = 18, Height = 18,
                Fill = current ? Brushes.White : Palette.Brush(Palette.Deep),
            },
        };
        Grid.SetColumn(badge, 0);
        grid.Children.Add(badge);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock { TextWrapping = TextWrapping.NoWrap };
        name.Inlines.Add(new Run(NameOf(c)) { FontWeight = FontWeights.SemiBold, FontSize = 13.5, Foreground = Palette.Brush(Color.FromRgb(42, 42, 42)) });
        name.Inlines.Add(new Run("   " + c.Serial) { FontSize = 11.5, Foreground = Palette.Brush(Palette.Muted) });
        info.Children.Add(name);

        // One chip per link, then the printer's state
        var meta = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // One chip per link: Wi-Fi with its IP, USB, then cloud.
        if (c.Net != null) meta.Children.Add(Chip("Wi-Fi  " + c.Net.Ip, ChipWifi, WifiIconData, stroke: true));
        if (c.Cable) meta.Children.Add(Chip("USB", ChipUsb, UsbIcon, stroke: false));
        if (c.Cloud) meta.Children.Add(Chip("LANTEBEX Cloud", ChipCloud, "M 7,19 L 17.5,19 A 4.5,4.5 0 0 0 18.2,10.05 A 6.2,6.2 0 0 0 6.1,11.2 A 3.9,3.9 0 0 0 7,19 Z", stroke: true));
        // State comes from network info, else from the cloud entry's last look.
        var look = c.Net ?? (c.Cloud ? c.Entry.Look : null);
        string? saw = null;
        Color? sawColor = null;
        if (c.Cloud && c.Entry.Remote is { } rp)
        {
            // A lost or expired lease replaces the state with a red note and hides the state dot.
            if (rp.Lost) { saw = L10n.T("picker.cloud.lost"); sawColor = Palette.Bad; look = null; }
            else if (rp.Expired(DateTimeOffset.UtcNow)) { saw = L10n.T("remote.left.expired"); sawColor = Palette.Bad; look = null; }
            else
            {
                // Time left from the lease end, the printer's clock and the age of its last
                // answer.
                saw = RemoteText.Left(rp.Until, rp.PrinterNow, DateTimeOffset.UtcNow - rp.LastAnswer);
                // No state and a last look that brought no info mark the cloud printer offline, in
                // amber.
                if (look == null && _app.Service.LastLook(c.Serial) is { Info: null })
                {
                    saw = L10n.T("picker.cloud.offline") + "  ·  " + saw;
                    sawColor = Palette.AmberText;
                }
            }
        }
        if (look != null)
        {
            // Dot colour from the state's severity, text from its short sentence, with any cloud
            // note appended.
            var st = MachineState.From(look);
            var pulse = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
            pulse.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Palette.Brush(StateBanner.AccentOf(st.Severity)), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            pulse.Children.Add(new TextBlock { Text = Short(L10n.State(st)) + (saw == null ? "" : "  ·  " + saw), FontSize = 11.5, Foreground = Palette.Brush(Palette.Muted), VerticalAlignment = VerticalAlignment.Center });
            meta.Children.Add(pulse);
        }
        else if (saw != null) meta.Children.Add(new TextBlock { Text = saw, FontSize = 11.5, Foreground = Palette.Brush(sawColor ?? Palette.Muted), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
        info.Children.Add(meta);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        // "in use" + the forget X stay on their own column - the chips wrap onto a second line at this menu's width
        var tail = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (current)
        {
            var pill = JobsPage.Pill(L10n.T("printer.inuse"), Palette.Good);
            pill.Margin = new Thickness(12, 0, 0, 0);
            tail.Children.Add(pill);
        }
        // Only cloud entries get the forget cross.
        if (c.Cloud && c.Entry.Remote is { } remote)
        {
            var x = new TextBlock { Text = "✕", FontSize = 12, Foreground = Palette.Brush(Palette.Muted), Margin = new Thickness(12, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, ToolTip = L10n.T("remote.mine.forget") };
            x.MouseEnter += (_, _) => x.Foreground = Palette.Brush(Palette.Bad);
            x.MouseLeave += (_, _) => x.Foreground = Palette.Brush(Palette.Muted);
            // Handled, so the row's own click does not also select this printer.
            x.MouseLeftButtonUp += (_, e) => { e.Handled = true; PickerPopup.IsOpen = false; ForgetCloud(remote, NameOf(c)); };
            tail.Children.Add(x);
        }
        Grid.SetColumn(tail, 2);
        grid.Children.Add(tail);

        row.Child = grid;
        row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(hover);
        row.MouseLeave += (_, _) => row.Background = new SolidColorBrush(rest);
        row.MouseLeftButtonUp += (_, _) =>
        {
            PickerPopup.IsOpen = false;
            // Picking the current printer only closes the popup.
            if (c.Serial.Equals(_app.Config.PrinterSerial, StringComparison.OrdinalIgnoreCase)) return;
            // A choice without network info passes empty IP and host.
            _app.Service.UseMachine(c.Serial, c.Net?.Ip ?? "", c.Net?.Host ?? "", true);
            // Paints at once from the choice's network info, or offline, ahead of the service's
            // next event.
            ShowCurrent(c.Net is { } n ? MachineState.From(n) : MachineState.Offline, c.Net);
            ShowUsb(_app.Service.Usb);
        };
        return row;
    }

    // ---- shared bits ----

    private static Border Chip(string text, Color c, string icon, bool stroke)
    {
        // Glyph and text share the chip colour; the background is the same colour at alpha 30.
        var brush = new SolidColorBrush(c);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        var glyph = new Path { Data = Geometry.Parse(icon), Stretch = Stretch.Uniform, Width = 12, Height = 11, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
        // Stroked icons get round caps; filled ones take the brush as fill.
        if (stroke) { glyph.Stroke = brush; glyph.StrokeThickness = 1.8; glyph.StrokeStartLineCap = PenLineCap.Round; glyph.StrokeEndLineCap = PenLineCap.Round; }
        else glyph.Fill = brush;
        panel.Children.Add(glyph);
        panel.Children.Add(new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = brush, VerticalAlignment = VerticalAlignment.Center });
        return new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0),
            Background = new SolidColorBrush(Color.FromArgb(30, c.R, c.G, c.B)), Child = panel,
        };
    }

    /// <summary>Machine state sentences run "Ready – Wi-Fi good"; the chip wants "Ready".</summary>
    private static string Short(string s)
    {
        int i = s.IndexOf(" – ", StringComparison.Ordinal);
        // "Ready – Wi-Fi good" becomes "Ready"; i > 0 keeps a string that starts with the
        // separator whole.
        return i > 0 ? s[..i] : s;
    }

    /// <summary>Add the firmware row and paint it.</summary>
    private void AddFirmwareRow(BoardInfo? info)
    {
        // ShowCurrent cleared PrinterRows, so each call makes a new row, which stales any earlier
        // _fwText.
        _fwInfo = info;
        _fwRow = new Border { Padding = new Thickness(0, 4, 0, 4), BorderBrush = Palette.Brush(Palette.Line), BorderThickness = new Thickness(0, 0, 0, 1) };
        PrinterRows.Children.Add(_fwRow);
        ShowFirmware();
    }

    /// <summary>Repaint the row from the updater's current state. Safe to call whenever.</summary>
    public void ShowFirmware()
    {
        // Returns until AddFirmwareRow has made a row.
        if (_fwRow == null) return;
        var fw = _app.Firmware;
        var manifest = fw.Manifest;
        var offer = fw.Offer;

        // Which version is in the printer: most trustworthy straight from the board.
        string installed = _fwInfo?.Firmware is { Length: > 0 } v ? v : fw.PrinterVersion;

        string text;
        var color = Color.FromRgb(42, 42, 42);
        string? tip = null;
        bool keepTip = false;
        UIElement? action = null;
        // FirmwareLine.Kind reduces the updater and board flags to one line kind; the switch then
        // sets text, colour, tip and action for it.
        var line = Solvomex.Core.Update.FirmwareLine.Kind(
            fw.Busy, _fwInfo?.Updating == true, fw.Checking,
            fw.StatusFor(_app.Config.PrinterSerial) == FirmwareUpdater.Phase.Done,
            fw.StatusFor(_app.Config.PrinterSerial) == FirmwareUpdater.Phase.Copied,
            fw.StatusFor(_app.Config.PrinterSerial) == FirmwareUpdater.Phase.Failed,
            fw.Offered, manifest != null, offer == FirmwareOfferKind.UpToDate, fw.Drive != null);
        switch (line)
        {
            case Solvomex.Core.Update.FirmwareLineKind.Progress:
            {
                // Route suffix for the phase text: cable, network, or none.
                string via = fw.Via switch { Solvomex.Core.Update.FirmwareVia.Cable => " · " + L10n.T("fw.via.usb"), Solvomex.Core.Update.FirmwareVia.Network => " · " + L10n.T("fw.via.wifi"), _ => "" };
                // Any other phase reads as restarting.
                text = fw.StatusFor(_app.Config.PrinterSerial) switch
                {
                    FirmwareUpdater.Phase.Downloading => L10n.F("fw.downloading", fw.Percent),
                    FirmwareUpdater.Phase.Checking => L10n.T("fw.checking") + via,
                    FirmwareUpdater.Phase.Uploading => L10n.F("fw.uploading", fw.Percent) + via,
                    FirmwareUpdater.Phase.Verifying => L10n.T("fw.verifying") + via,
                    FirmwareUpdater.Phase.Copying => L10n.F("fw.copying", fw.Percent),
                    _ => L10n.T("fw.restarting") + via,
                };
                color = Palette.Info;
                // The cancel button appears only while the updater allows cancelling.
                if (fw.CanCancel) action = CancelButton(fw);
                break;
            }
            case Solvomex.Core.Update.FirmwareLineKind.OtherUpdating:
                // Another job updating this printer shows the board's state sentence.
                text = L10n.State(MachineState.From(_fwInfo));
                color = Palette.Info;
                break;
            case Solvomex.Core.Update.FirmwareLineKind.CheckingRelease:
                text = L10n.T("fw.checking.release");
                color = Palette.Info;
                break;
            case Solvomex.Core.Update.FirmwareLineKind.Done:
                text = L10n.F("fw.done", fw.DoneVersion);
                color = Palette.Good;
                break;
            case Solvomex.Core.Update.FirmwareLineKind.Copied:
                text = L10n.T("fw.copied");
                color = Palette.Good;
                keepTip = true; // the instruction shows in full
                break;
            case Solvomex.Core.Update.FirmwareLineKind.Failed:
                text = fw.ErrorText();
                color = Palette.Bad;
                keepTip = true;
                action = OfferButton(fw, offer, manifest); // a failed copy offers to redo it
                break;
            case Solvomex.Core.Update.FirmwareLineKind.Offered:
                // Reads installed version, arrow, manifest version.
                text = installed + " → " + manifest!.Version;
                tip = L10n.F("fw.update.tip", manifest.Version);
                color = Palette.Deep;
                // Without a drive, cable-route offers add a note and keep the text wrapping.
                if (fw.Drive == null && offer == FirmwareOfferKind.CableOnce) { text += "  ·  " + L10n.T("fw.cable.once"); keepTip = true; }
                if (fw.Drive == null && offer == FirmwareOfferKind.CableOnly) { text += "  ·  " + L10n.T("fw.cable.only"); keepTip = true; }
                action = OfferButton(fw, offer, manifest);
                break;
            case Solvomex.Core.Update.FirmwareLineKind.UpToDate:
                text = installed + "  ✓";
                tip = L10n.T("fw.latest.tip");
                break;
            case Solvomex.Core.Update.FirmwareLineKind.DriveFound:
                // The drive root is shown without its trailing backslash.
                text = L10n.F("fw.drive.found", fw.Drive!.Root.TrimEnd('\\'));
                keepTip = true;
                action = OfferButton(fw, offer, manifest);
                break;
            default:
                text = installed.Length > 0 ? installed : "–";
                break;
        }
        // Only for kinds that CheckFailedApplies admits: the text is rebuilt from the installed
        // version (plus the offered one) with the failure appended, in red.
        if (fw.CheckFailed && Solvomex.Core.Update.FirmwareLine.CheckFailedApplies(line))
        {
            // The retry's failure says so, without taking the last good answer away.
            text = line == Solvomex.Core.Update.FirmwareLineKind.Offered && manifest != null ? installed + " → " + manifest.Version : installed;
            text = text.Length > 0 ? text + "  ·  " + L10n.T("fw.check.failed") : L10n.T("fw.check.failed");
            color = Palette.Bad;
            keepTip = true;
        }
        // A printer reached through the cloud shows its version only - no local update action.
        if (_fwInfo?.ViaRemote == true)
        {
            action = null;
            text = installed.Length > 0 ? installed : "–";
            color = Color.FromRgb(42, 42, 42);
            keepTip = false;
            tip = null;
        }

        bool withRefresh = !fw.Busy && _fwInfo?.Updating != true && _fwInfo?.ViaRemote != true; // little to do mid-job, or owned by another PC
        // The shape covers only what changes the row's layout; when it matches, text, tooltip and
        // colour are updated in place.
        var shape = $"{line}|{(action as Button)?.Content}|{keepTip}|{withRefresh}|{fw.Checking}|{fw.CheckFailed}";
        // The Tag check confirms the text block belongs to the current row before reusing it.
        if (_fwText != null && _fwRow.Child != null && shape == _fwShape && ReferenceEquals(_fwText.Tag, _fwRow))
        {
            _fwText.Text = text;
            _fwText.ToolTip = tip ?? text;
            _fwText.Foreground = Palette.Brush(color);
            return;
        }
        _fwShape = shape;
        var panel = new DockPanel { LastChildFill = true };
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Wrapping rows use a smaller font, capped at 34 pixels tall; the text gets 250 pixels
        // without an action and 170 with one.
        _fwText = new TextBlock { Text = text, FontSize = keepTip ? 11.5 : 12.5, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush(color), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right, TextWrapping = keepTip ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = action == null ? 250 : 170, MaxHeight = 34, ToolTip = tip ?? text, Tag = _fwRow };
        right.Children.Add(_fwText);
        if (action != null) right.Children.Add(action);
        if (withRefresh) right.Children.Add(RefreshButton(fw));
        DockPanel.SetDock(right, Dock.Right);
        panel.Children.Add(right);
        panel.Children.Add(new TextBlock { Text = L10n.T("printer.firmware"), FontSize = 12.5, Foreground = Palette.Brush(Palette.Muted), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 0, 10, 0) });
        _fwRow.Child = panel;
    }

    /// <summary>Install button, word matching the route.</summary>
    private UIElement? OfferButton(FirmwareUpdater f, FirmwareOfferKind offer, FirmwareManifest? m)
    {
        // A local helper making one small button that runs the given action.
        Button Small(string label, Action click)
        {
            var b = new Button { Content = label, Style = (Style)FindResource("Small"), Height = 22, Padding = new Thickness(10, 0, 10, 0), FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            b.Click += (_, _) => click();
            return b;
        }

        // No manifest, no button.
        if (m == null) return null;
        // Order matters: a found drive wins unless the offer is network; then network update, then
        // the cable steps; otherwise no button.
        if (f.Drive != null && offer != FirmwareOfferKind.Network) return Small(L10n.T("fw.drive.copy"), () => AskCopy(f, m));
        if (offer == FirmwareOfferKind.Network) return Small(L10n.T("fw.update"), () => AskUpdate(f, m));
        if (offer is FirmwareOfferKind.CableOnce or FirmwareOfferKind.CableOnly)
            return Small(L10n.T("fw.how"), () => ShowSteps(offer, m));
        return null;
    }

    /// <summary>The ⟳ button: refresh the printer and check for firmware again.</summary>
    private Button RefreshButton(FirmwareUpdater f)
    {
        var refresh = new Button
        {
            Content = "⟳", Style = (Style)FindResource("Small"), Height = 22, Width = 24, Padding = new Thickness(0), FontSize = 13,
            Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L10n.T("fw.refresh.tip"), IsEnabled = !f.Checking,
        };
        // Disables itself, asks the service for an immediate refresh (not awaited), then forces a
        // firmware check.
        refresh.Click += async (_, _) => { refresh.IsEnabled = false; _app.Service.RefreshStateAsync(TimeSpan.Zero, CancellationToken.None); await f.CheckAsync(true); };
        return refresh;
    }

    /// <summary>Cancel beside the percent - so a stalled download can be taken off.</summary>
    private Button CancelButton(FirmwareUpdater f)
    {
        var b = new Button { Content = L10n.T("fw.cancel"), Style = (Style)FindResource("Small"), Height = 22, Padding = new Thickness(10, 0, 10, 0), FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // take the press before anything around the button can
        b.PreviewMouseLeftButtonDown += (_, e) => { e.Handled = true; b.IsEnabled = false; f.CancelDownload(); };
        // Click covers presses that do not go through the mouse preview, such as the keyboard.
        b.Click += (_, _) => { b.IsEnabled = false; f.CancelDownload(); };
        return b;
    }

    private void AskUpdate(FirmwareUpdater f, FirmwareManifest m)
    {
        string body = L10n.F("fw.confirm", f.PrinterVersion, m.Version);
        string notes = m.NotesFor(L10n.Code).Trim();
        // Notes over 1500 characters are cut, trimmed, and end with an ellipsis.
        if (notes.Length > 1500) notes = notes[..1500].TrimEnd() + "…";
        if (notes.Length > 0) body += "\n\n" + L10n.F("fw.notes", m.Version) + "\n" + notes;

        var ok = MessageBox.Show(Window.GetWindow(this)!, body, L10n.T("fw.confirm.title"),
            MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (ok != MessageBoxResult.OK) return;
        // Anything but OK cancels; the update runs unawaited and reports through the updater.
        _ = f.UpdateOverNetworkAsync(m);
    }

    private void AskCopy(FirmwareUpdater f, FirmwareManifest m)
    {
        var d = f.Drive;
        // Reads the drive again and returns if it is gone by now.
        if (d == null) return;
        var ok = MessageBox.Show(Window.GetWindow(this)!,
            L10n.F("fw.drive.ask", m.Version, d.Root.TrimEnd('\\')),
            L10n.T("fw.confirm.title"), MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (ok != MessageBoxResult.OK) return;
        // Copies only after OK, unawaited.
        _ = f.CopyToDriveAsync();
    }

    private void ShowSteps(FirmwareOfferKind offer, FirmwareManifest m)
    {
        // The steps text takes only the manifest version; the offer kind is not used in it.
        string text = L10n.F("fw.steps", m.Version);
        MessageBox.Show(Window.GetWindow(this)!, text, L10n.T("fw.steps.title"),
            MessageBoxButton.OK, MessageBoxImage.Information);
    }
}

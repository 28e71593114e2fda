/*
 * The Settings tab: the settings the App keeps that nothing else offers -- the default darkness and
 * borderless fit (App.SaveDefaultPrintOptions; Print a file may change them too, and
 * DefaultPrintOptionsChanged brings them back here), when the window shows itself
 * (AppConfig.ShowWindowOnPrint / ShowWindowOnError, exactly one of them), and a test sheet
 * (App.PrintTestSheet) over Wi-Fi or USB.
 */
using System.Windows;
using System.Windows.Controls;
using Solvomex.App.Controls;
using Solvomex.Core.Service;

namespace Solvomex.App.Pages;

public sealed class SettingsPage : UserControl
{
    private readonly App _app;
    private readonly Border _options = new();
    private readonly Border _wifi, _usb;
    /// <summary>
    /// Confirmation line under the test buttons. It starts collapsed and, once Test has run, stays
    /// visible with the same text for the life of the page.
    /// </summary>
    private readonly TextBlock _sent = PrintFileWindow.Text("", 12.5, FontWeights.Normal, Palette.Good, new Thickness(0, 8, 0, 0));
    /// <summary>
    /// The options the panel currently shows. OnDefaults compares the config against this, so the
    /// panel is rebuilt only when the stored defaults differ from what is on screen.
    /// </summary>
    private JobPrintOptions _shown;

    public SettingsPage(App app)
    {
        _app = app;
        FlowDirection = L10n.Flow;
        FontFamily = L10n.UiFont;
        var panel = new StackPanel { Margin = new Thickness(24, 10, 24, 24), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        panel.Children.Add(PrintFileWindow.Label("settings.print"));
        panel.Children.Add(PrintFileWindow.Text(L10n.T("settings.print.hint"), 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0, 0, 0, 8)));
        // _shown has to be filled before ShowOptions, because the panel is built from it.
        _shown = JobPrintOptions.Of(app.Config);
        ShowOptions();
        panel.Children.Add(_options);

        panel.Children.Add(PrintFileWindow.Label("settings.window"));
        // Both buttons share the group "show", so checking one unchecks the other. Only
        // ShowWindowOnPrint picks the starting choice. IsChecked is set before the Checked
        // handlers are attached, so construction does not call ShowWindow.
        var onPrint = new RadioButton { Content = L10n.T("settings.window.print"), GroupName = "show", IsChecked = app.Config.ShowWindowOnPrint, FontSize = 13, Margin = new Thickness(0, 0, 0, 6) };
        var onError = new RadioButton { Content = L10n.T("settings.window.error"), GroupName = "show", IsChecked = !app.Config.ShowWindowOnPrint, FontSize = 13 };
        onPrint.Checked += (_, _) => ShowWindow(onPrint: true);
        onError.Checked += (_, _) => ShowWindow(onPrint: false);
        panel.Children.Add(onPrint);
        panel.Children.Add(onError);

        panel.Children.Add(PrintFileWindow.Label("settings.test"));
        panel.Children.Add(PrintFileWindow.Text(L10n.T("settings.test.hint"), 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0, 0, 0, 8)));
        _wifi = PrintFileWindow.Btn(L10n.T("settings.test.wifi"), primary: false, () => Test(PrintRoute.Wifi));
        _usb = PrintFileWindow.Btn(L10n.T("settings.test.usb"), primary: false, () => Test(PrintRoute.Usb));
        _usb.Margin = new Thickness(10, 0, 0, 0);
        panel.Children.Add(PrintFileWindow.Row(_wifi, _usb));
        panel.Children.Add(_sent);
        _sent.Visibility = Visibility.Collapsed;

        // The handler is attached only while the page is loaded, so the App's event holds no
        // delegate to an unloaded page. Calling OnDefaults on load picks up defaults saved while
        // the page was away.
        Loaded += (_, _) => { _app.DefaultPrintOptionsChanged += OnDefaults; OnDefaults(); };
        Unloaded += (_, _) => _app.DefaultPrintOptionsChanged -= OnDefaults;
        // Whether a printer is configured and whether USB is connected are read only here and at
        // construction, so the buttons refresh each time the page shows or hides.
        IsVisibleChanged += (_, _) => ShowRoutes();
        ShowRoutes();
    }

    /// <summary>
    /// Each call replaces the whole panel. The callback stores the choice in _shown before saving,
    /// so if the saved config then matches, OnDefaults leaves the panel in place.
    /// </summary>
    private void ShowOptions() => _options.Child = PrintFileWindow.OptionsPanel(_shown, o =>
    {
        _shown = o;
        _app.SaveDefaultPrintOptions(o);
    });

    /// <summary>Print a file saved new defaults: the sliders follow.</summary>
    private void OnDefaults()
    {
        var now = JobPrintOptions.Of(_app.Config);
        if (now.SameAs(_shown)) return;
        _shown = now;
        ShowOptions();
    }

    private void ShowWindow(bool onPrint)
    {
        var cfg = _app.Config;
        // Both flags are always written as a pair, so exactly one is true. For example, onPrint
        // false gives ShowWindowOnPrint false and ShowWindowOnError true. If both already match,
        // nothing is saved or logged.
        if (cfg.ShowWindowOnPrint == onPrint && cfg.ShowWindowOnError == !onPrint) return;
        cfg.ShowWindowOnPrint = onPrint;
        cfg.ShowWindowOnError = !onPrint;
        // A failed save is only logged; the in-memory config keeps the new values.
        try { cfg.Save(); } catch (Exception e) { Log.Warn("config: " + e.Message); }
        Log.Info($"settings: the window shows itself {(onPrint ? "on every print" : "only when a print needs a hand")}");
    }

    private void ShowRoutes()
    {
        // The Wi-Fi button is enabled only when the config has a printer, and the USB button only
        // while USB is connected.
        PrintFileWindow.SetBtn(_wifi, false, _app.Config.HasPrinter);
        PrintFileWindow.SetBtn(_usb, false, _app.Service.Usb.Connected);
    }

    private void Test(PrintRoute route)
    {
        _app.PrintTestSheet(route);
        // The sent message appears right after the call, with no check of how the print went.
        _sent.Text = L10n.T("settings.test.sent");
        _sent.Visibility = Visibility.Visible;
    }
}

/*
 * Joins a printer somebody shared: the invite link is taken (from a click on it) or pasted,
 * RemoteWire.ParseInvite reads it, and RemoteBook.JoinAsync introduces this PC to the printer with
 * its RemoteIdentity. The printer's welcome -- for how long -- or its refusal is shown; a printer
 * that took this PC is in the RemoteBook from then on, so it is in the printer list.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solvomex.App.Controls;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;

namespace Solvomex.App;

public sealed class JoinWindow : Window
{
    private readonly App _app;
    private readonly TextBox _link = new();
    private readonly TextBlock _state = PrintFileWindow.Text("", 13, FontWeights.Normal, Palette.Muted, new Thickness(0, 10, 0, 0));
    /// <summary>
    /// _join starts the join and, once _done is set, closes the window instead, since JoinAsync
    /// checks _done before anything else.
    /// </summary>
    private readonly Border _join, _paste;
    /// <summary>
    /// Cancelled when the window closes, so a join still waiting on the printer ends in
    /// OperationCanceledException and JoinAsync returns without writing to the closed window.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// _busy guards against a second join while one is in flight (Return and the button both call
    /// JoinAsync); _done marks a printer that took this PC.
    /// </summary>
    private bool _busy, _done;

    private JoinWindow(App app, string? link)
    {
        _app = app;
        PrintFileWindow.Dress(this, L10n.T("remote.join.title"));

        var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 20), Width = 420 };
        panel.Children.Add(PrintFileWindow.Text(L10n.T("remote.join.title"), 18, FontWeights.SemiBold, Palette.Deep));
        panel.Children.Add(PrintFileWindow.Text(L10n.T("remote.join.hint"), 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0, 4, 0, 14)));
        _link.Text = link ?? "";
        _link.FontSize = 13;
        _link.Padding = new Thickness(10, 7, 10, 7);
        _link.BorderThickness = new Thickness(1.2);
        _link.BorderBrush = Palette.Brush(Palette.Purple);
        _link.Template = PrintFileWindow.RoundedBox(withFocus: true);
        // Typing clears an old message such as a bad-link error, but never the asking or welcome
        // text.
        _link.TextChanged += (_, _) => { if (!_busy && !_done) Say("", Palette.Muted); };
        // Does nothing when the clipboard holds no text; surrounding whitespace is trimmed so
        // ParseInvite sees only the link.
        _paste = PrintFileWindow.Btn(L10n.T("remote.join.paste"), primary: false, () => { if (Clipboard.ContainsText()) _link.Text = Clipboard.GetText().Trim(); });
        _paste.Margin = new Thickness(0, 8, 0, 0);
        _paste.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(_link);
        panel.Children.Add(_paste);
        panel.Children.Add(_state);
        _join = PrintFileWindow.Btn(L10n.T("remote.join.go"), primary: true, () => _ = JoinAsync());
        _join.Margin = new Thickness(10, 0, 0, 0);
        panel.Children.Add(PrintFileWindow.Buttons(PrintFileWindow.Btn(L10n.T("remote.cancel"), primary: false, Close), _join));
        Content = panel;
        // Applies the starting state: no message line, link editable, paste visible.
        Say("", Palette.Muted);
        // Return does the same as the join button, so after a welcome it closes the window.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Key.Return) { _ = JoinAsync(); e.Handled = true; }
        };
        Loaded += (_, _) => { _link.Focus(); _link.SelectAll(); };
        Closed += (_, _) => _cts.Cancel();
    }

    public static void Open(App app, Window? owner, string? link)
    {
        var w = new JoinWindow(app, link);
        PrintFileWindow.ShowOver(w, owner);
    }

    private void Say(string text, Color color)
    {
        _state.Text = text;
        _state.Foreground = Palette.Brush(color);
        _state.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        PrintFileWindow.SetBtn(_join, true, !_busy);
        // The link is frozen while asking and after a welcome, so the box keeps showing the invite
        // that was used.
        _link.IsReadOnly = _busy || _done;
        _paste.Visibility = _done ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task JoinAsync()
    {
        if (_busy) return;
        if (_done) { Close(); return; }
        // An unreadable link is reported at once; nothing is sent and _busy stays false.
        var invite = RemoteWire.ParseInvite(_link.Text);
        if (invite is null) { Say(L10n.T("remote.join.bad"), Palette.Bad); return; }
        _busy = true;
        Say(L10n.T("remote.join.asking"), Palette.Muted);
        string text;
        // Red unless the join succeeds; every catch that sets text leaves it red.
        Color color = Palette.Bad;
        try
        {
            var p = await RemoteBook.JoinAsync(invite, RemoteIdentity.Mine(), _cts.Token);
            // A printer with an empty name is shown by its serial.
            text = L10n.F("remote.join.ok", p.Name.Length > 0 ? p.Name : p.Serial, RemoteText.Until(p.Until, p.PrinterNow));
            color = Palette.Good;
            _done = true;
            ((TextBlock)_join.Child).Text = L10n.T("remote.join.done");
            // Not awaited: the service's state is refreshed in the background and the welcome
            // shows without waiting for it.
            _ = _app.Service.RefreshStateAsync();
        }
        catch (RemoteRefusedException e) { text = Refusal(e.Welcome.Verdict); }
        catch (RemoteOfflineException) { text = L10n.T("remote.join.offline"); }
        catch (RemoteBusyException) { text = L10n.T("remote.join.busy"); }
        catch (OperationCanceledException) { return; }
        catch (Exception e) when (e is IOException or InvalidDataException or System.Net.WebSockets.WebSocketException or System.Net.Http.HttpRequestException)
        {
            // Only these transport and data errors are logged and shown as having no network; the
            // refusal, offline and busy cases get their own text.
            Log.Warn("remote: join: " + e.Message);
            text = L10n.T("remote.join.nonet");
        }
        finally { _busy = false; }
        // Runs after finally, so _busy is already false when Say re-evaluates the button and the
        // link box; a cancelled join returned earlier and never gets here.
        Say(text, color);
    }

    /// <summary>What the printer's "no" means to the person who asked.</summary>
    internal static string Refusal(RemoteVerdict v) => v switch
    {
        RemoteVerdict.Expired => L10n.T("remote.join.expired"),
        RemoteVerdict.BadInvite => L10n.T("remote.join.used"),
        RemoteVerdict.Full => L10n.T("remote.full"),
        RemoteVerdict.Blocked => L10n.T("remote.join.blocked"),
        RemoteVerdict.Off => L10n.T("remote.join.off"),
        RemoteVerdict.NoTime => L10n.T("remote.join.notime"),
        _ => L10n.T("remote.join.refused"),
    };
}

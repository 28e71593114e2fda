/*
 * Shares a printer of this network through Remote Office: the owner picks how long the access lasts,
 * the printer makes an invite (RM_INVITE through Service.RemoteOfficeAsync), and its link is shown to
 * be copied and sent. The code is noted with App.Remote.Made so the arrival is announced. With self,
 * this PC joins with the invite at once. Cancel the invite takes it back (RmInviteCancelAsync).
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solvomex.App.Controls;
using Solvomex.App.Pages;
using Solvomex.Core.Discovery;
using Solvomex.Core.Npl;
using Solvomex.Core.Remote;
using Solvomex.Core.Service;

namespace Solvomex.App;

/// <summary>
/// The window moves through two faces: the duration choice in _choose before an invite exists, and
/// the link in _made after it; the one primary button changes its action as the flow advances.
/// </summary>
public sealed class ShareWindow : Window
{
    private readonly App _app;
    private readonly BoardInfo _board;
    private readonly bool _self;
    /// <summary>
    /// _choose holds the duration radios and their hint and is hidden once an invite is made; _made
    /// holds the link and its validity and is shown only when sharing, not for self.
    /// </summary>
    private readonly StackPanel _choose = new(), _made = new();
    private readonly TextBox _link = new() { IsReadOnly = true, FontSize = 12.5, Padding = new Thickness(10, 7, 10, 7), BorderThickness = new Thickness(1.2), TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _valid = PrintFileWindow.Text("", 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0, 6, 0, 0));
    private readonly TextBlock _state = PrintFileWindow.Text("", 13, FontWeights.Normal, Palette.Muted, new Thickness(0, 10, 0, 0));
    private readonly Border _make, _withdraw;
    /// <summary>
    /// Cancelled when the window closes, so an invite request or a join still in flight stops
    /// instead of writing into a closed window.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The duration code sent with the invite request; each radio's Checked handler overwrites it.
    /// </summary>
    private byte _dur;
    /// <summary>
    /// The primary button's next action: make the invite, later copy the link, then close; Then
    /// reassigns it.
    /// </summary>
    private Action _next;
    /// <summary>
    /// Keeps MakeAsync and WithdrawAsync from overlapping; Say reads it to disable both buttons
    /// while a request runs.
    /// </summary>
    private bool _busy;

    private ShareWindow(App app, BoardInfo b, bool self)
    {
        _app = app;
        _board = b;
        _self = self;
        _dur = self ? NplSpec.DurForever : NplSpec.Dur1H;
        _next = () => _ = MakeAsync();
        PrintFileWindow.Dress(this, L10n.T(self ? "remote.self" : "remote.share"));

        var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 20), Width = 420 };
        panel.Children.Add(PrintFileWindow.Text(Title, 18, FontWeights.SemiBold, Palette.Deep));
        panel.Children.Add(PrintFileWindow.Text(app.Printers.NameOf(b.Serial, b) + "  ·  " + b.Serial, 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0, 2, 0, 0)));

        _choose.Children.Add(PrintFileWindow.Label("remote.share.how"));
        var durations = new WrapPanel();
        foreach (var (code, key) in new[] { (NplSpec.Dur15M, "remote.dur.15m"), (NplSpec.Dur1H, "remote.dur.1h"), (NplSpec.Dur1Month, "remote.dur.1month"), (NplSpec.DurForever, "remote.dur.forever") })
        {
            // IsChecked is set before the Checked handler is attached, so the starting choice
            // shows selected without writing _dur again.
            var r = new RadioButton { Content = L10n.T(key), GroupName = "dur", IsChecked = code == _dur, FontSize = 13, Margin = new Thickness(0, 0, 16, 6) };
            // Each lambda captures its own loop variable, so each radio writes its own duration
            // code.
            r.Checked += (_, _) => _dur = code;
            durations.Children.Add(r);
        }
        _choose.Children.Add(durations);
        _choose.Children.Add(PrintFileWindow.Text(L10n.T(self ? "remote.share.selfhint" : "remote.share.hint"), 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0, 6, 0, 0)));
        panel.Children.Add(_choose);

        _link.Template = PrintFileWindow.RoundedBox(withFocus: false);
        _link.BorderBrush = Palette.Brush(Palette.Purple);
        _made.Margin = new Thickness(0, 14, 0, 0);
        _made.Visibility = Visibility.Collapsed;
        _made.Children.Add(_link);
        _made.Children.Add(_valid);
        panel.Children.Add(_made);
        panel.Children.Add(_state);

        _withdraw = PrintFileWindow.Btn(L10n.T("remote.share.withdraw"), primary: false, () => _ = WithdrawAsync());
        _withdraw.Visibility = Visibility.Collapsed;
        // The click goes through _next rather than a fixed method, so Then can change what the
        // button does without rewiring it.
        _make = PrintFileWindow.Btn(L10n.T(self ? "remote.self" : "remote.share.make"), primary: true, () => _next());
        _make.Margin = new Thickness(10, 0, 0, 0);
        panel.Children.Add(PrintFileWindow.Buttons(_withdraw, _make));
        Content = panel;
        // Empty text hides the status line; the call also sets both buttons' enabled state.
        Say("", Palette.Muted);
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        Closed += (_, _) => _cts.Cancel();
    }

    public static void Open(App app, Window? owner, BoardInfo b, bool self)
    {
        var w = new ShareWindow(app, b, self);
        PrintFileWindow.ShowOver(w, owner);
    }

    private void Say(string text, Color color)
    {
        _state.Text = text;
        _state.Foreground = Palette.Brush(color);
        _state.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Both buttons stay enabled only while no request is running.
        PrintFileWindow.SetBtn(_make, true, !_busy);
        PrintFileWindow.SetBtn(_withdraw, false, !_busy);
    }

    /// <summary>The button's next life: once the invite is out it copies the link, or closes.</summary>
    private void Then(string key, Action next)
    {
        ((TextBlock)_make.Child).Text = L10n.T(key);
        _next = next;
    }

    private async Task MakeAsync()
    {
        // A click while a request runs is ignored.
        if (_busy) return;
        _busy = true;
        Say(L10n.T("remote.share.asking"), Palette.Muted);
        string text = "";
        // Any message left in text without a change of colour shows as an error; a shared invite
        // that succeeds leaves text empty, so the status line stays hidden.
        Color color = Palette.Bad;
        try
        {
            var (ok, refused) = await _app.Service.RemoteOfficeAsync(_board.Serial, (c, ct) => c.RmInviteAsync(_dur, ct), _board, _cts.Token);
            // A null ok is a refusal; its code, or RmcBad when none came, picks the message, and
            // the return still passes through finally, which clears _busy and shows it.
            if (ok is null) { text = PrinterPage.RmText(refused?.Code ?? NplSpec.RmcBad); return; }
            var invite = new RemoteWire.Invite(ok.Id, ok.Key, ok.Code);
            _app.Remote.Made(ok.Code);
            // Once the invite exists the duration can no longer change, and withdrawing it is
            // offered instead.
            _choose.Visibility = Visibility.Collapsed;
            _withdraw.Visibility = Visibility.Visible;
            if (_self)
            {
                // The button becomes Close before the join is awaited, so a join that throws does
                // not leave a button that would ask for a second invite.
                Then("file.close", Close);           // should the join fail, the invite can still be withdrawn
                var p = await RemoteBook.JoinAsync(invite, RemoteIdentity.Mine(), _cts.Token);
                (text, color) = (L10n.F("remote.join.ok", p.Name.Length > 0 ? p.Name : p.Serial, RemoteText.Until(p.Until, p.PrinterNow)), Palette.Good);
                _withdraw.Visibility = Visibility.Collapsed;
                Then("remote.join.done", Close);
                // Not awaited: the window does not wait for the service's state to refresh.
                _ = _app.Service.RefreshStateAsync();
                return;
            }
            _link.Text = invite.WebLink;
            _valid.Text = L10n.F("remote.share.valid", RemoteText.Span(TimeSpan.FromSeconds(ok.LifeS)));
            _made.Visibility = Visibility.Visible;
            // The button's second life: copy the link, confirm in green, then become Close.
            Then("remote.share.copy", () =>
            {
                Clipboard.SetText(_link.Text);
                Say(L10n.T("remote.share.copied"), Palette.Good);
                Then("remote.join.done", Close);
            });
        }
        catch (RemoteRefusedException e) { text = JoinWindow.Refusal(e.Welcome.Verdict); }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidDataException or System.Net.WebSockets.WebSocketException or System.Net.Http.HttpRequestException)
        {
            Log.Warn("remote: invite: " + e.Message);
            text = L10n.T("remote.office.lost");
        }
        finally
        {
            _busy = false;
            Say(text, color);
        }
    }

    /// <summary>
    /// Unlike MakeAsync, it does not catch RemoteRefusedException, WebSocketException or
    /// HttpRequestException.
    /// </summary>
    private async Task WithdrawAsync()
    {
        if (_busy) return;
        _busy = true;
        Say("", Palette.Muted);
        string text = "";
        try
        {
            var done = await _app.Service.RemoteOfficeAsync(_board.Serial, (c, ct) => c.RmInviteCancelAsync(ct), _board, _cts.Token);
            // A successful cancel closes the window; finally still runs afterwards.
            if (done.Ok) { Close(); return; }
            text = PrinterPage.RmText(done.Code);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidDataException)
        {
            Log.Warn("remote: invite cancel: " + e.Message);
            text = L10n.T("remote.office.lost");
        }
        finally
        {
            _busy = false;
            // After Close, IsLoaded is false, so a closed window is not touched; any other message
            // is shown as an error.
            if (IsLoaded) Say(text, Palette.Bad);
        }
    }
}

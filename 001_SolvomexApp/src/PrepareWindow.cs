/*
 * The wait shown while LibreOffice lays an Office file out for Print a file. Cancel (or closing the
 * window) cancels the conversion; Finish closes the window once the conversion has ended either way.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Solvomex.App.Controls;

namespace Solvomex.App;

public sealed class PrepareWindow : Window
{
    private readonly CancellationTokenSource _cts;
    private readonly Border _cancel;
    /// <summary>
    /// _finished tells the Closing handler that the conversion ended, so closing must not cancel
    /// it. _closed keeps Finish from closing a window that is already gone.
    /// </summary>
    private bool _finished, _closed;

    public PrepareWindow(string fileName, CancellationTokenSource cts)
    {
        _cts = cts;
        PrintFileWindow.Dress(this, L10n.T("file.title"));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 20), Width = 360 };
        panel.Children.Add(PrintFileWindow.Text(L10n.T("file.prepare"), 17, FontWeights.SemiBold, Palette.Deep));
        panel.Children.Add(PrintFileWindow.Text(fileName, 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0, 2, 0, 0)));
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 16, 0, 0), Foreground = Palette.Brush(Palette.Purple), BorderThickness = new Thickness(0) });
        panel.Children.Add(PrintFileWindow.Text(L10n.T("file.prepare.hint"), 12.5, FontWeights.Normal, Palette.Muted, new Thickness(0, 10, 0, 0)));
        _cancel = PrintFileWindow.Btn(L10n.T("file.cancel"), primary: false, Cancel);
        var row = PrintFileWindow.Row(_cancel);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        row.Margin = new Thickness(0, 18, 0, 0);
        panel.Children.Add(row);
        Content = panel;
        // Finish sets _finished before it closes, so its own Close does not cancel a conversion
        // that has already ended.
        Closing += (_, _) => { if (!_finished) Cancel(); };
        Closed += (_, _) => _closed = true;
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Cancel(); };
    }

    private void Cancel()
    {
        // Button, Escape and closing can all land here. After the first cancel, the rest do
        // nothing, and the button stays disabled with the canceling label.
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        ((TextBlock)_cancel.Child).Text = L10n.T("file.canceling");
        PrintFileWindow.SetBtn(_cancel, false, false);
    }

    /// <summary>The conversion is over: the window goes.</summary>
    public void Finish()
    {
        _finished = true;
        if (_closed) return;
        // If Finish runs before the window has loaded, the Close waits for Loaded.
        if (IsLoaded) Close();
        else Loaded += (_, _) => Close();
    }
}

/*
 * A yes/no question over a window: a title, the question, an optional check box, and two buttons.
 * Ask returns null when the question is turned down (cancel, Esc, the close box), otherwise whether
 * the check box was ticked (false when there is none). With danger the yes button is red.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solvomex.App.Controls;

namespace Solvomex.App;

public sealed class AskWindow : Window
{
    private readonly CheckBox? _option;
    private bool? _answer;

    private AskWindow(string title, string body, string ok, string cancel, string? option, bool danger)
    {
        PrintFileWindow.Dress(this, title);
        ShowInTaskbar = false;

        var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 20), Width = 380 };
        panel.Children.Add(PrintFileWindow.Text(title, 17, FontWeights.SemiBold, Palette.Deep));
        panel.Children.Add(PrintFileWindow.Text(body, 13, FontWeights.Normal, Color.FromRgb(59, 51, 64), new Thickness(0, 8, 0, 0)));
        if (option is not null)
        {
            _option = new CheckBox { Content = new TextBlock { Text = option, TextWrapping = TextWrapping.Wrap }, FontSize = 13, Margin = new Thickness(0, 14, 0, 0) };
            panel.Children.Add(_option);
        }
        var yes = PrintFileWindow.Btn(ok, primary: true, Yes);
        if (danger) yes.Background = yes.BorderBrush = Palette.Brush(Palette.Bad);
        yes.Margin = new Thickness(10, 0, 0, 0);
        panel.Children.Add(PrintFileWindow.Buttons(PrintFileWindow.Btn(cancel, primary: false, Close), yes));
        Content = panel;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
            else if (e.Key == Key.Return && !danger) { Yes(); e.Handled = true; }
        };
    }

    private void Yes()
    {
        _answer = _option?.IsChecked == true;
        Close();
    }

    public static bool? Ask(Window owner, string title, string body, string ok, string cancel, string? option, bool danger)
    {
        var w = new AskWindow(title, body, ok, cancel, option, danger);
        PrintFileWindow.ShowOver(w, owner);
        return w._answer;
    }
}

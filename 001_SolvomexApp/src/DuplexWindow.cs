/*
 * Builds a borderless, transparent prompt window that centers on its owner. It shows a title with
 * a blinking dot, an animated stage, an instruction line, a continue button wrapped in a ring, and
 * a note. A click on the button, or Enter or Space, reaches Go. Go flips the shared _sent flag
 * once, greys the button and asks the app's service to continue the job by JobId. If the service
 * returns false, the window closes itself. The stage's Frame callback drives the dot and the ring,
 * and it reads _sent so the ring goes dark after sending.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Solvomex.App.Controls;
using Solvomex.Core.Service;

namespace Solvomex.App;

/// <summary>
/// The flip prompt shown after a manual-duplex job's first pass: the pages are
/// taken out; flip them, reload, and press "Continue printing".
/// </summary>
internal sealed class DuplexWindow : Window
{
    public string JobId { get; }

    private readonly App _app;
    private readonly Border _go;
    private readonly Border _goRing;
    private readonly TextBlock _goText;
    private readonly FrameworkElement _dot;
    /// <summary>
    /// Set only by Go; it makes ContinueDuplex run at most once and stops the hover and frame
    /// handlers from repainting the button after sending.
    /// </summary>
    private bool _sent;

    private static readonly Color PurpleHover = Color.FromRgb(126, 31, 122);

    /// <summary>
    /// Alt+F4 is swallowed below, so this is the code path for closing; Go also uses it when the
    /// service rejects the continue.
    /// </summary>
    public void Dismiss() => Close();

    public DuplexWindow(App app, JobRecord job)
    {
        _app = app;
        JobId = job.Id;
        FlowDirection = L10n.Flow;
        FontFamily = L10n.UiFont;
        Title = L10n.T("dup.title");
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);   // pixel-snapped text

        // title row: small blue flip glyph + deep purple text
        var mark = new Grid { Width = 19, Height = 19, Margin = new Thickness(0, 1, 9, 0), VerticalAlignment = VerticalAlignment.Center };
        mark.Children.Add(new Ellipse { Fill = Palette.Brush(Palette.Info, 46) });   // blue underlay, peeks
        var dot = new Ellipse { Width = 11, Height = 11, Fill = new SolidColorBrush(Palette.Info) };  // sheet under the lid
        mark.Children.Add(dot);
        // Kept so the Frame handler can toggle the dot's visibility.
        _dot = dot;
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
        titleRow.Children.Add(mark);
        titleRow.Children.Add(new TextBlock { Text = L10n.T("dup.title"), FontSize = 19, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Palette.Deep), VerticalAlignment = VerticalAlignment.Center });

        var stage = new Controls.DuplexStage();
        var bg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        bg.GradientStops.Add(new GradientStop(Color.FromRgb(246, 241, 247), 0));
        bg.GradientStops.Add(new GradientStop(Colors.White, 0.7));
        // The Viewbox is forced LeftToRight so the stage is not mirrored when L10n.Flow is
        // RightToLeft.
        var field = new Border { Width = 394, Height = 283, CornerRadius = new CornerRadius(12), Background = bg,
            Margin = new Thickness(0, 6, 0, 4), ClipToBounds = true,
            Child = new Viewbox { Stretch = Stretch.Uniform, Child = stage, FlowDirection = FlowDirection.LeftToRight } };
        // ClipToBounds only clips to the rectangle, so a rounded clip matching CornerRadius 12 is
        // set on Loaded, once ActualWidth and ActualHeight are known rather than zero.
        field.Loaded += (_, _) => field.Clip = new RectangleGeometry(
            new Rect(0, 0, field.ActualWidth, field.ActualHeight), 12, 12);

        _goText = new TextBlock { Text = L10n.T("dup.go"), FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _go = new Border { Height = 44, CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Palette.Purple), Cursor = Cursors.Hand, Child = _goText };
        _go.MouseEnter += (_, _) => { if (!_sent) _go.Background = new SolidColorBrush(PurpleHover); };
        _go.MouseLeave += (_, _) => { if (!_sent) _go.Background = new SolidColorBrush(Palette.Purple); };
        // Go ignores repeat calls, so extra clicks after sending do nothing.
        _go.MouseLeftButtonUp += (_, e) => { e.Handled = true; Go(); };

        // insistent nudge: a soft ring around "Continue printing", lit in step with the stage's press
        _goRing = new Border { CornerRadius = new CornerRadius(16), Padding = new Thickness(4), Margin = new Thickness(-4),
            Background = Brushes.Transparent, Child = _go };

        var content = new StackPanel();
        content.Children.Add(titleRow);
        content.Children.Add(field);
        content.Children.Add(new TextBlock { Text = L10n.T("dup.line"), FontSize = 14, TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(59, 51, 64)), Margin = new Thickness(2, 6, 2, 14), TextWrapping = TextWrapping.Wrap });
        content.Children.Add(_goRing);
        content.Children.Add(new TextBlock { Text = L10n.T("dup.alt"), FontSize = 12.5, TextAlignment = TextAlignment.Center,
            Foreground = new SolidColorBrush(Palette.Muted), Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });

        var card = new Border { Width = 430, Background = Brushes.White, CornerRadius = new CornerRadius(18),
            Padding = new Thickness(18, 18, 18, 16), BorderBrush = Palette.Brush(Palette.Purple, 31), BorderThickness = new Thickness(1),
            Child = content };
        // The shadow lives on an opaque sibling behind the card, not on the card itself:
        // a ClearType drop shadow tints the panel's anti-aliased rendering.
        var back = new Border
        {
            CornerRadius = new CornerRadius(18), Background = Brushes.White,
            Effect = new DropShadowEffect { Color = Color.FromRgb(40, 8, 40), Opacity = 0.35, BlurRadius = 38, ShadowDepth = 10, Direction = 270 },
        };
        // The margins leave transparent room for the shadow's blur; the bottom margin is larger
        // because Direction 270 with ShadowDepth 10 pushes the shadow downward.
        var root = new Grid { Margin = new Thickness(28, 20, 28, 36) };
        // Added before the card in the same cell, so it draws behind it at the same size.
        root.Children.Add(back);
        root.Children.Add(card);
        Content = root;

        card.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws InvalidOperationException if the left button is no longer down;
                // that case is ignored.
                try { DragMove(); }
                catch (InvalidOperationException) { }
            }
        };
        KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) { Go(); e.Handled = true; } };
        // Block Alt+F4.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.System && e.SystemKey == Key.F4) e.Handled = true; };

        stage.Frame += t =>
        {
            // The dot toggles every 0.1 of t: t=0.25 floors to 2 (visible) and t=0.35 floors to 3
            // (hidden).
            _dot.Visibility = (int)Math.Floor(t * 10) % 2 == 0 ? Visibility.Visible : Visibility.Hidden;
            // A new brush is made each frame; the ring is lit only while Pressing(t) holds and
            // nothing has been sent yet.
            _goRing.Background = !_sent && DuplexStage.Pressing(t)
                ? Palette.Brush(Palette.Purple, 46)
                : Brushes.Transparent;
        };
    }

    private void Go()
    {
        if (_sent) return;
        _sent = true;
        // Feedback only; the window is not closed here once the job continues.
        _goText.Text = L10n.T("dup.going");
        // The paler fill stays, because the hover handlers check _sent; a null Cursor falls back
        // to the default arrow.
        _go.Background = new SolidColorBrush(Color.FromRgb(180, 138, 178));
        _go.Cursor = null;
        // BeginInvoke queues the close, so it runs after the current input handler returns instead
        // of inside it.
        if (!_app.Service.ContinueDuplex(JobId))
            Dispatcher.BeginInvoke(Dismiss);   // expired between prompt and click — just leave
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Solvomex.App.Controls;

/// <summary>
/// An on/off switch (a pill with a sliding white dot).
///
/// The mockup draws it as a control that CANNOT hold an optimistic state: the click
/// marks it busy (<see cref="Busy"/>) and only a confirmed result changes <see cref="IsOn"/>.
/// </summary>
public sealed class ToggleSwitch : Border
{
    private readonly Border _track;
    private readonly Ellipse _knob;
    private readonly TextBlock _word;
    private readonly TranslateTransform _shift = new();
    private bool _on, _busy;

    /// <summary>Raised when the user flips it; carries the state they asked for.</summary>
    public event Action<bool>? Toggled;

    public string OnText { get; set; } = "On";
    public string OffText { get; set; } = "Off";

    public ToggleSwitch()
    {
        Cursor = Cursors.Hand;
        Background = Brushes.Transparent;
        Focusable = true;

        _knob = new Ellipse
        {
            Width = 14, Height = 14, Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
            RenderTransform = _shift
        };
        _track = new Border
        {
            Width = 42, Height = 22, CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1.4),
            Child = _knob, VerticalAlignment = VerticalAlignment.Center
        };

        _word = new TextBlock
        {
            FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            MinWidth = 26,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.NoWrap
        };

        // The word first, the switch second, exactly as the mockup puts them.
        Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { _word, _track }
        };

        MouseLeftButtonUp += (_, e) => { e.Handled = true; Ask(); };
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Space or Key.Enter) { e.Handled = true; Ask(); }
        };

        Paint(animate: false);
    }

    /// <summary>Current state — what the printer says it is.</summary>
    public bool IsOn
    {
        get => _on;
        set
        {
            if (_on == value) { Paint(animate: false); return; }
            _on = value;
            Paint(animate: IsLoaded);
        }
    }

    /// <summary>True while a printer command is in flight; the switch does nothing then.</summary>
    public bool Busy
    {
        get => _busy;
        set
        {
            _busy = value;
            Opacity = value ? 0.55 : 1.0;
            Cursor = value ? Cursors.Wait : Cursors.Hand;
        }
    }

    private void Ask()
    {
        if (_busy) return;
        Toggled?.Invoke(!_on);                       // the caller decides, then reports back
    }

    private void Paint(bool animate)
    {
        _track.Background = _on ? Palette.Brush(Palette.Purple) : Brushes.White;
        _track.BorderBrush = _on ? Palette.Brush(Palette.Deep) : Palette.Brush(Color.FromRgb(138, 128, 140));
        _knob.Fill = _on ? Brushes.White : Palette.Brush(Color.FromRgb(107, 99, 109));

        _word.Text = _on ? OnText : OffText;
        _word.Foreground = Palette.Brush(_on ? Palette.Deep : Color.FromRgb(85, 85, 85));

        double x = _on ? 20 : 0;                     // the knob travels the track width
        if (animate)
            _shift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(x, TimeSpan.FromMilliseconds(140))
                { EasingFunction = new SineEase() });
        else
        {
            _shift.BeginAnimation(TranslateTransform.XProperty, null);
            _shift.X = x;
        }
    }

    /// <summary>Re-reads the text and colours from the palette, at the current state.</summary>
    public void Relabel() => Paint(animate: false);
}

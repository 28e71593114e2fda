using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Solvomex.Core.Service;

namespace Solvomex.App.Controls
{
    /// <summary>
    /// The one thing a person reads first: what the printer is doing right now, in
    /// plain words.
    /// </summary>
    public partial class StateBanner : UserControl
    {
        public StateBanner() { InitializeComponent(); Set(Severity.Info, "…", null); }

        public static Color AccentOf(Severity s) => s switch
        {
            Severity.Ok => Palette.Good,
            Severity.Attention => Palette.Busy,
            Severity.Error => Palette.Bad,
            _ => Palette.Info,
        };

        /// <summary>Colour the banner by severity and show the title, with the hint
        /// only when there is one.</summary>
        public void Set(Severity severity, string title, string? hint)
        {
            var accent = AccentOf(severity);
            Box.Background = new SolidColorBrush(Color.FromArgb(23, accent.R, accent.G, accent.B));
            Box.BorderBrush = new SolidColorBrush(Color.FromArgb(120, accent.R, accent.G, accent.B));
            Dot.Fill = new SolidColorBrush(accent);
            TitleText.Text = title;
            HintText.Text = hint ?? "";
            HintText.Visibility = string.IsNullOrEmpty(hint) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}

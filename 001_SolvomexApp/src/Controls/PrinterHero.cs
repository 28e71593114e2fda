using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Solvomex.App.Controls
{
    /// <summary>
    /// The at-a-glance printer hero: a front-view laser printer whose LED, halo and
    /// motion tell the operating state, with a small status badge.
    /// </summary>
    public partial class PrinterHero : UserControl
    {
        public PrinterHero()
        {
            InitializeComponent();
            Set(HeroMode.Ready, Palette.Good);
        }

        private HeroMode? _mode;
        private Color _accent;

        // Status badge glyph in a 16x16 viewBox, stroked by the badge.
        private const string GCheck = "M 3,8.5 L 6.5,12 L 13,4.5";
        private const string GDown = "M 8,2.5 L 8,12.5 M 3.8,8.4 L 8,12.6 L 12.2,8.4";
        private const string GLines = "M 3,4.5 L 13,4.5 M 3,8 L 13,8 M 3,11.5 L 9.5,11.5";
        private const string GClock = "M 8,2.4 A 5.6,5.6 0 1 1 7.99,2.4 M 8,5 L 8,8.3 L 10.4,9.7";
        private const string GBang = "M 8,3 L 8,9.4 M 8,12.8 L 8,12.9";
        private const string GCross = "M 4.6,4.6 L 11.4,11.4 M 11.4,4.6 L 4.6,11.4";
        private (bool, bool, bool, bool, bool, bool)? _links;

        private static readonly IEasingFunction Ease = new SineEase { EasingMode = EasingMode.EaseInOut };

        /// <summary>Switch the printer to a state, with its accent and the badge glyph.</summary>
        public void Set(HeroMode mode, Color accent)
        {
            if (_mode == mode && _accent == accent) return;
            _mode = mode;
            _accent = accent;

            // Start every pass from the resting shape so switching states never compounds.
            StopAll();

            Halo.Fill = HaloBrush(mode == HeroMode.Offline ? Palette.Gray : accent);

            // Offline reads as powered-off: dim the whole printer, stop all motion.
            Machine.Opacity = mode == HeroMode.Offline ? 0.45 : 1.0;

            // LED tracks the accent so it always matches the badge.
            var led = mode == HeroMode.Offline ? Color.FromRgb(184, 176, 188)
                     : mode == HeroMode.Ready ? Palette.Good : accent;
            Led.Fill = new SolidColorBrush(led);
            LedGlow.Fill = new RadialGradientBrush(
                Color.FromArgb(153, led.R, led.G, led.B), Color.FromArgb(0, led.R, led.G, led.B));
            LedGlow.Opacity = mode == HeroMode.Offline ? 0 : 0.6;

            // Badge uses the accent whole, so the colour is the signal at any size.
            BadgeDisc.Fill = new SolidColorBrush(mode == HeroMode.Offline ? Palette.Gray : accent);
            Glyph.Data = Geometry.Parse(mode switch
            {
                HeroMode.Ready => GCheck,
                HeroMode.Receiving => GDown,
                HeroMode.Printing => GLines,
                HeroMode.Waiting => GClock,
                HeroMode.Attention => GBang,
                HeroMode.Error => GBang,
                _ => GCross,
            });

            // State-specific motion, applied last.
            switch (mode)
            {
                case HeroMode.Ready:
                    Breathe(Halo, 0.55, 1.0, 2.6);
                    break;
                case HeroMode.Receiving:
                    Blink(Led, 0.35);
                    Breathe(Halo, 0.6, 1.0, 1.4);
                    break;
                case HeroMode.Printing:
                    Blink(Led, 0.6);
                    Breathe(Halo, 0.6, 1.0, 1.4);
                    break;
                case HeroMode.Waiting:
                    Breathe(Led, 0.35, 1.0, 1.2);
                    Breathe(Halo, 0.5, 0.9, 2.0);
                    break;
                case HeroMode.Attention:
                case HeroMode.Error:
                    Blink(Led, 0.5);
                    Blink(LedGlow, 0.5);
                    Breathe(Badge, 0.55, 1.0, 0.9);
                    break;
            }
        }

        private void StopAll()
        {
            foreach (UIElement e in new UIElement[] { Halo, Led, LedGlow, Badge, OutPaper })
                e.BeginAnimation(OpacityProperty, null);
            OutShift.BeginAnimation(TranslateTransform.YProperty, null);
            InShift.BeginAnimation(TranslateTransform.YProperty, null);
            Halo.Opacity = 1; Led.Opacity = 1; Badge.Opacity = 1;
            OutPaper.Opacity = 0;
            OutShift.Y = -34; InShift.Y = 0;
        }

        /// <summary>
        /// Show, on the hero, which links are up and which carry a job: the Wi-Fi waves,
        /// the cloud, and the USB cable.
        /// </summary>
        public void SetLinks(bool wifi, bool wifiFlow, bool usb, bool usbFlow,
                             bool cloud = false, bool cloudJob = false)
        {
            // Pulses re-run only when the state changes, because restarting a looping
            // animation every refresh would visibly jump.
            if (_links == (wifi, wifiFlow, usb, usbFlow, cloud, cloudJob)) return;
            _links = (wifi, wifiFlow, usb, usbFlow, cloud, cloudJob);

            // Inactive links are drawn in a muted grey.
            var idle = Color.FromRgb(184, 176, 188);
            var showCloud = cloud || cloudJob;       // show the cloud shape instead of the waves
            Cloud.Visibility  = showCloud ? Visibility.Visible : Visibility.Collapsed;
            Waves.Visibility  = showCloud ? Visibility.Collapsed : Visibility.Visible;
            Usb.Visibility    = cloud ? Visibility.Collapsed : Visibility.Visible;

            // Restart from resting opacity so switching link combinations never compounds
            // an old pulse.
            foreach (UIElement e in new UIElement[] { Wave0, Wave1, Wave2, Wave3, Usb, CloudArrow })
                e.BeginAnimation(OpacityProperty, null);
            Wave0.Opacity = Wave1.Opacity = Wave2.Opacity = Wave3.Opacity =
                CloudArrow.Opacity = 1.0;

            if (showCloud)
            {
                var brush = new SolidColorBrush(wifi ? Palette.Info : idle);
                CloudShape.Stroke = brush; CloudArrow.Stroke = brush;
                CloudShape.Fill = new SolidColorBrush(Color.FromArgb(22,
                    (wifi ? Palette.Info : idle).R, (wifi ? Palette.Info : idle).G,
                    (wifi ? Palette.Info : idle).B));
                Cloud.Opacity = wifi ? 1.0 : 0.4;
                if (wifi && wifiFlow) Blink(CloudArrow, 0.3);   // the arrow pumps through
                if (cloud) return;   // the cloud itself is the link; no cable chrome
            }
            else
            {
                var wb = new SolidColorBrush(wifi ? Palette.Info : idle);
                Wave0.Fill = wb;
                Wave1.Stroke = wb; Wave2.Stroke = wb; Wave3.Stroke = wb;
                Waves.Opacity = wifi ? 1.0 : 0.35;
                if (wifi && wifiFlow) { WavePulse(Wave0, 0.0); WavePulse(Wave1, 0.18); WavePulse(Wave2, 0.36); WavePulse(Wave3, 0.54); }
            }

            var ub = new SolidColorBrush(usb ? Palette.Deep : idle);
            UsbMark.Stroke = ub;
            UsbHead.Fill = ub; UsbDotL.Fill = ub; UsbSqR.Fill = ub; UsbBase.Fill = ub;
            Usb.Opacity = usb ? 1.0 : 0.35;
            if (usb && usbFlow) Blink(Usb, 0.3);
        }

        /// <summary>Name what each glyph means, so the hero can explain the device.</summary>
        public void SetLinkTips(string wifi, string usb, string cloud = null)
        {
            Waves.ToolTip = wifi;
            Cloud.ToolTip = cloud ?? wifi;
            Usb.ToolTip = usb;
        }

        private static Brush HaloBrush(Color c)
        {
            var b = new RadialGradientBrush();
            b.GradientStops.Add(new GradientStop(Color.FromArgb(56, c.R, c.G, c.B), 0));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(20, c.R, c.G, c.B), 0.6));
            b.GradientStops.Add(new GradientStop(Color.FromArgb(0, c.R, c.G, c.B), 1));
            return b;
        }

        // A smooth breathe: fade between `from` and `to` and back. Same ease both ways.
        private static void Breathe(UIElement e, double from, double to, double seconds)
        {
            e.BeginAnimation(OpacityProperty, new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = Ease,
            });
        }

        // A hard on/off blink, the eye reads this as activity.
        private static void Blink(UIElement e, double half)
        {
            var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(half * 2) };
            a.RepeatBehavior = RepeatBehavior.Forever;
            a.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            a.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.15, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(half))));
            e.BeginAnimation(OpacityProperty, a);
        }

        // One wave: fade up, fade down, then hold until the pass ends. The `offset` keeps
        // the waves from firing together, so a loop reads as a stream of data.
        private static void WavePulse(UIElement e, double offset)
        {
            const double span = 1.2;
            var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(span) };
            a.RepeatBehavior = RepeatBehavior.Forever;
            a.KeyFrames.Add(new LinearDoubleKeyFrame(0.2, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            a.KeyFrames.Add(new LinearDoubleKeyFrame(0.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(offset))));
            a.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(offset + 0.25))));
            a.KeyFrames.Add(new LinearDoubleKeyFrame(0.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(offset + 0.6))));
            a.KeyFrames.Add(new LinearDoubleKeyFrame(0.2, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(span))));
            e.BeginAnimation(OpacityProperty, a);
        }
    }
}

using System;
using System.Diagnostics;
using System.Windows.Media;
using Solvomex.Core.Service;

namespace Solvomex.App.Controls
{
    /// <summary>The paper on the hero follows the printer: one sheet fed in and sent out for each sheet
    /// the printer reports delivered (<see cref="PaperTrack"/>), a jammed sheet stuck half out.</summary>
    public partial class PrinterHero
    {
        private readonly PaperTrack _paper = new();
        private readonly Stopwatch _paperClock = Stopwatch.StartNew();
        private bool _paperTicking;

        /// <summary>Takes a reading of the printer's sheets and fault; the scene plays on between readings.</summary>
        public void SetPaper(PaperReading r)
        {
            _paper.Read(r, _paperClock.Elapsed.TotalSeconds);
            if (!_paperTicking) { _paperTicking = true; CompositionTarget.Rendering += OnPaperFrame; }
        }

        private void OnPaperFrame(object? sender, EventArgs e)
        {
            var s = _paper.At(_paperClock.Elapsed.TotalSeconds);
            // The feed nudges the machine down and back; the sheet slides out of the mouth, then fades.
            InShift.Y = s.Feed is { } f ? 5 * Math.Sin(Math.PI * f) : 0;
            if (s.Out is { } o)
            {
                double k = Math.Min(1, o / PaperTrack.ExitSeconds);
                OutShift.Y = -34 * (1 - k * k);
                OutPaper.Opacity = Math.Clamp((PaperTrack.OutSeconds - o) / 0.5, 0, 1);
            }
            else
            {
                OutShift.Y = s.Stuck ? -17 : -34;
                OutPaper.Opacity = s.Stuck ? 1 : 0;
            }
            // Nothing moving: stop asking for frames until the next reading.
            if (s.Feed is null && s.Out is null)
            {
                CompositionTarget.Rendering -= OnPaperFrame;
                _paperTicking = false;
            }
        }
    }
}

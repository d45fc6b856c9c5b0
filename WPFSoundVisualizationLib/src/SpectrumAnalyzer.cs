using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace WPFSoundVisualizationLib
{
    /// <summary>
    /// Draws the registered player's FFT data as bars, from low frequencies on the left to high
    /// ones on the right, while the player plays.
    /// </summary>
    public class SpectrumAnalyzer : Control
    {
        private ISpectrumPlayer soundPlayer;
        private readonly DispatcherTimer animationTimer;

        // 1024 magnitudes, as a 2048-point FFT gives.
        private readonly float[] fftData = new float[1024];
        private readonly double[] barHeights = new double[32];

        private const double minDecibels = -60;
        private const double barFallPerTick = 0.05;

        public SpectrumAnalyzer()
        {
            animationTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher);
            animationTimer.Interval = TimeSpan.FromMilliseconds(25);
            animationTimer.Tick += animationTimer_Tick;
        }

        public void RegisterSoundPlayer(ISpectrumPlayer soundPlayer)
        {
            this.soundPlayer = soundPlayer;
            if (soundPlayer != null)
            {
                animationTimer.Start();
            }
            else
            {
                animationTimer.Stop();
                Array.Clear(barHeights, 0, barHeights.Length);
                InvalidateVisual();
            }
        }

        private void animationTimer_Tick(object sender, EventArgs e)
        {
            bool hasData = soundPlayer != null && soundPlayer.IsPlaying && soundPlayer.GetFFTData(fftData);
            bool changed = false;
            for (int bar = 0; bar < barHeights.Length; bar++)
            {
                double height = 0;
                if (hasData)
                {
                    // The bars split the bins on a logarithmic scale, so each octave gets about
                    // as many bars: bar 0 holds bin 1 and the last bar ends before bin 1023.
                    int first = BarStartBin(bar);
                    int end = Math.Max(BarStartBin(bar + 1), first + 1);
                    float peak = 0;
                    for (int bin = first; bin < end; bin++)
                    {
                        peak = Math.Max(peak, fftData[bin]);
                    }
                    // Magnitudes are shown in decibels from minDecibels up to 0 dB.
                    if (peak > 0)
                    {
                        height = Math.Max(0, Math.Min(1, (20 * Math.Log10(peak) - minDecibels) / -minDecibels));
                    }
                }
                // A bar jumps up at once and falls back slowly, also after playback stops.
                double next = Math.Max(height, barHeights[bar] - barFallPerTick);
                next = Math.Max(next, 0);
                if (next != barHeights[bar])
                {
                    barHeights[bar] = next;
                    changed = true;
                }
            }
            if (changed)
            {
                InvalidateVisual();
            }
        }

        private int BarStartBin(int bar)
        {
            return Math.Min((int)Math.Round(Math.Pow(fftData.Length - 1, (double)bar / barHeights.Length)), fftData.Length - 1);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double width = RenderSize.Width;
            double height = RenderSize.Height;
            if (width <= 0 || height <= 0)
            {
                return;
            }
            if (Background != null)
            {
                dc.DrawRectangle(Background, null, new Rect(RenderSize));
            }
            // One pixel of each bar's slot is left empty as a gap.
            double slot = width / barHeights.Length;
            double barWidth = Math.Max(slot - 1, 1);
            for (int bar = 0; bar < barHeights.Length; bar++)
            {
                double barHeight = barHeights[bar] * height;
                if (barHeight > 0)
                {
                    dc.DrawRectangle(Foreground, null, new Rect(bar * slot, height - barHeight, barWidth, barHeight));
                }
            }
        }
    }
}

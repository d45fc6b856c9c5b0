using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WPFSoundVisualizationLib
{
    /// <summary>
    /// Shows the waveform of the registered player in a WaveformCanvas, with a time scale over it.
    /// </summary>
    public class WaveformTimeline : UserControl
    {
        public IWaveformPlayer soundPlayer;

        /// <summary>
        /// Raised after the waveform has been laid out again for a new size.
        /// </summary>
        public event EventHandler NotifyRenderSizeChanged;

        private readonly WaveformCanvas waveformCanvas = new WaveformCanvas();
        private readonly Canvas timelineCanvas = new Canvas();

        // Time steps the scale can use, in seconds; the first that leaves enough room between two
        // labels is taken.
        private static readonly double[] timeSteps = { 0.001, 0.002, 0.005, 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600 };
        private const double minTickSpacing = 80;
        private const double tickLength = 5;

        public WaveformTimeline()
        {
            timelineCanvas.IsHitTestVisible = false;
            Grid grid = new Grid();
            grid.Children.Add(waveformCanvas);
            grid.Children.Add(timelineCanvas);
            Content = grid;
        }

        public void RegisterSoundPlayer(IWaveformPlayer soundPlayer)
        {
            if (this.soundPlayer != null)
            {
                this.soundPlayer.PropertyChanged -= soundPlayer_PropertyChanged;
            }
            this.soundPlayer = soundPlayer;
            waveformCanvas.soundPlayer = soundPlayer;
            if (soundPlayer != null)
            {
                soundPlayer.PropertyChanged += soundPlayer_PropertyChanged;
            }
            UpdateWaveform();
            UpdateTimeline();
        }

        /// <summary>
        /// Empties the canvas until the player next reports new waveform data.
        /// </summary>
        public void ClearWaveForm()
        {
            waveformCanvas.plgTopList.Clear();
            waveformCanvas.plgBottomList.Clear();
            waveformCanvas.bFastGain = false;
            waveformCanvas.InvalidateVisual();
        }

        /// <summary>
        /// Draws the time scale again from the player's range and time code.
        /// </summary>
        public void UpdateTimeline()
        {
            timelineCanvas.Children.Clear();
            double width = ActualWidth;
            double height = ActualHeight;
            if (soundPlayer == null || width <= 0 || height <= 0)
            {
                return;
            }
            double duration = soundPlayer.EndTime - soundPlayer.StartTime;
            if (duration <= 0)
            {
                return;
            }

            double step = timeSteps[timeSteps.Length - 1];
            foreach (double s in timeSteps)
            {
                if (s / duration * width >= minTickSpacing)
                {
                    step = s;
                    break;
                }
            }

            // Ticks fall on whole steps of the shown time, which is the position plus the time
            // code. With a time code of 3600 s, a range of 0..10 s and a 2 s step the labels read
            // 1:00:00.000, 1:00:02.000 and so on.
            double first = soundPlayer.TimeCode + soundPlayer.StartTime;
            double last = soundPlayer.TimeCode + soundPlayer.EndTime;
            for (double t = Math.Ceiling(first / step) * step; t <= last; t += step)
            {
                double x = (t - first) / duration * width;
                Line tick = new Line { X1 = x, X2 = x, Y1 = height - tickLength, Y2 = height, Stroke = Foreground, StrokeThickness = 1 };
                timelineCanvas.Children.Add(tick);

                TimeSpan ts = TimeSpan.FromSeconds(Math.Round(t, 3));
                TextBlock label = new TextBlock { Text = ts.ToString(ts.TotalHours >= 1 ? @"h\:mm\:ss\.fff" : @"m\:ss\.fff"), Foreground = Foreground, FontSize = 9 };
                Canvas.SetLeft(label, x + 2);
                Canvas.SetTop(label, height - tickLength - 12);
                timelineCanvas.Children.Add(label);
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateWaveform();
            UpdateTimeline();
            NotifyRenderSizeChanged?.Invoke(this, EventArgs.Empty);
        }

        private void soundPlayer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The player may report from a worker thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => soundPlayer_PropertyChanged(sender, e)));
                return;
            }
            switch (e.PropertyName)
            {
                case "TimeCode":
                case "StartTime":
                case "EndTime":
                    UpdateTimeline();
                    break;
                case "ColorCenter":
                case "ColorMargin":
                case "ColorEnvelopPos":
                case "ColorEnvelopNeg":
                    SetCanvasColors();
                    waveformCanvas.InvalidateVisual();
                    break;
                default:
                    UpdateWaveform();
                    UpdateTimeline();
                    break;
            }
        }

        private void SetCanvasColors()
        {
            waveformCanvas._colorCenter = soundPlayer.ColorCenter;
            waveformCanvas._colorMargin = soundPlayer.ColorMargin;
            waveformCanvas._colorEnvelopPos = soundPlayer.ColorEnvelopPos;
            waveformCanvas._colorEnvelopNeg = soundPlayer.ColorEnvelopNeg;
        }

        /// <summary>
        /// Builds the envelope polygons of each channel from the player's data and hands them to
        /// the canvas, which paints them in fast gain mode.
        /// </summary>
        private void UpdateWaveform()
        {
            waveformCanvas.plgTopList.Clear();
            waveformCanvas.plgBottomList.Clear();
            waveformCanvas.bFastGain = false;

            if (soundPlayer != null)
            {
                SetCanvasColors();
                waveformCanvas.gain = soundPlayer.Gain;

                short[][] data = soundPlayer.WaveformData;
                int channels = soundPlayer.Channels;
                double width = ActualWidth;
                if (data != null && channels > 0 && width > 0 && ActualHeight > 0)
                {
                    // The same band height as the canvas uses for its gradients.
                    double channelDiv2 = ActualHeight / channels / 2;
                    double scale = channelDiv2 * soundPlayer.Gain / 32768.0;
                    for (int index = 0; index < Math.Min(channels, data.Length); index++)
                    {
                        short[] wave = data[index];
                        if (wave == null || wave.Length < 2)
                        {
                            continue;
                        }
                        double center = ((index * 2) + 1) * channelDiv2;
                        int count = wave.Length / 2;
                        double xStep = count > 1 ? width / (count - 1) : 0;

                        // The negative peaks hang below the centre line and go into plgTopList,
                        // whose gradient the canvas runs downward from the centre with the
                        // EnvelopNeg pen; the positive peaks rise above it into plgBottomList.
                        List<Point> negative = new List<Point>(count + 2);
                        List<Point> positive = new List<Point>(count + 2);
                        for (int i = 0; i < count; i++)
                        {
                            short a = wave[i * 2];
                            short b = wave[(i * 2) + 1];
                            double x = i * xStep;
                            negative.Add(new Point(x, center - (Math.Min(Math.Min(a, b), (short)0) * scale)));
                            positive.Add(new Point(x, center - (Math.Max(Math.Max(a, b), (short)0) * scale)));
                        }
                        // Closing along the centre line makes each envelope a filled area.
                        negative.Add(new Point((count - 1) * xStep, center));
                        negative.Add(new Point(0, center));
                        positive.Add(new Point((count - 1) * xStep, center));
                        positive.Add(new Point(0, center));

                        waveformCanvas.plgTopList.Add(new Polygon { Points = new PointCollection(negative) });
                        waveformCanvas.plgBottomList.Add(new Polygon { Points = new PointCollection(positive) });
                    }
                    waveformCanvas.bFastGain = waveformCanvas.plgTopList.Count > 0;
                }
            }
            waveformCanvas.InvalidateVisual();
        }
    }
}

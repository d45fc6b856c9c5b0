using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using WPFSoundVisualizationLib;

namespace ElveZo
{
    /// <summary>
    /// What waveformTimeline shows: the peaks MyWaveForm holds for the shown range, with
    /// MyWaveForm's colours. Each change is reported through PropertyChanged.
    /// </summary>
    public class WaveformEngine : IWaveformPlayer
    {
        private static WaveformEngine instance;

        public event PropertyChangedEventHandler PropertyChanged;

        private short[][] waveformData;
        private int channels;
        private long totalSampleCount;
        private double startTime, endTime, timeCode, gain = 1.0;
        private Color colorCenter = Colors.Green, colorMargin = Colors.LightBlue, colorEnvelopPos = Colors.White, colorEnvelopNeg = Colors.White;

        /// <summary>
        /// Set once the detailed (temporary) waveform of the current file has been built.
        /// </summary>
        public bool bFinishedCompWaveformTemp;

        /// <summary>
        /// Set to stop a waveform build that is running; the build reads it.
        /// </summary>
        public bool CancelAsync { get; set; }

        public static WaveformEngine Instance
        {
            get
            {
                if (instance == null)
                    instance = new WaveformEngine();
                return instance;
            }
        }

        public int Channels { get { return channels; } }
        public long TotalSampleCount { get { return totalSampleCount; } }
        public short[][] WaveformData { get { return waveformData; } }
        public double StartTime { get { return startTime; } }
        public double EndTime { get { return endTime; } }
        public double Gain { get { return gain; } }
        public Color ColorCenter { get { return colorCenter; } }
        public Color ColorMargin { get { return colorMargin; } }
        public Color ColorEnvelopPos { get { return colorEnvelopPos; } }
        public Color ColorEnvelopNeg { get { return colorEnvelopNeg; } }

        /// <summary>
        /// Offset in seconds added to the times of the timeline.
        /// </summary>
        public double TimeCode
        {
            get { return timeCode; }
            set
            {
                timeCode = value;
                NotifyPropertyChanged("TimeCode");
            }
        }

        /// <summary>
        /// Shows the peaks of samples frameStart to frameEnd (all channels counted), which are
        /// startSec to endSec of the file: one array per channel, two values per point. The file's
        /// sample count and height scale come from MyWaveForm.
        /// </summary>
        public void SetWaveformData(short[][] wave, long frameStart, long frameEnd, double startSec, double endSec)
        {
            waveformData = wave;
            channels = wave == null ? 0 : wave.Length;
            totalSampleCount = Math.Max(MyWaveForm.Instance.TotalSampleCount, frameEnd);
            gain = MyWaveForm.Instance.HeightScale;
            startTime = startSec;
            endTime = endSec;
            NotifyPropertyChanged("WaveformData");
        }

        /// <summary>
        /// "Normal" takes MyWaveForm's colours.
        /// </summary>
        public void SetColor(string scheme)
        {
            if (scheme != "Normal")
                throw new ArgumentException("Unknown waveform colour scheme " + scheme, "scheme");
            MyWaveForm form = MyWaveForm.Instance;
            colorCenter = form.ColorCenter;
            colorMargin = form.ColorMargin;
            colorEnvelopPos = form.ColorEnvelopPos;
            colorEnvelopNeg = form.ColorEnvelopNeg;
            NotifyPropertyChanged("ColorCenter");
            NotifyPropertyChanged("ColorMargin");
            NotifyPropertyChanged("ColorEnvelopPos");
            NotifyPropertyChanged("ColorEnvelopNeg");
        }

        /// <summary>
        /// True when a waveform drawing is cached at cachePath: a JSON cache (as
        /// WaveFormSaveToJSONFile writes it) when json is set, else any non-empty cache file.
        /// </summary>
        public bool checkCacheDrawing(string cachePath, bool json)
        {
            if (string.IsNullOrEmpty(cachePath) || !File.Exists(cachePath) || new FileInfo(cachePath).Length == 0)
                return false;
            if (!json)
                return true;
            using (StreamReader reader = new StreamReader(cachePath))
            {
                int c;
                while ((c = reader.Read()) != -1 && char.IsWhiteSpace((char)c))
                {
                }
                return c == '{';
            }
        }

        private void NotifyPropertyChanged(string info)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(info));
        }
    }
}

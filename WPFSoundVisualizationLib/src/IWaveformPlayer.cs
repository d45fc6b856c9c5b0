using System.ComponentModel;

namespace WPFSoundVisualizationLib
{
    /// <summary>
    /// The source of the waveform that a WaveformTimeline shows. PropertyChanged names the member
    /// that changed (WaveformData, Gain, TimeCode, StartTime, EndTime or a colour); an empty name
    /// means all of them. The timeline then draws again what depends on it.
    /// </summary>
    public interface IWaveformPlayer : INotifyPropertyChanged
    {
        /// <summary>
        /// Number of channels; each one gets an equal horizontal band.
        /// </summary>
        int Channels { get; }

        /// <summary>
        /// Sample count (all channels) of the whole file. A marker range of 0 to 0 means 0 to this.
        /// </summary>
        long TotalSampleCount { get; }

        /// <summary>
        /// One array per channel, two values per point (the peaks of that point), or null when
        /// there is nothing to show.
        /// </summary>
        short[][] WaveformData { get; }

        /// <summary>
        /// Start and end of the shown range in seconds.
        /// </summary>
        double StartTime { get; }
        double EndTime { get; }

        /// <summary>
        /// Offset in seconds added to the times of the timeline.
        /// </summary>
        double TimeCode { get; }

        /// <summary>
        /// Height scale of the envelope: 1.0 lets a full-scale peak reach the edge of its band.
        /// </summary>
        double Gain { get; }

        System.Windows.Media.Color ColorCenter { get; }
        System.Windows.Media.Color ColorMargin { get; }
        System.Windows.Media.Color ColorEnvelopPos { get; }
        System.Windows.Media.Color ColorEnvelopNeg { get; }
    }
}

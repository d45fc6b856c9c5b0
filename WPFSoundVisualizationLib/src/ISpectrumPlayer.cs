namespace WPFSoundVisualizationLib
{
    /// <summary>
    /// The source of the FFT data that a SpectrumAnalyzer draws.
    /// </summary>
    public interface ISpectrumPlayer
    {
        bool IsPlaying { get; }

        /// <summary>
        /// Fills the buffer with the FFT magnitudes (0..1) of what is playing now, from the lowest
        /// frequency up. Returns false when there is no data.
        /// </summary>
        bool GetFFTData(float[] fftDataBuffer);
    }
}

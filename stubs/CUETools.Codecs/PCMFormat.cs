// Stand-in for the PCM format object of the CUETools codec library (CUETools.Codecs): the sample
// format a WAVReader reports and a FLAC writer takes over.
namespace CUETools.Codecs
{
    public class PCMFormat
    {
        internal PCMFormat(int bitsPerSample, int channelCount, int sampleRate)
        {
            BitsPerSample = bitsPerSample;
            ChannelCount = channelCount;
            SampleRate = sampleRate;
        }

        internal int BitsPerSample { get; }
        internal int ChannelCount { get; }
        internal int SampleRate { get; }
    }
}

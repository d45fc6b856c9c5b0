// Stand-in for AudioBuffer of the CUETools codec library (CUETools.Codecs): a block of PCM samples
// (one int per sample and channel) that a WAVReader fills and a FLAC writer consumes.
namespace CUETools.Codecs
{
    public class AudioBuffer
    {
        public AudioBuffer(WAVReader source, int size)
        {
            PCM = source.PCM;
            Size = size;
            Samples = new int[size, PCM.ChannelCount];
        }

        internal PCMFormat PCM { get; }
        /// <summary>Capacity in sample frames.</summary>
        internal int Size { get; }
        /// <summary>Samples[frame, channel].</summary>
        internal int[,] Samples { get; }
        /// <summary>Sample frames currently held.</summary>
        internal int Length { get; set; }
    }
}

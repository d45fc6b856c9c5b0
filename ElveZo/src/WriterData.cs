using System;

namespace ElveZo
{
    /// <summary>
    /// Holds the settings for converting one audio file; every property is set once in the
    /// constructor and only a subclass can change it afterwards.
    /// </summary>
    public class WriterData
    {
        public string SourcePath { get; protected set; }
        public string OutputPath { get; protected set; }

        /// <summary>
        /// Stream0 to Stream9 copy the first ten entries of the streams array in order; entries
        /// past the tenth are ignored.
        /// </summary>
        public int Stream0 { get; protected set; }
        public int Stream1 { get; protected set; }
        public int Stream2 { get; protected set; }
        public int Stream3 { get; protected set; }
        public int Stream4 { get; protected set; }
        public int Stream5 { get; protected set; }
        public int Stream6 { get; protected set; }
        public int Stream7 { get; protected set; }
        public int Stream8 { get; protected set; }
        public int Stream9 { get; protected set; }

        public int MixStream { get; protected set; }

        public int ChannelCount { get; protected set; }
        public int SampleRate { get; protected set; }
        public int Quality { get; protected set; }
        public int BitDepth { get; protected set; }
        public bool Downmix { get; protected set; }
        public bool IsReverse { get; protected set; }
        /// <summary>
        /// Always set to Wav.
        /// </summary>
        public SaveFormat SaveFormat { get { return SaveFormat.Wav; } }
        public bool Overwrite { get; protected set; }
        public SelectedRow currentProcessedItem { get; protected set; }

        /// <summary>
        /// StartByte and EndByte are -1 when no trim range was given to the constructor.
        /// </summary>
        public long StartByte { get; protected set; }
        public long EndByte { get; protected set; }

        public bool BypassSRC { get; protected set; }
        public bool BypassCopy { get; protected set; }

        /// <summary>
        /// Initilize the class full of data for the conversion.
        /// </summary>
        /// <param name="sourcePath">The source audio file.</param>
        /// <param name="outputPath">The folder path to write to.</param>
        /// <param name="streams">Int array of streams contained in the source file.</param>
        /// <param name="mixStream">Stream to be rendered, if applicable.</param>
        /// <param name="channelCount">Target Channel Count.</param>
        /// <param name="sampleRate">The Sample Rate.</param>
        /// <param name="quality">Converter Quality</param>
        /// <param name="downmix">Downmix</param>
        /// <param name="bitdepth">The Audio Bit Depth.</param>
        /// <param name="overwrite">Whether or not to overwrite the file.</param>
        /// <param name="item">The device information (optional)</param>
        /// <param name="startByte">The start byte to trim the audio file.</param>
        /// <param name="endByte">The end byte to trim the audio file.</param>
        public WriterData(string sourcePath, string outputPath, int[] streams, int mixStream, int channelCount, int sampleRate, int quality, bool downmix, int bitdepth, bool overwrite, SelectedRow item, bool bypassSRC, bool bypassCopy,
            long startByte = -1, long endByte = -1)
        {
            OutputPath = outputPath;
            SourcePath = sourcePath;
            // The streams array must hold at least ten entries, or this block throws
            // IndexOutOfRangeException; a null array throws NullReferenceException here.
            Stream0 = streams[0];
            Stream1 = streams[1];
            Stream2 = streams[2];
            Stream3 = streams[3];
            Stream4 = streams[4];
            Stream5 = streams[5];
            Stream6 = streams[6];
            Stream7 = streams[7];
            Stream8 = streams[8];
            Stream9 = streams[9];
            MixStream = mixStream;
            ChannelCount = channelCount;
            SampleRate = sampleRate;
            Quality = quality;
            Downmix = downmix;
            BitDepth = bitdepth;
            Overwrite = overwrite;
            // The item is stored as passed, so a null item leaves currentProcessedItem null.
            currentProcessedItem = item;
            StartByte = startByte;
            EndByte = endByte;
            BypassSRC = bypassSRC;
            BypassCopy = bypassCopy;
        }
    }
}

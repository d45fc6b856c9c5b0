// Stand-in for Bass.Net's encoder classes in Un4seen.Bass.Misc. EncoderWAV writes a WAV file of all
// data read from its channel after Start; the MP3 (LAME) and AAC (FAAC) encoders need outside encoder
// programs that are not here, so EncoderExists is false for them and Start fails.
using System;
using Un4seen.Bass.AddOn.Enc;

namespace Un4seen.Bass.Misc
{
    public interface IBaseEncoder
    {
        string InputFile { get; set; }
        string OutputFile { get; set; }
        bool EncoderExists { get; }
        bool Start(ENCODEPROC proc, IntPtr user, bool paused);
        bool Stop();
    }

    public abstract class BaseEncoder : IBaseEncoder
    {
        private readonly int channel;
        private WavSink sink;

        internal BaseEncoder(int channel)
        {
            this.channel = channel;
        }

        public string InputFile { get; set; }
        public string OutputFile { get; set; }
        public abstract bool EncoderExists { get; }

        /// <summary>Bits per sample of the WAV written (0 = the channel's own).</summary>
        internal virtual int Bits { get { return 0; } }

        public bool Start(ENCODEPROC proc, IntPtr user, bool paused)
        {
            lock (Engine.Sync)
            {
                var source = Engine.Channel(channel);
                if (source == null || sink != null)
                    return false;
                if (!EncoderExists || string.IsNullOrEmpty(OutputFile))
                    return Engine.Fail(BASSError.BASS_ERROR_NOTAVAIL);
                try
                {
                    sink = new WavSink(source, OutputFile, Bits);
                }
                catch (Exception)
                {
                    return Engine.Fail(BASSError.BASS_ERROR_FILEOPEN);
                }
                return Engine.Ok();
            }
        }

        public bool Stop()
        {
            lock (Engine.Sync)
            {
                if (sink == null)
                    return false;
                sink.Close();
                sink = null;
                return Engine.Ok();
            }
        }
    }

    public sealed class EncoderWAV : BaseEncoder
    {
        public EncoderWAV(int channel) : base(channel)
        {
        }

        /// <summary>16 or 24 write PCM, 32 writes float; 0 keeps the channel's format.</summary>
        public int WAV_BitsPerSample { get; set; }

        public override bool EncoderExists { get { return true; } }

        internal override int Bits { get { return WAV_BitsPerSample; } }
    }

    public sealed class EncoderLAME : BaseEncoder
    {
        public EncoderLAME(int channel) : base(channel)
        {
        }

        public int LAME_Bitrate { get; set; }
        public LAMEMode LAME_Mode { get; set; }
        public LAMEQuality LAME_Quality { get; set; }

        public override bool EncoderExists { get { return false; } }

        public enum LAMEMode
        {
            Default,
        }

        public enum LAMEQuality
        {
            Quality,
        }
    }

    public sealed class EncoderFAAC : BaseEncoder
    {
        public EncoderFAAC(int channel) : base(channel)
        {
        }

        public override bool EncoderExists { get { return false; } }
    }
}

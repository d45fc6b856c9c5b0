// Stand-in for Bass.Net's core namespace Un4seen.Bass (class Bass and its types), holding only what
// ElveZo calls. The output device is a plain stand-in: no sound card here, nothing is heard, and a
// playing channel moves on by the wall clock. File streams, lengths, positions, channel info, sample
// and FFT data do real work (see Engine.cs).
using System;
using System.Threading;

namespace Un4seen.Bass
{
    public static class Bass
    {
        public const int BASSVERSION = 0x204;

        private static bool initialised;

        public static int BASS_GetVersion()
        {
            return BASSVERSION << 16;
        }

        public static BASSError BASS_ErrorGetCode()
        {
            return Engine.Error;
        }

        /// <summary>Starts the (silent) output device; false with BASS_ERROR_ALREADY when it runs already.</summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            lock (Engine.Sync)
            {
                if (initialised)
                    return Engine.Fail(BASSError.BASS_ERROR_ALREADY);
                initialised = true;
                return Engine.Ok();
            }
        }

        /// <summary>Device 0 is "No sound", device 1 the silent output the WASAPI list names.</summary>
        public static bool BASS_GetDeviceInfo(int device, BASS_DEVICEINFO info)
        {
            if (device < 0 || device > 1)
                return Engine.Fail(BASSError.BASS_ERROR_DEVICE);
            info.name = device == 0 ? "No sound" : "Silent output";
            info.IsEnabled = true;
            info.IsDefault = device == 1;
            return Engine.Ok();
        }

        public static bool BASS_Free()
        {
            lock (Engine.Sync)
            {
                initialised = false;
                return Engine.Ok();
            }
        }

        public static bool BASS_Stop()
        {
            return Engine.Ok();
        }

        public static bool BASS_SetConfig(BASSConfig option, int newvalue)
        {
            return Engine.Ok();
        }

        public static bool BASS_PluginFree(int handle)
        {
            return Engine.Ok();
        }

        /// <summary>Opens a WAV or AIFF file (offset and length are not used: the whole file is read).</summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            lock (Engine.Sync)
            {
                var channel = FileChannel.Open(file, flags);
                return channel == null ? 0 : Engine.Register(channel);
            }
        }

        /// <summary>There is no network stream here: always 0 with BASS_ERROR_FILEOPEN.</summary>
        public static int BASS_StreamCreateURL(string url, int offset, BASSFlag flags, DOWNLOADPROC proc, IntPtr user)
        {
            Engine.Fail(BASSError.BASS_ERROR_FILEOPEN);
            return 0;
        }

        public static bool BASS_StreamFree(int handle)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                return channel != null && Engine.Free(channel);
            }
        }

        /// <summary>For a file the whole file counts as downloaded.</summary>
        public static long BASS_StreamGetFilePosition(int handle, BASSStreamFilePosition mode)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return -1;
                if (channel.FileSize < 0)
                {
                    Engine.Fail(BASSError.BASS_ERROR_NOTAVAIL);
                    return -1;
                }
                Engine.Ok();
                return channel.FileSize;
            }
        }

        public static bool BASS_ChannelGetInfo(int handle, BASS_CHANNELINFO info)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return false;
                var read = channel.Info();
                info.chans = read.chans;
                info.freq = read.freq;
                info.ctype = read.ctype;
                info.origres = read.origres;
                return Engine.Ok();
            }
        }

        public static BASS_CHANNELINFO BASS_ChannelGetInfo(int handle)
        {
            var info = new BASS_CHANNELINFO();
            return BASS_ChannelGetInfo(handle, info) ? info : null;
        }

        public static long BASS_ChannelGetLength(int handle)
        {
            return BASS_ChannelGetLength(handle, BASSMode.BASS_POS_BYTE);
        }

        /// <summary>Length in bytes of decoded data; -1 for a mixer, which has no end.</summary>
        public static long BASS_ChannelGetLength(int handle, BASSMode mode)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return -1;
                if (channel.Length < 0)
                {
                    Engine.Fail(BASSError.BASS_ERROR_NOTAVAIL);
                    return -1;
                }
                Engine.Ok();
                return channel.Length * channel.BytesPerFrame;
            }
        }

        public static long BASS_ChannelGetPosition(int handle)
        {
            return BASS_ChannelGetPosition(handle, BASSMode.BASS_POS_BYTE);
        }

        public static long BASS_ChannelGetPosition(int handle, BASSMode mode)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return -1;
                Engine.Ok();
                return channel.Position * channel.BytesPerFrame;
            }
        }

        /// <summary>Moves to the byte position (rounded down to a whole frame) and undoes a stop.</summary>
        public static bool BASS_ChannelSetPosition(int handle, long pos, BASSMode mode)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return false;
                if (pos < 0 || (channel.Length >= 0 && pos / channel.BytesPerFrame > channel.Length))
                    return Engine.Fail(BASSError.BASS_ERROR_POSITION);
                channel.Seek(pos / channel.BytesPerFrame);
                channel.Stopped = false;
                if (channel.Mixer != null)
                    channel.Mixer.Input(channel).Reset();
                return Engine.Ok();
            }
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long pos)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return -1;
                Engine.Ok();
                return (double)pos / channel.BytesPerFrame / channel.Freq;
            }
        }

        public static int BASS_ChannelGetData(int handle, byte[] buffer, int length)
        {
            return GetData(handle, buffer, length);
        }

        /// <summary>As with byte[], length counts bytes of the channel's own sample format.</summary>
        public static int BASS_ChannelGetData(int handle, float[] buffer, int length)
        {
            return GetData(handle, buffer, length);
        }

        /// <summary>With a BASS_DATA_FFT flag as length, float magnitudes of the samples at the position.</summary>
        private static int GetData(int handle, Array buffer, int length)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel != null && length < 0 && buffer is float[])
                    return channel.GetFft((float[])buffer, length);
                return channel == null ? -1 : channel.GetData(buffer, length);
            }
        }

        /// <summary>A decoding channel is active until its end is reached or it is stopped; another
        /// one while it plays (or is paused).</summary>
        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null || channel.Stopped || channel.Ended || !channel.Decode && !channel.Playing && !channel.Paused)
                    return BASSActive.BASS_ACTIVE_STOPPED;
                Engine.Ok();
                return channel.Paused ? BASSActive.BASS_ACTIVE_PAUSED : BASSActive.BASS_ACTIVE_PLAYING;
            }
        }

        /// <summary>Plays a channel that is not decoding on the (silent) device.</summary>
        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return false;
                if (channel.Decode)
                    return Engine.Fail(BASSError.BASS_ERROR_DECODE);
                channel.Play(restart);
                return Engine.Ok();
            }
        }

        public static bool BASS_ChannelPause(int handle)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return false;
                if (channel.Decode)
                    return Engine.Fail(BASSError.BASS_ERROR_DECODE);
                if (!channel.Playing)
                    return Engine.Fail(BASSError.BASS_ERROR_NOPLAY);
                channel.Playing = false;
                channel.Paused = true;
                return Engine.Ok();
            }
        }

        public static bool BASS_ChannelStop(int handle)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return false;
                channel.Stopped = true;
                channel.Playing = channel.Paused = false;
                return Engine.Ok();
            }
        }

        /// <summary>VOL scales the channel in a mixer, FREQ sets the rate a mixer takes it at (0 = its own);
        /// the tempo and pan attributes are kept only.</summary>
        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return false;
                if (attrib == BASSAttribute.BASS_ATTRIB_VOL)
                    channel.Volume = value;
                else if (attrib == BASSAttribute.BASS_ATTRIB_FREQ)
                    channel.FreqAttribute = value;
                return Engine.Ok();
            }
        }
    }

    public sealed class BASS_CHANNELINFO
    {
        public int freq;
        public int chans;
        public BASSChannelType ctype;
        public int origres;
    }

    public sealed class BASS_DEVICEINFO
    {
        public string name;
        public bool IsEnabled { get; internal set; }
        public bool IsDefault { get; internal set; }
    }

    public delegate void DOWNLOADPROC(IntPtr buffer, int length, IntPtr user);

    public static class BassNet
    {
        /// <summary>Nothing to register with in this stand-in.</summary>
        public static void Registration(string email, string registrationKey)
        {
        }
    }

    public static class Utils
    {
        /// <summary>Formats seconds by a pattern of two-letter fields: HH hours, MM minutes, SS seconds,
        /// FF hundredths (e.g. "HHMMSSFF" gives 01:00:02.00). The first field takes what is above it.</summary>
        public static string FixTimespan(double seconds, string format)
        {
            long hundredths = (long)Math.Round(Math.Max(0, seconds) * 100);
            string result = "";
            bool first = true;
            for (int i = 0; i + 1 < format.Length; i += 2)
            {
                long value;
                string field = format.Substring(i, 2).ToUpperInvariant();
                if (field == "HH")
                    value = hundredths / 360000;
                else if (field == "MM")
                    value = first ? hundredths / 6000 : hundredths / 6000 % 60;
                else if (field == "SS")
                    value = first ? hundredths / 100 : hundredths / 100 % 60;
                else if (field == "FF")
                    value = hundredths % 100;
                else
                    throw new ArgumentException("Unknown field " + field, "format");
                result += (first ? "" : field == "FF" ? "." : ":") + value.ToString("00");
                first = false;
            }
            return result;
        }
    }

    /// <summary>Raises Tick every interval milliseconds once started, on the starting thread's
    /// synchronization context when it has one (the UI thread), else on a pool thread.</summary>
    public sealed class BASSTimer
    {
        private readonly int interval;
        private Timer timer;

        public event EventHandler Tick;

        public BASSTimer(int interval)
        {
            this.interval = interval;
        }

        public void Start()
        {
            var context = SynchronizationContext.Current;
            timer = new Timer(_ =>
            {
                if (context != null)
                    context.Post(__ => OnTick(), null);
                else
                    OnTick();
            }, null, interval, interval);
        }

        private void OnTick()
        {
            var tick = Tick;
            if (tick != null)
                tick(this, EventArgs.Empty);
        }
    }

    [Flags]
    public enum BASSFlag
    {
        BASS_SAMPLE_FLOAT = 0x100,
        BASS_FX_FREESOURCE = 0x10000,
        BASS_STREAM_PRESCAN = 0x20000,
        BASS_MIXER_MATRIX = 0x40000,
        BASS_STREAM_DECODE = 0x200000,
        BASS_MIXER_NORAMPIN = 0x800000,
        // The speaker a mixer puts the channel on: output channel (value >> 24) - 1.
        BASS_SPEAKER_FRONTLEFT = 0x1000000,
        BASS_SPEAKER_FRONTRIGHT = 0x2000000,
        BASS_SPEAKER_CENTER = 0x3000000,
        BASS_SPEAKER_LFE = 0x4000000,
        BASS_SPEAKER_REARLEFT = 0x5000000,
        BASS_SPEAKER_REARRIGHT = 0x6000000,
    }

    public enum BASSChannelType
    {
        BASS_CTYPE_STREAM = 1,
        BASS_CTYPE_STREAM_WAV_PCM,
        BASS_CTYPE_STREAM_WAV_FLOAT,
        BASS_CTYPE_STREAM_AIFF,
    }

    public enum BASSAttribute
    {
        BASS_ATTRIB_FREQ = 1,
        BASS_ATTRIB_VOL,
        BASS_ATTRIB_TEMPO,
        BASS_ATTRIB_TEMPO_PITCH,
        BASS_ATTRIB_PAN,
    }

    public enum BASSConfig
    {
        BASS_CONFIG_SRC = 1,
        BASS_CONFIG_FLOATDSP,
    }

    public enum BASSMode
    {
        BASS_POS_BYTE = 0,
        BASS_POS_BYTES = BASS_POS_BYTE,
    }

    public enum BASSInit
    {
        BASS_DEVICE_DEFAULT = 0,
    }

    public enum BASSActive
    {
        BASS_ACTIVE_STOPPED = 0,
        BASS_ACTIVE_PLAYING = 1,
        BASS_ACTIVE_PAUSED = 3,
    }

    public enum BASSData
    {
        BASS_DATA_FFT256 = -2147483648,
        BASS_DATA_FFT512,
        BASS_DATA_FFT1024,
        BASS_DATA_FFT2048,
        BASS_DATA_FFT4096,
        BASS_DATA_FFT8192,
        BASS_DATA_FFT16384,
        BASS_DATA_FFT32768,
    }

    public enum BASSStreamFilePosition
    {
        BASS_FILEPOS_DOWNLOAD = 1,
    }

    public enum BASSError
    {
        BASS_OK = 0,
        BASS_ERROR_FILEOPEN,
        BASS_ERROR_HANDLE,
        BASS_ERROR_FILEFORM,
        BASS_ERROR_POSITION,
        BASS_ERROR_ALREADY,
        BASS_ERROR_ILLPARAM,
        BASS_ERROR_NOTAVAIL,
        BASS_ERROR_ENDED,
        BASS_ERROR_DEVICE,
        BASS_ERROR_NOPLAY,
        BASS_ERROR_DECODE,
    }
}

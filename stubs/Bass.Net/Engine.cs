// Stand-in for the native BASS engine behind Bass.Net (bass, bassmix, bass_fx, bassenc): the table of
// channel handles and the channels themselves. File streams decode WAV and AIFF through NAudio.Core;
// tempo streams pass their source through; reverse streams read their source backwards; mixers mix
// their sources (matrix, speaker flags, volume, linear resampling); encoders write what is read.
// Decoded data is 16-bit PCM, or 32-bit float with BASS_SAMPLE_FLOAT. There is no sound card here, so
// nothing is ever heard: a playing (non-decoding) channel is read as the wall clock runs, as a device
// would pull it, and what it played last gives BASS_DATA_FFT.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using NAudio.Wave;

namespace Un4seen.Bass
{
    internal static class Engine
    {
        internal static readonly object Sync = new object();
        private static readonly Dictionary<int, object> handles = new Dictionary<int, object>();
        private static int nextHandle;

        [ThreadStatic]
        private static BASSError lastError;

        internal static BASSError Error { get { return lastError; } }

        internal static bool Ok() { lastError = BASSError.BASS_OK; return true; }

        internal static bool Fail(BASSError error) { lastError = error; return false; }

        internal static int Add(object item)
        {
            int handle = ++nextHandle;
            handles[handle] = item;
            return handle;
        }

        internal static void Remove(int handle) { handles.Remove(handle); }

        internal static T Get<T>(int handle) where T : class
        {
            object item;
            handles.TryGetValue(handle, out item);
            T result = item as T;
            if (result == null)
                Fail(BASSError.BASS_ERROR_HANDLE);
            return result;
        }

        /// <summary>Every playing channel is brought up to the wall clock first.</summary>
        internal static Channel Channel(int handle)
        {
            foreach (var item in handles.Values)
            {
                var channel = item as Channel;
                if (channel != null)
                    channel.Advance();
            }
            return Get<Channel>(handle);
        }

        internal static int Register(Channel channel)
        {
            channel.Handle = Add(channel);
            Ok();
            return channel.Handle;
        }

        internal static bool Free(Channel channel)
        {
            Remove(channel.Handle);
            if (channel.Mixer != null)
                channel.Mixer.Inputs.RemoveAll(i => i.Source == channel);
            var mixer = channel as MixerChannel;
            if (mixer != null)
            {
                foreach (var input in mixer.Inputs)
                    input.Source.Mixer = null;
                mixer.Inputs.Clear();
            }
            foreach (var sink in channel.Sinks.ToArray())
                sink.Close();
            if (channel.FreeSource != null && handles.ContainsKey(channel.FreeSource.Handle))
                Free(channel.FreeSource);
            channel.Dispose();
            return Ok();
        }
    }

    /// <summary>A decoded channel. Data moves as interleaved float frames inside the engine.</summary>
    internal abstract class Channel : IDisposable
    {
        internal int Handle;
        internal int Freq, Chans, OrigRes;
        internal bool Float;
        internal BASSChannelType CType = BASSChannelType.BASS_CTYPE_STREAM;
        internal bool Stopped, Decode, Playing, Paused;
        internal Channel FreeSource;
        internal float Volume = 1f, FreqAttribute;
        internal float[,] Matrix;
        internal MixerChannel Mixer;
        internal readonly List<WavSink> Sinks = new List<WavSink>();
        /// <summary>A ring of the last frames the (silent) device took from a playing channel.</summary>
        private float[] played;
        private int playedNext, playedCount;
        private long playedAt;
        private const int PlayedFrames = 32768;

        internal int BytesPerFrame { get { return Chans * (Float ? 4 : 2); } }

        /// <summary>Length in frames, or -1 when the channel has no end.</summary>
        internal abstract long Length { get; }
        internal abstract long Position { get; }
        internal abstract void Seek(long frame);
        /// <summary>Reads up to <paramref name="frames"/> frames; 0 at the end.</summary>
        internal abstract int Read(float[] buffer, int frames);
        internal virtual long FileSize { get { return -1; } }
        public virtual void Dispose() { }

        internal bool Ended { get { return Length >= 0 && Position >= Length; } }

        /// <summary>BASS_ChannelPlay: from the start with restart, else from where it was.</summary>
        internal void Play(bool restart)
        {
            if (restart)
            {
                Seek(0);
                playedCount = 0;
            }
            Playing = true;
            Paused = Stopped = false;
            playedAt = Stopwatch.GetTimestamp();
        }

        /// <summary>Reads from a playing channel the frames the wall clock ran since the last read, as
        /// the device does; a channel that reaches its end stops.</summary>
        internal void Advance()
        {
            if (!Playing)
                return;
            long frames = (Stopwatch.GetTimestamp() - playedAt) * Freq / Stopwatch.Frequency;
            playedAt += frames * Stopwatch.Frequency / Freq;
            var block = new float[4096 * Chans];
            while (frames > 0)
            {
                int n = Read(block, (int)Math.Min(frames, 4096));
                if (n == 0)
                {
                    Playing = false;
                    break;
                }
                frames -= n;
                if (frames >= PlayedFrames)
                    continue;
                if (played == null)
                    played = new float[PlayedFrames * Chans];
                for (int f = 0; f < n; f++, playedNext = (playedNext + 1) % PlayedFrames)
                    Array.Copy(block, f * Chans, played, playedNext * Chans, Chans);
                playedCount = Math.Min(PlayedFrames, playedCount + n);
            }
        }

        /// <summary>BASS_DATA_FFT256 to FFT32768 (flags & 7 gives the size 256 &lt;&lt; n): size / 2
        /// magnitudes (0..1, lowest frequency first) of the Hann-windowed channels mixed to mono. A
        /// playing or paused channel gives those of the frames at its position, the last it played
        /// (nothing is read); a decoding channel reads the frames, as BASS does.</summary>
        internal int GetFft(float[] target, int flags)
        {
            int size = 256 << (flags & 7);
            var frames = new float[size * Chans];
            int count;
            if (!Decode)
            {
                if (!Playing && !Paused)
                {
                    Engine.Fail(BASSError.BASS_ERROR_NOPLAY);
                    return -1;
                }
                count = Math.Min(size, playedCount);
                for (int f = 0; f < count; f++)
                    Array.Copy(played, (playedNext - count + f + PlayedFrames) % PlayedFrames * Chans, frames, f * Chans, Chans);
            }
            else
            {
                if (Stopped || Ended)
                {
                    Engine.Fail(BASSError.BASS_ERROR_ENDED);
                    return -1;
                }
                count = Read(frames, size);
            }
            double[] re = new double[size];
            double[] im = new double[size];
            for (int f = 0; f < count; f++)
            {
                double sum = 0;
                for (int c = 0; c < Chans; c++)
                    sum += frames[f * Chans + c];
                re[f] = sum / Chans * (0.5 - 0.5 * Math.Cos(2 * Math.PI * f / (size - 1)));
            }
            Fft(re, im);
            // A full-scale sine through the Hann window peaks at size / 4.
            for (int k = 0; k < Math.Min(size / 2, target.Length); k++)
                target[k] = (float)Math.Min(1.0, Math.Sqrt(re[k] * re[k] + im[k] * im[k]) * 4 / size);
            Engine.Ok();
            return size * BytesPerFrame;
        }

        /// <summary>In-place radix-2 FFT; the length is a power of two.</summary>
        private static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                    j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = -2 * Math.PI / len;
                for (int i = 0; i < n; i += len)
                {
                    for (int k = 0; k < len / 2; k++)
                    {
                        double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
                        int a = i + k, b = i + k + len / 2;
                        double xr = re[b] * wr - im[b] * wi;
                        double xi = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - xr; im[b] = im[a] - xi;
                        re[a] += xr; im[a] += xi;
                    }
                }
            }
        }

        internal BASS_CHANNELINFO Info()
        {
            return new BASS_CHANNELINFO { chans = Chans, freq = Freq, ctype = CType, origres = OrigRes };
        }

        /// <summary>BASS_ChannelGetData: length bytes of the channel's sample format into target.</summary>
        internal int GetData(Array target, int length)
        {
            if (Stopped || Ended)
            {
                Engine.Fail(BASSError.BASS_ERROR_ENDED);
                return -1;
            }
            int bytes = Math.Max(0, Math.Min(length, Buffer.ByteLength(target)));
            int frames = bytes / BytesPerFrame;
            var samples = new float[frames * Chans];
            int got = Read(samples, frames) * Chans;
            if (got == 0 && frames > 0)
            {
                Engine.Fail(BASSError.BASS_ERROR_ENDED);
                return -1;
            }
            var data = new byte[got * (Float ? 4 : 2)];
            if (Float)
                Buffer.BlockCopy(samples, 0, data, 0, data.Length);
            else
                for (int i = 0; i < got; i++)
                {
                    int s = (int)Math.Round(samples[i] * 32768f);
                    short v = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, s));
                    data[2 * i] = (byte)v;
                    data[2 * i + 1] = (byte)(v >> 8);
                }
            Buffer.BlockCopy(data, 0, target, 0, data.Length);
            foreach (var sink in Sinks)
                sink.Write(data);
            Engine.Ok();
            return data.Length;
        }
    }

    /// <summary>A WAV or AIFF file, decoded by NAudio.Core.</summary>
    internal sealed class FileChannel : Channel
    {
        private readonly WaveStream reader;
        private readonly ISampleProvider samples;
        private readonly string path;

        private FileChannel(WaveStream reader, string path, BASSFlag flags)
        {
            this.reader = reader;
            this.path = path;
            var plain = Plain(reader);
            samples = plain.ToSampleProvider();
            Freq = plain.WaveFormat.SampleRate;
            Chans = plain.WaveFormat.Channels;
            OrigRes = plain.WaveFormat.BitsPerSample;
            Float = (flags & BASSFlag.BASS_SAMPLE_FLOAT) != 0;
            Decode = (flags & BASSFlag.BASS_STREAM_DECODE) != 0;
            if (reader is AiffFileReader)
                CType = BASSChannelType.BASS_CTYPE_STREAM_AIFF;
            else if (plain.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
                CType = BASSChannelType.BASS_CTYPE_STREAM_WAV_FLOAT;
            else
                CType = BASSChannelType.BASS_CTYPE_STREAM_WAV_PCM;
        }

        /// <summary>NAudio converts only plain PCM and float: an extensible format is read as the plain
        /// format its sub-format names (first two bytes of the GUID after valid bits and channel mask).</summary>
        private static IWaveProvider Plain(WaveStream reader)
        {
            var format = reader.WaveFormat as WaveFormatExtraData;
            if (format == null || format.Encoding != WaveFormatEncoding.Extensible || format.ExtraSize < 8)
                return reader;
            int tag = BitConverter.ToUInt16(format.ExtraData, 6);
            if (tag == (int)WaveFormatEncoding.IeeeFloat)
                return new PlainFormat(reader, WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels));
            if (tag == (int)WaveFormatEncoding.Pcm)
                return new PlainFormat(reader, new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels));
            return reader;
        }

        private sealed class PlainFormat : IWaveProvider
        {
            private readonly IWaveProvider source;

            internal PlainFormat(IWaveProvider source, WaveFormat format)
            {
                this.source = source;
                WaveFormat = format;
            }

            public WaveFormat WaveFormat { get; private set; }

            public int Read(byte[] buffer, int offset, int count) { return source.Read(buffer, offset, count); }
        }

        /// <summary>Opens the file, or returns null with the error set.</summary>
        internal static FileChannel Open(string path, BASSFlag flags)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Engine.Fail(BASSError.BASS_ERROR_FILEOPEN);
                return null;
            }
            foreach (var open in new Func<string, WaveStream>[] { p => new WaveFileReader(p), p => new AiffFileReader(p) })
            {
                WaveStream reader = null;
                try
                {
                    reader = open(path);
                    return new FileChannel(reader, path, flags);
                }
                catch (Exception)
                {
                    if (reader != null)
                        reader.Dispose();
                }
            }
            Engine.Fail(BASSError.BASS_ERROR_FILEFORM);
            return null;
        }

        internal override long Length { get { return reader.Length / reader.WaveFormat.BlockAlign; } }
        internal override long Position { get { return reader.Position / reader.WaveFormat.BlockAlign; } }
        internal override long FileSize { get { return new FileInfo(path).Length; } }

        internal override void Seek(long frame)
        {
            reader.Position = Math.Max(0, Math.Min(frame, Length)) * reader.WaveFormat.BlockAlign;
        }

        internal override int Read(float[] buffer, int frames)
        {
            int total = 0;
            while (total < frames)
            {
                int got = samples.Read(buffer, total * Chans, (frames - total) * Chans) / Chans;
                if (got == 0)
                    break;
                total += got;
            }
            return total;
        }

        public override void Dispose() { reader.Dispose(); }
    }

    /// <summary>A stream made on top of another one (tempo, reverse), in the source's format.</summary>
    internal abstract class SourceChannel : Channel
    {
        protected readonly Channel Source;

        protected SourceChannel(Channel source, BASSFlag flags)
        {
            Source = source;
            Freq = source.Freq;
            Chans = source.Chans;
            OrigRes = source.OrigRes;
            Float = source.Float;
            Decode = (flags & BASSFlag.BASS_STREAM_DECODE) != 0;
            if ((flags & BASSFlag.BASS_FX_FREESOURCE) != 0)
                FreeSource = source;
        }

        internal override long Length { get { return Source.Length; } }
        internal override long FileSize { get { return Source.FileSize; } }
    }

    /// <summary>Tempo stream: the tempo and pitch attributes are kept, the data passes through unchanged.</summary>
    internal sealed class TempoChannel : SourceChannel
    {
        internal TempoChannel(Channel source, BASSFlag flags) : base(source, flags) { }

        internal override long Position { get { return Source.Position; } }
        internal override void Seek(long frame) { Source.Seek(frame); }
        internal override int Read(float[] buffer, int frames) { return Source.Read(buffer, frames); }
    }

    /// <summary>Reverse stream: position 0 is the end of the source.</summary>
    internal sealed class ReverseChannel : SourceChannel
    {
        private long position;

        internal ReverseChannel(Channel source, BASSFlag flags) : base(source, flags) { }

        internal override long Position { get { return position; } }
        internal override void Seek(long frame) { position = Math.Max(0, Math.Min(frame, Length)); }

        internal override int Read(float[] buffer, int frames)
        {
            int n = (int)Math.Min(frames, Length - position);
            if (n <= 0)
                return 0;
            var block = new float[n * Chans];
            Source.Seek(Length - position - n);
            n = Source.Read(block, n);
            for (int f = 0; f < n; f++)
                Array.Copy(block, (n - 1 - f) * Chans, buffer, f * Chans, Chans);
            position += n;
            return n;
        }
    }

    /// <summary>One source plugged into a mixer, with its resampling state.</summary>
    internal sealed class MixerInput
    {
        internal readonly Channel Source;
        internal readonly BASSFlag Flags;
        private float[] block = new float[0], previous, next;
        private int blockFrames, blockPos;
        private bool started, hasPrevious, hasNext;
        private double phase;

        internal MixerInput(Channel source, BASSFlag flags)
        {
            Source = source;
            Flags = flags;
        }

        internal void Reset() { started = false; blockFrames = blockPos = 0; }

        /// <summary>Source frames taken from the source but not yet mixed.</summary>
        internal long Buffered { get { return started ? blockFrames - blockPos + (hasNext ? 1 : 0) + (hasPrevious ? 1 : 0) : 0; } }

        /// <summary>Reads frames at the mixer's rate into buffer (source channel layout).</summary>
        internal int Read(float[] buffer, int frames, int mixerFreq)
        {
            double rate = Source.FreqAttribute > 0 ? Source.FreqAttribute : Source.Freq;
            if (rate == mixerFreq && !started)
                return Source.Read(buffer, frames);
            int chans = Source.Chans;
            if (!started)
            {
                started = true;
                previous = new float[chans];
                next = new float[chans];
                block = new float[1024 * chans];
                phase = 0;
                hasPrevious = NextFrame(previous);
                hasNext = hasPrevious && NextFrame(next);
            }
            double step = rate / mixerFreq;
            int k = 0;
            while (k < frames && hasPrevious)
            {
                for (int c = 0; c < chans; c++)
                    buffer[k * chans + c] = hasNext ? previous[c] + (float)((next[c] - previous[c]) * phase) : previous[c];
                k++;
                phase += step;
                while (phase >= 1 && hasPrevious)
                {
                    phase -= 1;
                    var swap = previous;
                    previous = next;
                    next = swap;
                    hasPrevious = hasNext;
                    hasNext = hasNext && NextFrame(next);
                }
            }
            return k;
        }

        private bool NextFrame(float[] frame)
        {
            if (blockPos >= blockFrames)
            {
                blockFrames = Source.Read(block, block.Length / Source.Chans);
                blockPos = 0;
                if (blockFrames == 0)
                    return false;
            }
            Array.Copy(block, blockPos * Source.Chans, frame, 0, Source.Chans);
            blockPos++;
            return true;
        }
    }

    /// <summary>Mixer stream: never ends; sources that ended add silence.</summary>
    internal sealed class MixerChannel : Channel
    {
        internal readonly List<MixerInput> Inputs = new List<MixerInput>();
        private long position;

        internal MixerInput Input(Channel source) { return Inputs.Find(i => i.Source == source); }

        internal MixerChannel(int freq, int chans, BASSFlag flags)
        {
            Freq = freq;
            Chans = chans;
            OrigRes = 0;
            Float = (flags & BASSFlag.BASS_SAMPLE_FLOAT) != 0;
            Decode = (flags & BASSFlag.BASS_STREAM_DECODE) != 0;
        }

        internal override long Length { get { return -1; } }
        internal override long Position { get { return position; } }
        internal override void Seek(long frame) { position = Math.Max(0, frame); }

        internal override int Read(float[] buffer, int frames)
        {
            Array.Clear(buffer, 0, frames * Chans);
            foreach (var input in Inputs)
            {
                var source = input.Source;
                int inChans = source.Chans;
                var data = new float[frames * inChans];
                int got = input.Read(data, frames, Freq);
                bool matrix = (input.Flags & BASSFlag.BASS_MIXER_MATRIX) != 0 && source.Matrix != null;
                int speaker = ((int)input.Flags >> 24 & 0xF) - 1;
                for (int f = 0; f < got; f++)
                {
                    int i = f * inChans, o = f * Chans;
                    if (matrix)
                    {
                        for (int oc = 0; oc < Math.Min(Chans, source.Matrix.GetLength(0)); oc++)
                            for (int ic = 0; ic < Math.Min(inChans, source.Matrix.GetLength(1)); ic++)
                                buffer[o + oc] += source.Matrix[oc, ic] * data[i + ic] * source.Volume;
                    }
                    else if (speaker >= 0)
                    {
                        if (speaker < Chans)
                        {
                            float sum = 0;
                            for (int ic = 0; ic < inChans; ic++)
                                sum += data[i + ic];
                            buffer[o + speaker] += sum / inChans * source.Volume;
                        }
                    }
                    else if (inChans == 1)
                    {
                        for (int oc = 0; oc < Math.Min(2, Chans); oc++)
                            buffer[o + oc] += data[i] * source.Volume;
                    }
                    else
                    {
                        for (int c = 0; c < Math.Min(inChans, Chans); c++)
                            buffer[o + c] += data[i + c] * source.Volume;
                    }
                }
            }
            position += frames;
            return frames;
        }
    }

    /// <summary>A WAV file written from what is read from a channel (BassEnc PCM and EncoderWAV); it is
    /// closed when the channel is freed.</summary>
    internal sealed class WavSink
    {
        private readonly Channel channel;
        private WaveFileWriter writer;
        private readonly bool converts;
        internal int Handle;

        /// <param name="bits">0 keeps the channel's own sample format; 16 or 24 write PCM, 32 writes float.</param>
        internal WavSink(Channel channel, string path, int bits)
        {
            this.channel = channel;
            WaveFormat format;
            if (bits == 0)
                format = channel.Float ? WaveFormat.CreateIeeeFloatWaveFormat(channel.Freq, channel.Chans) : new WaveFormat(channel.Freq, 16, channel.Chans);
            else if (bits == 32)
                format = WaveFormat.CreateIeeeFloatWaveFormat(channel.Freq, channel.Chans);
            else if (bits == 16 || bits == 24)
                format = new WaveFormat(channel.Freq, bits, channel.Chans);
            else
                throw new ArgumentException("WAV bits per sample must be 16, 24 or 32.");
            converts = format.BitsPerSample != (channel.Float ? 32 : 16) || format.Encoding != (channel.Float ? WaveFormatEncoding.IeeeFloat : WaveFormatEncoding.Pcm);
            writer = new WaveFileWriter(path, format);
            channel.Sinks.Add(this);
        }

        internal void Write(byte[] data)
        {
            if (!converts)
            {
                writer.Write(data, 0, data.Length);
                return;
            }
            int count = data.Length / (channel.Float ? 4 : 2);
            var samples = new float[count];
            if (channel.Float)
                Buffer.BlockCopy(data, 0, samples, 0, data.Length);
            else
                for (int i = 0; i < count; i++)
                    samples[i] = BitConverter.ToInt16(data, 2 * i) / 32768f;
            writer.WriteSamples(samples, 0, count);
        }

        internal void Close()
        {
            channel.Sinks.Remove(this);
            Engine.Remove(Handle);
            if (writer != null)
                writer.Dispose();
            writer = null;
        }
    }
}

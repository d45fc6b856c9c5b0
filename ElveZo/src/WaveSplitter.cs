using System;
using System.Collections.Generic;
using System.IO;
using Un4seen.Bass;

namespace ElveZo
{
    /// <summary>
    /// Splits a sound file into one mono WAV per channel, decoded through BASS, with the source's
    /// sample rate and resolution (16 or 24 bit PCM, 32 bit float).
    /// </summary>
    public class WaveSplitter : IDisposable
    {
        public List<string> channelFile = new List<string>();
        public long channelSamples; //samples in each channel file
        public string error = "";

        // Channel tags in WAV channel order, as the split-file names the player detects use them.
        private static readonly string[] stereoTags = { ".L", ".R" };
        private static readonly string[] surroundTags = { ".L", ".R", ".C", ".LFE", ".Ls", ".Rs" };

        /// <summary>
        /// The name suffix of channel i of a file of channels channels: L/R for stereo, the 5.1
        /// tags for six channels, else A1, A2 and so on.
        /// </summary>
        public string ChannelExtension(int i, int channels)
        {
            if (channels == 2)
                return stereoTags[i];
            if (channels == 6)
                return surroundTags[i];
            return ".A" + (i + 1).ToString();
        }

        /// <summary>
        /// Writes the channel files into destDir as "name.tag.wav" and lists them in channelFile.
        /// With overwrite unset, a name that is taken gets a number. False with error set when the
        /// file can't be decoded or written.
        /// </summary>
        public bool Split(string file, string destDir, bool overwrite)
        {
            channelFile.Clear();
            channelSamples = 0;
            error = "";
            int stream = Bass.BASS_StreamCreateFile(file, 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT);
            if (stream == 0)
            {
                error = "Can't open " + file + " (" + Bass.BASS_ErrorGetCode() + ")";
                return false;
            }
            var writers = new List<BinaryWriter>();
            try
            {
                BASS_CHANNELINFO info = Bass.BASS_ChannelGetInfo(stream);
                int chans = info.chans;
                int bits = info.ctype == BASSChannelType.BASS_CTYPE_STREAM_WAV_FLOAT ? 32 : info.origres == 24 ? 24 : 16;
                string name = Path.GetFileNameWithoutExtension(file);
                for (int c = 0; c < chans; c++)
                {
                    string tag = chans == 1 ? "" : ChannelExtension(c, chans);
                    string path = Path.Combine(destDir, name + tag + ".wav");
                    for (int n = 2; !overwrite && File.Exists(path); n++)
                        path = Path.Combine(destDir, name + "_" + n + tag + ".wav");
                    channelFile.Add(path);
                    var writer = new BinaryWriter(File.Create(path));
                    writers.Add(writer);
                    WriteHeader(writer, info.freq, bits, 0);
                }
                float[] buffer = new float[4096 * chans];
                int got;
                while ((got = Bass.BASS_ChannelGetData(stream, buffer, buffer.Length * 4)) > 0)
                {
                    int frames = got / 4 / chans;
                    for (int f = 0; f < frames; f++)
                        for (int c = 0; c < chans; c++)
                            WriteSample(writers[c], buffer[f * chans + c], bits);
                    channelSamples += frames;
                }
                foreach (BinaryWriter writer in writers)
                {
                    writer.Seek(0, SeekOrigin.Begin);
                    WriteHeader(writer, info.freq, bits, channelSamples * (bits / 8));
                }
                return true;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
            finally
            {
                foreach (BinaryWriter writer in writers)
                    writer.Close();
                Bass.BASS_StreamFree(stream);
            }
        }

        private static void WriteHeader(BinaryWriter writer, int freq, int bits, long dataBytes)
        {
            int bytes = bits / 8;
            writer.Write(new[] { 'R', 'I', 'F', 'F' });
            writer.Write((int)(36 + dataBytes));
            writer.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
            writer.Write(16);
            writer.Write((short)(bits == 32 ? 3 : 1)); //IEEE float or PCM
            writer.Write((short)1);
            writer.Write(freq);
            writer.Write(freq * bytes);
            writer.Write((short)bytes);
            writer.Write((short)bits);
            writer.Write(new[] { 'd', 'a', 't', 'a' });
            writer.Write((int)dataBytes);
        }

        private static void WriteSample(BinaryWriter writer, float sample, int bits)
        {
            if (bits == 32)
            {
                writer.Write(sample);
                return;
            }
            double scale = bits == 24 ? 8388608.0 : 32768.0;
            int value = (int)Math.Max(-scale, Math.Min(scale - 1, Math.Round(sample * scale)));
            if (bits == 24)
            {
                writer.Write((byte)value);
                writer.Write((byte)(value >> 8));
                writer.Write((byte)(value >> 16));
            }
            else
            {
                writer.Write((short)value);
            }
        }

        public void Dispose()
        {
            channelFile.Clear();
        }
    }
}

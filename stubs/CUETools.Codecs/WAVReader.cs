// Stand-in for WAVReader of the CUETools codec library (CUETools.Codecs): reads the integer PCM
// samples of a RIFF/WAVE file (format tag 1 or WAVE_FORMAT_EXTENSIBLE with a PCM sub-format).
using System;
using System.IO;
using System.Text;

namespace CUETools.Codecs
{
    public class WAVReader : IDisposable
    {
        private readonly Stream stream;
        private readonly bool ownsStream;
        private readonly int blockAlign;
        private long dataRemaining;

        /// <summary>
        /// Opens path, or reads from io when it is not null.
        /// </summary>
        public WAVReader(string path, Stream io)
        {
            ownsStream = io == null;
            stream = io ?? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                var reader = new BinaryReader(stream, Encoding.ASCII, true);
                if (ReadId(reader) != "RIFF")
                    throw new InvalidDataException("Not a RIFF file: " + path);
                reader.ReadUInt32();
                if (ReadId(reader) != "WAVE")
                    throw new InvalidDataException("Not a WAVE file: " + path);

                int bits = 0, channels = 0, rate = 0;
                bool haveFormat = false;
                while (true)
                {
                    if (stream.Length - stream.Position < 8)
                        throw new InvalidDataException("No data chunk in " + path);
                    string id = ReadId(reader);
                    long size = reader.ReadUInt32();
                    long start = stream.Position;
                    if (id == "fmt ")
                    {
                        int tag = reader.ReadUInt16();
                        channels = reader.ReadUInt16();
                        rate = (int)reader.ReadUInt32();
                        reader.ReadUInt32();
                        blockAlign = reader.ReadUInt16();
                        bits = reader.ReadUInt16();
                        if (tag == 0xFFFE && size >= 40)
                        {
                            reader.ReadBytes(8);
                            tag = reader.ReadUInt16();
                        }
                        if (tag != 1)
                            throw new NotSupportedException("Only integer PCM WAVE files are supported: " + path);
                        if (bits < 8 || bits > 32 || channels < 1 || blockAlign < channels * ((bits + 7) / 8))
                            throw new InvalidDataException("Bad WAVE format in " + path);
                        haveFormat = true;
                    }
                    else if (id == "data")
                    {
                        if (!haveFormat)
                            throw new InvalidDataException("Data before format in " + path);
                        dataRemaining = Math.Min(size, stream.Length - start);
                        dataRemaining -= dataRemaining % blockAlign;
                        break;
                    }
                    stream.Position = start + size + (size & 1);
                }
                PCM = new PCMFormat(bits, channels, rate);
            }
            catch
            {
                if (ownsStream)
                    stream.Dispose();
                throw;
            }
        }

        public PCMFormat PCM { get; }

        /// <summary>
        /// Reads up to maxLength sample frames (all the buffer holds when maxLength is negative or
        /// larger) and returns how many were read; 0 at the end of the data.
        /// </summary>
        public int Read(AudioBuffer buff, int maxLength)
        {
            int frames = maxLength < 0 || maxLength > buff.Size ? buff.Size : maxLength;
            frames = (int)Math.Min(frames, dataRemaining / blockAlign);
            byte[] bytes = new byte[frames * blockAlign];
            int got = 0;
            while (got < bytes.Length)
            {
                int n = stream.Read(bytes, got, bytes.Length - got);
                if (n <= 0)
                    break;
                got += n;
            }
            frames = got / blockAlign;
            dataRemaining -= (long)frames * blockAlign;

            int bytesPerSample = (PCM.BitsPerSample + 7) / 8;
            // Samples narrower than their container are stored left-justified.
            int shift = bytesPerSample * 8 - PCM.BitsPerSample;
            int[,] samples = buff.Samples;
            for (int f = 0; f < frames; f++)
            {
                int pos = f * blockAlign;
                for (int c = 0; c < PCM.ChannelCount; c++, pos += bytesPerSample)
                {
                    int v;
                    switch (bytesPerSample)
                    {
                        case 1:
                            v = bytes[pos] - 128;
                            break;
                        case 2:
                            v = (short)(bytes[pos] | bytes[pos + 1] << 8);
                            break;
                        case 3:
                            v = (bytes[pos] | bytes[pos + 1] << 8 | bytes[pos + 2] << 16) << 8 >> 8;
                            break;
                        default:
                            v = bytes[pos] | bytes[pos + 1] << 8 | bytes[pos + 2] << 16 | bytes[pos + 3] << 24;
                            break;
                    }
                    samples[f, c] = v >> shift;
                }
            }
            buff.Length = frames;
            return frames;
        }

        public void Dispose()
        {
            if (ownsStream)
                stream.Dispose();
        }

        private static string ReadId(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
    }
}

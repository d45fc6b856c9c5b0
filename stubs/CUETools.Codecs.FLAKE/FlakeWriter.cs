// Stand-in for FlakeWriter of the CUETools FLAC encoder (CUETools.Codecs.FLAKE): writes a FLAC
// stream (STREAMINFO with the MD5 of the audio, then fixed-size frames of verbatim subframes, with
// the CRC-8 and CRC-16 the format requires) from the PCM samples it is given.
using System;
using System.IO;
using System.Security.Cryptography;

namespace CUETools.Codecs.FLAKE
{
    public class FlakeWriter : IDisposable
    {
        private const int BlockSize = 4096;

        private readonly Stream stream;
        private readonly bool ownsStream;
        private readonly PCMFormat pcm;
        private readonly int[,] block;
        private int blockFill;
        private long frameNumber;
        private long totalSamples;
        private int minFrameSize = int.MaxValue;
        private int maxFrameSize;
        private readonly MD5 md5 = MD5.Create();
        private bool closed;

        /// <summary>
        /// Creates path, or writes to io when it is not null (io must be seekable).
        /// </summary>
        public FlakeWriter(string path, Stream io, PCMFormat pcm)
        {
            if (pcm.BitsPerSample < 4 || pcm.BitsPerSample > 32 || pcm.ChannelCount < 1 || pcm.ChannelCount > 8
                || pcm.SampleRate < 1 || pcm.SampleRate > 655350)
                throw new NotSupportedException("FLAC cannot hold this PCM format");
            this.pcm = pcm;
            block = new int[BlockSize, pcm.ChannelCount];
            ownsStream = io == null;
            stream = io ?? new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            // "fLaC" and room for the STREAMINFO block, which is written on Dispose.
            stream.Write(new byte[] { (byte)'f', (byte)'L', (byte)'a', (byte)'C' }, 0, 4);
            stream.Write(new byte[38], 0, 38);
        }

        /// <summary>Kept as given; every frame is written verbatim whatever the level.</summary>
        public int CompressionLevel { get; set; }

        public void Write(AudioBuffer buff)
        {
            int bytesPerSample = (pcm.BitsPerSample + 7) / 8;
            byte[] raw = new byte[buff.Length * pcm.ChannelCount * bytesPerSample];
            int pos = 0;
            for (int f = 0; f < buff.Length; f++)
            {
                for (int c = 0; c < pcm.ChannelCount; c++)
                {
                    int v = buff.Samples[f, c];
                    block[blockFill, c] = v;
                    for (int b = 0; b < bytesPerSample; b++)
                        raw[pos++] = (byte)(v >> (8 * b));
                }
                if (++blockFill == BlockSize)
                    WriteFrame();
            }
            md5.TransformBlock(raw, 0, raw.Length, null, 0);
        }

        public void Dispose()
        {
            if (closed)
                return;
            closed = true;
            if (blockFill > 0)
                WriteFrame();
            md5.TransformFinalBlock(new byte[0], 0, 0);

            var bits = new BitWriter();
            bits.Write(0x80, 8);            // last metadata block, type 0 = STREAMINFO
            bits.Write(34, 24);
            bits.Write(BlockSize, 16);
            bits.Write(BlockSize, 16);
            bits.Write(totalSamples == 0 ? 0u : (uint)minFrameSize, 24);
            bits.Write((uint)maxFrameSize, 24);
            bits.Write((uint)pcm.SampleRate, 20);
            bits.Write((uint)pcm.ChannelCount - 1, 3);
            bits.Write((uint)pcm.BitsPerSample - 1, 5);
            bits.Write((uint)(totalSamples >> 32), 4);
            bits.Write((uint)totalSamples, 32);
            byte[] info = bits.ToArray();
            stream.Position = 4;
            stream.Write(info, 0, info.Length);
            stream.Write(md5.Hash, 0, 16);
            stream.Flush();
            md5.Dispose();
            if (ownsStream)
                stream.Dispose();
        }

        private void WriteFrame()
        {
            int n = blockFill;
            int bps = pcm.BitsPerSample;
            var bits = new BitWriter();
            bits.Write(0xFFF8, 16);         // sync code, fixed block size
            int sizeCode = BlockSizeCode(n);
            bits.Write((uint)sizeCode, 4);
            bits.Write((uint)SampleRateCode(pcm.SampleRate), 4);
            bits.Write((uint)pcm.ChannelCount - 1, 4);  // independent channels
            bits.Write((uint)SampleSizeCode(bps), 3);
            bits.Write(0, 1);
            WriteFrameNumber(bits, frameNumber);
            if (sizeCode == 6)
                bits.Write((uint)n - 1, 8);
            else if (sizeCode == 7)
                bits.Write((uint)n - 1, 16);
            bits.Write(Crc8(bits.ToArray()), 8);

            uint mask = bps == 32 ? uint.MaxValue : (1u << bps) - 1;
            for (int c = 0; c < pcm.ChannelCount; c++)
            {
                bits.Write(0x02, 8);        // zero bit, type 000001 = verbatim, no wasted bits
                for (int i = 0; i < n; i++)
                    bits.Write((uint)block[i, c] & mask, bps);
            }
            bits.PadToByte();
            byte[] frame = bits.ToArray();
            ushort crc = Crc16(frame);
            stream.Write(frame, 0, frame.Length);
            stream.WriteByte((byte)(crc >> 8));
            stream.WriteByte((byte)crc);

            int size = frame.Length + 2;
            minFrameSize = Math.Min(minFrameSize, size);
            maxFrameSize = Math.Max(maxFrameSize, size);
            totalSamples += n;
            frameNumber++;
            blockFill = 0;
        }

        private static int BlockSizeCode(int n)
        {
            if (n == 192) return 1;
            for (int k = 2; k <= 5; k++)
                if (n == 576 << (k - 2)) return k;
            for (int k = 8; k <= 15; k++)
                if (n == 256 << (k - 8)) return k;
            return n <= 256 ? 6 : 7;
        }

        private static int SampleRateCode(int rate)
        {
            switch (rate)
            {
                case 88200: return 1;
                case 176400: return 2;
                case 192000: return 3;
                case 8000: return 4;
                case 16000: return 5;
                case 22050: return 6;
                case 24000: return 7;
                case 32000: return 8;
                case 44100: return 9;
                case 48000: return 10;
                case 96000: return 11;
                default: return 0;      // taken from STREAMINFO
            }
        }

        private static int SampleSizeCode(int bps)
        {
            switch (bps)
            {
                case 8: return 1;
                case 12: return 2;
                case 16: return 4;
                case 20: return 5;
                case 24: return 6;
                case 32: return 7;
                default: return 0;      // taken from STREAMINFO
            }
        }

        /// <summary>The frame number in the UTF-8-like coding of the frame header.</summary>
        private static void WriteFrameNumber(BitWriter bits, long value)
        {
            if (value < 0x80)
            {
                bits.Write((uint)value, 8);
                return;
            }
            int extra = value < 0x800 ? 1 : value < 0x10000 ? 2 : value < 0x200000 ? 3 : value < 0x4000000 ? 4 : 5;
            uint lead = (uint)(0xFF00 >> (extra + 1)) & 0xFF;
            bits.Write(lead | (uint)(value >> (6 * extra)), 8);
            for (int i = extra - 1; i >= 0; i--)
                bits.Write(0x80 | (uint)((value >> (6 * i)) & 0x3F), 8);
        }

        private static uint Crc8(byte[] data)
        {
            int crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
            }
            return (uint)crc;
        }

        private static ushort Crc16(byte[] data)
        {
            int crc = 0;
            foreach (byte b in data)
            {
                crc ^= b << 8;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x8005) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return (ushort)crc;
        }

        private class BitWriter
        {
            private readonly MemoryStream output = new MemoryStream();
            private ulong acc;
            private int count;

            public void Write(uint value, int bitCount)
            {
                acc = (acc << bitCount) | (bitCount == 32 ? value : value & ((1u << bitCount) - 1));
                count += bitCount;
                while (count >= 8)
                {
                    count -= 8;
                    output.WriteByte((byte)(acc >> count));
                }
            }

            public void PadToByte()
            {
                if (count > 0)
                    Write(0, 8 - count);
            }

            public byte[] ToArray()
            {
                return output.ToArray();
            }
        }
    }
}

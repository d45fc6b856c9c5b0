using System;
using System.IO;
using System.Text;
using Un4seen.Bass;

namespace ElveZo
{
    public static partial class Utils
    {
        /// <summary>
        /// The header of a copy of the wave file the reader has open: its format (with the
        /// WAVEFORMATEXTENSIBLE bytes) and its data length.
        /// </summary>
        public static WAVHDR WaveHeaderFill(WaveStreamReader reader)
        {
            WAVHDR hdr = new WAVHDR();
            hdr.wFormat = (ushort)reader.FormatTag;
            hdr.wNumChannels = (ushort)reader.Channels;
            hdr.dwSampleRate = (uint)reader.SamplingFrequency;
            hdr.wBlockAlign = (ushort)reader.BlockAlign;
            hdr.wBitsPerSample = (ushort)reader.BitsPerSample;
            hdr.dwBytesPerSec = hdr.dwSampleRate * hdr.wBlockAlign;
            if (reader.ExtendedFormat)
            {
                hdr.extraBytes = reader.Extrabytes;
                hdr.cbSize = (short)hdr.extraBytes.Length;
            }
            FillLengths(hdr, reader.audioLength);
            return hdr;
        }

        /// <summary>
        /// The header of a 16-bit PCM file holding dataBytes of a BASS decoding channel (the
        /// callers' decode streams give 16-bit samples).
        /// </summary>
        public static WAVHDR WaveHeaderFill(BASS_CHANNELINFO info, long dataBytes)
        {
            WAVHDR hdr = new WAVHDR();
            hdr.wFormat = 1;
            hdr.wNumChannels = (ushort)info.chans;
            hdr.dwSampleRate = (uint)info.freq;
            hdr.wBitsPerSample = 16;
            hdr.wBlockAlign = (ushort)(info.chans * 2);
            hdr.dwBytesPerSec = hdr.dwSampleRate * hdr.wBlockAlign;
            FillLengths(hdr, dataBytes);
            return hdr;
        }

        private static void FillLengths(WAVHDR hdr, long dataBytes)
        {
            hdr.dwHdrLen = hdr.cbSize > 0 ? (uint)(18 + hdr.cbSize) : 16u;
            hdr.dwDataLen = (uint)Math.Max(0, dataBytes);
            // "WAVE" + fmt chunk + data chunk header + data
            hdr.len = 4 + 8 + hdr.dwHdrLen + 8 + hdr.dwDataLen;
        }

        /// <summary>
        /// Writes the RIFF header and the "fmt " chunk (with cbSize and its extension bytes when
        /// cbSize is not 0). The data chunk follows with DataHeaderdWrite.
        /// </summary>
        public static void WaveHeaderdWrite(BinaryWriter w, WAVHDR hdr)
        {
            w.Write(hdr.riff);
            w.Write(hdr.len);
            w.Write(hdr.cWavFmt);
            uint fmtLen = hdr.cbSize > 0 ? (uint)(18 + hdr.cbSize) : 16u;
            w.Write(fmtLen);
            w.Write(hdr.wFormat);
            w.Write(hdr.wNumChannels);
            w.Write(hdr.dwSampleRate);
            w.Write(hdr.dwBytesPerSec);
            w.Write(hdr.wBlockAlign);
            w.Write(hdr.wBitsPerSample);
            if (hdr.cbSize > 0)
            {
                w.Write(hdr.cbSize);
                byte[] extra = new byte[hdr.cbSize];
                if (hdr.extraBytes != null)
                    Array.Copy(hdr.extraBytes, extra, Math.Min(extra.Length, hdr.extraBytes.Length));
                w.Write(extra);
            }
        }

        /// <summary>
        /// Writes the "data" chunk header and returns its file offset, which
        /// WaveDataHeaderLengthdWrite needs to patch the size.
        /// </summary>
        public static int DataHeaderdWrite(BinaryWriter w, WAVHDR hdr)
        {
            w.Flush();
            int dataPos = (int)w.BaseStream.Position;
            w.Write(hdr.cData);
            w.Write(hdr.dwDataLen);
            return dataPos;
        }

        /// <summary>
        /// Patches the RIFF length (offset 4) and the size of the data chunk whose header starts
        /// at dataPos, then returns to the end of the file.
        /// </summary>
        public static void WaveDataHeaderLengthdWrite(BinaryWriter w, uint riffLen, uint dataLen, int dataPos)
        {
            w.Flush();
            long end = w.BaseStream.Length;
            w.Seek(4, SeekOrigin.Begin);
            w.Write(riffLen);
            w.Seek(dataPos + 4, SeekOrigin.Begin);
            w.Write(dataLen);
            w.Flush();
            w.BaseStream.Seek(end, SeekOrigin.Begin);
        }
    }
}

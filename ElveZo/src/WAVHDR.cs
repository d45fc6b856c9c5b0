namespace ElveZo
{
    /// <summary>
    /// Canonical wave header (RIFF header, "fmt " chunk and "data" chunk header) plus the
    /// WAVEFORMATEX extension, as filled by Utils.WaveHeaderFill and written by
    /// Utils.WaveHeaderdWrite.
    /// </summary>
    public class WAVHDR
    {
        public byte[] riff = { (byte)'R', (byte)'I', (byte)'F', (byte)'F' };
        /// <summary>RIFF length: file size minus 8.</summary>
        public uint len;
        public byte[] cWavFmt = { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' };
        /// <summary>Length of the "fmt " body: 16, or 18 + cbSize with an extension.</summary>
        public uint dwHdrLen = 16;
        public ushort wFormat;
        public ushort wNumChannels;
        public uint dwSampleRate;
        public uint dwBytesPerSec;
        public ushort wBlockAlign;
        public ushort wBitsPerSample;
        /// <summary>Size of the format extension (0 = plain PCM header).</summary>
        public short cbSize;
        /// <summary>The cbSize extension bytes (WAVEFORMATEXTENSIBLE), or null.</summary>
        public byte[] extraBytes;
        public byte[] cData = { (byte)'d', (byte)'a', (byte)'t', (byte)'a' };
        public uint dwDataLen;
    }
}

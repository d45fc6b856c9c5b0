using System.Runtime.InteropServices;

namespace ElveZo
{
    /// <summary>
    /// Layouts shared with the Windows multimedia API.
    /// </summary>
    public static class WinMMInterop
    {
        /// <summary>
        /// The "fmt " chunk fields of a wave file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct WAVEFORMATEX
        {
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            public short cbSize;
        }
    }
}

namespace ElveZo
{
    /// <summary>
    /// Byte-order helpers for the big-endian AIFF sizes.
    /// </summary>
    public static class Endian
    {
        public static uint SwapUInt32(uint value)
        {
            return (value >> 24) | ((value >> 8) & 0x0000FF00u) | ((value << 8) & 0x00FF0000u) | (value << 24);
        }
    }
}

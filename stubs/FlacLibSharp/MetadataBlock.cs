// Stand-in for the metadata block base of the FLAC metadata library (FlacLibSharp): one block of a
// FLAC file's metadata list. Blocks the callers do not edit (stream info, pictures, padding, seek
// table, ...) are kept byte for byte.
namespace FlacLibSharp
{
    public abstract class MetadataBlock
    {
        internal abstract int BlockType { get; }

        internal abstract byte[] GetData();
    }

    internal class RawMetadataBlock : MetadataBlock
    {
        private readonly int blockType;
        private readonly byte[] data;

        internal RawMetadataBlock(int blockType, byte[] data)
        {
            this.blockType = blockType;
            this.data = data;
        }

        internal override int BlockType { get { return blockType; } }

        internal override byte[] GetData()
        {
            return data;
        }
    }
}

// Stand-in for ID3TagWrapper of the AHD ID3 tag library (AHD.ID3): reads the ID3v1 and ID3v2 tags of
// an MP3 file (through TagLibSharp).
using TagLib;

namespace AHD.ID3
{
    public class ID3TagWrapper
    {
        /// <summary>Reads the tags of the MP3 file path. The callers always pass true as the flag,
        /// which this stand-in does not use.</summary>
        public ID3TagWrapper(string path, bool flag)
        {
            using (File file = File.Create(path, ReadStyle.None))
            {
                if ((file.TagTypesOnDisk & TagTypes.Id3v1) != 0)
                    ID3v1 = new ID3v1((TagLib.Id3v1.Tag)file.GetTag(TagTypes.Id3v1));
                if ((file.TagTypesOnDisk & TagTypes.Id3v2) != 0)
                    ID3v2 = new ID3v2((TagLib.Id3v2.Tag)file.GetTag(TagTypes.Id3v2));
            }
        }

        public bool HasID3V1 { get { return ID3v1 != null; } }
        public bool HasID3V2 { get { return ID3v2 != null; } }
        public ID3v1 ID3v1 { get; }
        public ID3v2 ID3v2 { get; }
    }
}

// Stand-in for the types namespace of the AHD ID3 tag library (AHD.ID3.Types): the tag version, the
// frame base class and the ID3v2 picture-type names.
using TagLib.Id3v2;

namespace AHD.ID3.Types
{
    /// <summary>ID3v2 version (2.major.revision). Tags are written with revision 0.</summary>
    public class ID3Version
    {
        public ID3Version(byte major, byte revision)
        {
            Major = major;
        }

        public byte Major { get; }
    }

    /// <summary>
    /// One ID3v2 frame. Frames of kinds without a class of their own (UFID, PRIV, TXXX, ...) are
    /// plain ID3TagFrames that keep the frame as read.
    /// </summary>
    public class ID3TagFrame
    {
        internal ID3TagFrame(string id, string name)
        {
            ID = id;
            Name = name;
        }

        public string ID { get; }
        public string Name { get; }

        /// <summary>The frame as read, for frames without a class of their own.</summary>
        internal Frame Raw { get; set; }

        /// <summary>The frame for writing; null when there is nothing to write.</summary>
        internal virtual Frame ToTagLib()
        {
            return Raw == null ? null : Raw.Clone();
        }
    }

    public static class ID3FrameConsts
    {
        /// <summary>APIC picture types, indexed by their number in the ID3v2 standard.</summary>
        public static readonly string[] PictureTypes =
        {
            "Other", "32x32 pixels 'file icon' (PNG only)", "Other file icon", "Cover (front)",
            "Cover (back)", "Leaflet page", "Media (e.g. label side of CD)",
            "Lead artist/lead performer/soloist", "Artist/performer", "Conductor", "Band/Orchestra",
            "Composer", "Lyricist/text writer", "Recording Location", "During recording",
            "During performance", "Movie/video screen capture", "A bright coloured fish",
            "Illustration", "Band/artist logotype", "Publisher/Studio logotype"
        };
    }
}

// Stand-in for FramesManager of the AHD ID3 tag library (AHD.ID3): the frames of ID3v2.3 and
// ID3v2.4 by frame ID (names as in the ID3v2 standard), filled by InstallFrames.
using System.Collections.Generic;
using AHD.ID3.Frames;
using AHD.ID3.Types;

namespace AHD.ID3
{
    public static class FramesManager
    {
        private const string Common =
            "AENC|Audio encryption;APIC|Attached picture;COMM|Comments;COMR|Commercial frame;"
            + "ENCR|Encryption method registration;ETCO|Event timing codes;GEOB|General encapsulated object;"
            + "GRID|Group identification registration;LINK|Linked information;MCDI|Music CD identifier;"
            + "MLLT|MPEG location lookup table;OWNE|Ownership frame;PRIV|Private frame;PCNT|Play counter;"
            + "POPM|Popularimeter;POSS|Position synchronisation frame;RBUF|Recommended buffer size;RVRB|Reverb;"
            + "SYLT|Synchronised lyric/text;SYTC|Synchronised tempo codes;TALB|Album/Movie/Show title;"
            + "TBPM|BPM (beats per minute);TCOM|Composer;TCON|Content type;TCOP|Copyright message;"
            + "TDLY|Playlist delay;TENC|Encoded by;TEXT|Lyricist/Text writer;TFLT|File type;"
            + "TIT1|Content group description;TIT2|Title/songname/content description;"
            + "TIT3|Subtitle/Description refinement;TKEY|Initial key;TLAN|Language(s);TLEN|Length;"
            + "TMED|Media type;TOAL|Original album/movie/show title;TOFN|Original filename;"
            + "TOLY|Original lyricist(s)/text writer(s);TOPE|Original artist(s)/performer(s);"
            + "TOWN|File owner/licensee;TPE1|Lead performer(s)/Soloist(s);TPE2|Band/orchestra/accompaniment;"
            + "TPE3|Conductor/performer refinement;TPE4|Interpreted, remixed, or otherwise modified by;"
            + "TPOS|Part of a set;TPUB|Publisher;TRCK|Track number/Position in set;"
            + "TRSN|Internet radio station name;TRSO|Internet radio station owner;"
            + "TSRC|ISRC (international standard recording code);"
            + "TSSE|Software/Hardware and settings used for encoding;TXXX|User defined text information frame;"
            + "UFID|Unique file identifier;USER|Terms of use;USLT|Unsynchronised lyric/text transcription;"
            + "WCOM|Commercial information;WCOP|Copyright/Legal information;WOAF|Official audio file webpage;"
            + "WOAR|Official artist/performer webpage;WOAS|Official audio source webpage;"
            + "WORS|Official Internet radio station homepage;WPAY|Payment;WPUB|Publishers official webpage;"
            + "WXXX|User defined URL link frame";

        private const string OnlyV3 =
            "EQUA|Equalization;IPLS|Involved people list;RVAD|Relative volume adjustment;TDAT|Date;TIME|Time;"
            + "TORY|Original release year;TRDA|Recording dates;TSIZ|Size;TYER|Year";

        private const string OnlyV4 =
            "ASPI|Audio seek point index;EQU2|Equalisation (2);RVA2|Relative volume adjustment (2);SEEK|Seek frame;"
            + "SIGN|Signature frame;TDEN|Encoding time;TDOR|Original release time;TDRC|Recording time;"
            + "TDRL|Release time;TDTG|Tagging time;TIPL|Involved people list;TMCL|Musician credits list;"
            + "TMOO|Mood;TPRO|Produced notice;TSOA|Album sort order;TSOP|Performer sort order;"
            + "TSOT|Title sort order;TSST|Set subtitle";

        /// <summary>ID3v2.3 frames by ID; empty until InstallFrames.</summary>
        public static Dictionary<string, ID3TagFrame> FramesV3 { get; } = new Dictionary<string, ID3TagFrame>();
        /// <summary>ID3v2.4 frames by ID; empty until InstallFrames.</summary>
        public static Dictionary<string, ID3TagFrame> FramesV4 { get; } = new Dictionary<string, ID3TagFrame>();

        public static void InstallFrames()
        {
            Fill(FramesV3, Common + ";" + OnlyV3);
            Fill(FramesV4, Common + ";" + OnlyV4);
        }

        /// <summary>The frame's name for the given major version, or the ID itself when unknown.</summary>
        internal static string NameOf(string id, byte major)
        {
            ID3TagFrame frame;
            if ((major >= 4 ? FramesV4 : FramesV3).TryGetValue(id, out frame))
                return frame.Name;
            return id;
        }

        private static void Fill(Dictionary<string, ID3TagFrame> frames, string list)
        {
            foreach (string entry in list.Split(';'))
            {
                string id = entry.Substring(0, 4);
                string name = entry.Substring(5);
                if (id == "COMM")
                    frames[id] = new CommentsFrame(id, name);
                else if (id == "APIC")
                    frames[id] = new AttachedPictureFrame(id, name);
                else if (id[0] == 'T' && id != "TXXX")
                    frames[id] = new TextFrame(id, name);
                else
                    frames[id] = new ID3TagFrame(id, name);
            }
        }
    }
}

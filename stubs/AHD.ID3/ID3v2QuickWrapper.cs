// Stand-in for ID3v2QuickWrapper of the AHD ID3 tag library (AHD.ID3): reads and sets the common
// fields of an ID3v2 tag by frame ID ("" when the frame is missing; setting "" removes the frame).
using System.Linq;
using AHD.ID3.Frames;
using AHD.ID3.Types;
using TagLib;
using TagLib.Id3v2;

namespace AHD.ID3
{
    public class ID3v2QuickWrapper
    {
        private readonly ID3v2 tag;

        public ID3v2QuickWrapper(ID3v2 tag)
        {
            this.tag = tag;
        }

        public string Title { get { return GetText("TIT2"); } set { SetText("TIT2", value); } }
        public string Artist { get { return GetText("TPE1"); } set { SetText("TPE1", value); } }
        public string Album { get { return GetText("TALB"); } set { SetText("TALB", value); } }
        public string Genre { get { return GetText("TCON"); } set { SetText("TCON", value); } }
        public string Track { get { return GetText("TRCK"); } set { SetText("TRCK", value); } }
        public string BPM { get { return GetText("TBPM"); } set { SetText("TBPM", value); } }
        public string Composer { get { return GetText("TCOM"); } set { SetText("TCOM", value); } }
        public string Mood { get { return GetText("TMOO"); } set { SetText("TMOO", value); } }
        public string Publisher { get { return GetText("TPUB"); } set { SetText("TPUB", value); } }

        /// <summary>The text of the first comment frame.</summary>
        public string Comment
        {
            get
            {
                var frame = tag.Frames.OfType<Frames.CommentsFrame>().FirstOrDefault();
                return frame == null ? "" : frame.Text;
            }
            set
            {
                var frame = tag.Frames.OfType<Frames.CommentsFrame>().FirstOrDefault();
                if (string.IsNullOrEmpty(value))
                    tag.Frames.Remove(frame);
                else if (frame != null)
                    frame.Text = value;
                else
                    tag.Frames.Add(new Frames.CommentsFrame("COMM", FramesManager.NameOf("COMM", tag.TagVersion.Major)) { Text = value });
            }
        }

        /// <summary>The identifier of the first unique file identifier frame (UFID), as text.</summary>
        public string Ufid
        {
            get
            {
                var frame = FindUfid();
                return frame == null ? "" : ((UniqueFileIdentifierFrame)frame.Raw).Identifier.ToString(StringType.Latin1);
            }
            set
            {
                var frame = FindUfid();
                if (string.IsNullOrEmpty(value))
                    tag.Frames.Remove(frame);
                else if (frame != null)
                    ((UniqueFileIdentifierFrame)frame.Raw).Identifier = ByteVector.FromString(value, StringType.Latin1);
                else
                    tag.Frames.Add(new ID3TagFrame("UFID", FramesManager.NameOf("UFID", tag.TagVersion.Major))
                    {
                        Raw = new UniqueFileIdentifierFrame("", ByteVector.FromString(value, StringType.Latin1))
                    });
            }
        }

        private ID3TagFrame FindUfid()
        {
            return tag.Frames.FirstOrDefault(f => f.Raw is UniqueFileIdentifierFrame);
        }

        private string GetText(string id)
        {
            var frame = tag.Frames.OfType<TextFrame>().FirstOrDefault(f => f.ID == id);
            return frame == null ? "" : frame.Text;
        }

        private void SetText(string id, string value)
        {
            var frame = tag.Frames.OfType<TextFrame>().FirstOrDefault(f => f.ID == id);
            if (string.IsNullOrEmpty(value))
                tag.Frames.Remove(frame);
            else if (frame != null)
                frame.Text = value;
            else
                tag.Frames.Add(new TextFrame(id, FramesManager.NameOf(id, tag.TagVersion.Major)) { Text = value });
        }
    }
}

// Stand-in for the frame classes of the AHD ID3 tag library (AHD.ID3.Frames): text, comment and
// attached-picture frames of an ID3v2 tag.
using System;
using AHD.ID3.Types;
using TagLib;
using TagLib.Id3v2;

namespace AHD.ID3.Frames
{
    /// <summary>A text information frame (T***), holding one text.</summary>
    public class TextFrame : ID3TagFrame
    {
        public TextFrame(string id, string name) : base(id, name)
        {
            Text = "";
        }

        public string Text { get; set; }

        internal override Frame ToTagLib()
        {
            return new TextInformationFrame(ByteVector.FromString(ID, StringType.Latin1)) { Text = new[] { Text } };
        }
    }

    /// <summary>A comment frame (COMM).</summary>
    public class CommentsFrame : ID3TagFrame
    {
        public CommentsFrame(string id, string name) : base(id, name)
        {
            Text = "";
            Description = "";
            Language = "eng";
        }

        public string Text { get; set; }
        internal string Description { get; set; }
        internal string Language { get; set; }

        internal override Frame ToTagLib()
        {
            return new TagLib.Id3v2.CommentsFrame(Description, Language) { Text = Text };
        }
    }

    /// <summary>An attached picture frame (APIC).</summary>
    public class AttachedPictureFrame : ID3TagFrame
    {
        private readonly string description;
        private readonly int textEncoding;

        public AttachedPictureFrame(string id, string name) : this(id, name, "", 0)
        {
        }

        /// <summary>textEncoding is the ID3v2 number of the description's encoding (0 = ISO-8859-1).</summary>
        public AttachedPictureFrame(string id, string name, string description, int textEncoding) : base(id, name)
        {
            this.description = description ?? "";
            this.textEncoding = textEncoding;
            MIME = "";
            PictureData = new byte[0];
            PictureType = ID3FrameConsts.PictureTypes[0];
        }

        public string MIME { get; set; }
        public byte[] PictureData { get; set; }
        /// <summary>One of ID3FrameConsts.PictureTypes.</summary>
        public string PictureType { get; set; }

        internal override Frame ToTagLib()
        {
            int type = Math.Max(0, Array.IndexOf(ID3FrameConsts.PictureTypes, PictureType));
            return new AttachmentFrame
            {
                TextEncoding = (StringType)textEncoding,
                MimeType = MIME,
                Type = (TagLib.PictureType)type,
                Description = description,
                Data = new ByteVector(PictureData)
            };
        }
    }
}

// Stand-in for ID3v2 of the AHD ID3 tag library (AHD.ID3): an ID3v2 tag as a list of frames. Parsing
// and rendering the tag bytes, and writing tags into MP3 files, are handed on to TagLibSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AHD.ID3.Frames;
using AHD.ID3.Types;
using TagLib;
using TagLib.Id3v2;
using Id3v2Tag = TagLib.Id3v2.Tag;

namespace AHD.ID3
{
    public enum Result
    {
        OK,
        Success = OK,
        Failed
    }

    public class ID3v2
    {
        public ID3v2()
        {
            TagVersion = new ID3Version(3, 0);
            Frames = new List<ID3TagFrame>();
        }

        internal ID3v2(Id3v2Tag tag) : this()
        {
            Load(tag);
        }

        public ID3Version TagVersion { get; set; }

        public List<ID3TagFrame> Frames { get; }

        /// <summary>
        /// Reads the tag whose bytes (starting with the "ID3" header) the stream holds; fileName
        /// only names the source.
        /// </summary>
        public Result LoadFromMemoryStream(string fileName, MemoryStream stream)
        {
            try
            {
                byte[] data = stream.ToArray();
                if (data.Length < 10 || data[0] != 'I' || data[1] != 'D' || data[2] != '3')
                    return Result.Failed;
                Frames.Clear();
                Load(new Id3v2Tag(new ByteVector(data)));
                TagVersion = new ID3Version(data[3], data[4]);
                return Result.OK;
            }
            catch (Exception)
            {
                return Result.Failed;
            }
        }

        /// <summary>Writes this tag into the MP3 file path, keeping its audio and its other tags.</summary>
        public Result Save(string path)
        {
            return Save(path, null);
        }

        /// <summary>Writes this tag and the given ID3v1 tag into the MP3 file path.</summary>
        public Result Save(string path, ID3v1 id3v1)
        {
            try
            {
                using (TagLib.File file = TagLib.File.Create(path, ReadStyle.None))
                {
                    TagTypes onDisk = file.TagTypesOnDisk;
                    var tag = (Id3v2Tag)file.GetTag(TagTypes.Id3v2, true);
                    foreach (Frame frame in tag.GetFrames().ToList())
                        tag.RemoveFrame(frame);
                    tag.Version = TagVersion.Major;
                    AddFramesTo(tag);
                    TagTypes keep = onDisk | TagTypes.Id3v2;
                    if (id3v1 != null)
                    {
                        id3v1.CopyTo((TagLib.Id3v1.Tag)file.GetTag(TagTypes.Id3v1, true));
                        keep |= TagTypes.Id3v1;
                    }
                    // Tags the file did not have are not added.
                    file.RemoveTags(TagTypes.AllTags & ~keep);
                    file.Save();
                }
                return Result.OK;
            }
            catch (Exception)
            {
                return Result.Failed;
            }
        }

        public byte[] GetVersion2Buffer()
        {
            return Render(2);
        }

        public byte[] GetVersion3Buffer()
        {
            return Render(3);
        }

        public byte[] GetVersion4Buffer()
        {
            return Render(4);
        }

        private byte[] Render(byte major)
        {
            var tag = new Id3v2Tag();
            tag.Version = major;
            AddFramesTo(tag);
            return tag.Render().Data;
        }

        private void AddFramesTo(Id3v2Tag tag)
        {
            foreach (ID3TagFrame frame in Frames)
            {
                Frame tagLibFrame = frame.ToTagLib();
                if (tagLibFrame != null)
                    tag.AddFrame(tagLibFrame);
            }
        }

        private void Load(Id3v2Tag tag)
        {
            TagVersion = new ID3Version(tag.Version, 0);
            foreach (Frame frame in tag.GetFrames())
            {
                string id = frame.FrameId.ToString(StringType.Latin1);
                string name = FramesManager.NameOf(id, tag.Version);
                if (frame is TextInformationFrame && !(frame is UserTextInformationFrame))
                {
                    Frames.Add(new TextFrame(id, name) { Text = string.Join("/", ((TextInformationFrame)frame).Text) });
                }
                else if (frame is TagLib.Id3v2.CommentsFrame)
                {
                    var comment = (TagLib.Id3v2.CommentsFrame)frame;
                    Frames.Add(new AHD.ID3.Frames.CommentsFrame(id, name)
                    {
                        Text = comment.Text,
                        Description = comment.Description,
                        Language = comment.Language
                    });
                }
                else if (frame is AttachmentFrame && id == "APIC")
                {
                    var picture = (AttachmentFrame)frame;
                    int type = (int)picture.Type;
                    Frames.Add(new AHD.ID3.Frames.AttachedPictureFrame(id, name, picture.Description, (int)picture.TextEncoding)
                    {
                        MIME = picture.MimeType,
                        PictureData = picture.Data.Data,
                        PictureType = ID3FrameConsts.PictureTypes[type < ID3FrameConsts.PictureTypes.Length ? type : 0]
                    });
                }
                else
                {
                    Frames.Add(new ID3TagFrame(id, name) { Raw = frame.Clone() });
                }
            }
        }
    }
}

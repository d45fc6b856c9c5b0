using System;
using System.IO;
using AHD.ID3;
using AHD.ID3.Frames;
using AHD.ID3.Types;
using ElveZo.Chunks.Writers;

namespace ElveZo
{
    public static partial class Utils
    {
        private const string FrontCoverId = "APIC";

        /// <summary>
        /// The ID3v2 tag of a WAV/AIFF ("id3 " chunk) or MP3 file, or null.
        /// </summary>
        private static ID3v2 ReadID3v2(string file, out ID3v1 id3v1)
        {
            id3v1 = null;
            if (isWaveFile(file) || isAiffFile(file))
            {
                using (ID3RiffWriter rw = new ID3RiffWriter())
                {
                    if (!rw.Open(file))
                        return null;
                    return rw.ID3v2;
                }
            }
            if (isMP3File(file))
            {
                ID3TagWrapper tags = new ID3TagWrapper(file, true);
                id3v1 = tags.HasID3V1 ? tags.ID3v1 : null;
                return tags.HasID3V2 ? tags.ID3v2 : null;
            }
            return null;
        }

        /// <summary>
        /// The front cover picture of the file's ID3v2 tag (else its first picture), or null.
        /// </summary>
        public static byte[] ID3GetCoverImage(string file)
        {
            ID3v1 v1;
            ID3v2 tag = ReadID3v2(file, out v1);
            if (tag == null)
                return null;
            byte[] first = null;
            foreach (ID3TagFrame frame in tag.Frames)
            {
                AttachedPictureFrame picture = frame as AttachedPictureFrame;
                if (picture == null || picture.PictureData == null)
                    continue;
                if (picture.PictureType == ID3FrameConsts.PictureTypes[3])
                    return picture.PictureData;
                if (first == null)
                    first = picture.PictureData;
            }
            return first;
        }

        /// <summary>
        /// Puts the image file in as the front cover of the file's ID3v2 tag (replacing an older
        /// front cover; a file without a tag gets a v2.3 tag) and writes the tag back.
        /// </summary>
        public static bool ID3SetCoverImage(string file, string image)
        {
            try
            {
                if (!File.Exists(file) || !File.Exists(image))
                    return false;
                ID3v1 v1;
                ID3v2 tag = ReadID3v2(file, out v1);
                if (tag == null)
                {
                    if (!isUnCompressedFile(file) && !isMP3File(file))
                        return false;
                    tag = new ID3v2();
                    tag.TagVersion = new ID3Version((byte)3, (byte)0);
                }
                tag.Frames.RemoveAll(f => f is AttachedPictureFrame && ((AttachedPictureFrame)f).PictureType == ID3FrameConsts.PictureTypes[3]);
                AttachedPictureFrame cover = new AttachedPictureFrame(FrontCoverId, "Attached picture frame", null, 0);
                string ext = Path.GetExtension(image).ToLower();
                cover.MIME = ext == ".png" ? "image/png" : ext == ".gif" ? "image/gif" : ext == ".bmp" ? "image/bmp" : "image/jpeg";
                cover.PictureType = ID3FrameConsts.PictureTypes[3];
                cover.PictureData = File.ReadAllBytes(image);
                tag.Frames.Add(cover);

                if (isMP3File(file))
                    return (v1 == null ? tag.Save(file) : tag.Save(file, v1)) == Result.OK;
                using (ID3RiffWriter rw = new ID3RiffWriter())
                {
                    if (!rw.Open(file))
                        return false;
                    return rw.Write(tag);
                }
            }
            catch (Exception e)
            {
                LogWrite(LogEventType.Error, "ID3SetCoverImage: " + e.Message);
                return false;
            }
        }
    }
}

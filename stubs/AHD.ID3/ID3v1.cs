// Stand-in for ID3v1 of the AHD ID3 tag library (AHD.ID3): the fields of an MP3 file's ID3v1 tag
// that the callers edit; ID3v2.Save writes them through TagLibSharp.
namespace AHD.ID3
{
    public class ID3v1
    {
        internal ID3v1(TagLib.Id3v1.Tag tag)
        {
            Title = tag.Title ?? "";
            Artist = tag.FirstPerformer ?? "";
            Album = tag.Album ?? "";
            Comment = tag.Comment ?? "";
            Genre = tag.FirstGenre ?? "";
            Track = (byte)tag.Track;
        }

        public string Title { get; set; }
        public string Artist { get; set; }
        public string Album { get; set; }
        public string Comment { get; set; }
        /// <summary>A genre name; one that ID3v1 does not list is stored as "no genre".</summary>
        public string Genre { get; set; }
        public byte Track { get; set; }

        internal void CopyTo(TagLib.Id3v1.Tag tag)
        {
            tag.Title = Title;
            tag.Performers = new[] { Artist };
            tag.Album = Album;
            tag.Comment = Comment;
            tag.Genres = new[] { Genre };
            tag.Track = Track;
        }
    }
}

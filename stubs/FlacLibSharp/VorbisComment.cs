// Stand-in for VorbisComment of the FLAC metadata library (FlacLibSharp): the VORBIS_COMMENT
// metadata block (vendor string and NAME=value fields; names match without regard to case).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FlacLibSharp
{
    public class VorbisComment : MetadataBlock, IEnumerable<KeyValuePair<string, VorbisCommentValues>>
    {
        private string vendor = "";
        private readonly List<KeyValuePair<string, VorbisCommentValues>> fields = new List<KeyValuePair<string, VorbisCommentValues>>();

        public VorbisComment()
        {
        }

        internal VorbisComment(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                vendor = ReadString(reader);
                uint count = reader.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    string field = ReadString(reader);
                    int eq = field.IndexOf('=');
                    if (eq <= 0)
                        throw new InvalidDataException("Bad Vorbis comment field: " + field);
                    Add(field.Substring(0, eq), field.Substring(eq + 1));
                }
            }
        }

        public VorbisCommentValues Title { get { return GetValues("TITLE"); } }
        public VorbisCommentValues Artist { get { return GetValues("ARTIST"); } }
        public VorbisCommentValues Album { get { return GetValues("ALBUM"); } }
        public VorbisCommentValues Genre { get { return GetValues("GENRE"); } }
        public VorbisCommentValues Date { get { return GetValues("DATE"); } }
        public VorbisCommentValues TrackNumber { get { return GetValues("TRACKNUMBER"); } }

        public bool ContainsField(string key)
        {
            VorbisCommentValues values = Find(key);
            return values != null && values.Values.Count > 0;
        }

        /// <summary>Adds one more value under key.</summary>
        public void Add(string key, string value)
        {
            GetValues(key).Values.Add(value);
        }

        /// <summary>Replaces all values under key by value.</summary>
        public void Replace(string key, string value)
        {
            GetValues(key).Value = value;
        }

        public IEnumerator<KeyValuePair<string, VorbisCommentValues>> GetEnumerator()
        {
            foreach (var field in fields)
                if (field.Value.Values.Count > 0)
                    yield return field;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal override int BlockType { get { return 4; } }

        internal override byte[] GetData()
        {
            var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms, Encoding.UTF8))
            {
                var entries = new List<string>();
                foreach (var field in this)
                    foreach (string value in field.Value.Values)
                        entries.Add(field.Key + "=" + value);
                WriteString(writer, vendor);
                writer.Write((uint)entries.Count);
                foreach (string entry in entries)
                    WriteString(writer, entry);
            }
            return ms.ToArray();
        }

        private VorbisCommentValues Find(string key)
        {
            foreach (var field in fields)
                if (string.Equals(field.Key, key, StringComparison.OrdinalIgnoreCase))
                    return field.Value;
            return null;
        }

        private VorbisCommentValues GetValues(string key)
        {
            VorbisCommentValues values = Find(key);
            if (values == null)
            {
                values = new VorbisCommentValues();
                fields.Add(new KeyValuePair<string, VorbisCommentValues>(key, values));
            }
            return values;
        }

        private static string ReadString(BinaryReader reader)
        {
            uint length = reader.ReadUInt32();
            if (length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Vorbis comment length past the end of the block");
            return Encoding.UTF8.GetString(reader.ReadBytes((int)length));
        }

        private static void WriteString(BinaryWriter writer, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            writer.Write((uint)bytes.Length);
            writer.Write(bytes);
        }
    }
}

// Stand-in for FlacFile of the FLAC metadata library (FlacLibSharp): reads the metadata blocks of a
// FLAC file; Save rewrites the metadata and keeps the audio frames as they are.
using System;
using System.Collections.Generic;
using System.IO;

namespace FlacLibSharp
{
    public class FlacFile : IDisposable
    {
        private readonly string path;
        private long audioOffset;
        private readonly List<MetadataBlock> metadata = new List<MetadataBlock>();

        public FlacFile(string path)
        {
            this.path = path;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new BinaryReader(stream))
            {
                byte[] marker = reader.ReadBytes(4);
                if (marker.Length != 4 || marker[0] != 'f' || marker[1] != 'L' || marker[2] != 'a' || marker[3] != 'C')
                    throw new InvalidDataException("Not a FLAC file: " + path);
                bool last = false;
                while (!last)
                {
                    byte[] header = reader.ReadBytes(4);
                    if (header.Length != 4)
                        throw new InvalidDataException("FLAC metadata ends early: " + path);
                    last = (header[0] & 0x80) != 0;
                    int type = header[0] & 0x7F;
                    int length = header[1] << 16 | header[2] << 8 | header[3];
                    byte[] data = reader.ReadBytes(length);
                    if (data.Length != length)
                        throw new InvalidDataException("FLAC metadata ends early: " + path);
                    if (type == 4)
                        metadata.Add(new VorbisComment(data));
                    else
                        metadata.Add(new RawMetadataBlock(type, data));
                }
                if (metadata.Count == 0 || metadata[0].BlockType != 0)
                    throw new InvalidDataException("FLAC file without STREAMINFO: " + path);
                audioOffset = stream.Position;
            }
        }

        /// <summary>All metadata blocks, in file order.</summary>
        public List<MetadataBlock> Metadata
        {
            get { return metadata; }
        }

        /// <summary>The first Vorbis comment block, or null when the file has none.</summary>
        public VorbisComment VorbisComment
        {
            get
            {
                foreach (MetadataBlock block in metadata)
                    if (block is VorbisComment)
                        return (VorbisComment)block;
                return null;
            }
        }

        /// <summary>Writes the metadata list and then the file's audio frames back to the file.</summary>
        public void Save()
        {
            string tempName = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            long newOffset;
            try
            {
                using (var output = new FileStream(tempName, FileMode.CreateNew, FileAccess.Write))
                {
                    output.Write(new byte[] { (byte)'f', (byte)'L', (byte)'a', (byte)'C' }, 0, 4);
                    for (int i = 0; i < metadata.Count; i++)
                    {
                        byte[] data = metadata[i].GetData();
                        if (data.Length > 0xFFFFFF)
                            throw new InvalidDataException("FLAC metadata block too large");
                        int first = metadata[i].BlockType | (i == metadata.Count - 1 ? 0x80 : 0);
                        output.Write(new byte[] { (byte)first, (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
                        output.Write(data, 0, data.Length);
                    }
                    newOffset = output.Position;
                    using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        input.Position = audioOffset;
                        input.CopyTo(output);
                    }
                }
                File.Delete(path);
                File.Move(tempName, path);
                audioOffset = newOffset;
            }
            finally
            {
                if (File.Exists(tempName))
                    File.Delete(tempName);
            }
        }

        public void Dispose()
        {
        }
    }
}

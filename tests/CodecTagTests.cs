using System;
using System.IO;
using System.Linq;
using AHD.ID3;
using AHD.ID3.Types;
using ElveZo.Chunks.Writers;
using Xunit;

namespace ElveZo.Tests
{
    /// <summary>
    /// The ID3 chunk job of WAV files: ID3RiffWriter appends, replaces and downgrades the tag it is
    /// given (the ID3 library renders and parses the tag bytes).
    /// </summary>
    public class CodecTagTests
    {
        private static string MakeWave()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("RIFF".ToCharArray()); w.Write(36 + 200); w.Write("WAVE".ToCharArray());
                w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(200); w.Write(new byte[200]);
            }
            return path;
        }

        private static ID3v2 Tag(byte major, string title)
        {
            var tag = new ID3v2 { TagVersion = new ID3Version(major, 0) };
            new ID3v2QuickWrapper(tag).Title = title;
            return tag;
        }

        private static ID3v2 Write(string path, ID3v2 tag)
        {
            using (var writer = new ID3RiffWriter())
            {
                Assert.True(writer.Open(path));
                Assert.True(writer.Write(tag));
            }
            using (var reader = new ID3RiffWriter())
            {
                Assert.True(reader.Open(path));
                return reader.ID3v2;
            }
        }

        [Fact]
        public void Write_AppendsTagChunkToUntaggedWave()
        {
            string path = MakeWave();
            try
            {
                ID3v2 read = Write(path, Tag(3, "Door slam"));
                Assert.Equal("Door slam", new ID3v2QuickWrapper(read).Title);
                // The RIFF size covers the appended chunk.
                byte[] bytes = File.ReadAllBytes(path);
                Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Write_ReplacesTagThatIsLastChunk()
        {
            string path = MakeWave();
            try
            {
                Write(path, Tag(3, "First"));
                ID3v2 read = Write(path, Tag(3, "Second"));
                Assert.Equal("Second", new ID3v2QuickWrapper(read).Title);
                // The old chunk is replaced, not followed by a second one.
                string text = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path));
                Assert.Equal(text.IndexOf("ID3 "), text.LastIndexOf("ID3 "));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Write_DowngradesVersion4TagTo23()
        {
            FramesManager.InstallFrames();
            string path = MakeWave();
            try
            {
                ID3v2 tag = Tag(4, "Rain");
                new ID3v2QuickWrapper(tag).Mood = "Calm";
                ID3v2 read = Write(path, tag);
                Assert.Equal(3, read.TagVersion.Major);
                Assert.Equal("Rain", new ID3v2QuickWrapper(read).Title);
                // Mood is not among the frames the downgrade keeps.
                Assert.Equal("", new ID3v2QuickWrapper(read).Mood);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Write_DowngradeKeepsVersion4YearAsTyer()
        {
            FramesManager.InstallFrames();
            string path = MakeWave();
            try
            {
                ID3v2 tag = Tag(4, "Rain");
                tag.Frames.Add(new AHD.ID3.Frames.TextFrame("TDRC", "Recording time") { Text = "1999" });
                ID3v2 read = Write(path, tag);
                Assert.Contains(read.Frames, f => f is AHD.ID3.Frames.TextFrame && ((AHD.ID3.Frames.TextFrame)f).Text == "1999");
                // A 2.3 tag holds the year in TYER.
                Assert.Contains("TYER", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path)));
            }
            finally
            {
                File.Delete(path);
            }
        }

        // ToBytes gives the first 320-byte marker entry of the body (zeros past a short one), and
        // ToStruct reads the fields after the 256-byte label as Parse does.
        [Fact]
        public void R64mEntryBytesAndFields()
        {
            byte[] body = new byte[640];
            for (int i = 0; i < body.Length; i++)
                body[i] = (byte)(i * 7 + 1);
            Type type = typeof(ElveZo.Chunks.Chunk).Assembly.GetType("ElveZo.Chunks.r64mChunk");
            Func<byte[], object> r64m = data => Activator.CreateInstance(type, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                null, new object[] { new ElveZo.Chunks.Chunk(0, "r64m", data) }, null);
            byte[] bytes = (byte[])type.GetMethod("ToBytes").Invoke(r64m(body), null);
            Assert.Equal(body.Take(320).ToArray(), bytes);
            Assert.Equal(body.Take(100).Concat(new byte[220]).ToArray(), (byte[])type.GetMethod("ToBytes").Invoke(r64m(body.Take(100).ToArray()), null));
            object marker = type.GetMethod("ToStruct").Invoke(r64m(body), new object[] { bytes });
            var vendor = (ElveZo.Chunks._Guid)marker.GetType().GetField("vendorAndProduct").GetValue(marker);
            Assert.Equal(BitConverter.ToUInt32(body, 288), vendor.data1);
        }
    }
}

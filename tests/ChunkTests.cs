using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using AHD.ID3;
using ElveZo;
using ElveZo.Chunks;
using ElveZo.Chunks.Writers;
using Xunit;

// The audio-file chunk model: WaveStreamReader and the typed chunks reading markers and metadata,
// ID3RiffWriter writing into WAV and AIFF files, and ChunkParser reading the result back.
public class ChunkTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "elvezo-chunk-" + Guid.NewGuid().ToString("N"));

    public ChunkTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { Directory.Delete(dir, true); }

    static byte[] Le(params int[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

    static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    static byte[] Id(string id) => Encoding.ASCII.GetBytes(id);

    // 16-bit stereo PCM at 48 kHz.
    static readonly byte[] Fmt = Concat(new byte[] { 1, 0, 2, 0 }, Le(48000, 192000), new byte[] { 4, 0, 16, 0 });

    // A RIFF/WAVE file of the given chunks, each padded to even length.
    string Wave(string name, params (string id, byte[] body)[] chunks)
    {
        var ms = new MemoryStream();
        foreach (var (id, body) in chunks)
        {
            ms.Write(Id(id), 0, 4);
            ms.Write(Le(body.Length), 0, 4);
            ms.Write(body, 0, body.Length);
            if (body.Length % 2 == 1) ms.WriteByte(0);
        }
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, Concat(Id("RIFF"), Le((int)ms.Length + 4), Id("WAVE"), ms.ToArray()));
        return path;
    }

    static byte[] Id3Tag(string title)
    {
        var tag = new ID3v2();
        new ID3v2QuickWrapper(tag).Title = title;
        return tag.GetVersion3Buffer();
    }

    static byte[] Bext(string description, string history)
    {
        var bext = new BextChunk { Description = description, CodingHistory = history };
        return bext.data;
    }

    static string Value(ChunkParser cp, string chunk, string name) =>
        cp.tags.Where(t => t.Chunk == chunk && t.Name == name).Select(t => t.Value).FirstOrDefault();

    [Fact]
    public void WaveStreamReader_and_smpl_cue_LIST_chunks_give_the_markers()
    {
        string path = Wave("markers.wav",
            ("fmt ", Fmt),
            ("data", new byte[16]),
            ("cue ", Le(2, 1, 100, 0x61746164, 0, 0, 100, 2, 400, 0x61746164, 0, 0, 400)),
            ("LIST", Concat(Id("adtl"), Id("labl"), Le(10, 1), Id("Intro\0"), Id("ltxt"), Le(20, 2, 250), Id("rgn "), new byte[8])),
            ("smpl", Concat(Le(0, 0, 20833, 60, 0, 0, 0, 1, 0), Le(2, 0, 400, 650, 0, 0))));

        using (var ws = new WaveStreamReader(path))
        {
            Assert.Equal(new[] { "fmt ", "data", "cue ", "LIST", "smpl" }, ws.chunkList.Select(c => c.signature));
            Assert.Equal(44, ws.dataOffset);

            var smpl = new SMPLChunk(ws.chunkList[4]);
            Assert.Equal(1, smpl.Parse());
            Assert.Equal(new[] { 2, 400, 650 }, new[] { smpl.LoopPoints[0].dwIdentifier, smpl.LoopPoints[0].start, smpl.LoopPoints[0].end });

            var cp = new ChunkParser();
            var cues = cp.ParseCueChunk(path, ws.chunkList[2]);
            Assert.Equal(new[] { 100, 400 }, cues.Select(c => c.dwPosition));
            var list = cp.ParseListChunk(path, ws.chunkList[3]);
            Assert.Equal("Intro", list.tags["labl:1"]);
            Assert.Equal(250, list.loops[2]);
        }
    }

    [Fact]
    public void CueChunkWF_pairs_the_AIFF_cue_points_with_their_labels_and_lengths()
    {
        byte[] cue = Le(2, 1, 100, 0x61746164, 0, 0, 100, 2, 400, 0x61746164, 0, 0, 400);
        byte[] list = Concat(Id("adtl"), Id("labl"), Le(8, 1), Id("Hit\0"), Id("labl"), Le(9, 2), Id("Tail\0"), new byte[1],
                             Id("ltxt"), Le(20, 2, 250), Id("rgn "), new byte[8]);
        byte[] body = Concat(Id("AIFF"), Id("SSND"), new byte[] { 0, 0, 0, 8 }, new byte[8],
                             Id("CUE "), BitConverter.GetBytes(Endian.SwapUInt32((uint)cue.Length)), cue,
                             Id("LIST"), BitConverter.GetBytes(Endian.SwapUInt32((uint)list.Length)), list);
        string path = Path.Combine(dir, "cues.aif");
        File.WriteAllBytes(path, Concat(Id("FORM"), BitConverter.GetBytes(Endian.SwapUInt32((uint)body.Length)), body));

        CueChunkWF.lsCuePointIDs = new Dictionary<int, CueChunkWF.CueStruct>();
        Assert.Equal(1, CueChunkWF.ParseAIF(path));
        Assert.Equal(("Hit", 100L, 0L), (CueChunkWF.lsCuePointIDs[1].Text, CueChunkWF.lsCuePointIDs[1].SamplePosition, CueChunkWF.lsCuePointIDs[1].SampleCount));
        Assert.Equal(("Tail", 400L, 250L), (CueChunkWF.lsCuePointIDs[2].Text, CueChunkWF.lsCuePointIDs[2].SamplePosition, CueChunkWF.lsCuePointIDs[2].SampleCount));
    }

    [Fact]
    public void CueChunkWF_reads_the_names_and_region_length_of_an_AIFF_with_a_Loop_by_cue_id()
    {
        // As SaveMarkerData lays them out: a CUE, a Region (labl + ltxt) and a Loop (labl + "type=6" note).
        byte[] cue = Le(3, 1, 100, 0x61746164, 0, 0, 100, 2, 400, 0x61746164, 0, 0, 400, 3, 800, 0x61746164, 0, 0, 800);
        byte[] list = Concat(Id("adtl"), Id("labl"), Le(8, 1), Id("Hit\0"), Id("labl"), Le(9, 2), Id("Tail\0"), new byte[1],
                             Id("ltxt"), Le(20, 2, 250), Id("rgn "), new byte[8],
                             Id("labl"), Le(9, 3), Id("Loop\0"), new byte[1], Id("note"), Le(11, 3), Id("type=6\0"), new byte[1]);
        byte[] body = Concat(Id("AIFF"), Id("SSND"), new byte[] { 0, 0, 0, 8 }, new byte[8],
                             Id("CUE "), BitConverter.GetBytes(Endian.SwapUInt32((uint)cue.Length)), cue,
                             Id("LIST"), BitConverter.GetBytes(Endian.SwapUInt32((uint)list.Length)), list);
        string path = Path.Combine(dir, "loop.aif");
        File.WriteAllBytes(path, Concat(Id("FORM"), BitConverter.GetBytes(Endian.SwapUInt32((uint)body.Length)), body));

        Assert.Equal(new[] { ("Hit", 100L, 0L), ("Tail", 400L, 250L), ("Loop", 800L, 0L) },
                     CueChunkWF.LoadCues(path).Select(c => (c.Text, c.SamplePosition, c.SampleCount)));
    }

    [Fact]
    public void ID3RiffWriter_rewrite_keeps_the_bext_and_ChunkParser_reads_both_back()
    {
        // The old tag is not the last chunk, so Write rebuilds the whole file; the odd-sized LIST
        // is padded on the way.
        string path = Wave("rewrite.wav",
            ("fmt ", Fmt),
            ("bext", Bext("Rain on tin roof", "A=PCM,F=48000")),
            ("id3 ", Id3Tag("Old")),
            ("data", new byte[16]),
            ("LIST", Concat(Id("INFO"), Id("INAM"), Le(6), Id("Rainy\0"), Id("ICMT"), Le(3), Id("ok\0"))));

        var writer = new ID3RiffWriter();
        Assert.True(writer.Open(path));
        Assert.Equal("Old", new ID3v2QuickWrapper(writer.ID3v2).Title);
        var tag = new ID3v2();
        new ID3v2QuickWrapper(tag).Title = "Thunder";
        Assert.True(writer.Write(tag));

        var cp = new ChunkParser();
        var p = new insertParameters();
        var errors = new StringCollection();
        Assert.Equal(1, cp.ParseWaveTags(path, p, errors));
        Assert.True(p.isBext && p.isWAVId3 && p.isList);
        Assert.Equal("Rain on tin roof", Value(cp, "WAV.BEXT", "Description"));
        Assert.Equal("A=PCM,F=48000\r\nElveZo Injected", Value(cp, "WAV.BEXT", "CodingHistory"));
        Assert.Equal("Thunder", Value(cp, "WAV.ID3v2", "Title"));
        Assert.Equal("Rainy", Value(cp, "WAV.LIST", "INAM"));
        Assert.Equal(1, cp.tags.Count(t => t.Chunk == "WAV.ID3v2" && t.Name == "Title"));
        // The RIFF size covers the longer bext that was written.
        byte[] file = File.ReadAllBytes(path);
        Assert.Equal(file.Length - 8, BitConverter.ToInt32(file, 4));
    }

    [Fact]
    public void AIFF_in_a_wave_parse_gives_minus_one_and_ParseAifTags_reads_the_appended_ID3()
    {
        // COMM: 2 channels, 4 frames, 16 bit, 48000 Hz as an 80-bit extended number.
        byte[] comm = { 0, 2, 0, 0, 0, 4, 0, 16, 0x40, 0x0E, 0xBB, 0x80, 0, 0, 0, 0, 0, 0 };
        byte[] body = Concat(Id("AIFF"), Id("COMM"), new byte[] { 0, 0, 0, 18 }, comm,
                             Id("SSND"), new byte[] { 0, 0, 0, 24 }, new byte[24]);
        string path = Path.Combine(dir, "rain.aif");
        File.WriteAllBytes(path, Concat(Id("FORM"), BitConverter.GetBytes(Endian.SwapUInt32((uint)body.Length)), body));

        var writer = new ID3RiffWriter();
        Assert.True(writer.Open(path));
        var tag = new ID3v2();
        new ID3v2QuickWrapper(tag).Title = "Drizzle";
        Assert.True(writer.Write(tag));

        byte[] file = File.ReadAllBytes(path);
        Assert.Equal((uint)file.Length - 8, Endian.SwapUInt32(BitConverter.ToUInt32(file, 4)));
        var cp = new ChunkParser();
        var p = new insertParameters();
        Assert.Equal(-1, cp.ParseWaveTags(path, p, new StringCollection()));
        Assert.Equal(1, cp.ParseAifTags(path, p, new StringCollection()));
        Assert.True(p.isAif && p.isAifID3 && p.isComm && p.isSSND);
        Assert.Equal("Drizzle", Value(cp, "AIF.ID3v2", "Title"));
    }

    [Fact]
    public void iXml_fields_set_before_saving_are_in_the_chunk_ChunkParser_reads()
    {
        var bext = new BextChunk { Description = "Rain" };
        var ixml = new iXmlChunk { PROJECT = "Storm", MediaTrackTitle = "Thunder" };
        ixml.BWF_Add(bext);
        ixml.Align(4);
        Assert.Contains("encoding=\"utf-8\"", Encoding.UTF8.GetString(ixml.data).ToLower());

        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        ixml.Save(w);
        byte[] chunk = ms.ToArray();
        Assert.Equal(ixml.len, BitConverter.ToInt32(chunk, 4));
        string path = Wave("ixml.wav", ("fmt ", Fmt), ("data", new byte[16]), ("iXML", chunk.Skip(8).ToArray()));

        var cp = new ChunkParser();
        var p = new insertParameters();
        Assert.Equal(1, cp.ParseWaveTags(path, p, new StringCollection()));
        Assert.True(p.isIxml);
        Assert.Equal("Storm", Value(cp, "WAV.IXML", "PROJECT"));
        Assert.Equal("Thunder", Value(cp, "WAV.IXML", "MediaTrackTitle"));
        Assert.Equal("Rain", Value(cp, "WAV.IXML", "BWF_Description"));
    }

    [Fact]
    public void Wave_whose_fmt_chunk_runs_past_the_end_is_rejected()
    {
        string path = Path.Combine(dir, "broken.wav");
        File.WriteAllBytes(path, Concat(Id("RIFF"), Le(1000), Id("WAVE"), Id("fmt "), Le(1000), Fmt));

        using (var ws = new WaveStreamReader(path))
            Assert.Empty(ws.chunkList);
        Assert.False(new ID3RiffWriter().Open(path));
        var errors = new StringCollection();
        Assert.Equal(0, new ChunkParser().ParseWaveTags(path, new insertParameters(), errors));
        Assert.NotEmpty(errors);
    }

    [Fact]
    public void ID3ChunkWriter_saves_its_own_file_s_tag_while_a_second_writer_is_open()
    {
        string first = Wave("first.wav", ("fmt ", Fmt), ("data", new byte[16]), ("id3 ", Id3Tag("Alpha")));
        string second = Wave("second.wav", ("fmt ", Fmt), ("data", new byte[16]), ("id3 ", Id3Tag("Beta")));
        using (var writer = new ID3ChunkWriter(first))
        using (new ID3ChunkWriter(second))
            Assert.True(writer.Save());

        var cp = new ChunkParser();
        Assert.Equal(1, cp.ParseWaveTags(first, new insertParameters(), new StringCollection()));
        Assert.Equal("Alpha", Value(cp, "WAV.ID3v2", "Title"));
    }

    [Fact]
    public void ID3_burn_in_into_an_AIFF_with_an_odd_sized_chunk_keeps_the_chunk_and_the_audio()
    {
        // AIFF chunks: big-endian sizes, an odd body followed by a pad byte.
        byte[] Be(int v) => BitConverter.GetBytes(Endian.SwapUInt32((uint)v));
        byte[] Aiff(string id, byte[] body) => Concat(Id(id), Be(body.Length), body, new byte[body.Length % 2]);
        byte[] comm = Aiff("COMM", new byte[] { 0, 2, 0, 0, 0, 4, 0, 16, 0x40, 0x0E, 0xBB, 0x80, 0, 0, 0, 0, 0, 0 });
        byte[] ssnd = Aiff("SSND", Concat(new byte[8], Enumerable.Range(1, 16).Select(i => (byte)i).ToArray()));
        byte[] anno = Aiff("ANNO", Id("Thunder"));
        // An old tag before the audio makes Write rebuild the file; with no tag it appends after the
        // odd chunk.
        foreach (byte[] chunks in new[] { Concat(comm, anno, Aiff("ID3 ", Id3Tag("Old")), ssnd), Concat(comm, ssnd, anno) })
        {
            string path = Path.Combine(dir, "odd.aif");
            File.WriteAllBytes(path, Concat(Id("FORM"), Be(chunks.Length + 4), Id("AIFF"), chunks));
            var record = new Dictionary<string, string> { { "id", "1" }, { "filename", "odd.aif" }, { "track_title", "Downpour" } };
            using (var writer = new ID3ChunkWriter(path))
            {
                Assert.True(writer.FillFromRecord(record));
                Assert.True(writer.Save());
            }

            var cp = new ChunkParser();
            var p = new insertParameters();
            Assert.Equal(1, cp.ParseAifTags(path, p, new StringCollection()));
            Assert.Equal("Downpour", Value(cp, "AIF.ID3v2", "Title"));
            Assert.Equal("Thunder", Value(cp, "AIF.ANNO", "Annotation"));
            Assert.True(p.isComm && p.isSSND);
            byte[] file = File.ReadAllBytes(path);
            Assert.Equal((uint)file.Length - 8, Endian.SwapUInt32(BitConverter.ToUInt32(file, 4)));
            int at = Enumerable.Range(0, file.Length - ssnd.Length + 1).Where(i => file.Skip(i).Take(ssnd.Length).SequenceEqual(ssnd)).DefaultIfEmpty(-1).First();
            Assert.True(at > 0 && at % 2 == 0);
        }
    }
}

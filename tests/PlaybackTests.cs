using System;
using System.IO;
using System.Linq;
using ElveZo;
using Xunit;

// The playback engine (SoundPlayer, WaveformEngine, MyWaveForm) and the Pro Tools split window all
// read WindowMain, so they cannot load here. What runs: WaveSplitter, which decodes a sound file
// through BASS into one file per channel for the Pro Tools spot, and FindFiles, the import's walk.
public class PlaybackTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "hplay-" + Guid.NewGuid().ToString("N"));

    public PlaybackTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    // 16-bit PCM WAV; samples interleaved.
    string Wav(string name, int rate, int chans, short[] samples)
    {
        string path = Path.Combine(dir, name);
        using (var w = new BinaryWriter(File.Create(path)))
        {
            w.Write("RIFF".ToCharArray()); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)chans); w.Write(rate); w.Write(rate * chans * 2);
            w.Write((short)(chans * 2)); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(samples.Length * 2);
            foreach (short s in samples) w.Write(s);
        }
        return path;
    }

    static short[] Mono(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        Assert.Equal(1, BitConverter.ToInt16(b, 22));   // channels
        Assert.Equal(16, BitConverter.ToInt16(b, 34));  // bits
        int n = BitConverter.ToInt32(b, 40) / 2;
        return Enumerable.Range(0, n).Select(i => BitConverter.ToInt16(b, 44 + 2 * i)).ToArray();
    }

    [Fact]
    public void StereoFileIsSplitIntoOneMonoFilePerChannelWithItsOwnSamples()
    {
        // 1000 frames: left is a ramp up to a peak of 20000, right a constant -300.
        short[] samples = new short[2000];
        for (int f = 0; f < 1000; f++) { samples[2 * f] = (short)(f * 20); samples[2 * f + 1] = -300; }
        string src = Wav("take.wav", 48000, 2, samples);
        string dest = Path.Combine(dir, "out");
        Directory.CreateDirectory(dest);

        using (var splitter = new WaveSplitter())
        {
            Assert.True(splitter.Split(src, dest, false), splitter.error);
            Assert.Equal(1000, splitter.channelSamples);
            Assert.Equal(new[] { "take.L.wav", "take.R.wav" }, splitter.channelFile.Select(Path.GetFileName));
            short[] left = Mono(splitter.channelFile[0]), right = Mono(splitter.channelFile[1]);
            Assert.Equal(48000, BitConverter.ToInt32(File.ReadAllBytes(splitter.channelFile[0]), 24));
            Assert.Equal(1000, left.Length);
            Assert.Equal(19980, left.Max());
            Assert.Equal(samples.Where((s, i) => i % 2 == 0), left);
            Assert.All(right, s => Assert.Equal(-300, s));

            // A second split of the same file does not overwrite the first files.
            Assert.True(splitter.Split(src, dest, false));
            Assert.Equal("take_2.L.wav", Path.GetFileName(splitter.channelFile[0]));
        }
    }

    [Fact]
    public void SplitOfAFileThatIsNoSoundFails()
    {
        string bad = Path.Combine(dir, "notes.wav");
        File.WriteAllText(bad, "not audio");
        using (var splitter = new WaveSplitter())
        {
            Assert.False(splitter.Split(bad, dir, false));
            Assert.NotEqual("", splitter.error);
            Assert.Empty(splitter.channelFile);
        }
    }

    [Fact]
    public void ImportWalkFindsFilesOfSubfoldersOnlyWhenRecursiveAndStopsOnCancel()
    {
        Directory.CreateDirectory(Path.Combine(dir, "a", "b"));
        File.WriteAllText(Path.Combine(dir, "top.wav"), "");
        File.WriteAllText(Path.Combine(dir, "a", "b", "deep.wav"), "");

        using (var flat = new FindFiles(false))
        {
            Assert.True(flat.Search(dir, "*.*"));
            Assert.Equal(new[] { "top.wav" }, flat.Files.Select(Path.GetFileName));
        }
        using (var walk = new FindFiles(true))
        {
            int folders = 0;
            walk.SearchProgress = (ref string folder, ref bool cancel) => folders++;
            Assert.True(walk.Search(dir, "*.*"));
            Assert.Equal(new[] { "top.wav", "deep.wav" }, walk.Files.Select(Path.GetFileName));
            Assert.Equal(3, folders);

            walk.SearchProgress = (ref string folder, ref bool cancel) => cancel = folder.EndsWith("b");
            Assert.False(walk.Search(dir, "*.*"));
            Assert.False(walk.Search(Path.Combine(dir, "missing"), "*.*"));
        }
    }
}

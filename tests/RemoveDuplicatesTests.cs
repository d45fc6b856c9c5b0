using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.IO;
using ElveZo;
using ElveZo.Chunks;
using Un4seen.Bass;
using Xunit;

// The import option "Remove Duplicates": after an import WindowRemoveDuplicatesProgress runs
// DatabaseController.RemoveDuplicates, which keeps the oldest record of each file.
public class RemoveDuplicatesTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "elvezo-dup-" + Guid.NewGuid().ToString("N"));
    readonly DatabaseController dbc = new DatabaseController();

    public RemoveDuplicatesTests() { Directory.CreateDirectory(dir); }

    public void Dispose()
    {
        dbc.Close(2);
        Directory.Delete(dir, true);
    }

    int Import(string name)
    {
        var info = new BASS_CHANNELINFO { freq = 48000, chans = 2, origres = 24, ctype = BASSChannelType.BASS_CTYPE_STREAM_WAV_PCM };
        var errors = new StringCollection();
        DbTransaction tr = dbc.dbConnection.BeginTransaction();
        int id = dbc.AddFile(Path.Combine(dir, name), new List<Tag>(), info, new insertParameters { length = 2 }, errors, tr, "");
        tr.Commit();
        return id;
    }

    [Fact]
    public void ARepeatedImportLeavesTheOldestRecordOfEachFile()
    {
        Assert.True(dbc.Create(Path.Combine(dir, "library.db")));
        int rain = Import("rain.wav");
        int wind = Import("wind.wav");
        int rainAgain = Import("rain.wav");
        Assert.True(rainAgain > wind);
        Assert.Equal(3, dbc.GetMaxRecordsOfDB());

        dbc.RemoveDuplicates();

        Assert.Equal(2, dbc.GetMaxRecordsOfDB());
        Assert.Equal("rain.wav", dbc.getValueFromDB("filename", rain));
        Assert.Equal("wind.wav", dbc.getValueFromDB("filename", wind));
        Assert.Equal("", dbc.getValueFromDB("filename", rainAgain) ?? "");
    }
}

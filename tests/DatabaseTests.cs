using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.IO;
using ElveZo;
using ElveZo.Chunks;
using Un4seen.Bass;
using Xunit;

// The library database: DatabaseController.Create, the import's AddFile, the search's
// QueryBuilder/SqlBuilder over the created schema, record updates and deletes.
public class DatabaseTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "elvezo-db-" + Guid.NewGuid().ToString("N"));
    readonly DatabaseController dbc = new DatabaseController();

    public DatabaseTests() { Directory.CreateDirectory(dir); }

    public void Dispose()
    {
        dbc.Close(2);
        Directory.Delete(dir, true);
    }

    // As DBAddFile does: one file inside the import's transaction.
    int Import(string name, string bextDescription, string group = "")
    {
        var info = new BASS_CHANNELINFO { freq = 48000, chans = 2, origres = 24, ctype = BASSChannelType.BASS_CTYPE_STREAM_WAV_PCM };
        var tags = new List<Tag> { new Tag("WAV.BEXT", "Description", bextDescription) };
        var errors = new StringCollection();
        DbTransaction tr = dbc.dbConnection.BeginTransaction();
        int id = dbc.AddFile(Path.Combine(dir, "Rain", name), tags, info, new insertParameters { length = 12.5 }, errors, tr, group);
        tr.Commit();
        Assert.Empty(errors);
        return id;
    }

    // The full-text branch of the results query (ElveZoDataTableAdapters.soundTableAdapter.FillBy,
    // which itself reads WindowMain and so does not load under Mono).
    List<string> FullTextSearch(string field, string value)
    {
        var qb = new QueryBuilder();
        string where;
        value = qb.removeIllegalCharacter(value).Replace("'", "''").Trim();
        if (QueryBuilder.IsOnlyNotQuery(value))
            where = "WHERE " + qb.AddSearchParamForNotQuery(field.ToLower(), value, "AND");
        else
        {
            qb.AddSearchParam(field.ToLower(), value, "AND");
            where = " WHERE v_sound match '" + qb.GetSearchParams() + "'";
        }
        return Filenames("SELECT rowid as id, filename, type, sample_rate FROM v_sound nolock " + where);
    }

    List<string> Filenames(string sql)
    {
        var names = new List<string>();
        using (DbCommand cmd = dbc.dbConnection.CreateCommand())
        {
            cmd.CommandText = sql;
            using (DbDataReader r = cmd.ExecuteReader())
                while (r.Read())
                    names.Add(r["filename"] + "|" + r["type"] + "|" + r["sample_rate"]);
        }
        return names;
    }

    [Fact]
    public void CreatedDatabaseTakesAnImportedFileAndTheSearchFindsIt()
    {
        Assert.True(dbc.Create(Path.Combine(dir, "library.db")));
        Assert.True(dbc.CheckIsAllColumnsExist());

        int id = Import("heavy_rain.wav", "Heavy rain on a tin roof");
        Assert.True(id > 0);
        Import("snow_steps.wav", "Footsteps in snow");

        // Simple search mode: one box over several fields.
        const string simple = "filename+description+subcategory+category+keywords+comments+notes";
        Assert.Equal(new[] { "heavy_rain.wav|WAV|48000" }, FullTextSearch(simple, "tin ro"));
        Assert.Empty(FullTextSearch("filename", "tin"));
        Assert.Equal(new[] { "heavy_rain.wav|WAV|48000" }, FullTextSearch("All", "-snow"));
        // A second search gives its own record, not the first one's.
        Assert.Equal(new[] { "snow_steps.wav|WAV|48000" }, FullTextSearch(simple, "snow"));
        // Thesaurus groups as FillBy joins them: the words of a group are alternatives.
        Assert.Equal(new[] { "heavy_rain.wav|WAV|48000", "snow_steps.wav|WAV|48000" }, FullTextSearch(simple, "(rain snow)"));
        Assert.Equal(new[] { "heavy_rain.wav|WAV|48000" }, FullTextSearch(simple, "(tin ceiling)AND(roof attic)"));
        // The results list reads the rating of an imported record as a number.
        Assert.Equal(3m, Convert.ToDecimal(dbc.getValueFromDB("rating", id), System.Globalization.CultureInfo.InvariantCulture));

        // The LIKE search when full-text search is off.
        var sb = new SqlBuilder();
        sb.AddSearchParam("desc+fname", "roof");
        Assert.Equal(new[] { "heavy_rain.wav|WAV|48000" }, Filenames("SELECT filename, type, sample_rate FROM sound nolock" + sb.GetSearchParams()));

        // The worker links the batch it committed to the import.
        int idImport = dbc.insertIntoImports("Rain", new List<string> { dir }, "0", 0, true);
        dbc.updateImportIds(idImport.ToString(), 2, "");
        Assert.Equal(2, dbc.GetFileIds(idImport.ToString()).Split(',').Length);
    }

    // Thesaurus searches as the search box writes them from Thesaurus.xml (SearchBoxSuggestionProvider
    // reads WindowMain and so does not load under Mono): a word's synonyms widen, an excluded word's narrow.
    [Fact]
    public void ThesaurusSynonymsWidenAndExcludedSynonymsNarrow()
    {
        Assert.True(dbc.Create(Path.Combine(dir, "library.db")));
        Import("rain.wav", "Rain on leaves");
        Import("drizzle.wav", "Light drizzle");
        Import("heavy_shower.wav", "Heavy shower");
        Import("strong_wind.wav", "Strong wind");

        const string simple = "filename+description+subcategory+category+keywords+comments+notes";
        // "rain"
        Assert.Equal(3, FullTextSearch(simple, "(rain drizzle shower downpour)").Count);
        // "heavy -rain" in simple mode, and "-rain heavy" as FillBy joins boxes 1 and 2 in advanced mode.
        Assert.Equal(new[] { "strong_wind.wav|WAV|48000" }, FullTextSearch(simple, "(heavy strong hard) (-rain -drizzle -shower -downpour)"));
        Assert.Equal(new[] { "strong_wind.wav|WAV|48000" }, FullTextSearch("description", "(-rain -drizzle -shower -downpour)AND(heavy strong hard)"));
    }

    [Fact]
    public void UpdatesAndDeletesReachTheSearch()
    {
        Assert.True(dbc.Create(Path.Combine(dir, "library.db")));
        int id = Import("heavy_rain.wav", "Heavy rain");

        Assert.Equal(1, dbc.UpdateSoundField(id.ToString(), "Category", "WEATHER"));
        Assert.Equal("WEATHER", dbc.getValueFromDB("category", id));
        Assert.Single(FullTextSearch("category", "weather"));
        Assert.Equal(0, dbc.UpdateSoundField(id.ToString(), "no_such_field", "x"));

        dbc.Delete(new[] { id });
        Assert.Equal(0, dbc.GetMaxRecordsOfDB());
        Assert.Empty(FullTextSearch("description", "rain"));
    }

    [Fact]
    public void AFileThatIsNotADatabaseIsRefused()
    {
        string junk = Path.Combine(dir, "notes.db");
        File.WriteAllText(junk, new string('x', 4096));

        Assert.False(dbc.Create(junk));
        Assert.Equal(4096, new FileInfo(junk).Length);
    }

    // The import option "Remove Duplicates": WindowRemoveDuplicatesProgress runs
    // RemoveDuplicates, which keeps the oldest record of each file.
    [Fact]
    public void ARepeatedImportLeavesTheOldestRecordOfEachFile()
    {
        Assert.True(dbc.Create(Path.Combine(dir, "library.db")));
        int rain = Import("rain.wav", "Rain");
        int wind = Import("wind.wav", "Wind");
        int rainAgain = Import("rain.wav", "Rain");
        Assert.Equal(3, dbc.GetMaxRecordsOfDB());

        dbc.RemoveDuplicates();

        Assert.Equal(2, dbc.GetMaxRecordsOfDB());
        Assert.Equal("rain.wav", dbc.getValueFromDB("filename", rain));
        Assert.Equal("wind.wav", dbc.getValueFromDB("filename", wind));
        Assert.Equal("", dbc.getValueFromDB("filename", rainAgain) ?? "");
    }
}

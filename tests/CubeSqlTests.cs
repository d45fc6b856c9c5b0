using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using ElveZo;
using Un4seen.Bass;
using Xunit;

// The cubeSQL client layer (CubeSQL.cs) against the stand-in server (stubs/cubesql), in the calls
// CubeSqlConnection / CubeSqlCommand / CubeSqlDataReader make, and DatabaseController on a server
// connection. CubeSqlConnection.Open can't run here (it names WindowMain, in checkState): the
// connection is given the server id and state that Open leaves.
public class CubeSqlTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "elvezo-cube-" + Guid.NewGuid().ToString("N"));
    readonly int db = -1;
    double uploaded;
    readonly upload_function progress;

    // As the upload to the server does: a local database goes up under its quoted name, then Open
    // connects and selects it by that name.
    public CubeSqlTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "served"));
        Environment.SetEnvironmentVariable("CUBESQL_ROOT", Path.Combine(dir, "served"));
        Environment.SetEnvironmentVariable("CUBESQL_USER", "admin");
        Environment.SetEnvironmentVariable("CUBESQL_PASSWORD", "secret");
        string local = Path.Combine(dir, "local.db");
        using (var con = new SQLiteConnection("Data Source=" + local))
        {
            con.Open();
            using (var cmd = new SQLiteCommand("CREATE TABLE sound (id INTEGER PRIMARY KEY, filename TEXT, channels INTEGER);", con))
                cmd.ExecuteNonQuery();
        }
        SQLiteConnection.ClearAllPools();

        Assert.Equal(0, CubeSQL.Connect("localhost", 4430, "admin", "secret", 0, 0, ref db));
        progress = p => uploaded = p;
        CubeSQL.SetUploadCallback(progress);
        Assert.Equal(0, CubeSQL.Upload(db, local, "'" + "O'Neil.db".Replace("'", "''") + "'"));
        Assert.Equal(100, uploaded);   // below 100 the program takes the upload as cancelled
        Assert.Equal(0, CubeSQL.SetDatabase(db, "'" + "O'Neil.db".Replace("'", "''") + "'"));
    }

    public void Dispose()
    {
        CubeSQL.Disconnect();
        Directory.Delete(dir, true);
    }

    // CubeSqlCommand.ExecuteNonQuery with parameters (prepare, 1-based binds, execute, close, commit),
    // then ExecuteReader with a parameter and the reader's Cursor setter and indexer.
    [Fact]
    public void RowsWrittenWithParametersReadBack()
    {
        foreach (var (name, channels) in new[] { ("Rain ü.wav", 2), ("Wind.wav", 1) })
        {
            int vm = CubeSQL.VMPrepare(db, "INSERT INTO sound (filename, channels) VALUES (?, ?);");
            Assert.True(vm >= 0);
            Assert.Equal(0, CubeSQL.VMBindText(db, vm, 1, name, -1));
            Assert.Equal(0, CubeSQL.VMBindInt(db, vm, 2, channels));
            Assert.Equal(0, CubeSQL.VMExecute(db, vm));
            CubeSQL.VMClose(db, vm);
            CubeSQL.Commit(db);
        }

        int sel = CubeSQL.VMPrepare(db, "SELECT filename, channels FROM sound WHERE channels = ?;");
        CubeSQL.VMBindInt(db, sel, 1, 2);
        int cur = CubeSQL.VMSelect(db, sel);
        Assert.True(cur >= 0);
        Assert.Equal(2, CubeSQL.CursorNumColumns(db, cur));
        Assert.Equal("filename", CubeSQL.Utf8PtrToString(CubeSQL.CursorField(db, cur, 0, 1, 0)));
        Assert.Equal("channels", CubeSQL.Utf8PtrToString(CubeSQL.CursorField(db, cur, 0, 2, 0)));
        Assert.Equal(1, CubeSQL.CursorNumRows(db, cur));
        Assert.Equal("Rain ü.wav", CubeSQL.Utf8PtrToString(CubeSQL.CursorCstring(db, cur, 1, 1)));
        Assert.Equal(CubeSQL.TYPE_Integer, CubeSQL.CursorColumntype(db, cur, 2));
        Assert.Equal("2", CubeSQL.Utf8PtrToString(CubeSQL.CursorCstring(db, cur, 1, 2)));
        CubeSQL.CursorFree(db, cur);
        CubeSQL.VMClose(db, sel);
    }

    // The server commits nothing on its own: a command with a transaction leaves the commit to
    // CubeSqlTransaction, whose Rollback drops what ran since the last commit.
    [Fact]
    public void RollbackDropsUncommittedRows()
    {
        Assert.Equal(0, CubeSQL.Execute(db, "INSERT INTO sound (filename) VALUES ('kept.wav');"));
        CubeSQL.Commit(db);
        Assert.Equal(0, CubeSQL.Execute(db, "INSERT INTO sound (filename) VALUES ('dropped.wav');"));
        CubeSQL.Rollback(db);

        int cur = CubeSQL.Select(db, "SELECT filename FROM sound;");
        Assert.Equal(1, CubeSQL.CursorNumRows(db, cur));
        Assert.Equal("kept.wav", CubeSQL.Utf8PtrToString(CubeSQL.CursorCstring(db, cur, 1, 1)));
        CubeSQL.CursorFree(db, cur);
    }

    static DatabaseController ServerController(int id)
    {
        var con = new CubeSqlConnection("Data Source=localhost;User ID=admin;Password=secret");
        typeof(CubeSqlConnection).GetProperty("dbId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(con, id);
        typeof(CubeSqlConnection).GetField("_connectionState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(con, ConnectionState.Open);
        con._serverState = ADOConnectionState.Established;
        return new DatabaseController { dbConnection = con };
    }

    // An import into a server database: the ids read back through the server's reader (its columns
    // count from 1), the statements outside a transaction committed, so a later session sees them.
    [Fact]
    public void ControllerReadsTheServerAndCommitsItsWrites()
    {
        string local = Path.Combine(dir, "library.db");
        var creator = new DatabaseController();
        Assert.True(creator.Create(local));
        creator.Close(2);
        SQLiteConnection.ClearAllPools();
        Assert.Equal(0, CubeSQL.Upload(db, local, "'library.db'"));
        Assert.Equal(0, CubeSQL.SetDatabase(db, "'library.db'"));

        DatabaseController dbc = ServerController(db);
        int idImport = dbc.insertIntoImports("Rain", new List<string> { "/sfx/rain" }, "0", 0, true);
        Assert.True(idImport > 0);
        var errors = new StringCollection();
        var info = new BASS_CHANNELINFO { freq = 48000, chans = 2, origres = 24, ctype = BASSChannelType.BASS_CTYPE_STREAM_WAV_PCM };
        DbTransaction tr = dbc.dbConnection.BeginTransaction();
        int id = dbc.AddFile("/sfx/rain/heavy.wav", null, info, new insertParameters { length = 3 }, errors, tr, "");
        tr.Commit();
        Assert.Empty(errors);
        Assert.True(id > 0);
        dbc.updateImportIds(idImport.ToString(), 1, "");
        Assert.Equal(1, dbc.UpdateSoundField(id.ToString(), "Category", "WEATHER"));
        Assert.Equal("heavy.wav", dbc.getValueFromDB("filename", id));

        CubeSQL.Disconnect();
        int next = -1;
        Assert.Equal(0, CubeSQL.Connect("localhost", 4430, "admin", "secret", 0, 0, ref next));
        Assert.Equal(0, CubeSQL.SetDatabase(next, "'library.db'"));
        DatabaseController later = ServerController(next);
        Assert.Equal("WEATHER", later.getValueFromDB("category", id));
        Assert.Equal(idImport, later.insertedID(true));
        Assert.Equal(id.ToString(), later.GetFileIds(idImport.ToString()));
    }

    // A read with a parameter (CubeSqlCommand.ExecuteReader) closes the statement it prepared once
    // the reader holds the cursor, so the server's statement slot is free again.
    [Fact]
    public void ParameterisedReadClosesItsStatement()
    {
        Assert.Equal(0, CubeSQL.Execute(db, "INSERT INTO sound (filename) VALUES ('Rain.wav');"));
        CubeSQL.Commit(db);
        Assert.Equal("Rain.wav", ServerController(db).getValueFromDB("filename", 1));
        int vm = CubeSQL.VMPrepare(db, "SELECT 1;");
        Assert.Equal(0, vm);
        CubeSQL.VMClose(db, vm);
    }

    DbCommand ServerCommand(string sql)
    {
        var cmd = (DbCommand)Activator.CreateInstance(typeof(CubeSqlConnection).Assembly.GetType("ElveZo.CubeSqlCommand"), sql);
        cmd.Connection = ServerController(db).dbConnection;
        return cmd;
    }

    // CubeSqlCommand.ExecuteScalar frees the cursor it read, so the server's first cursor slot is
    // free again afterwards.
    [Fact]
    public void ScalarFreesItsCursor()
    {
        Assert.Equal(0, CubeSQL.Execute(db, "INSERT INTO sound (filename) VALUES ('Rain.wav');"));
        CubeSQL.Commit(db);
        DbCommand cmd = ServerCommand("SELECT filename FROM sound;");
        Assert.Equal("Rain.wav", cmd.ExecuteScalar());
        int cur = CubeSQL.Select(db, "SELECT 1;");
        Assert.Equal(0, cur);
        CubeSQL.CursorFree(db, cur);
    }

    // CubeSqlAdapter.Fill frees the cursor it read, for a server command as for plain SQL.
    [Fact]
    public void FillFreesItsCursor()
    {
        Assert.Equal(0, CubeSQL.Execute(db, "INSERT INTO sound (filename) VALUES ('Rain.wav');"));
        CubeSQL.Commit(db);
        foreach (string sql in new[] { "SELECT filename FROM sound;", "SHOW DATABASES;", "PRAGMA table_info(sound);" })
        {
            Type type = typeof(CubeSqlConnection).Assembly.GetType("ElveZo.CubeSqlAdapter");
            object adapter = Activator.CreateInstance(type, ServerCommand(sql));
            var args = new object[] { new DataTable() };
            Assert.True((int)type.GetMethod("Fill", new[] { typeof(DataTable).MakeByRefType() }).Invoke(adapter, args) > 0);
            int cur = CubeSQL.Select(db, "SELECT 1;");
            Assert.Equal(0, cur);
            CubeSQL.CursorFree(db, cur);
        }
    }

    // What ExecuteNonQuery and ExecuteReader log when a statement fails: the server's message.
    [Fact]
    public void BadStatementGivesTheServersError()
    {
        Assert.True(CubeSQL.Execute(db, "INSERT INTO nosuch VALUES (1);") < 0);
        Assert.NotEqual(0, CubeSQL.Errcode(db));
        Assert.Contains("no such table: nosuch", CubeSQL.Utf8PtrToString(CubeSQL.Errmsg(db)));
        Assert.True(CubeSQL.Select(db, "SELEC filename FROM sound;") < 0);
        Assert.Contains("syntax error", CubeSQL.Utf8PtrToString(CubeSQL.Errmsg(db)));
    }
}

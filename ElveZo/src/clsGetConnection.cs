/*
 * Keeps one shared database connection in static state and hands out connections, commands and
 * data adapters for it. The static fields select either a SQLite file, optionally copied whole
 * into an in-memory database, or a server database reached through CubeSqlConnection with address,
 * user and password. GetConnection() reuses the cached connection until the database name or, for
 * SQLite, the in-memory setting changes, and then replaces it; GetCommand() and GetAdapter() build
 * on that. Errors in the connection methods are shown through WindowMain.ShowError instead of
 * being thrown.
 */
using System;
using System.IO;
using System.Windows;
using System.Data;
using System.Data.SQLite;
using System.Data.Common;
using System.Data.SqlClient;

namespace ElveZo
{
    class clsGetConnection
    {
        /// <summary>
        /// "sqlite" selects the file path in dbName, and any other value takes the server branch of
        /// GetConnection(); "cube" also changes GetDBName and GetCommand(con).
        /// </summary>
        public static string whichCon = "sqlite";
        public static string dbName = "";
        public static string ipAddress = "";
        public static string userName = "";
        public static string pass = "";
        /// <summary>
        /// Shared connection returned by GetConnection(); it is replaced, and the previous one
        /// closed, whenever the cached key below no longer matches.
        /// </summary>
        public static DbConnection _connection = null;
        /// <summary>
        /// Key of the cached connection: the database name and the in-memory setting at the time it
        /// was built.
        /// </summary>
        private static string prevDBName = "";
        private static bool prevDisableInMemDB = true;
        /// <summary>
        /// Set once a GetConnection() call finishes without an exception.
        /// </summary>
        public static bool isFirstLoaded = false;
        /// <summary>
        /// Display form of dbName. A name starting with one backslash, such as \host\share\a.db,
        /// gets a second one, giving \\host\share\a.db; server databases get a "(S)" prefix, which
        /// GetConnection() strips again.
        /// </summary>
        public static string GetDBName()
        {
            string res = dbName;
            if (res.StartsWith("\\"))
                res = @"\" + res;
            if (whichCon == "cube")
                res = "(S)" + res;
              return res;
        }

        /// <summary>
        /// Builds an unopened SQLite connection for dbPath without touching the shared one. With
        /// FailIfMissing=True, opening it fails when the file does not exist instead of creating
        /// it. Null is returned only if the constructor throws.
        /// </summary>
        public static DbConnection GetConnection(string dbPath)
        {
            DbConnection conn = null;

            try
            {
                string dbFile = dbPath;
                if (dbFile.StartsWith("\\"))
                    dbFile = @"\" + dbFile;
                {
                    conn = new SQLiteConnection(string.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True;pooling = false;", dbFile), true);
                }
            }
            catch (Exception err)
            {
                WindowMain.ShowError("\r\nGetConnection:", "Error occured in connection: " + err.Message);
            }
            return conn;
        }

        /// <summary>
        /// Returns the shared connection, creating or replacing it when needed. Exceptions are
        /// logged and shown on the UI thread, and the current _connection is still returned, so a
        /// caller can receive an old, unopened or null connection.
        /// </summary>
        public static DbConnection GetConnection()
        {
            try
            {

                if (whichCon.CompareTo("sqlite") == 0)
                {
                    // Queued without waiting, so the menu item may be re-enabled on the UI thread
                    // after this method has already returned.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (WindowMain.self != null)
                        {
                            if (WindowMain.self.mnuRAM_DB != null)
                            {
                                WindowMain.self.mnuRAM_DB.IsEnabled = true;
                                WindowMain.self.mnuRAM_DB.Opacity = 1;
                            }

                        }
                    }), null);
                    // Reused only while the name, the open state and the in-memory setting all
                    // match the values stored at the end of the last successful build.
                    if (_connection != null)
                        if (dbName == prevDBName && _connection.State == ConnectionState.Open && prevDisableInMemDB == WindowMain.settings.IsDisableInMemoryDB)
                            return _connection;
                    bool wasOpen = false;
                    if (_connection != null)
                    {
                        // wasOpen only decides whether the on-disk branch opens the new connection
                        // at once.
                        if (_connection.State == ConnectionState.Open)
                        {
                            _connection.Close();
                            wasOpen = true;
                            GC.Collect();
                        }
                    }

                    string dbFile = dbName;
                    if (dbFile.StartsWith("\\"))
                        dbFile = @"\" + dbFile;

                    // In-memory mode copies the whole main database; queries on the returned
                    // connection then read and change only that copy.
                    if (!WindowMain.settings.IsDisableInMemoryDB)
                    {
                        // copy database to memory
                        var onDiskDb = new SQLiteConnection(string.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True;pooling = false;", dbFile), true); // a database on disk
                        onDiskDb.Open();

                        var inMemDb = new SQLiteConnection("Data Source=:memory:"); // a database in memory
                        inMemDb.Open();

                        // A page count of -1 copies all pages in one step.
                        onDiskDb.BackupDatabase(inMemDb, "main", "main", -1, null, 0);

                        _connection = inMemDb;

                        // The disk connection is closed once the copy exists; the in-memory one
                        // stays open as the shared connection.
                        onDiskDb.Close();
                    }
                    else
                    {
                        _connection = new SQLiteConnection(string.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True;pooling = false;", dbFile), true); // a database on disk

                        if (wasOpen)
                            _connection.Open();
                    }
                    // Whichever branch ran, the connection is opened here if still closed, and
                    // then loads the FTS5 full-text extension from SQLite.Interop.dll.
                    try
                    {
                        if (_connection.State == ConnectionState.Closed)
                            _connection.Open();
                        ((SQLiteConnection)(_connection)).EnableExtensions(true);
                        ((SQLiteConnection)(_connection)).LoadExtension("SQLite.Interop.dll", "sqlite3_fts5_init");

                    }
                    catch (Exception err)
                    {
                        Utils.LogWrite(LogEventType.Error, "clsGetConnection GetConnection(): " + err.Message);

                        // Invoke waits while the UI thread shows the message; an error here does
                        // not stop the connection from being cached and returned.
                        WindowMain.self.Dispatcher.Invoke(new Action(() =>
                        {
                            WindowMain.ShowError("\r\nGetConnection:", "Error occured in connection: " + err.Message);
                        }));
                    }
                }

                else
                {
                    // Removes the "(S)" marker that GetDBName adds, so a display name can be
                    // stored back into dbName.
                    dbName = dbName.Replace("(S)", "");
                    // The else belongs to the inner if: the old connection, of either kind, is
                    // closed when the name changed or when it is not open.
                    if (_connection != null)
                        if (dbName == prevDBName && _connection.State == ConnectionState.Open)
                            return _connection;
                        else
                            _connection.Close();
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();


                    builder["server"] = ipAddress.Trim();
                    builder["user id"] = userName.Trim();
                    builder["password"] = pass.Trim();
                    builder["database"] = dbName.Trim();
                    // A connection timeout of 0 sets no time limit for opening.
                    builder["Trusted_Connection"] = "yes";
                    builder["connection timeout"] = 0;
                    // The server connection is created here but not opened.
                    _connection = new CubeSqlConnection(builder.ConnectionString);

                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (WindowMain.self != null)
                        {
                            if (WindowMain.self.mnuRAM_DB != null)
                            {
                                WindowMain.self.mnuRAM_DB.IsEnabled = false;
                                WindowMain.self.mnuRAM_DB.Opacity = .5;
                            }

                        }
                    }), null);

                }
                // Stored only when no exception occurred, so a failed build is retried on the next
                // call.
                prevDBName = dbName;
                prevDisableInMemDB = WindowMain.settings.IsDisableInMemoryDB;

                isFirstLoaded = true;

            }
            catch (Exception err)
            {
                Utils.LogWrite(LogEventType.Error, "clsGetConnection GetConnection(): " + err.Message);

               WindowMain.self.Dispatcher.Invoke(new Action(() =>
                {
                    WindowMain.ShowError("\r\nGetConnection:", "Error occured in connection: " + err.Message);
                }));
            }
            return _connection;
        }

        /// <summary>
        /// Opens a separate SQLite connection to dbName with the FTS5 extension, independent of the
        /// shared one; the caller owns it and must close it. Returns null when the file is absent
        /// or opening fails.
        /// </summary>
        public static SQLiteConnection GetMasterDBConnection(string dbName)
        {
            string dbFile = dbName;
            if (dbFile.StartsWith("\\"))
                dbFile = @"\" + dbFile;
            // The existence check uses the path after the backslash doubling.
            if (!File.Exists(dbFile))
                return null;
            try
            {
                SQLiteConnection db2 = new SQLiteConnection(string.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True;pooling = false;", dbFile), true);

                // open the connection:
                db2.Open();
                db2.EnableExtensions(true);
                db2.LoadExtension("SQLite.Interop.dll", "sqlite3_fts5_init");

                return db2;
            }
            catch (Exception err)
            {
                Utils.LogWrite(LogEventType.Error, "DatabaseController OpenMasterDB(): " + err.Message);
                WindowMain.self.Dispatcher.Invoke(new Action(() =>
                {
                    WindowMain.ShowError("\r\nOpenMasterDB:", "Error occured in connection: " + err.Message);
                }));
                return null;
            }

        }
        /// <summary>
        /// Creates a command on the shared connection, so calling this can rebuild that connection;
        /// returns null when GetConnection() returned null.
        /// </summary>
        public static DbCommand GetCommand()
        {
            DbCommand com = null;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                com = conn.CreateCommand();
            }
            return com;
        }

        public static DbCommand GetCommand(DbConnection con)
        {
            DbCommand com = null;
            if (con != null)
            {
                // The command type follows the global whichCon setting, not the type of con.
                if (whichCon == "cube")
                {
                    com = new CubeSqlCommand();
                }
                else
                {
                    com = con.CreateCommand();
                }
                com.Connection = con;
            }
            return com;
        }

        /// <summary>
        /// Chooses the adapter type by creating a command from the shared connection and checking
        /// its type: ODBC, Cube, otherwise SQLite. Only the Cube adapter is given the connection,
        /// and the adapter is returned with no commands set.
        /// </summary>
        public static DbDataAdapter GetAdapter()
        {
            DbDataAdapter ad = null;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                if (conn.CreateCommand() is System.Data.Odbc.OdbcCommand)
                {
                    ad = new System.Data.Odbc.OdbcDataAdapter();

                }
                else if (conn.CreateCommand() is CubeSqlCommand)
                {
                    ad = new CubeSqlAdapter();
                    ((CubeSqlAdapter)ad).setConnection(conn);
                }
                else
                {
                    ad = new SQLiteDataAdapter();
                }
            }
            return ad;
        }

        /// <summary>
        /// Same choice as GetAdapter() but for the given connection, leaving the shared one
        /// untouched.
        /// </summary>
        public static DbDataAdapter GetAdapter(DbConnection con)
        {
            DbDataAdapter ad = null;
            if (con != null)
            {
                if (con.CreateCommand() is System.Data.Odbc.OdbcCommand)
                {
                    ad = new System.Data.Odbc.OdbcDataAdapter();
                }
                else if (con.CreateCommand() is CubeSqlCommand)
                {
                    ad = new CubeSqlAdapter();
                    ((CubeSqlAdapter)ad).setConnection(con);
                }
                else
                {
                    ad = new SQLiteDataAdapter();
                }
            }
            return ad;
        }
    }
}

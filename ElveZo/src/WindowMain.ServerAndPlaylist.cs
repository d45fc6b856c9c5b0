/*
 * Connects the main window to a cubeSQL server and runs the audition player. The licence check,
 * version parse and database listing share one connection, cCon, which each step opens and closes
 * again. Listing fills the server combo box and the MRU hotswap list with "(S)"-prefixed names and
 * points clsGetConnection at the chosen database. Uploads and UCS metadata refreshes run off the
 * UI thread and send their progress back through the dispatcher. Selection handlers, continuous
 * play, shuffle and looping all feed dgdGlobalRowChanged, and a 15 ms timer tick keeps the play
 * head and time display in step with the stream.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using ElveZo.Windows;
using Sid.Windows.Controls;

namespace ElveZo
{
    public partial class WindowMain : Window, System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Validates the server before any server library is listed. Returns true only when the
        /// server answers SHOW INFO and its KEY_NAME preference value starts with "elvezo"
        /// (trimmed, any case). Every failure shows a message to the user and returns false.
        /// </summary>
        public bool CheckServerKey(string IP, string USER, string PASS)
        {

            // Stays false on every path that shows a message; only the version shortcut and the
            // matching key set true.
            bool retValue = false;

            Utils.LogWrite(LogEventType.Information, "CheckServerKey ... Begin.....");
            try
            {

                // The server address, user and password are trimmed. The timeout is 25 seconds
                // here, while the bind paths use 0.
                SqlConnectionStringBuilder connectStr = new SqlConnectionStringBuilder();
                connectStr["server"] = IP.Trim();
                connectStr["user id"] = USER.Trim();
                connectStr["password"] = PASS.Trim();
                connectStr["connection timeout"] = 25;

                // cCon is reused when it already exists, so only its connection string changes and
                // any other holder of the object sees the new target.
                if (cCon == null)
                {
                    cCon = new CubeSqlConnection(connectStr.ConnectionString);
                }
                else
                {
                    cCon.ConnectionString = connectStr.ConnectionString;
                }

                if (cCon.State != ConnectionState.Open)
                {
                    cCon.Open();
                }

                // Open can leave the connection Closed without throwing. The message is shown only
                // when _serverState is negative; otherwise the method returns false quietly.
                if (cCon.State == ConnectionState.Closed)
                {
                    if (cCon._serverState < 0)
                        ShowMessage(LogEventType.Error, "\r\nCan NOT connect to Server!", "Please check your Server Settings and try again.", null);
                    return retValue;
                }

                // SHOW INFO returns name/value rows. Only the row whose first column, lowercased,
                // is "server_version" is kept, with its second column trimmed.
                CubeSqlCommand syscmd2 = new CubeSqlCommand("SHOW INFO;", cCon);
                CubeSqlAdapter sysAdapter2 = new CubeSqlAdapter(syscmd2);
                DataTable dt2 = new DataTable();
                sysAdapter2.Fill(ref dt2);

                if (dt2.Rows.Count == 0)
                {
                    ShowMessage(LogEventType.Information, "\r\nCan NOT get server information", "Problem in getting server info.", null);
                    return false;
                }

                // A new CSQLServerInfo replaces the previous one on every check, so a server with
                // no server_version row leaves server_version unset.
                _csqlServerInfo = new CSQLServerInfo();
                foreach (DataRow dr in dt2.Rows)
                {
                    string strType = dr.ItemArray[0].ToString().ToLower();
                    if (strType.Equals("server_version"))
                    {
                        _csqlServerInfo.server_version = Convert.ToString(dr.ItemArray[1]).Trim();
                    }
                }

                // checkCSQLVersion is true for 5.8 and later. For an older or unparsable version
                // this method returns true at once and reads no KEY_NAME.
                bool bVersionMatch = checkCSQLVersion(_csqlServerInfo.server_version);
                if (!bVersionMatch)
                {
                    return true;
                }

                // The licence key is read from the KEY_NAME preference. Its "value" column must
                // start with "elvezo" after trimming and lowercasing; for example "  ElveZo-1234 "
                // passes.
                CubeSqlCommand syscmd = new CubeSqlCommand("SHOW PREFERENCE KEY_NAME;", cCon);
                CubeSqlAdapter sysAdapter = new CubeSqlAdapter(syscmd);
                DataTable dt = new DataTable();
                sysAdapter.Fill(ref dt);

                // An empty result means the user may not read the preference, which shows its own
                // message rather than the licence message.
                if (dt.Rows.Count == 0 & bVersionMatch)
                {
                    ShowMessage(LogEventType.Information, "CheckServerKey", "Can't get your license key", "You have not any privileges to get license key.");
                    return retValue;
                }
                else if (Convert.ToString(dt.Rows[0]["value"]).Trim().ToLower().StartsWith("elvezo"))
                {
                    retValue = true;
                }
                else
                {
                    ShowMessage(LogEventType.Information, "\r\nCheckServerKey Error:", "The current cubeSQL license key was not issued by ElveZo, LLC and we can not connect to it.  Please purchase an official license and try again.", "");
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from Open or Fill, ends here with the full
                // exception text shown and a log line written.
                ShowMessage(LogEventType.Error, "\r\nCan NOT connect to Server to validate key!!", null, e.ToString());

                Utils.LogWrite(LogEventType.Error, "CheckServerKey .. Failed...Can't connect to Server to validate key");

                return retValue = false;
            }
            finally
            {
                // The finally block closes cCon after every return above as well, so callers
                // always get the connection back closed.
                cCon.Close();
            }


            return retValue;
        }
        /// <summary>
        /// Returns the trimmed KEY_NAME value of the server, or "" when the preference has no row
        /// or any step throws. It also stores the server version in strCSQLVersion as a side
        /// effect.
        /// </summary>
        public string getConnectedServerKey(string IP, string USER, string PASS)
        {
            Utils.LogWrite(LogEventType.Information, "getConnectedServerKey ... Begin.....");
            try
            {
                SqlConnectionStringBuilder connectStr = new SqlConnectionStringBuilder();
                connectStr["server"] = IP.Trim();
                connectStr["user id"] = USER.Trim();
                connectStr["password"] = PASS.Trim();
                // Timeout 0 is passed through unchanged to the cubeSQL connection string.
                connectStr["connection timeout"] = 0;

                if (cCon == null)
                {
                    cCon = new CubeSqlConnection(connectStr.ConnectionString);
                }
                else
                {
                    cCon.ConnectionString = connectStr.ConnectionString;
                }

                if (cCon.State != ConnectionState.Open)
                {
                    cCon.Open();
                }

                CubeSqlCommand syscmd2 = new CubeSqlCommand("SHOW INFO;", cCon);
                CubeSqlAdapter sysAdapter2 = new CubeSqlAdapter(syscmd2);
                DataTable dt2 = new DataTable();
                sysAdapter2.Fill(ref dt2);

                // Unlike CheckServerKey, this takes the second column of the first SHOW INFO row
                // as the version without checking the row's name.
                if (dt2.Rows.Count > 0)
                {
                    strCSQLVersion = Convert.ToString(dt2.Rows[0].ItemArray[1]).Trim();
                    bool bVersionMatch = checkCSQLVersion(strCSQLVersion);
                }

                // The command, adapter and table are replaced rather than reused, so the key query
                // starts from an empty DataTable.
                syscmd2 = new CubeSqlCommand("SHOW PREFERENCE KEY_NAME;", cCon);
                sysAdapter2 = new CubeSqlAdapter(syscmd2);
                dt2 = new DataTable();
                sysAdapter2.Fill(ref dt2);

                if (dt2.Rows.Count == 0)
                {
                    return "";
                }


                return Convert.ToString(dt2.Rows[0]["value"]).Trim();

            }
            catch (Exception e)
            {
                ShowMessage(LogEventType.Error, "\r\nCan NOT connect to Server to validate key!", null, e.ToString());

                Utils.LogWrite(LogEventType.Error, "getConnectedServerKey .. Failed...Can't connect to Server to validate key");

                return "";
            }
            finally
            {
                cCon.Close();
            }

        }
        /// <summary>
        /// Parses a dotted version "a.b.c" and is true when a &gt; 5, or when a == 5 and b &gt;= 8.
        /// For example, "5.8.1" gives 5, 8 and 1 and is true; "5.7.9" is false; "6.0.0" is true.
        /// </summary>
        public bool checkCSQLVersion(string strCSQLVersion)
        {
            bool retValue = false;

            try
            {
                int idxFirstDot = strCSQLVersion.IndexOf(".");
                // A missing dot, or a dot in the first position as in ".8.1", gives false.
                if (idxFirstDot <= 0)
                    return retValue;

                string strVersionSub = strCSQLVersion.Substring(idxFirstDot + 1);
                int nFirstVersion = Convert.ToInt32(strCSQLVersion.Substring(0, idxFirstDot));
                int idxSecondDot = strVersionSub.IndexOf(".");
                // A two-part version such as "5.8" has no second dot in "8" and gives false.
                if (idxSecondDot <= 0)
                    return retValue;

                int nSecondVersion = Convert.ToInt32(strVersionSub.Substring(0, idxSecondDot));
                // The third part must still parse as an integer, although the comparison never
                // uses it. A suffix such as "5.8.1b" throws here and the catch turns it into
                // false.
                int nThirdVersion = Convert.ToInt32(strVersionSub.Substring(idxSecondDot + 1));

                if (nFirstVersion > 5 || (nFirstVersion == 5 && nSecondVersion >= 8))
                {
                    retValue = true;
                }
            }
            catch
            {

            }


            return retValue;
        }
        /// <summary>
        /// Runs CheckServerKey and records the result in settings. Only a passing check saves
        /// localKey, today's date and the ok code through SaveSettingsForConnect; a failing check
        /// sets notOfficialKey without saving.
        /// </summary>
        public bool matchLicenseCSQL(string IP, string user, string pass, string localKey)
        {

            try
            {
                if (CheckServerKey(IP, user, pass))
                {
                    settings.isValidKey = (int)CheckCSQLCode.ok;
                    settings.severKey = localKey;
                    // The date is stored as a string in the current culture's format.
                    settings.CheckDate = DateTime.Now.Date.ToString();
                    settings.SaveSettingsForConnect();
                    return true;
                }
                else
                {
                    settings.isValidKey = (int)CheckCSQLCode.notOfficialKey;
                }
            }

            catch (Exception)
            {
                cCon = null;
            }
            return false;
        }//matchLicenseCSQL

        /// <summary>
        /// Drops the current server connection, binds a new one and lists its databases. msgflag
        /// controls reporting: Success adds a confirmation, Error makes any failure show the
        /// "reverting to local" text, and None lists quietly.
        /// </summary>
        public void ConnectAndBindDB(int msgflag, string IP, string user, string pass)
        {

            try
            {
                // The old connection is closed and discarded, not reused, so nothing from the
                // previous server survives.
                if (cCon != null)
                {
                    cCon.Close();
                    cCon = null;
                }

                SqlConnectionStringBuilder connectStr = new SqlConnectionStringBuilder();
                connectStr["server"] = IP.Trim();
                connectStr["user id"] = user.Trim();
                connectStr["password"] = pass.Trim();
                connectStr["connection timeout"] = 0;

                // The new connection is not opened here; BindDatabases opens it and closes it
                // again after reading.
                cCon = new CubeSqlConnection(connectStr.ConnectionString);

                // comboFlag is 0 while BindDatabases changes the combo boxes, so their selection
                // handlers ignore those changes. It becomes 1 only if binding did not throw.
                comboFlag = 0;

                BindDatabases(msgflag);
                comboFlag = 1;

                if (msgflag == (int)MessageFlag.Success)
                {
                    ShowMessage(LogEventType.Information, "\r\nConnection established successfully to cubeSQL!!", "Server Databases will now also appear in the Database Hotswap combo box below prefixed with a (S).", null);

                    Utils.LogWrite(LogEventType.Information, "ConnectAndBindDB... Connection established successfully to cubeSQL !!");

                }

            }
            catch (Exception e)
            {
                if (msgflag == (int)MessageFlag.Error)
                {
                    ShowMessage(LogEventType.Error, "\r\nElveZo Server Connection Error!", "Can not connect to cubeSQL!\r\nReverting to Local Databases Only.", e.ToString());
                }
                else if (e.Message.Contains("maximum number of allowed connections"))
                {
                    ShowMessage(LogEventType.Error, "\r\nElveZo Server Connection Error!", "Maximum cubeSQL Server Connections Reached!\r\nPlease try again later.", e.ToString());
                }
                else
                {
                    ShowMessage(LogEventType.Error, "\r\nElveZo Server Connection Error!", "Error occured in connection :" + e.Message, null);
                }
                // A null cCon after a failure is how the rest of the window sees that no server is
                // in use; the finally block then has nothing to close.
                cCon = null;
            }
            finally
            {
                if (cCon != null)
                {
                    cCon.Close();
                }
            }
        }//ConnectAndBindDB
        /// <summary>
        /// Connects only when the stored licence check is ok; otherwise it does nothing at all. It
        /// closes and clears con, builds a new cCon and binds as the other overload does, and on
        /// failure it also closes the splash window.
        /// </summary>
        public void ConnectAndBindDB(int msgflag, string IP, string user, string pass, bool bCntrl)
        {
            Utils.LogWrite(LogEventType.Information, "------------------------------------------------");
            Utils.LogWrite(LogEventType.Information, "ConnectAndBindDB... Begin.....");

            // isValidKey is the value matchLicenseCSQL stores (CheckCSQLCode.ok).
            if (settings.isValidKey == (int)CheckCSQLCode.ok)
            {
                try
                {
                    if (con != null)
                    {
                        con.Close();
                        con = null;
                    }

                    SqlConnectionStringBuilder connectStr = new SqlConnectionStringBuilder();
                    connectStr["server"] = IP.Trim();
                    connectStr["user id"] = user.Trim();
                    connectStr["password"] = pass.Trim();
                    connectStr["connection timeout"] = 0;

                    // The new connection goes into cCon, while the field cleared above and below
                    // is con.
                    cCon = new CubeSqlConnection(connectStr.ConnectionString);

                    comboFlag = 0;

                    BindDatabases(msgflag);
                    comboFlag = 1;

                    if (msgflag == (int)MessageFlag.Success)
                    {
                        ShowMessage(LogEventType.Information, "\r\nConnection established successfully to cubeSQL!!", "Server Databases will now also appear in the Database Hotswap combo box below prefixed with a(S).", null);

                        Utils.LogWrite(LogEventType.Information, "ConnectAndBindDB... Connection established successfully to cubeSQL !!");
                    }
                }
                catch (Exception e)
                {
                    // splash is closed before the message so that the message is not left behind
                    // it.
                    splash.Close();
                    if (msgflag == (int)MessageFlag.Error)
                    {
                        ShowMessage(LogEventType.Error, "\r\nElveZo Server Connection Error!!", "Can not connect to cubeSQL!\r\nReverting to Local Databases Only.", e.ToString());
                    }
                    else if (e.Message.Contains("maximum number of allowed connections"))
                    {
                        ShowMessage(LogEventType.Error, "ElveZo Server Connection Error!!", "Maximum cubeSQL Server Connections Reached!\r\nPlease try again later.", e.ToString());
                    }
                    else
                    {
                        ShowMessage(LogEventType.Error, "\r\nElveZo Server Connection Error!!", "Error occured in connection :" + e.Message, null);
                    }

                    con = null;
                }

            }

        }
        /// <summary>
        /// Rebuilds the server part of the database lists from SHOW DATABASES. Every "(S)" entry in
        /// settings.MRUDatabases is removed and each server database is added again. With msgflag
        /// Error or Success, the server combo box and the hotswap selection are rebuilt as well.
        /// </summary>
        public void BindDatabases(int msgflag)
        {
            if (msgflag == (int)MessageFlag.Error || msgflag == (int)MessageFlag.Success)
            {
                if (cmbServer.Items.Count > 0)
                    cmbServer.Items.Clear();
            }

            // The index steps back after RemoveAt so the element that moved into the freed slot is
            // checked too. For example, with entries A, (S)x, (S)y, removing (S)x at index 1
            // shifts (S)y to index 1, and i-- makes the next pass look at index 1 again.
            for (int i = 0; i < settings.MRUDatabases.Count; i++)
            {
                if (settings.MRUDatabases[i].Name.StartsWith("(S)"))
                {
                    settings.MRUDatabases.RemoveAt(i);
                    i--;
                }
            }

            CubeSqlCommand syscmd = new CubeSqlCommand("SHOW DATABASES;", cCon);
            CubeSqlAdapter sysAdapter = new CubeSqlAdapter(syscmd);
            // The adapter is given the same command as its SelectCommand.
            sysAdapter.SelectCommand = syscmd;


            if (cCon.State != ConnectionState.Open)
                cCon.Open();
            // The error code is read right after Open. Code 10061 clears isServerWorking; any
            // other code, including success, sets it.
            int ErrCode = CubeSQL.Errcode(cCon.SqlDB);

            if (ErrCode == 10061)
                isServerWorking = false;
            else
                isServerWorking = true;

            DataTable dt = new DataTable();
            sysAdapter.Fill(ref dt);
            // The connection is closed as soon as the rows are read; the combo work below needs no
            // connection.
            cCon.Close();
            if (dt.Rows.Count != 0)
            {
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    cmbDBHotSwapItem dbhotswapitem = new cmbDBHotSwapItem();
                    // Server entries use the "(S)"-prefixed database name as both Path and Name.
                    // This prefix is how the rest of the code tells server databases from local
                    // files.
                    dbhotswapitem.Path = "(S)" + Convert.ToString(dt.Rows[i][0]);
                    dbhotswapitem.Name = "(S)" + Convert.ToString(dt.Rows[i][0]);
                    dbhotswapitem.type = "s";

                    if (msgflag == (int)MessageFlag.Error || msgflag == (int)MessageFlag.Success)
                    {
                        cmbServer.Items.Add(dbhotswapitem);
                    }
                    // Contains relies on cmbDBHotSwapItem's equality, and the list was just
                    // cleared of "(S)" entries, so each server name ends up in the list once.
                    if (!settings.MRUDatabases.Contains(dbhotswapitem))
                    {
                        settings.MRUDatabases.Add(dbhotswapitem);
                    }
                }
            }
            else if (!isSelSqlite)
            {
                if (!bSearched)
                {
                    SystemSounds.Beep.Play();
                    System.Windows.MessageBox.Show("cubeSQL Server Databases not Found!");
                }
                else
                {
                    ShowMessage(LogEventType.Information, "\r\ncubeSQL Server Databases not Found!", null, null);
                }
            }

            if (msgflag == (int)MessageFlag.Error || msgflag == (int)MessageFlag.Success)
            {
                cmbDBHotSwap.Items.Refresh();
                cmbServer.DisplayMemberPath = "Name";
                // A "Select" placeholder with empty Path and type goes first in the server combo
                // box and is selected. isRecallHotswapChanged is false around the selection so the
                // handler does not act on it.
                cmbDBHotSwapItem sqliteitem = new cmbDBHotSwapItem();
                sqliteitem.Path = "";
                sqliteitem.Name = "Select";
                sqliteitem.type = "";
                cmbServer.Items.Insert(0, sqliteitem);

                isRecallHotswapChanged = false;
                cmbServer.SelectedItem = sqliteitem;

                isRecallHotswapChanged = true;

                int idx = 0;
                // The current database is found by Path, ignoring case. idx stays 0 when nothing
                // matches, so the first MRU entry is then used.
                for (int i = 0; i < settings.MRUDatabases.Count; i++)
                {
                    if (settings.MRUDatabases[i].Path.ToLower().CompareTo(settings.strDatabase.ToLower()) == 0)
                    {
                        idx = i;
                        break;
                    }
                }
                // Type "s" marks a server entry. clsGetConnection then gets the cube name without
                // "(S)" and the credentials from the text boxes, with the password untrimmed. Any
                // other type is a local SQLite file used by its path.
                if (settings.MRUDatabases[idx].type == "s")
                {
                    clsGetConnection.whichCon = "cube";
                    clsGetConnection.dbName = settings.MRUDatabases[idx].Name.Replace("(S)", "");
                    clsGetConnection.ipAddress = txtServerIP.Text.Trim();
                    clsGetConnection.userName = txtServerUser.Text.Trim();
                    clsGetConnection.pass = txtServerPassword.Password;
                }
                else
                {
                    clsGetConnection.whichCon = "sqlite";
                    clsGetConnection.dbName = settings.MRUDatabases[idx].Path;
                }
                
                // The hotswap selection is set under the same guard, so loading the lists does not
                // switch databases.
                isRecallHotswapChanged = false;
                cmbDBHotSwap.SelectedIndex = idx; 
                isRecallHotswapChanged = true;
            }
        }//BindDatabases


        /// <summary>
        /// Upload progress callback, called by the cubeSQL upload while the worker thread runs.
        /// Invoke waits until the UI thread has set the bar to percent.
        /// </summary>
        public void UploadcallbackFunc(double percent)
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                 new Action(() =>
                 {
                     progressBar.Value = percent;
                 }
            ));
        }
        /// <summary>
        /// Runs on the worker thread. It blocks in cCon.Upload until the upload ends, then decides
        /// between success and cancellation from the progress bar.
        /// </summary>
        private void uploadBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            UploadParams param = (UploadParams)e.Argument;

            if (cCon != null)
            {

                // The delegate is kept in the uploadcallback field as well as handed to the
                // connection, so it stays referenced for the whole upload.
                uploadcallback = new upload_function(UploadcallbackFunc);
                cCon.SetUploadCallback(uploadcallback);
                cCon.Upload(param.source, param.target);
            }

            // Invoke is synchronous, so e.Cancel is set before DoWork returns. A bar below 100
            // after Upload returns is reported to RunWorkerCompleted as a cancelled run.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    if (progressBar.Value < 100)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
                ));

        }
        private void uploadBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }
        /// <summary>
        /// Runs on the UI thread after the upload. It reports the outcome, closes the connection
        /// and hides the progress UI. After a successful upload it adds the uploaded file's "(S)"
        /// entry to the MRU list when no entry holds it yet.
        /// </summary>
        private void uploadBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    ShowMessage(LogEventType.Error, "UploadDatabase", "Problem in Uploading Database.", e.Error.ToString());
                }
                else if (e.Cancelled)
                {
                    SetMark("Operation Cancelled!");
                }
                else
                {
                    SystemSounds.Beep.Play();
                    SetMark("Uploaded Successfully!");
                }

                if (cCon != null)
                {
                    cCon.Close();
                }

                grdImport.Visibility = Visibility.Hidden;
                progressBar.Visibility = Visibility.Hidden;

                // The cube/sqlite choice goes back to local even after a failed or cancelled
                // upload.
                clsGetConnection.whichCon = "sqlite";
                if (e.Cancelled || e.Error != null)
                    return;

                FileInfo fi = new FileInfo(settings.strDatabase);
                // The server copy is named after the local file name. For example, strDatabase
                // "D:\\Libs\\fx.db" gives "(S)fx.db".
                string sn = "(S)" + fi.Name;

                int ix = -1;
                for (int i = 0; i < settings.MRUDatabases.Count; i++)
                {
                    // The match is a substring test on Path, so any entry whose path contains
                    // "(S)fx.db" counts as present.
                    if (settings.MRUDatabases[i].Path.Contains(sn))
                    {
                        ix = i;
                        break;
                    }
                }
                if (ix < 0)
                {
                    cmbDBHotSwapItem dbhotswapitem = new cmbDBHotSwapItem();
                    dbhotswapitem.Name = sn;
                    dbhotswapitem.Path = sn;
                    // The new entry has no type set, unlike the entries BindDatabases adds with
                    // type "s".
                    settings.MRUDatabases.Add(dbhotswapitem);
                    cmbDBHotSwap.Items.Refresh();
                }

            }
            catch (Exception)
            {

            }
            finally
            {

                if (cCon != null)
                {
                    cCon.Close();
                }

                isUploading = false;


            }
        }

        #region upload to another server
        /// <summary>
        /// Uploads the loaded local database to the server under its file name. It first checks
        /// that the user holds enough privileges and asks before replacing a database of the same
        /// name, then starts the background upload. Every early exit closes cCon and switches
        /// clsGetConnection back to sqlite.
        /// </summary>
        public void UploadDatabase()
        {
            HideAllMenus();
            _SoundPlayer.Pause();

            try
            {
                // A database already on the server ("(S)" prefix) has nothing to upload. A path
                // that is not an existing file also does nothing.
                if (settings.strDatabase.StartsWith("(S)"))
                    return;

                if (File.Exists(settings.strDatabase))
                {
                    FileInfo fi = new FileInfo(settings.strDatabase);

                    string dbname = fi.Name;

                    SqlConnectionStringBuilder connectStr = new SqlConnectionStringBuilder();
                    connectStr["server"] = txtServerIP.Text.Trim();
                    connectStr["user id"] = txtServerUser.Text.Trim();
                    // The password is taken untrimmed from the password box, unlike the server IP
                    // and user name.
                    connectStr["password"] = txtServerPassword.Password;
                    connectStr["connection timeout"] = 100;

                    if (cCon == null)
                    {
                        cCon = new CubeSqlConnection(connectStr.ConnectionString);
                    }
                    else
                    {
                        cCon.ConnectionString = connectStr.ConnectionString;
                    }

                    if (cCon.State != ConnectionState.Open)
                    {
                        cCon.Open();
                    }

                    // Open can end Closed without throwing. That case gets a message instead of
                    // running the privilege query.
                    if (cCon.State == ConnectionState.Closed)
                    {
                        ShowMessage(LogEventType.Error, "\r\nCan NOT connect to Server!", "Please check your Server Settings and try again.", null);
                        return;
                    }

                    int ErrCode = CubeSQL.Errcode(cCon.SqlDB);

                    CubeSqlCommand syscmdpp = new CubeSqlCommand("SHOW PRIVILEGES;", cCon);

                    CubeSqlAdapter sysAdapterpp = new CubeSqlAdapter(syscmdpp);

                    DataTable dtpp = new DataTable();

                    sysAdapterpp.Fill(ref dtpp);

                    bool bupload = false;
                    bool bAdmin = false;
                    bool bDatabases = false;
                    bool bCreate = false;
                    bool bInsert = false;
                    // Each SHOW PRIVILEGES row is read as privilege name, database and third
                    // column. A row counts only when its database is "*" or this file's name and
                    // its third column is "*".
                    foreach (DataRow dr in dtpp.Rows)
                    {
                        if (dr.ItemArray[0].ToString().ToUpper().Equals("ADMIN"))
                        {
                            if (dr.ItemArray[1].ToString() == "*" || dr.ItemArray[1].ToString() == dbname)
                            {
                                if (dr.ItemArray[2].ToString() == "*")
                                {
                                    // ADMIN alone is enough, so the scan stops at the first
                                    // matching ADMIN row.
                                    bAdmin = true;
                                    break;// Admin rule applys to all
                                }
                            }
                        }
                        else if (dr.ItemArray[0].ToString().ToUpper().Equals("DATABASES"))
                        {
                            if (dr.ItemArray[1].ToString() == "*" || dr.ItemArray[1].ToString() == dbname)
                            {
                                if (dr.ItemArray[2].ToString() == "*")
                                {
                                    bDatabases = true;
                                }
                            }
                        }
                        else if (dr.ItemArray[0].ToString().ToUpper().Equals("CREATE"))
                        {
                            if (dr.ItemArray[1].ToString() == "*" || dr.ItemArray[1].ToString() == dbname)
                            {
                                if (dr.ItemArray[2].ToString() == "*")
                                {
                                    bCreate = true;
                                }
                            }
                        }
                        else if (dr.ItemArray[0].ToString().ToUpper().Equals("INSERT"))
                        {
                            if (dr.ItemArray[1].ToString() == "*" || dr.ItemArray[1].ToString() == dbname)
                            {
                                if (dr.ItemArray[2].ToString() == "*")
                                {
                                    bInsert = true;
                                }
                            }
                        }
                    }

                    // Upload needs ADMIN, or all three of DATABASES, CREATE and INSERT. For
                    // example, DATABASES and CREATE without INSERT are refused.
                    bupload = bAdmin || (bDatabases && bCreate && bInsert);
                    if (!bupload)
                    {
                        ShowMessage(LogEventType.Error, "\r\nUpload Database Problem!", "You don't have enough server Privieges to Upload a Database to the Server.", "");

                        cCon.Close();

                        clsGetConnection.whichCon = "sqlite";
                        return;
                    }

                    CubeSqlCommand syscmddb = new CubeSqlCommand("SHOW DATABASES;", cCon);
                    CubeSqlAdapter sysAdapterdb = new CubeSqlAdapter(syscmddb);
                    DataTable dtdb = new DataTable();
                    sysAdapterdb.Fill(ref dtdb);

                    foreach (DataRow dr in dtdb.Rows)
                    {
                        // Names are compared exactly, with case, against the server's database
                        // list.
                        if (dr.ItemArray[0].ToString().Equals(dbname))
                        {
                            TaskDialogResult res = ShowQuestion("\r\nThe Database '" + dbname + "' already Exists on Server!", "Do you want to DELETE the old Database and Replace it with the current loaded one?");

                            if (res == TaskDialogResult.No)
                            {
                                cCon.Close();

                                clsGetConnection.whichCon = "sqlite";
                                return;
                            }

                            DbCommand cmdDB = cCon.CreateCommand();
                            // Single quotes in the name are doubled inside the quoted literal, so
                            // "bob's.db" is sent as 'bob''s.db'.
                            cmdDB.CommandText = "Drop Database '" + dbname.Replace("'", "''") + "';";
                            int dr1 = cmdDB.ExecuteNonQuery();
                            // A row count below 1 from DROP is treated as a failed removal, and
                            // the upload does not start.
                            if (dr1 < 1)
                            {

                                ShowMessage(LogEventType.Error, "\r\nDatabase Removal Problem!", "Can't Drop the Database on the Server.  Make sure you have sufficient priveledges to do so.", "");

                                cCon.Close();

                                clsGetConnection.whichCon = "sqlite";
                                return;
                            }
                            break;
                        }
                    }

                    // UploadProgress only starts the worker and returns. The upload itself, and
                    // the closing of cCon, happen in the worker's handlers.
                    UploadProgress(settings.strDatabase, dbname);

                    clsGetConnection.whichCon = "sqlite";
                }
            }
            catch (Exception ex)
            {
                ShowMessage(LogEventType.Error, "UploadDatabase", "Problem in Uploading Database.", ex.ToString());

                // If the exception came from creating the connection string before cCon existed,
                // cCon may still be null here.
                cCon.Close();

                clsGetConnection.whichCon = "sqlite";
            }

        }
        #endregion

        #region Refresh UCS Metadata

        /// <summary>
        /// Worker version of the UCS refresh. For every record it takes the filename before its
        /// last dot, takes the part before the first "_" and cuts that at its first "-" (from index
        /// 1 on). It looks the result up in the UCS template and writes category, subcategory and
        /// short_id back.
        /// </summary>
        private void refreshUCSMetadataBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {

            // The whole id/folder/filename list is read once before the loop; the total and
            // changed counts are shared with the completion handler.
            DataTable dt = dbc.SelectData("id, folder, filename");
            totalcount__refreshUCSmetada = dt.Rows.Count;
            for (int i = 0; i < totalcount__refreshUCSmetada; ++i)
            {
                // Cancellation is read from ImportWorker, the field UploadProgress also fills, so
                // it applies only when ImportWorker is the worker running this handler.
                if (ImportWorker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                string id = dt.Rows[i]["id"].ToString();
                string filename = dt.Rows[i]["filename"].ToString();

                // Example: "ABCDef-Tail_Take_01.wav" becomes "ABCDef-Tail_Take_01". Its first part
                // is "ABCDef-Tail", which is cut at the "-" to "ABCDef".
                int hdrPos = filename.LastIndexOf('.');

                filename = filename.Substring(0, hdrPos);

                List<string> retVal = filename.Split('_').ToList();
                int count = retVal.Count;

                // Split always returns at least one element, so this test passes for every
                // filename.
                if (count >= 1)
                {
                    string categoryPart = retVal[0];
                    int tild = categoryPart.IndexOf('-');
                    if (tild > 0)
                        categoryPart = categoryPart.Substring(0, tild);
                    UCSStruct ucsStruct = ucsManager.GetUcsInfo(categoryPart);
                    if (ucsStruct != null)
                    {
                        // With UCS import enabled, all three fields are overwritten. Otherwise
                        // only the empty ones are filled, and a record counts once however many of
                        // its fields changed.
                        if (settings.IsImportUCSEnable)
                        {
                            dbc.UpdateSoundField(id, "category", ucsStruct.strCategory);
                            dbc.UpdateSoundField(id, "subcategory", ucsStruct.strSubCategory);
                            dbc.UpdateSoundField(id, "short_id", ucsStruct.strCatShort);
                            changedcnt_refreshUCSmetada++;
                        }
                        else
                        {
                            string cat = dbc.getValueFromDB("category", Convert.ToInt32(id));
                            string subcat = dbc.getValueFromDB("subcategory", Convert.ToInt32(id));
                            string shrtid = dbc.getValueFromDB("short_id", Convert.ToInt32(id));

                            bool cchanged = false;
                            if (cat.Length == 0)
                            {
                                dbc.UpdateSoundField(id, "category", ucsStruct.strCategory);
                                cchanged = true;
                            }
                            if (subcat.Length == 0)
                            {
                                dbc.UpdateSoundField(id, "subcategory", ucsStruct.strSubCategory);
                                cchanged = true;
                            }
                            if (shrtid.Length == 0)
                            {
                                dbc.UpdateSoundField(id, "short_id", ucsStruct.strCatShort);
                                cchanged = true;
                            }

                            if (cchanged)
                            {
                                changedcnt_refreshUCSmetada++;
                            }
                        }
                    }
                }
                // The bar reaches 100 on the last record. For example, with 5 records, i = 4 gives
                // 4*100/4 = 100; with 1 record the divisor is clamped to 1 and the bar shows 0.
                double pro = (i * 100.0) / Math.Max(totalcount__refreshUCSmetada - 1, 1);
                Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                             new Action(() =>
                             {
                                 progressBar.Value = pro;
                             }
                        ));

            }
        }

        private void refreshUCSMetadataBackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }
        /// <summary>
        /// Hides the progress UI and reports the outcome of the worker refresh. On success it shows
        /// how many records changed out of the total.
        /// </summary>
        private void refreshUCSMetadataBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                grdImport.Visibility = Visibility.Hidden;
                progressBar.Visibility = Visibility.Hidden;

                if (e.Cancelled)
                {
                    SetMark("Refresh UCS Metadata Cancelled!");
                }
                else
                {
                    SystemSounds.Beep.Play();
                    SetMark("Refresh of UCS Metadata Completed!");

                    string strval = string.Format("{0} files of {1} records in the Database had their metadata Refreshed with the current selected UCS Template.", changedcnt_refreshUCSmetada, totalcount__refreshUCSmetada);

                    ShowMessage(LogEventType.Information, "\r\nUCS Template Metadata Refreshed...", strval, null);

                }


            }
            catch (Exception)
            {

            }
        }
        private void mnuRefreshUCSMetadata_Click(object sender, RoutedEventArgs e)
        {
            refreshUCSMetadata();
        }

        /// <summary>
        /// Entry point of the UCS refresh from the menu. It needs a UCS template chosen on the
        /// options page and a Yes to the confirmation, and it clears both counters first so the
        /// final report covers this run only.
        /// </summary>
        public void refreshUCSMetadata()
        {

            HideAllMenus();
            _SoundPlayer.Pause();

            try
            {
                changedcnt_refreshUCSmetada = 0;
                totalcount__refreshUCSmetada = 0;

                string strcb = cmbUCS.SelectedValue as string;
                // SelectedValue that is not a string gives null here, and is refused like
                // "(disabled)".
                if (strcb == null || strcb == "(disabled)")
                {
                    ShowMessage(LogEventType.Error, "\r\nNo UCS Template Selected!", "This function requires a UCS Template to be Selected on the 'Options Page'", null);
                    return;
                }

                TaskDialogResult s1 = ShowQuestion("\r\nRefresh UCS Category Metadata?", "This will scan the current records in the Database and ‘Replace’ the [category] and [subcategory] fields if a UCS in the current selected UCS Template is found at the head of the [filename].\r\n\r\nFYI: this follows the same priority Low/High rules to iXML set on the ‘F4’ Chunks Panel.\r\n");

                if (s1 != TaskDialogResult.Yes)
                    return;

                RefreshUCSMetadataProgress();



            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Runs the UCS refresh inside a ProgressDialog with cancel enabled, then reports the
        /// counts. It uses the same parsing and the same overwrite or fill-empty rule as the worker
        /// version.
        /// </summary>
        public void RefreshUCSMetadataProgress()
        {
            ProgressDialogResult result = ProgressDialog.Execute(self, "Refresh UCS Metadata...", () =>
            {
                DataTable dt = dbc.SelectData("id, folder, filename");
                totalcount__refreshUCSmetada = dt.Rows.Count;

                ProgressDialog.Current.ReportWithCancellationCheck(0, "{0}", "Please Wait ...");

                int perprev = 0;

                for (int i = 0; i < totalcount__refreshUCSmetada; ++i)
                {

                    string id = dt.Rows[i]["id"].ToString();
                    string filename = dt.Rows[i]["filename"].ToString();

                    int hdrPos = filename.LastIndexOf('.');

                    // A filename without a dot is skipped entirely: no lookup, no count and no
                    // progress report for that record.
                    if (hdrPos != -1)
                    {
                        filename = filename.Substring(0, hdrPos);

                        List<string> retVal = filename.Split('_').ToList();
                        int count = retVal.Count;

                        if (count >= 1)
                        {
                            string categoryPart = retVal[0];
                            int tild = categoryPart.IndexOf('-');
                            if (tild > 0)
                                categoryPart = categoryPart.Substring(0, tild);
                            UCSStruct ucsStruct = ucsManager.GetUcsInfo(categoryPart);
                            if (ucsStruct != null)
                            {
                                if (settings.IsImportUCSEnable)
                                {
                                    dbc.UpdateSoundField(id, "category", ucsStruct.strCategory);
                                    dbc.UpdateSoundField(id, "subcategory", ucsStruct.strSubCategory);
                                    dbc.UpdateSoundField(id, "short_id", ucsStruct.strCatShort);
                                    changedcnt_refreshUCSmetada++;
                                }
                                else
                                {
                                    string cat = dbc.getValueFromDB("category", Convert.ToInt32(id));
                                    string subcat = dbc.getValueFromDB("subcategory", Convert.ToInt32(id));
                                    string shrtid = dbc.getValueFromDB("short_id", Convert.ToInt32(id));

                                    bool cchanged = false;
                                    if (cat.Length == 0)
                                    {
                                        dbc.UpdateSoundField(id, "category", ucsStruct.strCategory);
                                        cchanged = true;
                                    }
                                    if (subcat.Length == 0)
                                    {
                                        dbc.UpdateSoundField(id, "subcategory", ucsStruct.strSubCategory);
                                        cchanged = true;
                                    }
                                    if (shrtid.Length == 0)
                                    {
                                        dbc.UpdateSoundField(id, "short_id", ucsStruct.strCatShort);
                                        cchanged = true;
                                    }

                                    if (cchanged)
                                    {
                                        changedcnt_refreshUCSmetada++;
                                    }
                                }
                            }
                        }

                        // Integer percentage of the records passed. For example, with 201 records,
                        // i = 100 gives 100*100/200 = 50.
                        int per = (i * 100) / Math.Max(totalcount__refreshUCSmetada - 1, 1);
                        // A report is sent only when the percentage is more than one point past
                        // the last one reported. From 0, the first report is at 2, so updates come
                        // in steps of two or more.
                        if (per - perprev > 1)
                        {
                            ProgressDialog.Current.ReportWithCancellationCheck(per, "{0}", "Please Wait ...");
                            perprev = per;
                        }
                    }

                }
            },
              new ProgressDialogSettings(
                  allowCancel: true,
                  autoCloseOnCompletion: true,
                  showTimeRemaining: false
              )
           );

            // Cancellation is read from the dialog result. Changes already written stay in the
            // database.
            if (result.Cancelled)
            {
                SetMark("Refresh UCS Metadata Cancelled!");
                return;
            }

            SystemSounds.Beep.Play();
            SetMark("Refresh of UCS Metadata Completed!");

            string strval = string.Format("{0} files of {1} records in the Database had their metadata Refreshed with the current selected UCS Template.", changedcnt_refreshUCSmetada, totalcount__refreshUCSmetada);

            ShowMessage(LogEventType.Information, "\r\nUCS Template Metadata Refreshed...", strval, null);

        }
        #endregion
        /// <summary>
        /// Starts a new background upload of source to the server name target. ImportWorker is
        /// replaced by a fresh worker wired to the upload handlers, and isUploading stays true
        /// until RunWorkerCompleted clears it.
        /// </summary>
        public void UploadProgress(string source, string target)
        {

            ImportWorker = new BackgroundWorker();
            ImportWorker.WorkerReportsProgress = true;
            ImportWorker.WorkerSupportsCancellation = true;
            isUploading = true;

            ImportWorker.DoWork += new DoWorkEventHandler(uploadBackgroundWorker_DoWork);
            ImportWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(uploadBackgroundWorker_RunWorkerCompleted);
            ImportWorker.ProgressChanged += new ProgressChangedEventHandler(uploadBackgroundWorker_ProgressChanged);


            grdImport.Visibility = Visibility.Visible;
            progressBar.Visibility = Visibility.Visible;
            UpdateImportLabelDelegate updatePbDelegate = new UpdateImportLabelDelegate(SetImportLabel);
            // The label is set through BeginInvoke, so it is queued rather than set before the
            // worker starts.
            lblImport.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, updatePbDelegate, "Uploading:");

            ImportWorker.RunWorkerAsync(new UploadParams(source, target));


        }

        /// <summary>
        /// Shuffle on also turns continuous play on and draws a new random order of the current
        /// results.
        /// </summary>
        private void chkShuffle_Checked(object sender, RoutedEventArgs e)
        {
            // The null checks skip the event while the window's controls are not yet assigned.
            if (chkShuffle != null && lblInfo != null)
            {
                this.chkContinue.IsChecked = true;

                ShuffleMode();

                ShowInfoStripMessage("Shuffle ON!");
            }
        }

        /// <summary>
        /// Turning shuffle off keeps the current order; the message is shown only when a result is
        /// selected.
        /// </summary>
        private void chkShuffle_UnChecked(object sender, RoutedEventArgs e)
        {
            if (chkShuffle != null && lblInfo != null)
            {
                if (this.dataGridResults.SelectedIndex != -1)
                {
                    ShowInfoStripMessage("Shuffle OFF!");
                }
            }
        }

        #region Auditioning

        /// <summary>
        /// The sound being auditioned, as dgdGlobalRowChanged got it. Spotting reads its channels.
        /// </summary>
        public SelectedRow _ritem = new SelectedRow();

        /// <summary>
        /// The split-mono sibling files DetectSplit found for the sound (empty slots: none).
        /// </summary>
        private string[] _splitPaths = new string[10];

        /// <summary>
        /// The sound is a cloud file played from its downloaded copy in appDataCloud.
        /// </summary>
        public bool isLocalCloud = false;

        /// <summary>
        /// Timecode (seconds) of the sound's start, added to the time display when chkTC is on.
        /// </summary>
        public double dTimeCode = 0.0;

        /// <summary>
        /// The background load of search results, when one runs.
        /// </summary>
        private BackgroundWorker loadResult;

        /// <summary>
        /// Set by the random pick, so that the results grid may scroll the picked row into view.
        /// </summary>
        private bool idRandonClick = false;

        /// <summary>
        /// L: the file (or the marked range) starts again when it ends.
        /// </summary>
        private bool bLoopPlayback = false;

        /// <summary>
        /// Seconds the arrow keys skip.
        /// </summary>
        private const double SkipSeconds = 1.0;

        /// <summary>
        /// One random generator serves both the shuffle order and the random pick.
        /// </summary>
        private readonly Random randomPlay = new Random();
        /// <summary>
        /// A permutation of result row indexes; shufflePos is the next one continuous play takes.
        /// </summary>
        private List<int> shuffleOrder = new List<int>();
        private int shufflePos = 0;
        /// <summary>
        /// Whether the previous timer tick saw the stream playing. A change from playing to stopped
        /// without a pause is read as the end of the file.
        /// </summary>
        private bool lastTickPlaying = false;
        /// <summary>
        /// Path and time of the last load, used to drop a second load of the same file within 500
        /// ms.
        /// </summary>
        private string lastLoadedPath = "";
        private DateTime lastLoadedTime = DateTime.MinValue;

        /// <summary>
        /// Makes row the sound being auditioned. Every way of choosing a sound (results, taglist,
        /// browser, peek tree, modules, Wwise recall) ends here: the previous sound and its
        /// previews stop, the new one's split siblings, details and waveform are loaded with its
        /// markers, and it plays (only loaded, for the row a new search selects).
        /// </summary>
        public void dgdGlobalRowChanged(SelectedRow row)
        {
            // Rows without a file name or folder are ignored, and the auto-play flag is not
            // consumed.
            if (row == null || string.IsNullOrEmpty(row.sSourceFilename) || string.IsNullOrEmpty(row.sFolder))
                return;
            // bFirstAutoPlay is read once and reset to true, so a caller that sets it false
            // affects only this one load.
            bool autoPlay = bFirstAutoPlay;
            bFirstAutoPlay = true;

            // The comparison ignores case. For example, "C:\\A\\x.wav" and "c:\\a\\X.WAV" loaded
            // 300 ms apart count as one load.
            string path = row.sFullPath;
            // An explicit call and the selection event of the same change load the sound once.
            if (string.Equals(path, lastLoadedPath, StringComparison.OrdinalIgnoreCase) && (DateTime.Now - lastLoadedTime).TotalMilliseconds < 500)
                return;
            lastLoadedPath = path;
            lastLoadedTime = DateTime.Now;

            // The previous sound stops and the drawing of its waveform is halted before any of its
            // state is cleared.
            _SoundPlayer.Stop();
            bDrawWaveForm = false;
            lastTickPlaying = false;
            mrkPlayHead.Visibility = Visibility.Hidden;
            if (guardMakeWaveUpTimer != null)
                guardMakeWaveUpTimer.Stop();

            // Previews, extracts and solos of the previous sound end with it.
            if (IsExtracted || iSoloed != 0)
            {
                if (iSoloed != 0)
                    SoloClear();
                // All ten channel gains go back to 1 only when a solo or an extract was active.
                Chan1 = Chan2 = Chan3 = Chan4 = Chan5 = Chan6 = Chan7 = Chan8 = Chan9 = Chan10 = 1;
            }
            if (IsReversed || IsExtracted)
            {
                strTempReversedFile = "";
                strTempExtractedFile = "";
                IsReversed = false;
                IsExtracted = false;
                iExtractedChan = 0;
                WaveformEngine.Instance.SetColor("Normal");
            }
            iSoloed = 0;
            // Zoom, region and range markers are all reset to -1 or empty, so the new sound starts
            // unzoomed with no marked range.
            zoomList.Clear();
            zoomLevel = 0;
            _zoomed = false;
            _zoomStart = -1;
            _zoomEnd = -1;
            _zoomStartBytes = -1;
            _zoomEndBytes = -1;
            _zoomStartBytesForYellowMarker = -1;
            _zoomEndBytesForYellowMarker = -1;
            _rangeStart = -1;
            _rangeEnd = -1;
            mrkEndTime = -1;
            bRegionPresent = false;
            _isRegionPresent = false;
            HideMarkers();
            MyWFUpdateStartEndLength(true);

            // _ritem and lastPlayedRecord are updated before the file checks, so they point to
            // this row even when its file turns out to be missing.
            _ritem = row;
            lastPlayedRecord = row.id;
            // Any path starting with "http" is a cloud file. Its local copy is looked for under
            // appDataCloud by source file name.
            bool isHttp = path.StartsWith("http");
            // A cloud file already downloaded is played from its local copy.
            isLocalCloud = false;
            if (isHttp && File.Exists(Path.Combine(appDataCloud, row.sSourceFilename)))
            {
                isLocalCloud = true;
                isHttp = false;
                path = Path.Combine(appDataCloud, row.sSourceFilename);
            }
            if (!isHttp && !File.Exists(path))
            {
                waveformTimeline.ClearWaveForm();
                lblWaveForm.Content = "File NOT Found!";
                lblWaveForm.Visibility = Visibility.Visible;
                SystemSounds.Beep.Play();
                SetMark("File Missing!");
                return;
            }
            // Local files with unknown channels or sample rate have them read from the file first,
            // because DetectSplit and the timecode use them.
            if (!isHttp && (row.channels == 0 || row.samplerate == 0))
                row.getSampleRate();

            DetectSplit(path, row.channels);
            loadDetailsGrid(row);
            // DetailsTimeCode reads detailsTable, which is read after loadDetailsGrid(row) has run
            // for this row.
            dTimeCode = DetailsTimeCode(row.samplerate);

            lblWaveForm.Content = "Reading File...";
            lblWaveForm.Visibility = Visibility.Visible;
            if (waveformTimeline.soundPlayer == null)
                waveformTimeline.RegisterSoundPlayer(WaveformEngine.Instance);
            waveformTimeline.ClearWaveForm();
            if (LoadWaveform(path, CacheFileFor(path)))
            {
                lblWaveForm.Visibility = Visibility.Hidden;
                // Lengths here are in bytes at two bytes per sample, while _frameEnd stays in
                // samples.
                streamLength = MyWaveForm.Instance.TotalSampleCount * 2;
                channelLen = MyWaveForm.Instance.ChannelLength;
                len = streamLength;
                _frameStart = 0;
                _frameEnd = MyWaveForm.Instance.TotalSampleCount;
                WaveformEngine.Instance.SetColor("Normal");
                WaveformEngine.Instance.SetWaveformData(MyWaveForm.Instance.Wave, 0L, MyWaveForm.Instance.TotalSampleCount, 0d, MyWaveForm.Instance.ChannelLength);
                DrawMarkers(true);
                BuildWaveformTemp(path);
            }
            else
            {
                lblWaveForm.Content = "Can't Read File!";
            }
            ExtractChannelsShow(row.channels);

            // A cloud file without a local copy streams while it downloads. The timer tick clears
            // isDownloading once the download ends.
            isDownloading = isHttp && !isLocalCloud;
            DownloadProgress = isDownloading ? 0 : 100;
            // Playback starts from the beginning. When auto-play is off, the sound is loaded and
            // paused at once so that it is ready.
            _SoundPlayer._PausePos = 0;
            _SoundPlayer.Play(path);
            if (!autoPlay)
                _SoundPlayer.Pause();
            UpdateMatrix("");
            // A locked pitch slider keeps its pitch for the next sound.
            if (chkLockSlider.IsChecked != true)
                SetPitchSliderToDefault(row);
            bDrawWaveForm = true;
            if (!isHttp)
            {
                try
                {
                    // Only local and cached files enter the history; a failure there is only
                    // logged.
                    ptH.AddHistoryItem(row.sSourceFilename, row.sFolder);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, "dgdGlobalRowChanged history: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Play on select: a single result row chosen (by click or arrow key) is auditioned.
        /// </summary>
        private void dataGridResults_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Nothing plays while results load or when several rows are selected. TabState is
            // recorded so that GetFileInfo reads from the list the event came from.
            if (bIsResultsLoading || dataGridResults.SelectedItems.Count != 1)
                return;
            // Tab 2 (groups) lists folders, not sounds.
            if (TabState == 2)
                return;
            TabState = 0;
            dgdGlobalRowChanged(GetFileInfo());
        }

        /// <summary>
        /// Play on select in the taglist.
        /// </summary>
        private void lstTaglist_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (lstTaglist.SelectedItems.Count != 1)
                return;
            // Taglist selection sets TabState 1 before reading the row.
            TabState = 1;
            dgdGlobalRowChanged(GetFileInfo());
        }

        /// <summary>
        /// Play on select in the file browser.
        /// </summary>
        private void dgdBrowser_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (dgdBrowser.SelectedItems.Count != 1)
                return;
            // Browser selection sets TabState 3 before reading the row.
            TabState = 3;
            dgdGlobalRowChanged(GetFileInfo());
        }

        /// <summary>
        /// Start timecode (seconds) of the sound from its details: the BWF time reference in
        /// samples over the sample rate; 0 when there is none.
        /// </summary>
        private double DetailsTimeCode(long sampleRate)
        {
            // A zero or negative rate gives 0 rather than dividing by it.
            if (sampleRate <= 0)
                return 0.0;
            // The rows are read while holding the lock on detailsTable.
            lock (detailsTable)
            {
                if (!detailsTable.Columns.Contains("Field") || !detailsTable.Columns.Contains("Value"))
                    return 0.0;
                foreach (System.Data.DataRow detailRow in detailsTable.Rows)
                {
                    if (detailRow["Field"].ToString() != "timecode")
                        continue;
                    long samples;
                    // Only the first "timecode" row counts. For example, 172800000 samples at
                    // 48000 Hz gives 3600 seconds; an unparsable or non-positive value gives 0.
                    return long.TryParse(detailRow["Value"].ToString(), out samples) && samples > 0 ? (double)samples / sampleRate : 0.0;
                }
            }
            return 0.0;
        }

        /// <summary>
        /// The playback clock (every 15 ms): ends a marked range or the file (looping it, or going
        /// on to the next result when continuous play is on), moves the play head and shows the
        /// time played.
        /// </summary>
        private void timerUpdate_Tick(object sender, EventArgs e)
        {
            // A zero first stream means nothing is loaded; the end-of-file flag is cleared so a
            // later load does not look like one that ended.
            _tickCounter++;
            if (_SoundPlayer == null || _SoundPlayer.Streams == null || _SoundPlayer.Streams[0] == 0)
            {
                lastTickPlaying = false;
                return;
            }
            int stream = _SoundPlayer.Streams[0];
            bool playing = _SoundPlayer.IsPlaying;
            // Positions are in bytes: the mixer position while playing, the saved pause position
            // otherwise.
            long position = playing ? Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelGetPosition(stream) : _SoundPlayer._PausePos;
            long length = Un4seen.Bass.Bass.BASS_ChannelGetLength(stream);

            if (isDownloading && Un4seen.Bass.Bass.BASS_StreamGetFilePosition(stream, Un4seen.Bass.BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD) < 0)
            {
                // The whole file has arrived: a command asked for while it downloaded runs now.
                isDownloading = false;
                DownloadProgress = 100;
                rectCloudProgress.Visibility = Visibility.Hidden;
                // A reverse asked for during the download ("R" in postDLCmd) runs once and ends
                // this tick, since ReverseFile replaces the stream.
                if (postDLCmd == "R")
                {
                    postDLCmd = "";
                    ReverseFile(true);
                    return;
                }
            }

            // The end of a marked range.
            if (playing && mrkEndTime > 0 && position >= (long)mrkEndTime)
            {
                // mrkEndTime is compared in bytes. A negative range start means "from the
                // beginning", so both loop and stop return to 0 in that case.
                long rangeStart = _rangeStart > 0 ? _rangeStart : 0;
                if (bLoopPlayback)
                {
                    _SoundPlayer.SetPosition(rangeStart);
                    position = rangeStart;
                }
                else
                {
                    // Without looping, the range end pauses at the range start, so the next play
                    // repeats the range.
                    _SoundPlayer.Pause();
                    _SoundPlayer._PausePos = rangeStart;
                    playing = false;
                    position = rangeStart;
                }
            }
            // The end of the file: it stopped by itself (not paused or stopped).
            else if (lastTickPlaying && !playing && !_SoundPlayer._IsPaused)
            {
                lastTickPlaying = false;
                if (bLoopPlayback)
                {
                    _SoundPlayer._PausePos = 0;
                    // Looping replays whatever PlayingPath gives, so a reversed preview loops as
                    // reversed.
                    _SoundPlayer.Play(PlayingPath());
                    return;
                }
                _SoundPlayer._PausePos = 0;
                mrkPlayHead.Visibility = Visibility.Hidden;
                if (chkContinue.IsChecked == true)
                    PlayNextResult();
                return;
            }
            lastTickPlaying = playing;

            if (playing && bDrawWaveForm)
            {
                // Example, unzoomed: with ActualWidth 801 and position at half of length, x = 0.5
                // * 800 = 400. When zoomed, x is measured inside the zoom window, and positions
                // outside it hide the play head.
                double width = waveformTimeline.ActualWidth - 1;
                double x = -1;
                if (!_zoomed && length > 0)
                    x = (double)position / length * width;
                else if (_zoomed && _zoomEndBytes > _zoomStartBytes)
                    x = (double)(position - _zoomStartBytes) / (_zoomEndBytes - _zoomStartBytes) * width;
                if (x >= 0 && x <= width)
                {
                    mrkPlayHead.Margin = new Thickness(x, 0, 0, 0);
                    mrkPlayHead.Visibility = Visibility.Visible;
                }
                else
                {
                    mrkPlayHead.Visibility = Visibility.Hidden;
                }
                double seconds = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, position);
                // The timecode is added only when the TC box is checked and a start timecode
                // exists, and then hours are shown as well.
                if (chkTC.IsChecked == true && dTimeCode != 0.0)
                    txtTimeDisplay.Text = string.Format("{0:0:#0.00}", Un4seen.Bass.Utils.FixTimespan(dTimeCode + seconds, "HHMMSSFF"));
                else
                    txtTimeDisplay.Text = string.Format("{0:#0.00}", Un4seen.Bass.Utils.FixTimespan(seconds, "MMSSFF"));
            }
        }

        /// <summary>
        /// The file the player plays now: the reversed preview, or the sound (an extracted
        /// channel is the sound with the other channels muted).
        /// </summary>
        public string PlayingPath()
        {
            // The reversed preview plays only when its temp file name is set. An extracted channel
            // is the original file, so it falls through to GetFileInfo.
            if (IsReversed && strTempReversedFile != "")
                return Path.Combine(appDataTemp, strTempReversedFile);
            return GetFileInfo().sFullPath;
        }

        /// <summary>
        /// Continuous play: the next result, or the next of the shuffled order when shuffle is on.
        /// </summary>
        private void PlayNextResult()
        {
            // Continuous play follows the results tab only; other tabs stop at the end of the
            // sound.
            if (TabState != 0 || dataGridResults.Items.Count == 0)
                return;
            int next;
            if (chkShuffle.IsChecked == true)
            {
                // The order is redrawn when the result count changed or every index has been
                // played. For example, after 3 of 3 indexes, shufflePos 3 makes a new order.
                if (shuffleOrder.Count != dataGridResults.Items.Count || shufflePos >= shuffleOrder.Count)
                    ShuffleMode();
                next = shuffleOrder[shufflePos++];
            }
            else
            {
                // Without shuffle, play stops after the last row instead of wrapping.
                next = dataGridResults.SelectedIndex + 1;
                if (next >= dataGridResults.Items.Count)
                    return;
            }
            SelectResultAndPlay(next);
        }

        /// <summary>
        /// Selects result index, scrolls it into view and auditions it.
        /// </summary>
        private void SelectResultAndPlay(int index)
        {
            object item = dataGridResults.Items[index];
            // idRandonClick is set before the selection changes. The selection event also calls
            // dgdGlobalRowChanged, and the 500 ms check above turns the second call into a no-op.
            idRandonClick = true;
            dataGridResults.SelectedItem = item;
            dataGridResults.BringItemIntoView(item);
            dgdGlobalRowChanged(GetFileInfo());
        }

        /// <summary>
        /// Toggles looping (key L): the file, or the marked range, starts again when it ends.
        /// </summary>
        private void LoopPlayback()
        {
            bLoopPlayback = !bLoopPlayback;
            SetMark(bLoopPlayback ? "Loop ON!" : "Loop OFF!");
            // Turning loop on while stopped starts playback, from the range start when a range is
            // marked.
            if (bLoopPlayback && !_SoundPlayer.IsPlaying && _SoundPlayer.Streams[0] != 0)
            {
                if (mrkEndTime > 0 && _rangeStart >= 0)
                    _SoundPlayer._PausePos = _rangeStart;
                _SoundPlayer.Play(PlayingPath());
            }
        }

        /// <summary>
        /// Moves the play (or paused) position SkipSeconds on (key →).
        /// </summary>
        private void SkipForward()
        {
            Skip(SkipSeconds);
        }

        /// <summary>
        /// Moves the play (or paused) position SkipSeconds back (key ←).
        /// </summary>
        private void SkipReverse()
        {
            Skip(-SkipSeconds);
        }

        private void Skip(double seconds)
        {
            // Skipping does nothing when no stream is loaded or its length is unknown.
            int stream = _SoundPlayer.Streams[0];
            if (stream == 0)
                return;
            long length = Un4seen.Bass.Bass.BASS_ChannelGetLength(stream);
            double total = Un4seen.Bass.Bass.BASS_ChannelBytes2Seconds(stream, length);
            if (length <= 0 || total <= 0)
                return;
            bool playing = _SoundPlayer.IsPlaying;
            long current = playing ? Un4seen.Bass.AddOn.Mix.BassMix.BASS_Mixer_ChannelGetPosition(stream) : _SoundPlayer._PausePos;
            int blockAlign = FrameBytes(stream);
            // Seconds are turned into bytes in proportion to the length. For example, 1,764,000
            // bytes over 10 s gives +176,400 bytes for one second. The target is then aligned down
            // to a whole frame and clamped to between 0 and the last frame.
            long target = current + (long)(seconds / total * length);
            target -= target % blockAlign;
            target = Math.Max(0, Math.Min(target, length - blockAlign));
            // For a stream still downloading, a target past the downloaded bytes is ignored. A
            // negative download position skips this check.
            if (isDownloading && !isLocalCloud)
            {
                // A seek beyond the bytes downloaded so far is refused.
                long downloaded = Un4seen.Bass.Bass.BASS_StreamGetFilePosition(stream, Un4seen.Bass.BASSStreamFilePosition.BASS_FILEPOS_DOWNLOAD);
                if (downloaded >= 0 && target > downloaded)
                    return;
            }
            _SoundPlayer.SetPosition(target);
            _SoundPlayer._PausePos = target;
            // When paused, the play head is redrawn at the new position, since the timer tick
            // moves it only while playing.
            if (!playing)
            {
                len = length;
                DrawStopPlayHead();
                mrkPlayHead.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Bytes per frame (all channels, 16-bit) of stream.
        /// </summary>
        private static int FrameBytes(int stream)
        {
            Un4seen.Bass.BASS_CHANNELINFO info = new Un4seen.Bass.BASS_CHANNELINFO();
            // Two bytes per channel: stereo gives 4, mono 2. A failed info call falls back to 2.
            return Un4seen.Bass.Bass.BASS_ChannelGetInfo(stream, info) && info.chans > 0 ? info.chans * 2 : 2;
        }

        /// <summary>
        /// Shuffle: a new random order of the results, which continuous play follows.
        /// </summary>
        private void ShuffleMode()
        {
            // Fisher–Yates shuffle of 0..count-1: each slot from the end swaps with a random one
            // at or before it, so every order is equally likely.
            int count = dataGridResults.Items.Count;
            shuffleOrder = Enumerable.Range(0, count).ToList();
            for (int i = count - 1; i > 0; i--)
            {
                int j = randomPlay.Next(i + 1);
                int t = shuffleOrder[i];
                shuffleOrder[i] = shuffleOrder[j];
                shuffleOrder[j] = t;
            }
            shufflePos = 0;
        }

        /// <summary>
        /// Auditions a random result (Shift+/).
        /// </summary>
        private void btnPlayRandom_Clk(object sender, RoutedEventArgs e)
        {
            // Random play works on the results tab only and beeps when there is nothing to pick.
            int count = dataGridResults.Items.Count;
            if (TabState != 0 || count == 0)
            {
                SystemSounds.Beep.Play();
                return;
            }
            int index = randomPlay.Next(count);
            // Another row than the current one, when there is another.
            if (count > 1 && index == dataGridResults.SelectedIndex)
                index = (index + 1 + randomPlay.Next(count - 1)) % count;
            SelectResultAndPlay(index);
            ShowInfoStripMessage("Random Play!");
        }

        /// <summary>
        /// Selects and loads the first result (after a search).
        /// </summary>
        private void SelectFirstIndex()
        {
            if (dataGridResults.Items.Count == 0)
                return;
            // The row plays or only loads depending on bFirstAutoPlay, which the caller sets
            // before this call.
            SelectResultAndPlay(0);
        }

        #endregion

        #region Server connection

        /// <summary>
        /// How ConnectAndBindDB reports: Error shows every failure, Success also confirms.
        /// </summary>
        public enum MessageFlag
        {
            /// <summary>
            /// With None, BindDatabases refreshes only the MRU list and leaves the server combo box
            /// and the hotswap selection alone.
            /// </summary>
            None = 0,
            Error = 1,
            Success = 2
        }

        /// <summary>
        /// State of the server licence key kept in settings.isValidKey (-1 = not checked).
        /// </summary>
        public enum CheckCSQLCode
        {
            /// <summary>
            /// Stored as an int in settings.isValidKey; only ok lets the five-argument
            /// ConnectAndBindDB connect.
            /// </summary>
            ok = 1,
            notOfficialKey = 2
        }

        /// <summary>
        /// The connection to the cubeSQL server; con is the one ConnectAndBindDB(…, bCntrl)
        /// closes first.
        /// </summary>
        public CubeSqlConnection cCon;
        public CubeSqlConnection con;

        /// <summary>
        /// 1 once the server lists are filled; while 0 their selection events do nothing.
        /// </summary>
        public int comboFlag;

        /// <summary>
        /// True while a local database is chosen although the server is on.
        /// </summary>
        public bool isSelSqlite;

        /// <summary>
        /// Filled by CheckServerKey with the server version taken from SHOW INFO.
        /// </summary>
        private CSQLServerInfo _csqlServerInfo;
        private upload_function uploadcallback;
        /// <summary>
        /// True from UploadProgress until the upload's completion handler ends.
        /// </summary>
        private bool isUploading;

        /// <summary>
        /// Closes the other connections of the same user that the server still holds (left by a
        /// crash); the newest one, this program's, stays.
        /// </summary>
        private void KillGhostConnections(CubeSqlConnection con)
        {
            try
            {
                // The connection is opened here if needed and left open afterwards.
                if (con.State != ConnectionState.Open)
                    con.Open();
                var cmd = new CubeSqlCommand("SHOW CONNECTIONS;", con);
                var adapter = new CubeSqlAdapter(cmd);
                DataTable dt = new DataTable();
                adapter.Fill(ref dt);
                // The result must have "id" and "username" columns; otherwise nothing is closed.
                if (dt.Rows.Count == 0 || !dt.Columns.Contains("id") || !dt.Columns.Contains("username"))
                    return;
                // User names are compared trimmed and without case, and the ids are sorted in
                // ascending order.
                List<int> ids = dt.Rows.Cast<DataRow>()
                    .Where(r => string.Compare(Convert.ToString(r["username"]).Trim(), settings.strServerUser.Trim(), StringComparison.OrdinalIgnoreCase) == 0)
                    .Select(r => Convert.ToInt32(r["id"]))
                    .OrderBy(id => id)
                    .ToList();
                // All ids but the highest are closed. For example, ids 12, 40 and 57 close 12 and
                // 40 and keep 57.
                for (int i = 0; i < ids.Count - 1; i++)
                {
                    var close = new CubeSqlCommand("CLOSE CONNECTION ?;", con);
                    // The id is passed as a bound Int32 parameter, not joined into the command
                    // text.
                    close.Parameters.Add(new CubeSqlParameter("id", DbType.Int32, (object)ids[i]));
                    close.ExecuteNonQuery();
                    Utils.LogWrite(LogEventType.Information, "KillGhostConnections: closed " + ids[i]);
                }
            }
            catch (Exception ex)
            {
                // A failure stops the loop; connections already closed stay closed, and the error
                // is only logged.
                Utils.LogWrite(LogEventType.Error, "KillGhostConnections: " + ex.Message);
            }
        }

        #endregion

    }
}

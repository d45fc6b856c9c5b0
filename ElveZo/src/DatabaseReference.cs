/*
 * Wraps a native cubeSQL client, reached through the static CubeSQL calls, in the ADO.NET base
 * classes: a connection, a parameter with its collection, and a forward-only data reader. The
 * connection reads host, database, user, password and timeout from a SqlClient-style connection
 * string. It connects on port 4430, selects the database, then probes the server and reports
 * restricted states through WindowMain. The reader takes a native cursor id from the connection's
 * SqlDB handle, caches the column names and row count, and turns each field's text into a .NET
 * value by its native column type code. Readers and commands need the handle that a successful
 * Open sets; until then dbId stays -1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace ElveZo
{
    /// <summary>
    /// Holds the native handle in dbId and mirrors the open/closed state locally. Native calls are
    /// skipped when that state is not Open.
    /// </summary>
    public class CubeSqlConnection : DbConnection
    {
        /// <summary>
        /// Raw string as given; the setter splits out DataSource and Database at assignment time.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Native database handle; -1 until Open succeeds, then the value the native Connect call
        /// wrote back.
        /// </summary>
        int dbId { get; set; }
        private string _serverVersion = "";
        private string _dataSource;
        private string _database;
        private ConnectionState _connectionState;
        private DbTransaction _transaction;

        /// <summary>
        /// Only Open and Close reset this to 0 or -1; checkState is the only place that raises it
        /// to 1, 2 or 3.
        /// </summary>
        public int _serverState = -1; // -1 - not connected,  0 - okay, 1 - restricted due to timeout, 2 - restricted due to no license, 3 - other issue

        public CubeSqlConnection()
        {
            dbId = -1;
        }

        public CubeSqlConnection(string connectionString)
        {
            dbId = -1;
            // Goes through the property setter so _dataSource and _database are parsed at once.
            this.ConnectionString = connectionString;
        }

        public new DbTransaction BeginTransaction()
        {
            return this.BeginDbTransaction(IsolationLevel.Unspecified);
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                // The SqlClient builder is used only to parse keys; a malformed string throws
                // here, before anything is stored in _dataSource or _database.
                System.Data.SqlClient.SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder(_connectionString);
                _dataSource = builder.DataSource;
                _database = builder.InitialCatalog;
            }
        }

        public override string Database
        {
            get { return _database; }
        }

        public override string DataSource
        {
            get { return _dataSource; }
        }

        public override string ServerVersion
        {
            get { return _serverVersion; }
        }

        public override ConnectionState State
        {
            get { return _connectionState; }
        }

        public int SqlDB
        {
            get { return dbId; }
        }

        /// <summary>
        /// The new name is kept even when closed, so the next Open selects it.
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
            _database = databaseName;
            // rc stays 0 when the connection is closed, so no error is reported in that case.
            int rc = 0;
            if (_connectionState == ConnectionState.Open)
                rc = CubeSQL.SetDatabase(dbId, CubeSQL.Utf16ToUtf8(databaseName));
            if (rc == -1)
            {
                // The error text is read from the native layer for this handle and shown as an
                // information message; the method does not throw.
                string error = CubeSQL.Utf8PtrToString(CubeSQL.Errmsg(dbId));
                WindowMain.ShowMessage(LogEventType.Information, "cubeSQLConnection", error, null);
            }
        }

        /// <summary>
        /// Does nothing unless the state is Open, so repeated calls are harmless.
        /// </summary>
        public override void Close()
        {
            if (_connectionState == ConnectionState.Open)
            {
                // Stores the state before the reset so checkState can tell, after a reconnect,
                // whether a restriction message was already shown.
                WindowMain.self.iPrevServerState = _serverState;
                // Disconnect takes no handle argument, unlike the other native calls in this
                // class.
                CubeSQL.Disconnect();
                _connectionState = ConnectionState.Closed;
                _serverState = -1;
                // When SQLite is selected the stored state is cleared to -1, so a later cubeSQL
                // failure is reported again.
                if (WindowMain.self.isSelSqlite)
                    WindowMain.self.iPrevServerState = -1;
            }
        }

        /// <summary>
        /// The callback is registered only on an open connection; on a closed one the call is
        /// silently dropped.
        /// </summary>
        public void SetUploadCallback(upload_function aCallback)
        {
            if (_connectionState == ConnectionState.Open)
                CubeSQL.SetUploadCallback(aCallback);
        }

        /// <summary>
        /// Returns the native result, or -1 without any native call when the connection is not
        /// open.
        /// </summary>
        public int Upload(string sourcedbpath, string targetdbname)
        {
            int rc = -1;
            if (_connectionState == ConnectionState.Open)
                rc = CubeSQL.Upload(dbId, sourcedbpath, "'" + (targetdbname ?? "").Replace("'", "''") + "'");
            return rc;
        }

        /// <summary>
        /// Runs whether or not the connection is open.
        /// </summary>
        public void CancelUpload()
        {
            CubeSQL.CancelUpload(dbId);
        }

        /// <summary>
        /// Reconnects from scratch: any open session is closed first, so Close records the previous
        /// server state before the new probe.
        /// </summary>
        public override void Open()
        {
            // Parsed again here because Open needs the user, password and timeout, which the
            // ConnectionString setter does not keep.
            System.Data.SqlClient.SqlConnectionStringBuilder builder =
                new System.Data.SqlClient.SqlConnectionStringBuilder(ConnectionString);

            // Cleared before connecting so a failed attempt leaves no stale handle behind.
            dbId = -1;

            if (_connectionState == ConnectionState.Open)
            {
                Close();
            }

            // A one-element array provides a writable slot for the handle that the native call
            // returns by reference.
            int[] aDBNo = new int[1];
            // The host is DataSource, the port is fixed at 4430, and ConnectTimeout comes from the
            // builder (15 if the string omits it).
            int rc = CubeSQL.Connect(this.DataSource, 4430,
               builder.UserID, builder.Password, builder.ConnectTimeout, 0, ref aDBNo[0]);

            // Any non-negative code counts as success; a negative one leaves the connection Closed
            // with state -1 and skips the probe.
            if (rc >= 0) //success
            {
                _connectionState = ConnectionState.Open;
                _serverState = 0;
                dbId = aDBNo[0];

            }
            else
            {
                _connectionState = ConnectionState.Closed;
                _serverState = -1;
                return;
            }
            
            // The database is selected only when one was named, its name quoted with inner quotes
            // doubled.
            if (Database.Length > 0 && _connectionState == ConnectionState.Open)
            {
                int d = CubeSQL.SetDatabase(dbId, "'" + Database.Replace("'", "''") + "'");
            }

            // Runs last, so the probe uses the database just selected.
            checkState();
        }

        /// <summary>
        /// Probes a connected server by running a query and sorts any failure into states 1, 2 or 3
        /// by its error text. It acts only while the state is 0 and a database is set.
        /// </summary>
        public void checkState()
        {
            if (_serverState == 0)
            {
                if (Database.Length == 0) return;
                // The query is only a probe; a failing cursor id is what matters, and the cursor
                // from a successful probe is not read.
                string tableInfoQuery = "pragma table_info(sound);";
                int cursdb = CubeSQL.Select(SqlDB, tableInfoQuery);
                string error;
                if (cursdb < 0)
                {
                    error = CubeSQL.Utf8PtrToString(CubeSQL.Errmsg(SqlDB));
                    // The checks run in order: the restricted-mode text gives 1, the
                    // connection-limit text gives 2, and any other error gives 3.
                    if (error.Contains("Server is in restricted mode (due to a lack of serial number or due to a demo time expiration)"))
                    {
                        _serverState = 1;
                        // With SQLite selected, the state is recorded but no message is shown, and
                        // the stored state is cleared so a later cubeSQL failure still reports.
                        if (WindowMain.self.isSelSqlite)
                        {
                            WindowMain.self.iPrevServerState = -1;
                            return;
                        }
                        // Shows the message only once per state. Example: restricted, then
                        // reopened: Close stores 1, Open resets the state to 0, the probe fails
                        // again with 1, and this check returns without a second message.
                        if (!(WindowMain.self.iPrevServerState != _serverState))
                            return;
                        WindowMain.self.iPrevServerState = _serverState;
                        WindowMain.ShowMessage(LogEventType.Information, "\r\ncubeSQLConnection", "The cubeSQL Process has timed out and needs to be restarted to keep evaluating. Please do that now.", null);
                    }
                    else if (error.Contains("maximum number of allowed connections"))
                    {
                        // Same dedupe and SQLite handling as the restricted branch, but with state
                        // 2.
                        _serverState = 2;
                        if (WindowMain.self.isSelSqlite)
                        {
                            WindowMain.self.iPrevServerState = -1;
                            return;
                        }
                        if (!(WindowMain.self.iPrevServerState != _serverState))
                            return;
                        WindowMain.self.iPrevServerState = _serverState;
                        WindowMain.ShowMessage(LogEventType.Information, "\r\ncubeSQLConnection", "The cubeSQL server is free version Or the cubeSQL Process has timed out.\n If the server is free version, please take the develop version, else restart to keep evaluating", null);
                    }
                    else
                    {
                        _serverState = 3;
                        if (WindowMain.self.isSelSqlite)
                        {
                            WindowMain.self.iPrevServerState = -1;
                            return;
                        }
                        if (!(WindowMain.self.iPrevServerState != _serverState))
                            return;
                        WindowMain.self.iPrevServerState = _serverState;
                        // The error text is fetched again here; it is the same handle and message
                        // already read above.
                        error = CubeSQL.Utf8PtrToString(CubeSQL.Errmsg(SqlDB));
                        WindowMain.ShowMessage(LogEventType.Information, "\r\ncubeSQLConnection", error, null);
                    }
                }
                else
                    WindowMain.self.iPrevServerState = 0;
            }
        }

        /// <summary>
        /// The isolation level is not used; each call makes a new transaction object and replaces
        /// the stored one.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel = IsolationLevel.Unspecified)
        {
            _transaction = new CubeSqlTransaction(this);
            return _transaction;
        }

        protected override DbCommand CreateDbCommand()
        {
            // New commands start with empty text and are bound to this connection.
            return new CubeSqlCommand("", this);
        }
    }

    /// <summary>
    /// Holds the parameter properties in plain fields with no validation or type coercion.
    /// </summary>
    public class CubeSqlParameter : DbParameter
    {
        private DbType _dbType;
        private ParameterDirection _direction;
        private bool _isNullable;
        private string _parameterName;
        private int _size;
        private string _sourceColumn;
        private bool _sourceColumnNullMapping;
        private DataRowVersion _sourceVersion;
        private object _value;

        public CubeSqlParameter()
        {
            
        }


        /// <summary>
        /// Leaves Value null; later code has to assign it.
        /// </summary>
        public CubeSqlParameter(string parameterName, DbType type)
        {
            this.ParameterName = parameterName;
            this.DbType = type;
        }

        public CubeSqlParameter(string parameterName, object value)
        {
            this.ParameterName = parameterName;
            this.Value = value;
        }

        public CubeSqlParameter(string parameterName, DbType type, object value)
        {
            this.ParameterName = parameterName;
            this.DbType = type;
            this.Value = value;
        }
        public CubeSqlParameter(string parameterName, DbType type, int size)
        {
            this.ParameterName = parameterName;
            this.DbType = type;
            this.Size = size;
        }

        public CubeSqlParameter(string parameterName, DbType type, int size, string sourcecolumn)
        {
            ParameterName = parameterName;
            DbType = type;
            Size = size;
            SourceColumn = sourcecolumn;
        }

        public override DbType DbType
        {
            get { return _dbType; }
            set { _dbType = value; }
        }

        public override ParameterDirection Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }

        public override bool IsNullable
        {
            get { return _isNullable; }
            set { _isNullable = value; }
        }

        public override string ParameterName
        {
            get { return _parameterName; }
            set { _parameterName = value; }
        }

        public override int Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public override string SourceColumn
        {
            get { return _sourceColumn; }
            set { _sourceColumn = value; }
        }

        public override bool SourceColumnNullMapping
        {
            get { return _sourceColumnNullMapping; }
            set { _sourceColumnNullMapping = value; }
        }

        public override DataRowVersion SourceVersion
        {
            get { return _sourceVersion; }
            set { _sourceVersion = value; }
        }

        public override object Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Resets to DbType.String.
        /// </summary>
        public override void ResetDbType()
        {
            this.DbType = DbType.String;
        }
    }

    /// <summary>
    /// Keeps parameters in a plain array that is resized on every add, insert and remove. Capacity
    /// is never kept ahead of Count, so Count is simply the array length.
    /// </summary>
    public class CubeSqlParameterCollection : DbParameterCollection
    {
        private bool _isFixedSize;
        private bool _isReadOnly;
        /// <summary>
        /// Stays null; the collection reports itself as not synchronized.
        /// </summary>
        private object _syncRoot;

        //parameter array
        private CubeSqlParameter[] _paramArray;

        public CubeSqlParameterCollection()
        {
            _isFixedSize = false;
            _isReadOnly = false;
            _syncRoot = null;
            _paramArray = new CubeSqlParameter[0];
        }

        //count
        public override int Count
        {
            get { return _paramArray.Length; }
        }

        public override bool IsFixedSize
        {
            get { return _isFixedSize; }
        }

        public override bool IsReadOnly
        {
            get { return _isReadOnly; }
        }

        public override bool IsSynchronized
        {
            get { return false; }
        }

        public override object SyncRoot
        {
            get { return _syncRoot; }
        }

        /// <summary>
        /// Grows the array by one and returns the new slot's index. Example: with two items, the
        /// new one goes to index 2 and 2 is returned.
        /// </summary>
        public override int Add(object para)
        {
            int originalLength = this._paramArray.Length;
            Array.Resize(ref this._paramArray, originalLength + 1);
            // SetValue casts at run time, so a non-CubeSqlParameter argument throws here after the
            // resize.
            this._paramArray.SetValue(para, originalLength);

            return originalLength;
        }

        public override void AddRange(Array paras)
        {
            Array.Resize(ref this._paramArray, this.Count + paras.Length);
            // After the resize Count is already the new length, so Count minus paras.Length is the
            // old length. Example: 2 existing plus 3 new, resized to 5, copied in at index 2.
            Array.Copy(paras, 0, this._paramArray, this.Count - paras.Length, paras.Length);
        }
        public override void Clear()
        {
            Array.Resize(ref this._paramArray, 0);
        }

        /// <summary>
        /// Exact, case-sensitive name comparison.
        /// </summary>
        public override bool Contains(string paraName)
        {
            foreach (CubeSqlParameter para in this._paramArray)
            {
                if (para.ParameterName == paraName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches on either the same name or an equal Value, so two different parameters with the
        /// same value count as contained.
        /// </summary>
        public override bool Contains(object para)
        {
            string paraName = ((CubeSqlParameter)para).ParameterName;
            object value = ((CubeSqlParameter)para).Value;

            foreach (CubeSqlParameter itr in this._paramArray)
            {
                if (itr.ParameterName.Equals(paraName) || itr.Value.Equals(value))
                {
                    return true;
                }
            }

            return false;

        }

        public override void CopyTo(Array array, int index)
        {
            Array.Copy(this._paramArray, 0, array, index, this._paramArray.Length);
        }

        public override System.Collections.IEnumerator GetEnumerator()
        {
            return this._paramArray.AsEnumerable().GetEnumerator();
        }

        /// <summary>
        /// Returns the first match by exact name, or -1 if none matches.
        /// </summary>
        public override int IndexOf(string parameterName)
        {
            int index = 0;

            foreach (DbParameter itr in this._paramArray)
            {
                if (itr.ParameterName.ToString().Equals(parameterName))
                {
                    return index;
                }

                index++;
            }

            return -1;
        }

        /// <summary>
        /// Compares only by name, so a different object with the same name is still found.
        /// </summary>
        public override int IndexOf(object para)
        {
            int index = 0;
            foreach (DbParameter itr in this._paramArray)
            {
                string name = ((CubeSqlParameter)para).ParameterName;
                if (itr.ParameterName.Equals(name))
                {
                    return index;
                }

                index++;
            }
            return -1;
        }

        public void Insert(int index, string paraName, object value)
        {
            CubeSqlParameter para = new CubeSqlParameter(paraName, value);

            this.Insert(index, para);
        }

        /// <summary>
        /// An index beyond Count is ignored without error, and an index equal to Count goes through
        /// Add.
        /// </summary>
        public override void Insert(int index, object para)
        {
            DbParameter[] newParas = new DbParameter[this.Count + 1];

            if (index > this.Count)
            {
                return;
            }

            if (index == this.Count)
            {
                this.Add(para);
                return;
            }

            // Copies the items before the slot, puts the new item at the slot, then shifts the
            // rest up one. Example: [a,b,c] with x at 1 gives [a,x,b,c].
            Array.Copy(this._paramArray, 0, newParas, 0, Math.Min(index, this.Count));
            newParas.SetValue((CubeSqlParameter)para, index);
            Array.Copy(this._paramArray, index, newParas, index + 1, Math.Max(0, this.Count - index));
            // The live array grows only after the new layout is built, then takes the whole copy.
            Array.Resize(ref this._paramArray, this._paramArray.Length + 1);
            Array.Copy(newParas, this._paramArray, newParas.Length);
        }

        /// <summary>
        /// Both Remove overloads find the index by name and hand it to RemoveAt.
        /// </summary>
        public override void Remove(object para)
        {
            this.RemoveAt(this.IndexOf(para));
        }

        public override void RemoveAt(string parameterName)
        {
            this.RemoveAt(this.IndexOf(parameterName));
        }

        /// <summary>
        /// Builds a copy without the item at index, then shrinks the live array and copies it back.
        /// Example: RemoveAt(1) on [a,b,c] gives [a,c].
        /// </summary>
        public override void RemoveAt(int index)
        {
            DbParameter[] newParas = new DbParameter[this.Count - 1];

            // An index at or past Count is ignored without error.
            if (index >= this.Count)
            {
                return;
            }
            Array.Copy(this._paramArray, 0, newParas, 0, Math.Min(index, this.Count));
            Array.Copy(this._paramArray, index + 1, newParas, index, Math.Max(0, this.Count - index - 1));
            Array.Resize(ref this._paramArray, this._paramArray.Length - 1);
            Array.Copy(newParas, this._paramArray, newParas.Length);
        }

        /// <summary>
        /// An unknown name gives -1, which the range check below turns into null.
        /// </summary>
        protected override DbParameter GetParameter(string parameterName)
        {
            int index = this.IndexOf(parameterName);
            return this.GetParameter(index);
        }

        protected override DbParameter GetParameter(int index)
        {
            if (index < this.Count && index >= 0)
            {
                return this._paramArray[index];
            }

            return null;
        }

        protected override void SetParameter(string parameterName, DbParameter para)
        {
            int index = this.IndexOf(parameterName);
            if (index != -1)
            {
                this.SetParameter(index, para);
            }
        }

        /// <summary>
        /// An out-of-range index is ignored without error; the value is cast to CubeSqlParameter.
        /// </summary>
        protected override void SetParameter(int index, DbParameter value)
        {
            if (index < this.Count && index >= 0)
            {
                this._paramArray[index] = (CubeSqlParameter)value;
            }
        }

        public DbParameter this[int index]
        {
            get { return this.GetParameter(index); }
            set { this.SetParameter(index, value); }
        }

    }

    /// <summary>
    /// Reads a native cursor row by row. _row is the current data row: 0 before the first Read, 1
    /// to _rows while reading, and above _rows once finished or closed. Native column numbers start
    /// at 1, and row 0 holds the column names.
    /// </summary>
    class CubeSqlDataReader : DbDataReader
    {

        private int _cursorId;
        private int _row;
        private string[] _columns;
        private int _rows;
        /// <summary>
        /// Set this before Cursor: the Cursor setter uses the connection's SqlDB handle.
        /// </summary>
        public DbConnection Connection
        {
            get { return _dbConnection; }
            set { _dbConnection = (CubeSqlConnection)value; }
        }

        CubeSqlConnection _dbConnection;

        /// <summary>
        /// Assigning a cursor reads its column names and row count once. Later name lookups use
        /// this cached array rather than calling the native layer again.
        /// </summary>
        public int Cursor
        {
            get { return _cursorId; }
            set
            {
                _cursorId = value;
                int iCols = CubeSQL.CursorNumColumns(_dbConnection.SqlDB, _cursorId);
                _columns = new string[iCols];
                for (int i = 0; i < iCols; i++)
                {
                    // Row 0 is read for the header, and i+1 converts the 0-based array slot to the
                    // native 1-based column number; a null pointer gives a null name.
                    IntPtr pDest = CubeSQL.CursorField(_dbConnection.SqlDB, _cursorId, 0, i+1, 0);
                    _columns[i] = (pDest == IntPtr.Zero) ? null : CubeSQL.Utf8PtrToString(pDest);
                }
                _rows = CubeSQL.CursorNumRows(_dbConnection.SqlDB, _cursorId);
            }
        }

        /// <summary>
        /// Finds the column by exact name in the cached list, adds one for the native numbering,
        /// and converts the current row's text as GetValue does.
        /// </summary>
        public override object this[string name]
        {
            get 
            {
                int i = 0;
                for (; i < _columns.Length; i++)
                {
                    if (name == _columns[i])
                        break;
                }
                // Turns the 0-based match into the native 1-based column number.
                i++;
                string value = CubeSQL.Utf8PtrToString(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
                int type = CubeSQL.CursorColumntype(_dbConnection.SqlDB, _cursorId, i);
                // Numeric, boolean and date codes go through Convert and throw if the text does
                // not parse. Timestamp, currency, blob and unknown codes come back as the raw
                // string.
                switch (type)
                {
                    case 0: //none
                        return value;
                    case 1: //int
                        return Convert.ToInt32(value);
                    case 2: //float
                        return Convert.ToDouble(value);
                    case 3: //string
                        return value;
                    case 4: //blob
                        return value;
                    case 5: //Boolean
                        return Convert.ToBoolean(value);
                    case 6: //Date
                        return Convert.ToDateTime(value);
                    case 7: //Time
                        return Convert.ToDateTime(value);
                    case 8: //Timestamp
                        return value;
                    case 9: //Currency
                        return value;
                    default:
                        return value;
                }
                 
            }
        }

        /// <summary>
        /// Passes i to the native layer unchanged, so i is a native column number, not a 0-based
        /// ordinal.
        /// </summary>
        public override object this[int i]
        {
            get 
            {
                string value = CubeSQL.Utf8PtrToString(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
                int type = CubeSQL.CursorColumntype(_dbConnection.SqlDB, _cursorId, i);
                switch (type)
                {
                    case 0: //none
                        return value;
                    case 1: //int
                        return Convert.ToInt32(value);
                    case 2: //float
                        return Convert.ToDouble(value);
                    case 3: //string
                        return value;
                    case 4: //blob
                        return value;
                    case 5: //Boolean
                        return Convert.ToBoolean(value);
                    case 6: //Date
                        return Convert.ToDateTime(value);
                    case 7: //Time
                        return Convert.ToDateTime(value);
                    case 8: //Timestamp
                        return value;
                    case 9: //Currency
                        return value;
                    default:
                        return value;
                }
            }
        }

        public override int Depth
        {
            get { return 0; }
        }

        public override int FieldCount
        {
            get { return _columns.Length; }
        }

        /// <summary>
        /// True once Read has moved past the last row or Close has been called.
        /// </summary>
        public override bool IsClosed
        {
            get 
            {
                if (_row > _rows)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Fixed at 0; the reader keeps no affected-row count.
        /// </summary>
        public override int RecordsAffected
        {
            get { return 0; }
        }

        public override bool HasRows
        {
            get 
            {
                if (_rows > 0)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Moves the row past the end so IsClosed reports true, then releases the native cursor.
        /// </summary>
        public override void Close()
        {
            _row = _rows + 1;
            CubeSQL.CursorFree(_dbConnection.SqlDB, _cursorId);
        }

        /// <summary>
        /// True only when the column's native type code is 5 and its text converts to true. Other
        /// types return false rather than converting.
        /// </summary>
        public override bool GetBoolean(int i)
        {
            // This getter and most of the typed ones below decode with PtrToStringAnsi; GetString,
            // GetValue and the indexers decode as UTF-8 instead.
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            if (CubeSQL.CursorColumntype(_dbConnection.SqlDB, _cursorId, i) == 5 && Convert.ToBoolean(result))
                return true;
            return false;
        }

        public override byte GetByte(int i)
        {
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return Convert.ToByte(result);
        }

        /// <summary>
        /// Takes a substring of the field text, not raw bytes, encodes it with the system default
        /// encoding, and returns the substring's character count. Offset and length are counted in
        /// characters.
        /// </summary>
        public override long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            string sourceBytes = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            string resultBytes = sourceBytes.Substring((int)fieldOffset, length);
            Array.Copy(System.Text.Encoding.Default.GetBytes(resultBytes), 0, buffer, bufferoffset, length);
            return resultBytes.Length;
        }

        public override char GetChar(int i)
        {
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return Convert.ToChar(result);
        }

        /// <summary>
        /// Copies length characters taken from the field text at fieldoffset; the return value is
        /// that count.
        /// </summary>
        public override long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            string sourceChars = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            string resultChars = sourceChars.Substring((int)fieldoffset, length);
            Array.Copy(resultChars.ToCharArray(), 0, buffer, bufferoffset, length);
            return resultChars.Length;
        }

        /// <summary>
        /// The name for each type code follows the same numbering as the switch in GetValue.
        /// </summary>
        public override string GetDataTypeName(int i)
        {
            int type = CubeSQL.CursorColumntype(_dbConnection.SqlDB, _cursorId, i);
            switch (type)
            {
                case 0: //none
                    return "None";
                case 1: //int
                    return "int";
                case 2: //float
                    return "float";
                case 3: //string
                    return "string";
                case 4: //blob
                    return "blob";
                case 5: //Boolean
                    return "Boolean";
                case 6: //Date
                    return "Date";
                case 7: //Time
                    return "Time";
                case 8: //Timestamp
                    return "Timestamp";
                case 9: //Currency
                    return "Currency";
                default:
                    return "unknown";
            }
        }

        public override DateTime GetDateTime(int i)
        {
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return Convert.ToDateTime(result);
        }

        public override decimal GetDecimal(int i)
        {
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return Convert.ToDecimal(result);
        }

        public override double GetDouble(int i)
        {
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return Convert.ToDouble(result);
        }

        /// <summary>
        /// Only codes 1, 2, 5, 6 and 7 map to non-string types; anything else, including blob and
        /// currency, reports string, matching what GetValue returns for them.
        /// </summary>
        public override Type GetFieldType(int i)
        {
            int type = CubeSQL.CursorColumntype(_dbConnection.SqlDB, _cursorId, i);
            switch (type)
            {
                case 1: //int
                    return typeof(int);
                case 2: //float
                    return typeof(double);
                case 5: //Boolean
                    return typeof(bool);
                case 6: //Date
                case 7: //Time
                    return typeof(DateTime);
                default:
                    return typeof(string);
            }
        }

        /// <summary>
        /// Parsed as double first, then narrowed to float.
        /// </summary>
        public override float GetFloat(int i)
        {
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return (float)Convert.ToDouble(result);
        }

        public override Guid GetGuid(int i)
        {
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return new Guid(result);
        }

        public override short GetInt16(int i)
        {
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return Convert.ToInt16(result);
        }

        public override int GetInt32(int i)
        {
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return Convert.ToInt32(result);
        }

        public override long GetInt64(int i)
        {
            string result = Marshal.PtrToStringAnsi(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return Convert.ToInt64(result);
        }

        /// <summary>
        /// Reads the header row (row 0) at column i as given, with no +1 shift, unlike the Cursor
        /// setter.
        /// </summary>
        public override string GetName(int i)
        {
            return CubeSQL.Utf8PtrToString(CubeSQL.CursorField(_dbConnection.SqlDB, _cursorId, 0, i, 0));
        }

        /// <summary>
        /// Returns the 0-based position in the cached name list, or -1 if no name matches exactly.
        /// </summary>
        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < _columns.Length; i++)
            {
                if (name == _columns[i])
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Builds a table with one column per cached name and loads every data row into it, rather
        /// than column metadata. It returns null when no cursor was ever assigned.
        /// </summary>
        public override DataTable GetSchemaTable()
        {
            DataTable schemaTable = new DataTable();
            if (_columns == null)
                return null;
            for (int i = 0; i < _columns.Length; i++)
            {
                schemaTable.Columns.Add(new DataColumn(_columns[i]));
            }

            // The current row is saved and restored, so building the table does not move the
            // caller's Read position. Example: with 3 rows, _row steps 1, 2, 3, then goes back to
            // its saved value.
            int savedRow = _row;
            _row = 1;
            for (int j = 0; j < _rows; j++)
            {
                object[] rowValues = new object[_columns.Length];
                GetValues(rowValues);
                if (rowValues != null)
                {
                    // true accepts each loaded row, so the table has no pending changes.
                    schemaTable.LoadDataRow(rowValues, true);
                }
                _row++;
            }
            _row = savedRow;
            return schemaTable;
        }

        /// <summary>
        /// Decodes the field as UTF-8, unlike the ANSI-based typed getters.
        /// </summary>
        public override string GetString(int i)
        {
            string result = CubeSQL.Utf8PtrToString(CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i));
            return result;
        }

        /// <summary>
        /// A null native pointer gives a null string. Codes 0, 3, 4, 8, 9 and unknown codes return
        /// that null, while the converted codes turn it into a default value (Convert.ToInt32(null)
        /// is 0).
        /// </summary>
        public override object GetValue(int i)
        {
            IntPtr pDest = CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i);
            string value = (pDest == IntPtr.Zero) ? null : CubeSQL.Utf8PtrToString(pDest);
            int type = CubeSQL.CursorColumntype(_dbConnection.SqlDB, _cursorId, i);
            switch (type)
            {
                case 0: //none
                    return value;
                case 1: //int
                    return Convert.ToInt32(value);
                case 2: //float
                    return Convert.ToDouble(value);
                case 3: //string
                    return value;
                case 4: //blob
                    return value;
                case 5: //Boolean
                    return Convert.ToBoolean(value);
                case 6: //Date
                    return Convert.ToDateTime(value);
                case 7: //Time
                    return Convert.ToDateTime(value);
                case 8: //Timestamp
                    return value;
                case 9: //Currency
                    return value;
                default:
                    return value;
            }
        }

        /// <summary>
        /// Fills one slot per cached column and returns values.Length; the array must have at least
        /// FieldCount slots or this throws.
        /// </summary>
        public override int GetValues(object[] values)
        {
            if (values == null)
            {
                return -1;
            }
            for (int i = 0; i < _columns.Length; i++)
            {
                // Slot i holds native column i+1, matching the 1-based numbering of the Cursor
                // setter.
                values[i] = GetValue(i + 1);
            }
            return values.Length;
        }

        /// <summary>
        /// Also true past the last row or for a column number above the column count, so such reads
        /// need no native value.
        /// </summary>
        public override bool IsDBNull(int i)
        {
            IntPtr pDest = CubeSQL.CursorCstring(_dbConnection.SqlDB, _cursorId, _row, i);
            if ((pDest == IntPtr.Zero) || (_row > _rows)  || (i > _columns.Length))
                return true;
            return false;
        }

        /// <summary>
        /// Advances the row exactly as Read does, so calling it moves to the next row rather than
        /// to another result set.
        /// </summary>
        public override bool NextResult()
        {
            _row += 1;
            if (_row > _rows)
                return false;
            return true;
        }

        /// <summary>
        /// Moves to the next row; returns false once the row count is passed. With zero rows the
        /// first call returns false.
        /// </summary>
        public override bool Read()
        {
            _row += 1;
            if (_row > _rows)
                return false;
            return true;
        }

        /// <summary>
        /// DbEnumerator drives this reader through Read, so enumerating consumes the rows.
        /// </summary>
        public override System.Collections.IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this);
        }

    }
}

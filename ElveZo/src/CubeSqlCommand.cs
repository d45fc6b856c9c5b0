/*
 * Wraps a CubeSQL database handle as an ADO.NET DbCommand that keeps SQL text, an optional
 * connection and transaction, and a parameter collection. ExecuteNonQuery and ExecuteReader choose
 * their path by parameter count: with parameters they prepare a statement, bind each value by
 * position and run it, and without parameters they send the text directly. ExecuteScalar always
 * sends the text directly and turns the first column into a .NET value using the column type code
 * it reports. Every execution needs a connection whose _serverState is Established; on failure
 * they call checkState, log the error and return 0 or null instead of throwing.
 */
using System;
using System.Data;
using System.Data.Common;

namespace ElveZo
{
    class CubeSqlCommand : DbCommand
    {
#pragma warning disable CS8618
		/// <summary>
		/// Only builds the empty parameter collection; CommandText stays "" and there is no
		/// connection, so an Execute call made before a connection is set returns -1 or null.
		/// </summary>
		public CubeSqlCommand()
            {
            _dbParameterCollection = new CubeSqlParameterCollection();

        }

        public CubeSqlCommand(string command)
        {
            CommandText = command;
            _dbParameterCollection = new CubeSqlParameterCollection();
        }

        /// <summary>
        /// Opens a transaction on the given connection and keeps it, so ExecuteNonQuery on this
        /// command never commits on its own; the caller must commit or roll back that transaction.
        /// </summary>
        public CubeSqlCommand(string command, DbConnection connection)
        {
            DbConnection = connection;
            CommandText = command;
            // The connection must already be open; BeginTransaction is called on the connection
            // object passed in.
            _dbTransaction = connection.BeginTransaction();
            _dbParameterCollection = new CubeSqlParameterCollection();
        }

        /// <summary>
        /// Uses the public Connection and Transaction setters, which write the same fields as the
        /// protected overrides, so the given transaction also stops the commit in ExecuteNonQuery.
        /// </summary>
        public CubeSqlCommand(string command, DbConnection connection, DbTransaction transaction)
        {
            CommandText = command;
            Connection = connection;
            Transaction = transaction;
            _dbParameterCollection = new CubeSqlParameterCollection();
        }
#pragma warning restore CS8618
        string _commandText = "";
        /// <summary>
        /// Not read or written anywhere in this class.
        /// </summary>
        string _completedCommandText = "";
        int _commandTimeout;
        CommandType _commandType;
        bool _designTimeVisible;
        UpdateRowSource _updatedRowSource;
        CubeSqlConnection? _dbConnection;
        /// <summary>
        /// Public so other code can reach the collection directly; every constructor sets it, which
        /// the null-forgiving uses in the execute methods depend on.
        /// </summary>
        public DbParameterCollection? _dbParameterCollection;
        DbTransaction? _dbTransaction;

        public override string CommandText
        {
            get { return _commandText; }
            set { _commandText = value; }
        }
        public override int CommandTimeout
        {
            get { return _commandTimeout; }
            set { _commandTimeout = value; }
        }
        /// <summary>
        /// The setter casts to CubeSqlConnection, so assigning any other DbConnection type throws
        /// InvalidCastException; a null value is stored as null.
        /// </summary>
        public DbConnection? Connection
        {
            get { return _dbConnection; }
            set { _dbConnection = (CubeSqlConnection?)value; }
        }
        public override CommandType CommandType
        {
            get { return _commandType; }
            set
            {
                _commandType = value;
            }
        }
        public override bool DesignTimeVisible
        {
            get { return _designTimeVisible; }
            set { _designTimeVisible = value; }
        }
        public override UpdateRowSource UpdatedRowSource
        {
            get { return _updatedRowSource; }
            set { _updatedRowSource = value; }
        }

        protected override DbConnection? DbConnection
        {
            get
            {
                return _dbConnection;
            }
            set
            {
                _dbConnection = (CubeSqlConnection?)value;
            }
        }

        protected override DbParameterCollection? DbParameterCollection
        {
            get { return _dbParameterCollection; }
        }
        protected override DbTransaction? DbTransaction
        {
            get { return _dbTransaction; }
            set { _dbTransaction = value; }
        }

        /// <summary>
        /// Sends a cancel to the connection's database handle; the null-forgiving operator means a
        /// command with no connection throws NullReferenceException.
        /// </summary>
        public override void Cancel()
        {

            CubeSQL.Cancel(_dbConnection!.SqlDB);
        }

        /// <summary>
        /// Returns -1 when the connection is missing or not established, 0 when prepare or
        /// execution fails, and 1 on success; the value is a status and never a count of affected
        /// rows.
        /// </summary>
        public override int ExecuteNonQuery()
        {
            if (_dbConnection?._serverState != ADOConnectionState.Established)
                return -1;
            int cursor = 0;
            // The semicolon and whitespace changes are written back into _commandText, so
            // CommandText reads differently afterwards; for example "UPDATE t\tSET a=1" becomes
            // "UPDATE t SET a=1;".
            if (!_commandText.EndsWith(";"))
            {
                _commandText += ";";
            }
            int result = 0;
            // Only tabs and CRLF pairs are replaced; a lone "\n" or "\r" stays in the text.
            _commandText = _commandText.Replace("\t", " ").Replace("\r\n", " ");
            if (_dbParameterCollection!.Count > 0)
            {
                // Placeholders are bound by position, so parameter i in the collection fills
                // placeholder i+1 and parameter names are ignored.
                cursor = CubeSQL.VMPrepare(_dbConnection!.SqlDB, _commandText);
                if (cursor >= 0)
                {
                    for (int i = 0; i < _dbParameterCollection.Count; i++)
                    {
                        DbType type = _dbParameterCollection[i].DbType;
                        object val = _dbParameterCollection[i].Value!;
                        // Value is read through a null-forgiving operator, but a null Value still
                        // reaches this check and is bound as SQL NULL whatever its DbType.
                        if (val == null)
                            CubeSQL.VMBindNull(_dbConnection!.SqlDB, cursor, i+1);
                        else
                        {
                            switch (type)
                            {
                                case DbType.AnsiString:
                                case DbType.AnsiStringFixedLength:
                                case DbType.String:
                                case DbType.StringFixedLength:
                                    // String types are bound as given, while the default branch
                                    // below trims the text; so " a " stays " a " here but becomes
                                    // "a" when the DbType is, say, Guid or Decimal.
                                    result = CubeSQL.VMBindText(_dbConnection!.SqlDB, cursor, i+1, val.ToString()!, -1);
                                    break;

                                case DbType.Byte:
                                case DbType.SByte:
                                case DbType.Boolean:
                                case DbType.Int16:
                                case DbType.Int32:
                                case DbType.UInt16:
                                case DbType.UInt32:
                                    // All these types are bound as 32-bit integers: true binds 1,
                                    // and a UInt32 above 2147483647 makes Convert.ToInt32 throw
                                    // OverflowException.
                                    result = CubeSQL.VMBindInt(_dbConnection.SqlDB, cursor, i+1, Convert.ToInt32(val));
                                    break;

                                case DbType.Int64:
                                case DbType.UInt64:
                                    result = CubeSQL.VMBindInt64(_dbConnection.SqlDB, cursor, i+1, Convert.ToInt64(val));
                                    break;

                                case DbType.Single:
                                case DbType.Double:
                                    result = CubeSQL.VMBindDouble(_dbConnection.SqlDB, cursor, i+1, Convert.ToDouble(val));
                                    break;

                                default:
                                    result = CubeSQL.VMBindText(_dbConnection!.SqlDB, cursor, i+1, val.ToString()!.Trim(), -1);
                                    break;
                            }
                            // A failed bind is only logged; the loop goes on and the statement is
                            // still executed with that placeholder left as the bind left it.
                            if(result < 0)
                            {
                                Utils.LogWrite(LogEventType.Error, "cubeSQLCommand.ExecuteNonQuery: " + _commandText);
                                Utils.LogWrite(LogEventType.Error, "cubeSQLCommand.ExecuteNonQuery: binding error " + val.ToString());
                            }
                        }
                    }
                    // The cursor is closed right after execution, and the result code of the
                    // execute call decides the check below.
                    result = CubeSQL.VMExecute(_dbConnection!.SqlDB, cursor);
                    CubeSQL.VMClose(_dbConnection!.SqlDB, cursor);
                }
                else
                {
                    // Prepare failed; checkState is called so the connection can refresh its state
                    // before the error is logged and 0 returned.
                    _dbConnection.checkState();
                    Utils.LogWrite(LogEventType.Error, $"cubeSQLCommand.ExecuteNonQuery: prepare error {_commandText}");
                    CubeSQL.VMClose(_dbConnection.SqlDB, cursor);
                    return 0;
                }
            }
            else
            {
                result = CubeSQL.Execute(_dbConnection.SqlDB, _commandText);
            }
            
            if (result < 0)
            {
                _dbConnection.checkState();
                Utils.LogWrite(LogEventType.Error, "cubeSQLCommand.ExecuteNonQuery: execute " + _commandText);
                string msg = CubeSQL.Utf8PtrToString(CubeSQL.Errmsg(_dbConnection!.SqlDB))!;
                Utils.LogWrite(LogEventType.Error, "cubeSQLMain.ExecuteNonQuery:" + msg);
                return 0;
            }
            // With no transaction attached, each successful statement is committed at once; with
            // one attached, commit is left to its owner.
            if (_dbTransaction == null)
            {
                CubeSQL.Commit(_dbConnection.SqlDB);
            }
            return 1;
        }

        /// <summary>
        /// Sends CommandText unchanged and ignores the parameter collection; unlike ExecuteNonQuery
        /// it adds no semicolon and keeps tabs and line breaks.
        /// </summary>
        public override object? ExecuteScalar()
        {
            if (_dbConnection!._serverState != ADOConnectionState.Established)
                return null;
            int cursor = CubeSQL.Select(_dbConnection.SqlDB, _commandText);
            if (cursor < 0)
            {
                _dbConnection.checkState();
                return null;
            }
            // Reads column 1 as a UTF-8 C string; a zero pointer becomes a null string rather than
            // an empty one.
            IntPtr p = CubeSQL.CursorCstring(_dbConnection!.SqlDB, cursor, -1, 1);

            string? s = p == IntPtr.Zero ? null : CubeSQL.Utf8PtrToString(p);
            int columnType = CubeSQL.CursorColumntype(_dbConnection.SqlDB, cursor, 1);
            // The text is copied into a managed string before the cursor is freed, so the
            // conversions below no longer depend on the native buffer.
            CubeSQL.CursorFree(_dbConnection.SqlDB, cursor);

            // Column type 1 is converted to Int32, 2 to double, 5 to bool, 6 and 7 to DateTime,
            // and all other codes return the string. A null string gives 0, 0.0, false or
            // DateTime.MinValue through these Convert calls, while text that does not parse, such
            // as "abc" under code 1, throws FormatException.
            switch (columnType)
            {
                case 0:
                    return s;
                case 1:
                    return Convert.ToInt32(s);
                case 2:
                    return Convert.ToDouble(s);
                case 3:
                    return s;
                case 4:
                    return s;
                case 5:
                    return Convert.ToBoolean(s);
                case 6:
                    return Convert.ToDateTime(s);
                case 7:
                    return Convert.ToDateTime(s);
                case 8:
                    return s;
                case 9:
                    return s;
                default:
                    return s;
            }
        }

        public override void Prepare()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Lets the inherited CreateParameter return CubeSqlParameter objects that can be added to
        /// this command's collection.
        /// </summary>
        protected override DbParameter CreateDbParameter()
        {
            return new CubeSqlParameter();
        }

        /// <summary>
        /// Reading through a plain DbCommand reference reaches this override and throws; readers
        /// come only from the ExecuteReader method below, which needs a CubeSqlCommand reference.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            throw new NotSupportedException();
        }
#pragma warning disable CS8632
        /// <summary>
        /// Returns a CubeSqlDataReader positioned on a new cursor, or null when the connection is
        /// not established or when prepare, bind-and-select or select fails. Unlike
        /// ExecuteNonQuery, CommandText is used as given, with no semicolon or whitespace change,
        /// and nothing is committed.
        /// </summary>
        public CubeSqlDataReader? ExecuteReader()
        {
            if (_dbConnection?._serverState != ADOConnectionState.Established)
                return null;
            int cursor = 0;
            if (_dbParameterCollection!.Count > 0)
            {
                // The prepared handle vm and the result cursor are kept apart here: bind results
                // go into cursor for now and are then replaced by the select result.
                int vm = CubeSQL.VMPrepare(_dbConnection.SqlDB, _commandText);
                if (vm >= 0)
                {
                    if (_dbParameterCollection.Count > 0)
                    {
                        for (int i = 0; i < _dbParameterCollection.Count; i++)
                        {
                        
                            DbType type = _dbParameterCollection[i].DbType;
                            object val = _dbParameterCollection[i].Value!;
                            if (val == null)
                                CubeSQL.VMBindNull(_dbConnection.SqlDB, vm, i + 1);
                            else
                            {
                                // Any exception while converting or binding a value, such as an
                                // OverflowException from Convert.ToInt32, is dropped and the loop
                                // moves on to the next parameter.
                                try
                                {
                                    switch (type)
                                    {
                                        case DbType.AnsiString:
                                        case DbType.AnsiStringFixedLength:
                                        case DbType.String:
                                        case DbType.StringFixedLength:
                                            cursor = CubeSQL.VMBindText(_dbConnection.SqlDB, vm, i+1, val.ToString()!, -1);
                                            break;

                                        case DbType.Byte:
                                        case DbType.SByte:
                                        case DbType.Boolean:
                                        case DbType.Int16:
                                        case DbType.Int32:
                                        case DbType.UInt16:
                                        case DbType.UInt32:
                                            cursor = CubeSQL.VMBindInt(_dbConnection.SqlDB, vm, i+1, Convert.ToInt32(val));
                                            break;

                                        case DbType.Int64:
                                        case DbType.UInt64:
                                            cursor = CubeSQL.VMBindInt64(_dbConnection.SqlDB, vm, i+1, Convert.ToInt64(val));
                                            break;

                                        case DbType.Single:
                                        case DbType.Double:
                                            cursor = CubeSQL.VMBindDouble(_dbConnection.SqlDB, vm, i+1, Convert.ToDouble(val));
                                            break;

                                        default:
                                            cursor = CubeSQL.VMBindText(_dbConnection.SqlDB, vm, i+1, val.ToString()!.Trim(), -1);
                                            break;
                                    }
                                    // A negative bind result is only logged; VMSelect still runs
                                    // below.
                                    if(cursor < 0)
                                    {
                                        Utils.LogWrite(LogEventType.Error, "cubeSQLCommand.ExecuteReader: " + _commandText);
                                        Utils.LogWrite(LogEventType.Error, "cubeSQLCommand.ExecuteReader: binding error " + val.ToString());
                                    }
                                }
                                catch(Exception)
                                {
                                }
                            }
                        }
                    }
                    // On success the returned reader owns the cursor; vm is closed before the
                    // reader is returned.
                    cursor = CubeSQL.VMSelect(_dbConnection.SqlDB, vm);
                    if (cursor < 0)
                    {
                        Utils.LogWrite(LogEventType.Error, "cubeSQLCommand.ExecuteReader: execute " + _commandText);
                        string msg = CubeSQL.Utf8PtrToString(CubeSQL.Errmsg(_dbConnection!.SqlDB))!;
                        Utils.LogWrite(LogEventType.Error, "cubeSQLMain.ExecuteReader:" + msg);
                    }
                    else
                    {
                        CubeSqlDataReader dr = new CubeSqlDataReader();
                        dr.Connection = _dbConnection;
                        dr.Cursor = cursor;
                        CubeSQL.VMClose(_dbConnection.SqlDB, vm);
                        return dr;
                    }
                    // vm is also closed when the select fails.
                    CubeSQL.VMClose(_dbConnection.SqlDB, vm);
                }
            }
            else
            {
                // Without parameters the text is sent directly and the resulting cursor is handed
                // to the reader unchanged.
                cursor = CubeSQL.Select(_dbConnection.SqlDB, _commandText);
                if (cursor < 0)
                {
                    Utils.LogWrite(LogEventType.Error, "cubeSQLCommand.ExecuteReader: execute " + _commandText);
                    string msg = CubeSQL.Utf8PtrToString(CubeSQL.Errmsg(_dbConnection!.SqlDB))!;
                    Utils.LogWrite(LogEventType.Error, "cubeSQLMain.ExecuteReader:" + msg);
                }
                else
                {
                    CubeSqlDataReader dr = new CubeSqlDataReader();
                    dr.Connection = _dbConnection;
                    dr.Cursor = cursor;
                    return dr;
                }
            }
            
            // Reached after every failure path: a failed prepare, a failed select on either path,
            // or vm < 0. In each case the message says "prepare error", so a select failure is
            // logged twice, first with the server message and then with this line.
            _dbConnection.checkState();
            Utils.LogWrite(LogEventType.Error, $"cubeSQLCommand.ExecuteReader: prepare error {_commandText}");

            return null;
        }

#pragma warning restore CS8632
        }
}

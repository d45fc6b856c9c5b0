using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;

namespace ElveZo
{
    /// <summary>
    /// Progress callback of an upload to the server; percent runs from 0 to 100.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void upload_function(double percent);

    /// <summary>
    /// The values CubeSqlCommand compares with CubeSqlConnection._serverState (an int, see
    /// DatabaseReference.cs): only Established lets a command reach the server.
    /// </summary>
    public static class ADOConnectionState
    {
        public const int Established = 0;
    }

    /// <summary>
    /// A server transaction. The server does not commit on its own: CubeSqlCommand commits each
    /// statement itself unless a transaction is attached, and then this class commits or rolls
    /// back everything run since the last commit.
    /// </summary>
    public class CubeSqlTransaction : DbTransaction
    {
        private CubeSqlConnection _connection;

        public CubeSqlTransaction(CubeSqlConnection connection)
        {
            _connection = connection;
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return IsolationLevel.Unspecified; }
        }

        public override void Commit()
        {
            if (_connection != null && _connection.State == ConnectionState.Open)
                CubeSQL.Commit(_connection.SqlDB);
        }

        public override void Rollback()
        {
            if (_connection != null && _connection.State == ConnectionState.Open)
                CubeSQL.Rollback(_connection.SqlDB);
        }
    }
}

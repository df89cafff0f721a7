// Stand-in for the OLE DB client over SQLite (see Bridge.cs). net48's System.Data has its own
// System.Data.OleDb, so this file is compiled into the one program that uses it. The file name of
// the connection string's Data Source picks the database.
using Zalnomex.ErpDatabases;

namespace System.Data.OleDb
{
    internal class OleDbConnection : BridgeConnection
    {
        public OleDbConnection(string connectionString)
            : base(Path.GetFileNameWithoutExtension(Part(connectionString, "Data Source").Split('\\', '/').Last())) { }
    }

    internal class OleDbCommand : BridgeCommand
    {
        public OleDbCommand(string sql, OleDbConnection connection) : base(sql, connection) { }

        public OleDbDataReader ExecuteReader() => new(ExecuteSqliteReader());
    }

    internal class OleDbDataReader : BridgeDataReader
    {
        public OleDbDataReader(Microsoft.Data.Sqlite.SqliteDataReader reader) : base(reader) { }
    }
}

// Stand-in for the ERP database servers (Farmatic's SQL Server, Nixfarma's Oracle, Unycop's Access
// files), which can't be had here: the ADO.NET members the code calls hand its SQL on to SQLite.
// The database name of the connection string picks the file <name>.db in the working folder; a
// missing file is a failed connection. The SQL Server and Oracle dialect the code uses is
// rewritten: TOP n / TOP(n) becomes LIMIT n, WITH (NOLOCK) and the appul. schema are dropped.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Zalnomex.ErpDatabases
{
    public abstract class BridgeConnection : IDisposable
    {
        private readonly string _databaseName;

        internal SqliteConnection? Sqlite { get; private set; }

        protected BridgeConnection(string databaseName) => _databaseName = databaseName;

        /// <summary>The value of the first of the keys present in the connection string.</summary>
        protected static string Part(string connectionString, params string[] keys) =>
            connectionString.Split(';').Select(p => p.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2 && keys.Contains(p[0].Trim(), StringComparer.OrdinalIgnoreCase))
                .Select(p => p[1].Trim()).FirstOrDefault() ?? "";

        public void Open()
        {
            var path = Path.GetFullPath(_databaseName + ".db");
            // A missing file throws InvalidOperationException here, whereas SqlClient and ODP.NET
            // report a failed connection with their own SqlException and OracleException.
            if (!File.Exists(path)) throw new InvalidOperationException($"No se puede conectar con la base de datos '{_databaseName}' ({path} no existe)");
            Sqlite = new SqliteConnection($"Data Source={path}");
            Sqlite.Open();
        }

        public void Dispose() => Sqlite?.Dispose();
    }

    public abstract class BridgeCommand : IDisposable
    {
        private static readonly Regex Top = new(@"\bTOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
        private static readonly Regex NoLock = new(@"\bWITH\s*\(\s*NOLOCK\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex Schema = new(@"\bappul\.", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _command;

        protected BridgeCommand(string sql, BridgeConnection connection)
        {
            _command = connection.Sqlite?.CreateCommand() ?? throw new InvalidOperationException("La conexión no está abierta");
            _command.CommandText = Rewrite(sql);
        }

        internal static string Rewrite(string sql)
        {
            var top = Top.Match(sql);
            // Only the first TOP is moved, and its LIMIT always goes at the very end of the
            // statement, while SQL Server also accepts TOP inside subqueries.
            sql = Schema.Replace(NoLock.Replace(sql, ""), "");
            return top.Success ? Top.Replace(sql, "", 1).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value + ";" : sql;
        }

        protected void AddParameter(string name, object? value) => _command.Parameters.AddWithValue(name, value ?? DBNull.Value);

        protected SqliteDataReader ExecuteSqliteReader() => _command.ExecuteReader();

        public void Dispose() => _command.Dispose();
    }

    public class BridgeDataReader : IDisposable
    {
        private readonly SqliteDataReader _reader;

        protected BridgeDataReader(SqliteDataReader reader) => _reader = reader;

        public bool Read() => _reader.Read();

        public object this[string name] => _reader[name];

        public void Dispose() => _reader.Dispose();
    }
}

namespace Microsoft.Data.SqlClient
{
    using Zalnomex.ErpDatabases;

    public class SqlConnection : BridgeConnection
    {
        public SqlConnection(string connectionString) : base(Part(connectionString, "Database", "Initial Catalog")) { }
    }

    public class SqlCommand : BridgeCommand
    {
        public SqlCommand(string sql, SqlConnection connection) : base(sql, connection) => Parameters = new SqlParameterCollection(this);

        public SqlParameterCollection Parameters { get; }

        public SqlDataReader ExecuteReader() => new(ExecuteSqliteReader());

        internal void Add(string name, object? value) => AddParameter(name, value);
    }

    public class SqlParameterCollection
    {
        private readonly SqlCommand _command;

        internal SqlParameterCollection(SqlCommand command) => _command = command;

        /// <summary>
        /// Returns nothing here, where SqlClient returns the new SqlParameter; a null value is sent
        /// as DBNull, while SqlClient treats a parameter whose Value is null as not supplied.
        /// </summary>
        public void AddWithValue(string parameterName, object? value) => _command.Add(parameterName, value);
    }

    public class SqlDataReader : BridgeDataReader
    {
        internal SqlDataReader(Sqlite.SqliteDataReader reader) : base(reader) { }
    }
}

namespace Oracle.ManagedDataAccess.Client
{
    using Zalnomex.ErpDatabases;

    public class OracleConnection : BridgeConnection
    {
        /// <summary>The service name of "host:port/service", or the whole data source otherwise.</summary>
        public OracleConnection(string connectionString) : base(Part(connectionString, "Data Source").Split('/').Last()) { }
    }

    public class OracleCommand : BridgeCommand
    {
        public OracleCommand(string sql, OracleConnection connection) : base(sql, connection) => Parameters = new OracleParameterCollection(this);

        /// <summary>
        /// Has no effect in this stub, which always binds parameters by name through SQLite;
        /// ODP.NET binds by position unless BindByName is true.
        /// </summary>
        public bool BindByName { get; set; }

        public OracleParameterCollection Parameters { get; }

        public OracleDataReader ExecuteReader() => new(ExecuteSqliteReader());

        internal void Add(OracleParameter parameter) => AddParameter(parameter.ParameterName, parameter.Value);
    }

    public class OracleParameter
    {
        public OracleParameter(string parameterName, object? value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; }

        public object? Value { get; }
    }

    public class OracleParameterCollection
    {
        private readonly OracleCommand _command;

        internal OracleParameterCollection(OracleCommand command) => _command = command;

        public void Add(OracleParameter parameter) => _command.Add(parameter);
    }

    public class OracleDataReader : BridgeDataReader
    {
        internal OracleDataReader(Microsoft.Data.Sqlite.SqliteDataReader reader) : base(reader) { }
    }
}

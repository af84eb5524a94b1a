// Replacement of SQL Server Compact 4.0 (Windows-only, not served): the engine, connection,
// command, parameter, data reader, transaction and provider factory (provider name
// System.Data.SqlServerCe.4.0), over a SQLite file at the connection string's Data Source
// (|DataDirectory| is the application's App_Data; backslashes are path separators). Mono's
// Mono.Data.Sqlite does the work.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine : IDisposable
    {
        public SqlCeEngine(string connectionString)
        {
            LocalConnectionString = connectionString;
        }

        public string LocalConnectionString { get; set; }

        /// <summary>
        /// Creates the data file; an existing one is an error, as with SQL Server Compact.
        /// </summary>
        public void CreateDatabase()
        {
            var path = SqlCeConnection.FilePath(LocalConnectionString);
            if (File.Exists(path))
                throw new SqlCeException("The database file already exists: " + path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            SqliteConnection.CreateFile(path);
        }

        public void Dispose()
        {
        }
    }

    public class SqlCeException : DbException
    {
        public SqlCeException(string message) : base(message) { }
    }

    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection() { return new SqlCeConnection(); }
        public override DbCommand CreateCommand() { return new SqlCeCommand(); }
        public override DbParameter CreateParameter() { return new SqlCeParameter(); }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        /// <summary>
        /// The open transactions by thread and file. SQLite lets one connection write a file at a
        /// time, where SQL Server Compact lets others write rows that a transaction has not
        /// locked; so a connection opened on a thread that holds a transaction on the same file
        /// works through that transaction's SQLite connection.
        /// </summary>
        private static readonly ConcurrentDictionary<Tuple<int, string>, SqliteConnection> Writers = new ConcurrentDictionary<Tuple<int, string>, SqliteConnection>();

        private readonly SqliteConnection _own = new SqliteConnection();
        private SqliteConnection _joined;
        private string _connectionString;
        private string _file;

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Inner { get { return _joined ?? _own; } }

        /// <summary>
        /// The file that a connection string names.
        /// </summary>
        public static string FilePath(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var source = Convert.ToString(builder["Data Source"]);
            var dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string
                                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            source = source.Replace("|DataDirectory|", dataDirectory + Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            return Path.GetFullPath(source.Replace(new string(Path.DirectorySeparatorChar, 2), Path.DirectorySeparatorChar.ToString()));
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value;
                _file = FilePath(value);
                _own.ConnectionString = "Data Source=" + _file + ";Version=3;";
            }
        }

        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }

        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Close()
        {
            if (_joined == null)
                _own.Close();
            _joined = null;
        }

        public override void Open()
        {
            // When this thread holds a transaction on the same file, the connection joins that
            // transaction's SQLite connection and never opens its own; State then reports the
            // joined connection, and Close and Dispose leave it open, unlike SQL Server Compact,
            // where each connection has its own session.
            if (!Writers.TryGetValue(WriterKey(), out _joined))
                _own.Open();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            var key = WriterKey();
            // The isolationLevel argument is ignored: BeginTransaction is called with no level, so
            // the SQLite transaction starts at the provider's default.
            return new SqlCeTransaction(this, Inner.BeginTransaction(), Writers.TryAdd(key, Inner) ? key : null);
        }

        internal static void EndWriting(Tuple<int, string> key)
        {
            SqliteConnection writer;
            if (key != null)
                Writers.TryRemove(key, out writer);
        }

        private Tuple<int, string> WriterKey()
        {
            return Tuple.Create(Thread.CurrentThread.ManagedThreadId, _file);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _own.Dispose();
            _joined = null;
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection _connection;
        private readonly Tuple<int, string> _writer;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner, Tuple<int, string> writer)
        {
            _connection = connection;
            _writer = writer;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; private set; }

        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        protected override DbConnection DbConnection { get { return _connection; } }

        public override void Commit()
        {
            SqlCeConnection.EndWriting(_writer);
            Inner.Commit();
        }

        public override void Rollback()
        {
            SqlCeConnection.EndWriting(_writer);
            Inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            SqlCeConnection.EndWriting(_writer);
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeParameter : DbParameter
    {
        private SqlDbType _sqlDbType = SqlDbType.NVarChar;

        public SqlCeParameter()
        {
        }

        public SqlCeParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public SqlCeParameter(string name, SqlDbType type)
        {
            ParameterName = name;
            SqlDbType = type;
        }

        public SqlDbType SqlDbType
        {
            get { return _sqlDbType; }
            set { _sqlDbType = value; }
        }

        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override int Size { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }

        /// <summary>
        /// SQLite keeps a Guid as its text and a bool as 0 or 1.
        /// </summary>
        internal SqliteParameter ToSqlite()
        {
            // Only the name and the value reach SQLite: SqlDbType, DbType, Size and Direction are
            // stored but never read, so no type or size is applied and output parameters get
            // nothing back, unlike SQL Server Compact.
            var value = Value;
            if (value is Guid)
                value = value.ToString();
            else if (value is bool)
                value = (bool)value ? 1 : 0;
            return new SqliteParameter(ParameterName, value ?? DBNull.Value);
        }
    }

    public sealed class SqlCeParameterCollection : DbParameterCollection
    {
        private readonly List<SqlCeParameter> _items = new List<SqlCeParameter>();

        public override int Count { get { return _items.Count; } }
        public override object SyncRoot { get { return _items; } }

        public override int Add(object value) { _items.Add((SqlCeParameter)value); return _items.Count - 1; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v); }
        public override void Clear() { _items.Clear(); }
        public override bool Contains(object value) { return _items.Contains(value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
        public override int IndexOf(object value) { return _items.IndexOf((SqlCeParameter)value); }
        public override int IndexOf(string parameterName) { return _items.FindIndex(p => p.ParameterName == parameterName); }
        public override void Insert(int index, object value) { _items.Insert(index, (SqlCeParameter)value); }
        public override void Remove(object value) { _items.Remove((SqlCeParameter)value); }
        public override void RemoveAt(int index) { _items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return _items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return _items[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { _items[index] = (SqlCeParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { _items[IndexOf(parameterName)] = (SqlCeParameter)value; }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Identity = new Regex("@@IDENTITY", RegexOptions.IgnoreCase);
        private readonly SqlCeParameterCollection _parameters = new SqlCeParameterCollection();

        public SqlCeCommand()
        {
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public new SqlCeConnection Connection { get; set; }
        public new SqlCeTransaction Transaction { get; set; }
        public new SqlCeParameterCollection Parameters { get { return _parameters; } }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (SqlCeConnection)value; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return Transaction; }
            set { Transaction = (SqlCeTransaction)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return _parameters; } }

        /// <summary>
        /// Cancel and Prepare do nothing, and CommandTimeout and CommandType are never read, so a
        /// TableDirect command still runs its text as SQL.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }

        protected override DbParameter CreateDbParameter() { return new SqlCeParameter(); }

        public override int ExecuteNonQuery()
        {
            using (var command = ToSqlite())
                return command.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            using (var command = ToSqlite())
                return command.ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var command = ToSqlite();
            return new SqlCeDataReader(command.ExecuteReader(behavior), command);
        }

        private SqliteCommand ToSqlite()
        {
            // SQLite gives the connection's last generated id by last_insert_rowid().
            var command = new SqliteCommand(Identity.Replace(CommandText, "last_insert_rowid()"), Connection.Inner);
            if (Transaction != null)
                command.Transaction = Transaction.Inner;
            foreach (var parameter in _parameters.Cast<SqlCeParameter>())
                command.Parameters.Add(parameter.ToSqlite());
            return command;
        }
    }

    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly DbDataReader _inner;
        private readonly IDisposable _command;

        internal SqlCeDataReader(DbDataReader inner, IDisposable command)
        {
            _inner = inner;
            _command = command;
        }

        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override int Depth { get { return _inner.Depth; } }
        public override int FieldCount { get { return _inner.FieldCount; } }
        public override bool HasRows { get { return _inner.HasRows; } }
        public override bool IsClosed { get { return _inner.IsClosed; } }
        public override int RecordsAffected { get { return _inner.RecordsAffected; } }

        public override bool GetBoolean(int ordinal) { return _inner.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return _inner.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return _inner.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName(int ordinal) { return _inner.GetDataTypeName(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return _inner.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return _inner.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return _inner.GetDouble(ordinal); }
        public override IEnumerator GetEnumerator() { return _inner.GetEnumerator(); }
        public override Type GetFieldType(int ordinal) { return IsIdentity(ordinal) ? typeof(int) : _inner.GetFieldType(ordinal); }
        public override float GetFloat(int ordinal) { return _inner.GetFloat(ordinal); }
        /// <summary>
        /// The column is read as text and parsed, so this works only on values stored as Guid text,
        /// such as those that SqlCeParameter writes.
        /// </summary>
        public override Guid GetGuid(int ordinal) { return new Guid(_inner.GetString(ordinal)); }
        public override short GetInt16(int ordinal) { return _inner.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return _inner.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return _inner.GetInt64(ordinal); }
        public override string GetName(int ordinal) { return _inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return _inner.GetOrdinal(name); }
        public override string GetString(int ordinal) { return _inner.GetString(ordinal); }

        public override object GetValue(int ordinal)
        {
            var value = _inner.GetValue(ordinal);
            // Every column declared INTEGER is treated this way, not only identity columns: a long
            // value goes through Convert.ToInt32, so 3000000000 throws OverflowException where SQL
            // Server Compact would return a bigint column's long.
            return IsIdentity(ordinal) && value is long ? (object)Convert.ToInt32(value) : value;
        }

        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < count; i++)
                values[i] = GetValue(i);
            return count;
        }

        public override bool IsDBNull(int ordinal) { return _inner.IsDBNull(ordinal); }
        public override bool NextResult() { return _inner.NextResult(); }
        public override bool Read() { return _inner.Read(); }

        public override void Close()
        {
            _inner.Close();
            // Closing the reader also disposes the SqliteCommand that was built for it, so the
            // reader owns that command.
            _command.Dispose();
        }

        /// <summary>
        /// An int IDENTITY column is kept as SQLite's INTEGER PRIMARY KEY, which SQLite reads as
        /// a long; INTEGER is int to SQL Server Compact.
        /// </summary>
        private bool IsIdentity(int ordinal)
        {
            return string.Equals(_inner.GetDataTypeName(ordinal), "INTEGER", StringComparison.OrdinalIgnoreCase);
        }
    }
}

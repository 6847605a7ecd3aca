// Stand-in for SQL Server Compact 4.0's System.Data.SqlServerCe, because no package registry serves it and Mono has
// none. Only the members Solrovex.MsSqlCeDatabase calls; the work is done on SQLite through Mono.Data.Sqlite.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// How a transaction is committed.
    /// </summary>
    public enum CommitMode
    {
        Immediate = 1,
    }


    /// <summary>
    /// How a database is verified.
    /// </summary>
    public enum VerifyOption
    {
        Enhanced = 1,
    }


    /// <summary>
    /// How a database is repaired.
    /// </summary>
    public enum RepairOption
    {
        RecoverAllPossibleRows = 2,
    }


    /// <summary>
    /// Thrown when a lock could not be had within the connection's lock timeout (SQLite's busy or locked).
    /// </summary>
    public class SqlCeLockTimeoutException : DbException
    {
        public SqlCeLockTimeoutException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }


    /// <summary>
    /// A connection to a database file: a SQLite connection in WAL mode (so a reading transaction does not stop
    /// another one from writing), waiting for locks as long as the connection string's Default lock timeout.
    /// </summary>
    public sealed class SqlCeConnection : DbConnection
    {
        private string connectionString;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Inner { get; private set; }

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                Inner?.Dispose();
                Inner = new SqliteConnection(ToSqlite(value, true));
                connectionString = value;
            }
        }

        public override string Database => Inner.Database;

        public override string DataSource => Inner.DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        public override void Open() => Run(() => { Inner.Open(); return 0; });

        public override void Close() => Inner.Close();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // ReadCommitted begins a deferred SQLite transaction: it takes the write lock only when it first writes.
            return new SqlCeTransaction(this, Run(() => Inner.BeginTransaction(isolationLevel)));
        }

        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Makes the SQLite connection string from a SQL Server Compact one: its Data Source, and its Default lock
        /// timeout (milliseconds, 2000 if absent) as SQLite's busy wait (whole seconds). The password is not passed:
        /// Debian's SQLite has no encryption (the sheafs are encrypted by the program itself); the other keys don't
        /// apply to SQLite.
        /// </summary>
        internal static string ToSqlite(string connectionString, bool failIfMissing)
        {
            var source = new DbConnectionStringBuilder { ConnectionString = connectionString };
            int lockTimeout = source.TryGetValue("Default lock timeout", out object value) ? Convert.ToInt32(value) : 2000;
            var result = new DbConnectionStringBuilder
            {
                ["Data Source"] = source["Data Source"],
                ["Journal Mode"] = "Wal",
                ["Synchronous"] = "Full",
                ["Default Timeout"] = Math.Max(1, (lockTimeout + 999) / 1000),
                ["FailIfMissing"] = failIfMissing,
            };
            return result.ConnectionString;
        }

        internal static string DataSourceOf(string connectionString) => (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];

        /// <summary>
        /// Runs work on SQLite, raising its busy and locked errors as <see cref="SqlCeLockTimeoutException"/>.
        /// </summary>
        internal static T Run<T>(Func<T> work)
        {
            try
            {
                return work();
            }
            catch (SqliteException exception) when (exception.ErrorCode == SQLiteErrorCode.Busy || exception.ErrorCode == SQLiteErrorCode.Locked)
            {
                throw new SqlCeLockTimeoutException("SQL Server Compact timed out waiting for a lock. " + exception.Message, exception);
            }
        }
    }


    /// <summary>
    /// A transaction on a <see cref="SqlCeConnection"/>.
    /// </summary>
    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; }

        protected override DbConnection DbConnection => connection;

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit() => SqlCeConnection.Run(() => { Inner.Commit(); return 0; });

        /// <summary>
        /// Commits; every commit is flushed to disk (Synchronous=Full), as <see cref="CommitMode.Immediate"/> asks.
        /// </summary>
        public void Commit(CommitMode mode) => Commit();

        public override void Rollback() => Inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }


    /// <summary>
    /// Creates, verifies, repairs and compacts a database file.
    /// </summary>
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;
        private readonly string dataSource;
        private SqliteConnection connection;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
            dataSource = SqlCeConnection.DataSourceOf(connectionString);
        }

        /// <summary>
        /// Creates an empty database file; fails if it exists.
        /// </summary>
        public void CreateDatabase()
        {
            if (File.Exists(dataSource))
            {
                throw new IOException($"The database file already exists: {dataSource}");
            }
            File.Delete(dataSource + "-wal");
            File.Delete(dataSource + "-shm");
            Execute("PRAGMA user_version = 0", null, false);
        }

        public bool Verify(VerifyOption option) => "ok".Equals(Execute("PRAGMA integrity_check", null, true));

        /// <summary>
        /// Rebuilds the indexes and the file (SQLite has no salvage of damaged rows), in place or, given a
        /// connection string, into its Data Source.
        /// </summary>
        public void Repair(string connectionString, RepairOption options)
        {
            Execute("REINDEX", null, true);
            Compact(connectionString);
        }

        /// <summary>
        /// Compacts the file in place or, given a connection string, into its Data Source.
        /// </summary>
        public void Compact(string connectionString)
        {
            string destination = connectionString == null ? null : SqlCeConnection.DataSourceOf(connectionString);
            Execute(destination == null ? "VACUUM" : "VACUUM INTO @destination", destination, true);
        }

        public void Dispose() => connection?.Dispose();

        private object Execute(string commandText, string destination, bool failIfMissing)
        {
            if (connection == null)
            {
                connection = new SqliteConnection(SqlCeConnection.ToSqlite(connectionString, failIfMissing));
                SqlCeConnection.Run(() => { connection.Open(); return 0; });
            }
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = commandText;
                if (destination != null)
                {
                    command.Parameters.Add(new SqliteParameter("@destination", destination));
                }
                return SqlCeConnection.Run(() => command.ExecuteScalar());
            }
        }
    }
}

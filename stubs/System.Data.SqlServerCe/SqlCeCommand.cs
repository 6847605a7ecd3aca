// Stand-in for SQL Server Compact 4.0's System.Data.SqlServerCe, because no package registry serves it and Mono has
// none. Only the members Solrovex.MsSqlCeDatabase calls; the work is done on SQLite through Mono.Data.Sqlite.
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// A command, run by SQLite after what SQL Server Compact's dialect spells otherwise is rewritten (see
    /// <see cref="Rewrite"/>). Its Connection and Transaction stay typed as the base classes'.
    /// </summary>
    public sealed class SqlCeCommand : DbCommand
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex TableHints = new Regex(@"\s+WITH\s*\(\s*(?:NOLOCK|UPDLOCK|XLOCK|ROWLOCK)(?:\s*,\s*(?:NOLOCK|UPDLOCK|XLOCK|ROWLOCK))*\s*\)", Options);
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s*\(\s*(\d+)\s*\)(.*)$", Options);
        private static readonly Regex OffsetFetch = new Regex(@"\bOFFSET\s+(@?\w+)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(@?\w+)\s+ROWS?\s+ONLY\b", Options);
        private static readonly Regex Identity = new Regex(@"\b(?:big)?int\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", Options);
        private static readonly Regex InformationSchemaTables = new Regex(@"\bINFORMATION_SCHEMA\.TABLES\b", Options);
        private static readonly Regex RowVersion = new Regex(@"^(\s*CREATE\s+TABLE\s+(\[\w+\]|\w+)\s*\(.*?)(\[\w+\]|\w+)\s+rowversion\b(.*)$", Options);

        private readonly SqlCeParameterCollection parameters = new SqlCeParameterCollection();
        private SqlCeConnection connection;
        private SqlCeTransaction transaction;
        private SqliteCommand inner;

        public override string CommandText { get; set; }

        /// <summary>
        /// Kept but not used: as in SQL Server Compact, lock waits last the connection string's Default lock timeout.
        /// </summary>
        public override int CommandTimeout { get; set; }

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get => connection;
            set => connection = (SqlCeConnection)value;
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set => transaction = (SqlCeTransaction)value;
        }

        protected override DbParameterCollection DbParameterCollection => parameters;

        protected override DbParameter CreateDbParameter() => new SqlCeParameter();

        public override void Cancel() => inner?.Cancel();

        /// <summary>
        /// SQLite prepares each statement when it runs it.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => SqlCeConnection.Run(() => Build().ExecuteReader(behavior));

        public override int ExecuteNonQuery() => SqlCeConnection.Run(() => Build().ExecuteNonQuery());

        /// <summary>
        /// Runs the command; an integer comes back as Int32 (SQLite's are Int64), as SQL Server Compact's counts do.
        /// </summary>
        public override object ExecuteScalar()
        {
            object result = SqlCeConnection.Run(() => Build().ExecuteScalar());
            return result is long number ? checked((int)number) : result;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner?.Dispose();
            }
            base.Dispose(disposing);
        }

        private SqliteCommand Build()
        {
            inner?.Dispose();
            inner = connection.Inner.CreateCommand();
            inner.CommandText = Rewrite(CommandText);
            inner.Transaction = transaction?.Inner;
            foreach (SqlCeParameter parameter in parameters)
            {
                // SQLite binds by the value's type: Int32, String, byte[] (Binary, Image) or null.
                inner.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value));
            }
            return inner;
        }

        /// <summary>
        /// Rewrites what the storehouse scripts use of SQL Server Compact's dialect that SQLite spells otherwise: table
        /// hints WITH (NOLOCK/UPDLOCK/XLOCK/ROWLOCK) are dropped (SQLite locks the whole file: a write waits for the
        /// other writer, a read sees the last commit); SELECT TOP (n) becomes LIMIT n; OFFSET o ROWS FETCH NEXT c ROWS
        /// ONLY becomes LIMIT c OFFSET o; int IDENTITY (1, 1) becomes INTEGER (with PRIMARY KEY, SQLite's increasing
        /// row id); INFORMATION_SCHEMA.TABLES is read from sqlite_master; and a rowversion column of CREATE TABLE
        /// becomes binary(8) with a random default, and a trigger gives it a new random value on every update.
        /// </summary>
        private static string Rewrite(string text)
        {
            text = TableHints.Replace(text, "");
            text = Top.Replace(text, "$1$3 LIMIT $2");
            text = OffsetFetch.Replace(text, "LIMIT $2 OFFSET $1");
            text = Identity.Replace(text, "INTEGER");
            text = InformationSchemaTables.Replace(text, "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')");
            Match match = RowVersion.Match(text);
            if (match.Success)
            {
                string table = match.Groups[2].Value, column = match.Groups[3].Value;
                text = $"{match.Groups[1].Value}{column} binary(8) NOT NULL DEFAULT (randomblob(8)){match.Groups[4].Value};\n" +
                    $"CREATE TRIGGER [{table.Trim('[', ']')}_{column.Trim('[', ']')}] AFTER UPDATE ON {table} " +
                    $"BEGIN UPDATE {table} SET {column} = randomblob(8) WHERE rowid = NEW.rowid; END";
            }
            return text;
        }
    }


    /// <summary>
    /// A parameter of a <see cref="SqlCeCommand"/>.
    /// </summary>
    public sealed class SqlCeParameter : DbParameter
    {
        public override DbType DbType { get; set; } = DbType.String;

        public SqlDbType SqlDbType { get; set; } = SqlDbType.NVarChar;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public override object Value { get; set; }

        public override void ResetDbType() => DbType = DbType.String;
    }


    /// <summary>
    /// The parameters of a <see cref="SqlCeCommand"/>.
    /// </summary>
    public sealed class SqlCeParameterCollection : DbParameterCollection
    {
        private readonly ArrayList items = new ArrayList();

        public override int Count => items.Count;

        public override object SyncRoot => items.SyncRoot;

        public override int Add(object value) => items.Add((SqlCeParameter)value);

        public override void AddRange(Array values)
        {
            foreach (object value in values)
            {
                Add(value);
            }
        }

        public override void Clear() => items.Clear();

        public override bool Contains(object value) => items.Contains(value);

        public override bool Contains(string value) => IndexOf(value) >= 0;

        public override void CopyTo(Array array, int index) => items.CopyTo(array, index);

        public override IEnumerator GetEnumerator() => items.GetEnumerator();

        public override int IndexOf(object value) => items.IndexOf(value);

        public override int IndexOf(string parameterName)
        {
            for (int i = 0; i < items.Count; ++i)
            {
                if (string.Equals(((SqlCeParameter)items[i]).ParameterName, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        public override void Insert(int index, object value) => items.Insert(index, (SqlCeParameter)value);

        public override void Remove(object value) => items.Remove(value);

        public override void RemoveAt(int index) => items.RemoveAt(index);

        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));

        protected override DbParameter GetParameter(int index) => (DbParameter)items[index];

        protected override DbParameter GetParameter(string parameterName) => GetParameter(IndexOf(parameterName));

        protected override void SetParameter(int index, DbParameter value) => items[index] = (SqlCeParameter)value;

        protected override void SetParameter(string parameterName, DbParameter value) => SetParameter(IndexOf(parameterName), value);
    }
}

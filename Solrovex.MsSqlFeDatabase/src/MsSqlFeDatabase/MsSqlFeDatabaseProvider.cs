/*
 * Provider for a SQL Server storehouse. It builds SqlCommand and SqlParameter objects that use the
 * configured command timeout, and it decides whether an exception counts as a timeout by checking
 * SQL error numbers down the inner-exception chain. CreateStorehouse runs the creation script over
 * an admin connection with no transaction, then creates the standard realms and deletes the local
 * file. Both constructors set the same script and placeholder objects, so creating the storehouse
 * and running queries see the same scripts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using Solrovex.DatabaseStorehouse;
using Solrovex.Kernel;
using Solrovex.Serialization;
using Solrovex.SqlDatabase;

namespace Solrovex.MsSqlFeDatabase
{
    public class MsSqlFeDatabaseProvider : SqlDatabaseProvider
    {
        protected MsSqlFeDatabaseProvider()
        {
            Scripts = new MsSqlFeDatabaseScripts();
            ScriptPlaceholders = new SqlScriptPlaceholders();
        }

        public MsSqlFeDatabaseProvider(DatabaseAccess access, string fileName, string headerUserPassword,
            Storehouse.StorehouseHeader header, ISerializer serializer)
            : base(access, fileName, headerUserPassword, header, serializer)
        {
            Scripts = new MsSqlFeDatabaseScripts();
            ScriptPlaceholders = new SqlScriptPlaceholders();
        }

        public override int StorehouseAttachmentsPasswordSize => 128;

        public override bool UsesServerEngine => true;

        /// <summary>
        /// Only CreateStorehouse calls this, because no transaction exists while the server
        /// storehouse is being created. Unlike CreateCommand, it does not set or require a
        /// transaction.
        /// </summary>
        private DbCommand CreateCommandWithoutTransaction(DbConnection connection)
        {
            ValidationUtils.ObjectHasContent(connection, nameof(connection));

            DbCommand result = new SqlCommand();
            result.Connection = connection;
            result.CommandTimeout = AccessTyped.CommandTimeout;
            result.CommandType = CommandType.Text;
            return result;
        }

        /// <summary>
        /// Error numbers that IsTimeoutException treats as timeouts. Besides an expired timeout,
        /// they cover running out of locks, being chosen as a deadlock victim, lock request
        /// timeouts and waiting for query memory.
        /// </summary>
        private static readonly HashSet<int> TimeoutErrorCodes = new HashSet<int>
        {
            -2, //Timeout expired.
             1204, //SqlOutOfLocks
             1205, //SqlDeadlockVictim
             1222, //SqlLockRequestTimeout
             8645 //A timeout occurred while waiting for memory resources to execute the query. Rerun the query.
        };

        public override bool IsTimeoutException(Exception exception)
        {
            // Checks the exception and then each InnerException in turn. For example, a wrapper
            // exception whose inner SqlException has Number 1205 returns true, while a chain with
            // no matching SqlException returns false.
            for (; exception != null; exception = exception.InnerException)
                if (exception is SqlException sqlException && sqlException.Number != default &&
                    TimeoutErrorCodes.Contains(sqlException.Number))
                    return true;

            return false;
        }

        public override Storehouse.IStorehouseTransaction CreateTransaction()
        {
            return new MsSqlFeDatabaseTransaction(this);
        }

        public override void CreateStorehouse(string adminConnectionString)
        {
            ValidationUtils.TextHasContent(adminConnectionString, nameof(adminConnectionString));

            using (var connection = new SqlConnection(adminConnectionString))
            {
                connection.Open();

                using (var command = CreateCommandWithoutTransaction(connection))
                {
                    // Fills the creation script's placeholders with the main attachment file name,
                    // the server storehouse name and the attachments password. The result is then
                    // passed to SplitExecuteNonQuery on the single transactionless command.
                    string multiStatement = ReplacePlaceholders(ScriptsTyped.CreateServerStorehouse,
                        GetStorehouseMainAttachmentFileName(), ServerStorehouseName,
                        GetStorehouseAttachmentsPassword());
                    DatabaseProvider.SplitExecuteNonQuery(multiStatement, command);
                }
            }

            // Runs after the using blocks have disposed the admin connection and its command, so
            // creating the realms does not use that connection.
            CreateStorehouseRealms(GetStandardStorehouseRealms());
            File.Delete(FileName);
        }

        public override void CompactStorehouse(string adminConnectionString, bool alsoVerifyAndRepair)
        {
            // Only writes a log entry. Nothing is compacted, and alsoVerifyAndRepair is ignored.
            LogManager.Add("Compacting this kind of storehouse is not supported.");
        }

        public override DbConnection CreateConnection(string connectionString)
        {
            return new SqlConnection(connectionString);
        }

        public override DbCommand CreateCommand(DbConnection connection, DbTransaction transaction)
        {
            ValidationUtils.ObjectHasContent(connection, nameof(connection));
            // A transaction is required here, so every command built through this path is bound to
            // one.
            ValidationUtils.ObjectHasContent(transaction, nameof(transaction));

            DbCommand result = new SqlCommand();
            result.Connection = connection;
            result.Transaction = transaction;
            result.CommandTimeout = AccessTyped.CommandTimeout;
            result.CommandType = CommandType.Text;
            return result;
        }

        public override void AddCommandParam(DbCommand dbCommand, string paramName, DbType dbType, bool isNullable,
            object paramValue)
        {
            ValidationUtils.ObjectHasContent(dbCommand, nameof(dbCommand));
            ValidationUtils.ObjectHasContent(paramName, nameof(paramName));

            // A non-nullable parameter must have a value. A nullable one may pass null, which is
            // stored as DBNull.Value. For example, isNullable true with a null paramValue gives
            // Value = DBNull.Value.
            if (!isNullable)
                ValidationUtils.ObjectHasContent(paramValue, nameof(paramValue));

            DbParameter param = new SqlParameter();
            param.ParameterName = paramName;
            param.DbType = dbType;
            param.IsNullable = isNullable;
            param.SourceColumnNullMapping = isNullable;
            param.Value = paramValue != null ? paramValue : DBNull.Value;
            dbCommand.Parameters.Add(param);
        }

        public override void AddBlobCommandParam(DbCommand dbCommand, string paramName, object paramValue)
        {
            ValidationUtils.ObjectHasContent(dbCommand, nameof(dbCommand));
            ValidationUtils.ObjectHasContent(paramName, nameof(paramName));

            var param = new SqlParameter();
            param.ParameterName = paramName;
            // Blob parameters use the Image type and are always nullable, whatever value is
            // passed.
            param.SqlDbType = SqlDbType.Image;
            param.IsNullable = true;
            param.SourceColumnNullMapping = true;
            param.Value = paramValue != null ? paramValue : DBNull.Value;
            dbCommand.Parameters.Add(param);
        }
    }
}

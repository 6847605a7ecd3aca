/*
 * Serves as a SQL storehouse provider whose script set and placeholder set are assigned by
 * subclasses through protected setters, each checked with ObjectHasContent. Realm creation opens
 * one connection and one read-committed transaction, and uses one command bound to both. For each
 * realm name it runs the existence-check script and runs the creation script only when that check
 * returns nothing. It commits once after all names. On any exception it rolls back the whole batch
 * and rethrows.
 */
using System;
using System.Data;
using System.Data.Common;
using Solrovex.DatabaseStorehouse;
using Solrovex.Kernel;
using Solrovex.Serialization;
using Solrovex.Storehouse;

namespace Solrovex.SqlDatabase;

public abstract class SqlDatabaseProvider : DatabaseProvider
{
    /// <summary>
    /// Both backing fields stay null until a subclass assigns them, so the getters return null if
    /// read before that despite the non-nullable type.
    /// </summary>
    private IStorehouseScripts? _Scripts;
    private IStorehouseScriptPlaceholders? _ScriptPlaceholders;

    protected SqlDatabaseProvider()
    {
    }

    public SqlDatabaseProvider(DatabaseAccess access, string fileName, string headerUserPassword,
        StorehouseHeader header, ISerializer serializer)
        : base(access, fileName, headerUserPassword, header, serializer)
    {
    }

    public override IStorehouseScripts Scripts
    {
        get => _Scripts!;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(Scripts));
            _Scripts = value;
        }
    }

    public override IStorehouseScriptPlaceholders ScriptPlaceholders
    {
        get => _ScriptPlaceholders!;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(ScriptPlaceholders));
            _ScriptPlaceholders = value;
        }
    }

    public override void CreateStorehouseRealms(Strings storehouseRealms)
    ///////////////////////////////////////////////////////////////////////////////
    //  This method creates one or more realms in the storehouse. Realms that
    //  already exist are skipped. All realms are created within a single read
    //  committed transaction, which is rolled back if any step fails.
    //
    //  WARNING: This method creates database objects and needs elevated
    //  permissions to do so.
    //
    /////////////////////////////////////////////////////////////////////////////////
    {
        ValidationUtils.ObjectHasContent(storehouseRealms, nameof(storehouseRealms));
        string connectionString = CreateConnectionString();

        using DbConnection connection = CreateConnection(connectionString);
        connection.Open();
        DbTransaction? transaction = null;

        try
        {
            transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);

            using (DbCommand command = CreateCommand(connection, transaction))
            {
                foreach (string storehouseRealm in storehouseRealms)
                {
                    // The one command is reused for every realm by swapping its CommandText, e.g.
                    // realm "Sales" turns each "{StorehouseRealm}" in the check script into
                    // "Sales".
                    command.CommandText = TextUtils.Replace(ScriptsTyped.StorehouseHasRealm,
                        "{StorehouseRealm}", storehouseRealm);

                    // ExecuteScalar returns null when the check yields no rows, which is what
                    // marks the realm as missing.
                    if (command.ExecuteScalar() == null)
                    {
                        // The command passed here is already bound to the open transaction, so the
                        // creation statements commit or roll back with the rest of the batch.
                        SplitExecuteNonQuery(
                            TextUtils.Replace(ScriptsTyped.CreateStorehouseRealm, "{StorehouseRealm}", storehouseRealm),
                            command);
                    }
                }
            }

            transaction.Commit();
            transaction.Dispose();
        }
        catch (Exception ex)
        {
            // The transaction is still null when BeginTransaction itself threw, so there is
            // nothing to roll back.
            if (transaction != null)
            {
                transaction.Rollback();
                transaction.Dispose();
            }

            throw ExceptionUtils.PreserveStackTrace(ex);
        }
    }
}

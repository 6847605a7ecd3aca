/*
 * Commits a SQL Server Compact transaction for the shared storehouse transaction base, with start
 * and end log entries around the commit.
 */
using System.Reflection;
using System.Data.SqlServerCe;

using Solrovex.Kernel;
using Solrovex.DatabaseStorehouse;
using Solrovex.Storehouse;
using Solrovex.Serialization;

namespace Solrovex.DatabaseStorehouse {
    public class MsSqlCeDatabaseTransaction : DatabaseTransaction {

        protected MsSqlCeDatabaseTransaction() {
        }

        public MsSqlCeDatabaseTransaction( IStorehouseProvider storehouseProvider )
        : base( storehouseProvider ) {
        }

        protected override void InternalCommit() {
            LogManager log = LogManagerStartMethod( MethodBase.GetCurrentMethod(), (string) null );
            // The finally block writes the end log entry even when Commit throws;
            // CommitMode.Immediate flushes the commit to the database file before returning.
            try {
                ( (SqlCeTransaction) Transaction ).Commit( CommitMode.Immediate );
            } finally {
                LogManagerEndMethod( log, (string) null );
            }
        }

    }

}

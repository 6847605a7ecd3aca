/*
 * Commits the database transaction held by the base DatabaseTransaction for the SQL Server
 * storehouse, with start and end log calls around the commit.
 */
using System.Reflection;
using Solrovex.Kernel;
using Solrovex.Storehouse;

namespace Solrovex.DatabaseStorehouse
{
    public class MsSqlFeDatabaseTransaction : DatabaseTransaction
    {
        protected MsSqlFeDatabaseTransaction()
            : base()
        {
        }

        public MsSqlFeDatabaseTransaction(IStorehouseProvider storehouseProvider)
            : base(storehouseProvider)
        {
        }

        protected override void InternalCommit()
        {
            LogManager debugLog = LogManagerStartMethod(MethodInfo.GetCurrentMethod());

            try
            {
                Transaction.Commit();
            }
            finally
            {
                // Runs in finally, so the end call is paired with the start call even when Commit
                // throws.
                LogManagerEndMethod(debugLog);
            }
        }
    }
}

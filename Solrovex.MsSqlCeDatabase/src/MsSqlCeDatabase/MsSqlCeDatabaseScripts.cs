/*
 * Gives the SQL Server Compact provider its own script type, unchanged from the base.
 */
using Solrovex.SqlDatabase;

namespace Solrovex.MsSqlCeDatabase {
    public class MsSqlCeDatabaseScripts : SqlDatabaseScripts {

        public MsSqlCeDatabaseScripts() {
        }

    }

}

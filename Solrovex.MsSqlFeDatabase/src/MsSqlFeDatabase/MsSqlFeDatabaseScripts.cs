/*
 * Holds the SQL scripts this storehouse provider uses.
 */
using Solrovex.SqlDatabase;

namespace Solrovex.MsSqlFeDatabase
{
    public class MsSqlFeDatabaseScripts : SqlDatabaseScripts
    {
    }
}

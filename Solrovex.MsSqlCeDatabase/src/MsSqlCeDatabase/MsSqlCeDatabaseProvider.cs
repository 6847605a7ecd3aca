/*
 * Supplies the SQL Server Compact details for the generic SQL storehouse provider: a file-based
 * engine with no server, creating and compacting the database file, and building connections,
 * commands and parameters, plus detecting lock timeouts. Both constructors set up the same script
 * and placeholder objects, so the base class has them either way. CreateCommand and the parameter
 * helpers cast generic ADO.NET objects to their SqlCe types, so they expect objects this provider
 * created.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Data.SqlServerCe;

using Solrovex.Kernel;
using Solrovex.DatabaseStorehouse;
using Solrovex.Storehouse;
using Solrovex.Serialization;
using Solrovex.SqlDatabase;

namespace Solrovex.MsSqlCeDatabase {

    public class MsSqlCeDatabaseProvider : SqlDatabaseProvider {

        protected MsSqlCeDatabaseProvider() {
            Scripts = new MsSqlCeDatabaseScripts();
            ScriptPlaceholders = new SqlScriptPlaceholders();
        }

        public MsSqlCeDatabaseProvider( DatabaseAccess access, string fileName, string headerUserPassword, StorehouseHeader header, ISerializer serializer )
        : base( access, fileName, headerUserPassword, header, serializer ) {
            Scripts = new MsSqlCeDatabaseScripts();
            ScriptPlaceholders = new SqlScriptPlaceholders();
        }

        public override int StorehouseAttachmentsPasswordSize {
            get {
                return 40;
            }
        }

        public override bool UsesServerEngine {
            get {
                return false;
            }
        }

        /// <summary>
        /// Walks the InnerException chain, so a SqlCeLockTimeoutException wrapped at any depth
        /// counts as a timeout; a null exception gives false.
        /// </summary>
        public override bool IsTimeoutException( Exception exception ) {
            while ( exception != null ) {
                if ( exception is SqlCeLockTimeoutException ) {
                    return true;
                }
                exception = exception.InnerException;
            }
            return false;
        }

        public override IStorehouseTransaction CreateTransaction() {
            return new MsSqlCeDatabaseTransaction( this );
        }

        /// <summary>
        /// Removes any existing files at FileName and at the main attachment file name first;
        /// File.Delete does nothing for a missing file, so a first creation does not fail. The
        /// engine's connection string is the template filled with the attachment file name,
        /// storehouse name and password, and the standard realms are created in the new database
        /// afterwards.
        /// </summary>
        public override void CreateStorehouse( string adminConnectionString ) {
            File.Delete( FileName );
            File.Delete( GetStorehouseMainAttachmentFileName() );
            using ( SqlCeEngine engine = new SqlCeEngine( ReplacePlaceholders( AccessTyped.ConnectionStringTemplate, GetStorehouseMainAttachmentFileName(), ServerStorehouseName, GetStorehouseAttachmentsPassword() ) ) ) {
                engine.CreateDatabase();
            }
            CreateStorehouseRealms( GetStandardStorehouseRealms() );
        }
        
        public override void CompactStorehouse( string adminConnectionString, bool alsoVerifyAndRepair ) {
            LogManager log = LogManager.DebugStartMethod( MethodBase.GetCurrentMethod(), null );
            try {
                using ( SqlCeEngine engine = new SqlCeEngine( ReplacePlaceholders( AccessTyped.ConnectionStringTemplate, GetStorehouseMainAttachmentFileName(), ServerStorehouseName, GetStorehouseAttachmentsPassword() ) ) ) {
                    // With alsoVerifyAndRepair set, an enhanced verification runs first, and
                    // repair, recovering every row it can, runs only when verification fails;
                    // compaction always follows.
                    if ( alsoVerifyAndRepair && !engine.Verify( VerifyOption.Enhanced ) ) {
                        engine.Repair( null, RepairOption.RecoverAllPossibleRows );
                    }
                    engine.Compact( null );
                }
            } finally {
                LogManager.DebugEndMethod( log, null );
            }
        }

        public override DbConnection CreateConnection( string connectionString ) {
            return new SqlCeConnection( connectionString );
        }

        public override DbCommand CreateCommand( DbConnection connection, DbTransaction transaction ) {
            ValidationUtils.ObjectHasContent( connection, "connection", null, null );
            ValidationUtils.ObjectHasContent( transaction, "transaction", null, null );
            // The casts throw InvalidCastException for non-SqlCe objects; the timeout comes from
            // the typed access settings, and commands run as plain SQL text.
            return new SqlCeCommand() { Connection = (SqlCeConnection)connection, Transaction = (SqlCeTransaction)transaction, CommandTimeout = AccessTyped.CommandTimeout, CommandType = CommandType.Text };
        }

        public override void AddCommandParam( DbCommand dbCommand, string paramName, DbType dbType, bool isNullable, object paramValue ) {
            ValidationUtils.ObjectHasContent( dbCommand, "dbCommand", null, null );
            ValidationUtils.ObjectHasContent( paramName, "paramName", null, null );
            // A value is required only for non-nullable parameters; null on a nullable one is sent
            // as DBNull.Value, because ADO.NET does not send a null Value as SQL NULL.
            if ( !isNullable ) {
                ValidationUtils.ObjectHasContent( paramValue, "paramValue", null, null );
            }
            DbParameter param = new SqlCeParameter();
            param.ParameterName = paramName;
            param.DbType = dbType;
            param.IsNullable = isNullable;
            param.SourceColumnNullMapping = isNullable;
            param.Value = paramValue != null ? paramValue : DBNull.Value;
            dbCommand.Parameters.Add( param );
        }

        public override void AddBlobCommandParam( DbCommand dbCommand, string paramName, object paramValue ) {
            ValidationUtils.ObjectHasContent( dbCommand, "dbCommand", null, null );
            ValidationUtils.ObjectHasContent( paramName, "paramName", null, null );
            SqlCeParameter blobParam = new SqlCeParameter();
            blobParam.ParameterName = paramName;
            // Blobs use the Image type, SQL Server Compact's large binary type, and are always
            // nullable, with null sent as DBNull.
            blobParam.SqlDbType = SqlDbType.Image;
            blobParam.IsNullable = true;
            blobParam.SourceColumnNullMapping = true;
            blobParam.Value = paramValue != null ? paramValue : DBNull.Value;
            dbCommand.Parameters.Add( blobParam );
        }

    }

}

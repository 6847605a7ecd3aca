using System;
using System.IO;
using System.Data;
using System.Data.Common;
using Solrovex.Serialization;
using Solrovex.Storehouse;
using Solrovex.Kernel;
using Solrovex.CoreDocuments;

namespace Solrovex.DatabaseStorehouse
{
	/// <summary>
	/// basic storehouse provider for database access.
	/// </summary>
	public abstract class DatabaseProvider : StorehouseProvider
	{
		#region database provider construction

		/// <summary>for derived providers constructed without access.</summary>
		protected DatabaseProvider()
		{
		}

		/// <summary>constructs the provider.</summary>
		/// <param name="access">database access.</param>
		/// <param name="fileName">storehouse file name.</param>
		/// <param name="headerUserPassword">user password of the storehouse header.</param>
		/// <param name="header">storehouse header.</param>
		/// <param name="serializer">serializer.</param>
		public DatabaseProvider(DatabaseAccess access, string fileName, string headerUserPassword, StorehouseHeader header, ISerializer serializer)
			: base(access, fileName, headerUserPassword, header, serializer)
		{
		}

		#endregion
		#region database provider properties

		/// <summary>the access as database access.</summary>
		public DatabaseAccess AccessTyped => Access as DatabaseAccess;

		/// <summary>the scripts as database scripts.</summary>
		public IDatabaseScripts ScriptsTyped => Scripts as IDatabaseScripts;

		/// <summary>the script placeholders as database script placeholders.</summary>
		public DatabaseScriptPlaceholders ScriptPlaceholdersTyped => ScriptPlaceholders as DatabaseScriptPlaceholders;

		#endregion
		#region database provider methods

		/// <summary>
		/// creates a connection to the database file.
		/// </summary>
		/// <param name="connectionString">database connection.</param>
		/// <returns>a connection to the database file.</returns>
		public abstract DbConnection CreateConnection(string connectionString);

		/// <summary>
		/// creates a new database command on the connection within the transaction.
		/// </summary>
		/// <param name="connection">database connection.</param>
		/// <param name="transaction">database transaction.</param>
		/// <returns>a new database command on the connection within the transaction.</returns>
		public abstract DbCommand CreateCommand(DbConnection connection, DbTransaction transaction);

		/// <summary>
		/// add a named parameter to a database command including value.
		/// </summary>
		/// <param name="dbCommand">database command.</param>
		/// <param name="paramName">name of the parameter to add.</param>
		/// <param name="dbType">type of the parameter to add.</param>
		/// <param name="isNullable">indicates whether the value can be null.</param>
		/// <param name="paramValue">value of the paramater.</param>
		public abstract void AddCommandParam(DbCommand dbCommand, string paramName, DbType dbType, bool isNullable, object paramValue);

		/// <summary>
		/// add a named binary blob parameter to a database command including value.
		/// </summary>
		/// <param name="dbCommand">database command.</param>
		/// <param name="paramName">name of the parameter to add.</param>
		/// <param name="paramValue">value of the paramater.</param>
		public abstract void AddBlobCommandParam(DbCommand dbCommand, string paramName, object paramValue);

		/// <summary>
		/// builds the connection string to use from the connection string template of the access.
		/// </summary>
		/// <returns>the connection string with its placeholders replaced.</returns>
		public virtual string CreateConnectionString()
		{
			// The attachments password is read first and then handed to the placeholder
			// replacement along with the main attachment file name and server storehouse name.
			var attachmentsPassword = GetStorehouseAttachmentsPassword();

			// The template from the access is never used directly; the result here is the string
			// actually passed when connecting.
			return ReplacePlaceholders(AccessTyped.ConnectionStringTemplate, GetStorehouseMainAttachmentFileName(), ServerStorehouseName, attachmentsPassword);
		}

		#endregion
		#region database provider implementation methods

		/// <summary>
		/// execute the commandText in <see langword="string"/> which can have multiple SQL statements separated by -- SCRIPT SEPARATOR --.
		/// </summary>
		/// <param name="commandText">the commandText.</param>
		/// <param name="command">the database command.</param>
		protected static void SplitExecuteNonQuery(string commandText, DbCommand command)
		{
			// OBS: single command may contain multiple SQL statements split with separator token, split commands and execute separately

			ValidationUtils.TextHasContent(commandText, nameof(commandText));
			// Both arguments are checked before splitting, so an empty script never reaches the
			// command.
			ValidationUtils.ObjectHasContent(command, nameof(command));

			// The separator is matched as an exact string, so spacing or case must match "--
			// SCRIPT SEPARATOR --" for a split to happen; text that lacks it runs as one
			// statement.
			var commandStrings = commandText.Split(new string[] { "-- SCRIPT SEPARATOR --" }, StringSplitOptions.RemoveEmptyEntries);

			foreach (var commandString in commandStrings)
			{
				// Trimming removes the line breaks around each separator, so parts holding only
				// whitespace are skipped rather than sent as empty commands.
				var commandString2 = commandString.Trim();

				if (TextUtils.HasContent(commandString2))
				{
					// The same command object is reused for each statement, so its connection,
					// transaction and parameters apply to every part; only the text changes.
					command.CommandText = commandString2;
					// Statements run in script order, and an exception from one stops the loop, so
					// later parts do not run.
					command.ExecuteNonQuery();
				}
			}
		}

		#endregion
		#region database provider static methods

		/// <summary>
		/// check for the existence of a storehouse database file.
		/// </summary>
		/// <param name="fileName">storehouse database file name.</param>
		/// <returns>whether <paramref name="fileName"/> is a storehouse database.</returns>
		public static bool HasStorehouseFile(string fileName)
		{
			// Text without content is rejected before the file system is asked.
			ValidationUtils.TextHasContent(fileName, nameof(fileName));

			// This only tests that a file exists at the path; it does not open it or check that
			// its content is a storehouse.
			return File.Exists(fileName);
		}

		#endregion
	}
}

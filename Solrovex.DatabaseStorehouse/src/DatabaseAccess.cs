using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Storehouse;

namespace Solrovex.DatabaseStorehouse
{
	/// <summary>
	/// implementation for database connections.
	/// </summary>
	public class DatabaseAccess : IStorehouseAccess
	{
		/// <summary>specifies the maximum value CommandTimeout can be set to.</summary>
		public const int CommandTimeoutMax = 30;

		private string _StorehouseProviderTypeName;
		private string _ConnectionStringTemplate;
		private int _CommandTimeout;

		/// <summary>for native portable objects construction.<para>note protected accessor in concrete instances.</para></summary>
		protected DatabaseAccess()
		{
		}

		/// <summary>constructs the instance.</summary>
		/// <param name="storehouseProviderTypeName"><inheritdoc cref="StorehouseProviderTypeName" path="/summary"/></param>
		/// <param name="connectionStringTemplate"><inheritdoc cref="ConnectionStringTemplate" path="/summary"/></param>
		public DatabaseAccess(string storehouseProviderTypeName, string connectionStringTemplate)
		{
			// Both setters reject text without content, so a constructed instance always holds a
			// provider type name and a template.
			StorehouseProviderTypeName = storehouseProviderTypeName;
			ConnectionStringTemplate = connectionStringTemplate;
		}

		/// <inheritdoc cref="IStorehouseAccess.StorehouseProviderTypeName"/>
		[Serialize]
		public string StorehouseProviderTypeName
		{
			get => _StorehouseProviderTypeName;
			// The protected setter lets only derived types and the parameterless construction path
			// assign this.
			protected set
			{
				ValidationUtils.TextHasContent(value, nameof(StorehouseProviderTypeName));

				_StorehouseProviderTypeName = value;
			}
		}

		/// <summary>the base connection string passed to a database provider to derive one to use for database commands and attachments.</summary>
		[Serialize]
		public string ConnectionStringTemplate
		{
			get => _ConnectionStringTemplate;

			// note that this is not the connection which is actually used, to build the real connection string use CreateConnectionString on the provider
			protected set
			{
				ValidationUtils.TextHasContent(value, nameof(ConnectionStringTemplate));

				_ConnectionStringTemplate = value;
			}
		}

		/// <summary>the amount of time the provider will wait for a command to return without error during execution.</summary>
		[Serialize]
		public int CommandTimeout
		{
			get => _CommandTimeout;
			set
			{
				// Zero is allowed; the upper bound is CommandTimeoutMax, so any value above 30 is
				// rejected when set.
				ValidationUtils.Integer(value, 0, CommandTimeoutMax, nameof(CommandTimeout));

				_CommandTimeout = value;
			}
		}
	}
}

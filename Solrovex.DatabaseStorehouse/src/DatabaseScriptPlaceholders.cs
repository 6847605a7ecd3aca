using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Storehouse;

namespace Solrovex.DatabaseStorehouse
{
	/// <summary>
	/// base implementation for placeholders used in database scripts.
	/// </summary>
	public abstract class DatabaseScriptPlaceholders : IStorehouseScriptPlaceholders
	{
		/// <summary>placeholder in the script text to be replaced by a storehouse key chain e.g. STOREHOUSE.STOREHOUSEKEY.KEYCHAIN.</summary>
		public const string StorehouseRealm = "{StorehouseRealm}";

		/// <summary>placeholder in the script text to be replaced with list of parameter values for comparison with the SheafTypeNameChecksum column</summary>
		public const string SheafTypeNameChecksumSeekList = "{SheafTypeNameChecksumSeekList}";

		/// <summary>placeholder in the script text to be replaced with list of parameter values for comparison with the SheafTypeName column</summary>
		public const string SheafTypeNameSeekList = "{SheafTypeNameSeekList}";

		/// <summary>placeholder in the script text to be replaced with list of checksum column names</summary>
		public const string SpeckleFilterChecksumColumnList = "{SpeckleFilterChecksumColumnList}";

		/// <summary>placeholder in the script text to be replaced with list of type name column names</summary>
		public const string SpeckleFilterTypeNameColumnList = "{SpeckleFilterTypeNameColumnList}";

		/// <summary>placeholder in the script text to be replaced with list of name column names</summary>
		public const string SpeckleFilterNameColumnList = "{SpeckleFilterNameColumnList}";

		/// <summary>placeholder in the script text to be replaced with list of value column names</summary>
		public const string SpeckleFilterValueColumnList = "{SpeckleFilterValueColumnList}";

		/// <summary>placeholder in the script text to be replaced with list of checksum parameter names</summary>
		public const string SpeckleFilterChecksumParameterList = "{SpeckleFilterChecksumParameterList}";

		/// <summary>placeholder in the script text to be replaced with list of type name parameter names</summary>
		public const string SpeckleFilterTypeNameParameterList = "{SpeckleFilterTypeNameParameterList}";

		/// <summary>placeholder in the script text to be replaced with list of name parameter names</summary>
		public const string SpeckleFilterNameParameterList = "{SpeckleFilterNameParameterList}";

		/// <summary>placeholder in the script text to be replaced with list of value parameter names</summary>
		public const string SpeckleFilterValueParameterList = "{SpeckleFilterValueParameterList}";

		/// <summary>placeholder in the script text to be replaced with list of checksum column = parameter assignments</summary>
		public const string SpeckleFilterChecksumColumnParameterList = "{SpeckleFilterChecksumColumnParameterList}";

		/// <summary>placeholder in the script text to be replaced with list of type name column = parameter assignments</summary>
		public const string SpeckleFilterTypeNameColumnParameterList = "{SpeckleFilterTypeNameColumnParameterList}";

		/// <summary>placeholder in the script text to be replaced with list of name column = parameter assignments</summary>
		public const string SpeckleFilterNameColumnParameterList = "{SpeckleFilterNameColumnParameterList}";

		/// <summary>placeholder in the script text to be replaced with list of value column = parameter assignments</summary>
		public const string SpeckleFilterValueColumnParameterList = "{SpeckleFilterValueColumnParameterList}";

		/// <summary>placeholder in the script text to be replaced with list of values for comparison with the checksum column</summary>
		public const string SpeckleFilterChecksumSeekList = "{SpeckleFilterChecksumSeekList}";

		/// <summary>placeholder in the script text to be replaced with list of parameter values for comparison with the value column</summary>
		public const string SpeckleFilterValueSeekList = "{SpeckleFilterValueSeekList}";

		/// <summary>placeholder in the script text to be replaced with list of parameter values for comparison with the type name column</summary>
		public const string SpeckleFilterTypeNameLoadList = "{SpeckleFilterTypeNameLoadList}";

		/// <summary>placeholder in the script text to be replaced with list of parameter values for comparison with the name column</summary>
		public const string SpeckleFilterNameLoadList = "{SpeckleFilterNameLoadList}";

		/// <summary>placeholder in the script text to be replaced with list of parameter values for comparison with the value column</summary>
		public const string SpeckleFilterValueLoadList = "{SpeckleFilterValueLoadList}";

		#region IStorehouseScriptPlaceholders methods

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSheafTypeNameChecksumSeek"/>
		public abstract string GetSheafTypeNameChecksumSeek(PortableTypes sheafTypes);

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSheafTypeNameSeek"/>
		public abstract string GetSheafTypeNameSeek(PortableTypes sheafTypes);

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterChecksumColumnList"/>
		public abstract string GetSpeckleFilterChecksumColumnList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterTypeNameColumnList"/>
		public abstract string GetSpeckleFilterTypeNameColumnList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterNameColumnList"/>
		public abstract string GetSpeckleFilterNameColumnList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterValueColumnList"/>
		public abstract string GetSpeckleFilterValueColumnList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterChecksumParameterList"/>
		public abstract string GetSpeckleFilterChecksumParameterList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterTypeNameParameterList"/>
		public abstract string GetSpeckleFilterTypeNameParameterList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterNameParameterList"/>
		public abstract string GetSpeckleFilterNameParameterList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterValueParameterList"/>
		public abstract string GetSpeckleFilterValueParameterList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterChecksumColumnParameterList"/>
		public abstract string GetSpeckleFilterChecksumColumnParameterList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterTypeNameColumnParameterList"/>
		public abstract string GetSpeckleFilterTypeNameColumnParameterList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterNameColumnParameterList"/>
		public abstract string GetSpeckleFilterNameColumnParameterList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterValueColumnParameterList"/>
		public abstract string GetSpeckleFilterValueColumnParameterList();

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterChecksumSeek"/>
		public abstract string GetSpeckleFilterChecksumSeek(SpeckleFilters filters);

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterValueSeek"/>
		public abstract string GetSpeckleFilterValueSeek(SpeckleFilters filters);

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterTypeNameLoad"/>
		public abstract string GetSpeckleFilterTypeNameLoad(SpeckleFilterIdentifiers filterIdentifiers);

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterNameLoad"/>
		public abstract string GetSpeckleFilterNameLoad(SpeckleFilterIdentifiers filterIdentifiers);

		/// <inheritdoc cref="Storehouse.IStorehouseScriptPlaceholders.GetSpeckleFilterValueLoad"/>
		public abstract string GetSpeckleFilterValueLoad(SpeckleFilterIdentifiers filterIdentifiers);

		#endregion
	}
}

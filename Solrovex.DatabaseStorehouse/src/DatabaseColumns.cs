using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Storehouse;

namespace Solrovex.DatabaseStorehouse
{
	/// <summary>
	/// columns that appear in the storehouse database schema.
	/// </summary>
	public static class DatabaseColumns
	{
		/// <summary>
		/// The two-digit pad keeps names aligned with the schema columns, so index 3 gives
		/// SpeckleFilterChecksum03, not SpeckleFilterChecksum3; removing it would name columns the
		/// table does not have.
		/// </summary>
		private const string SpeckleFilterChecksumTemplate = "SpeckleFilterChecksum{0:00}"; // note zero pad value
		private const string SpeckleFilterTypeNameTemplate = "SpeckleFilterTypeName{0:00}"; // note zero pad value
		private const string SpeckleFilterNameTemplate = "SpeckleFilterName{0:00}"; // note zero pad value
		private const string SpeckleFilterValueTemplate = "SpeckleFilterValue{0:00}"; // note zero pad value

		/// <summary>StorehouseKeyChecksum column on the Manifest table.</summary>
		public const string StorehouseKeyChecksum = "StorehouseKeyChecksum";

		/// <summary>SheafTypeNameChecksum column on the Manifest table.</summary>
		public const string SheafTypeNameChecksum = "SheafTypeNameChecksum";

		/// <summary>SheafUpdateVersion column on the Manifest table.</summary>
		public const string SheafUpdateVersion = "SheafUpdateVersion";

		/// <summary>StorehouseKeyTypeName column on the Manifest table.</summary>
		public const string StorehouseKeyTypeName = "StorehouseKeyTypeName";

		/// <summary>StorehouseKey column on the Manifest table.</summary>
		public const string StorehouseKey = "StorehouseKey";

		/// <summary>SheafTypeName column on the Manifest table.</summary>
		public const string SheafTypeName = "SheafTypeName";

		/// <summary>ReferredSheaf column on the Manifest table.</summary>
		public const string ReferredSheaf = "ReferredSheaf";

		/// <summary>
		/// get a filter checksum column by the database filter index. note safe access for first 16 filters on the filterIdentifiers list.
		/// </summary>
		public static string GetSpeckleFilterChecksum(int filterIndex)
		{
			// Only indexes 0 to 15 have columns, so sixteen filters at most; the two-digit pad
			// covers this whole range.
			ValidationUtils.Integer(filterIndex, 0, 15, nameof(filterIndex));

			// Example: index 7 gives SpeckleFilterChecksum07.
			return string.Format(SpeckleFilterChecksumTemplate, filterIndex);
		}

		/// <inheritdoc cref="GetSpeckleFilterChecksum"/>
		public static string GetSpeckleFilterTypeName(int filterIndex)
		{
			// Same 0 to 15 range as the checksum columns, so each filter index names one column of
			// each of the four kinds.
			ValidationUtils.Integer(filterIndex, 0, 15, nameof(filterIndex));

			return string.Format(SpeckleFilterTypeNameTemplate, filterIndex);
		}

		/// <inheritdoc cref="GetSpeckleFilterChecksum"/>
		public static string GetSpeckleFilterName(int filterIndex)
		{
			// Same 0 to 15 range as the other filter columns.
			ValidationUtils.Integer(filterIndex, 0, 15, nameof(filterIndex));

			return string.Format(SpeckleFilterNameTemplate, filterIndex);
		}

		/// <inheritdoc cref="GetSpeckleFilterChecksum"/>
		public static string GetSpeckleFilterValue(int filterIndex)
		{
			// Same 0 to 15 range as the other filter columns.
			ValidationUtils.Integer(filterIndex, 0, 15, nameof(filterIndex));

			return string.Format(SpeckleFilterValueTemplate, filterIndex);
		}
	}

	/// <summary>
	/// parameters that appear in the storehouse database scripts.
	/// </summary>
	public static class DatabaseParameters
	{
		private const string SheafTypeNameChecksumTemplate = "@SheafTypeNameChecksum{0:00}"; // note zero pad value
		private const string SheafTypeNameTemplate = "@SheafTypeName{0:00}"; // note zero pad value
		private const string SpeckleFilterChecksumTemplate = "@SpeckleFilterChecksum{0:00}"; // note zero pad value
		private const string SpeckleFilterTypeNameTemplate = "@SpeckleFilterTypeName{0:00}"; // note zero pad value
		private const string SpeckleFilterNameTemplate = "@SpeckleFilterName{0:00}"; // note zero pad value
		private const string SpeckleFilterValueTemplate = "@SpeckleFilterValue{0:00}"; // note zero pad value

		/// <summary>texts an objects parameter on Manifest table.</summary>
		public const string StorehouseKeyChecksum = "@StorehouseKeyChecksum";

		/// <summary>script parameter for the sheaf type by the index.</summary>
		public static string GetSheafTypeNameChecksum(int index)
		{
			// Sheaf type lists allow 50 entries, indexes 0 to 49, far more than the 16 filter
			// slots; the pad still fits since 49 has two digits.
			ValidationUtils.Integer(index, 0, 49, nameof(index));

			// Example: index 0 gives @SheafTypeNameChecksum00, which differs from the unindexed
			// constant @SheafTypeNameChecksum.
			return string.Format(SheafTypeNameChecksumTemplate, index);
		}

		/// <summary>
		/// texts an objects parameter on Manifest table.
		/// </summary>
		public const string SheafTypeNameChecksum = "@SheafTypeNameChecksum";

		/// <summary>
		/// texts an objects parameter on Manifest table.
		/// </summary>
		public const string SheafUpdateVersion = "@SheafUpdateVersion";

		/// <summary>
		/// texts an objects parameter on Manifest table.
		/// </summary>
		public const string StorehouseKeyTypeName = "@StorehouseKeyTypeName";

		/// <summary>
		/// parametrizes the storehouse key in written scripts.
		/// </summary>
		public const string StorehouseKey = "@StorehouseKey";

		/// <summary>script parameter for the sheaf type by the index.</summary>
		public static string GetSheafTypeName(int index)
		{
			// Same 0 to 49 range as the sheaf type checksum parameters, so name and checksum lists
			// can be built with one index.
			ValidationUtils.Integer(index, 0, 49, nameof(index));

			return string.Format(SheafTypeNameTemplate, index);
		}

		/// <summary>
		/// texts an objects parameter on Manifest table.
		/// </summary>
		public const string SheafTypeName = "@SheafTypeName";

		/// <summary>
		/// texts an objects parameter on Manifest table.
		/// </summary>
		public const string ReferredSheaf = "@ReferredSheaf";

		/// <summary>binds the offset postion of a paged binary read.</summary>
		public const string PagedReadOffset = "@PagedReadOffset";

		/// <summary>binds the count of a paged binary read.</summary>
		public const string PagedReadCount = "@PagedReadCount";

		/// <summary>
		/// get a filter checksum parameter by the database filter index. note safe access for first 16 filters on the filterIdentifiers list.
		/// </summary>
		public static string GetSpeckleFilterChecksum(int filterIndex)
		{
			// Filter parameters keep the 0 to 15 range of the filter columns.
			ValidationUtils.Integer(filterIndex, 0, 15, nameof(filterIndex));

			return string.Format(SpeckleFilterChecksumTemplate, filterIndex);
		}

		/// <inheritdoc cref="GetSpeckleFilterChecksum"/>
		public static string GetSpeckleFilterTypeName(int filterIndex)
		{
			ValidationUtils.Integer(filterIndex, 0, 15, nameof(filterIndex));

			return string.Format(SpeckleFilterTypeNameTemplate, filterIndex);
		}

		/// <inheritdoc cref="GetSpeckleFilterChecksum"/>
		public static string GetSpeckleFilterName(int filterIndex)
		{
			ValidationUtils.Integer(filterIndex, 0, 15, nameof(filterIndex));

			return string.Format(SpeckleFilterNameTemplate, filterIndex);
		}

		/// <inheritdoc cref="GetSpeckleFilterChecksum"/>
		public static string GetSpeckleFilterValue(int filterIndex)
		{
			ValidationUtils.Integer(filterIndex, 0, 15, nameof(filterIndex));

			return string.Format(SpeckleFilterValueTemplate, filterIndex);
		}
	}
}

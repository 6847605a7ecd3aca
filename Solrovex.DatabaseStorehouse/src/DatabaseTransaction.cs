using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Solrovex.Kernel;
using Solrovex.Serialization;
using Solrovex.CoreDocuments;
using Solrovex.Storehouse;

namespace Solrovex.DatabaseStorehouse;

/// <summary>
/// Database storehouse transaction.
/// </summary>
public abstract class DatabaseTransaction : IStorehouseTransaction
{
	/// <summary>
	/// Creates the next unique <see cref="InstanceId"/>.
	/// </summary>
	/// <returns>
	/// The next unique <see cref="InstanceId"/>.
	/// </returns>
	private static long CreateInstanceId()
	{
		// Interlocked.Increment keeps ids unique when transactions are created on several threads
		// at once; the first id handed out is 1.
		return System.Threading.Interlocked.Increment(ref LastInstanceId);
	}

	/// <summary>
	/// Validates a type as storehouse key type and returns its instance constructor.
	/// It must be a visible (internal, public), unsealed (and non-abstract) and non-static (instantiable) class derived from <see cref="Locator"/>, with an instance constructor (with a buffer parameter).
	/// </summary>
	/// <param name="type">Type.</param>
	/// <returns>
	/// The instance constructor of <paramref name="type"/>, if it is valid as a storehouse key type.
	/// </returns>
	private static ConstructorInfo CheckStorehouseKeyType(Type type)
	{
		// Non-public constructors are searched too, so an internal constructor taking one byte
		// array is enough.
		var constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [ typeof(byte[]) ], null);
		// IsVisible is false for private and nested non-public types, which are rejected even with
		// a matching constructor.
		if (!type.IsVisible || !type.IsClass || type.IsAbstract || !typeof(Locator).IsAssignableFrom(type) || constructor == null)
		{
			throw new ValidationException($"Only non-abstract classes derived from \"{typeof(Locator).FullName}\", with an instance constructor (with a buffer parameter) is a storehouse key type. Type \"{type.FullName}\" doesn't meet these requirements.");
		}
		return constructor;
	}

	/// <summary>
	/// Validates a type as speckle type and returns its instance constructor.
	/// It must be a visible (internal, public), unsealed (and non-abstract) and non-static (instantiable) class derived from <see cref="Speckle"/>, with an instance constructor (with a locator, string and speckle filters parameters).
	/// </summary>
	/// <param name="type">Type.</param>
	/// <returns>
	/// The instance constructor of <paramref name="type"/>, if it is valid as a speckle type.
	/// </returns>
	private static ConstructorInfo CheckSpeckleType(Type type)
	{
		// The constructor must take exactly Locator, string and SpeckleFilters in that order,
		// because the collectors invoke it with those three arguments.
		var constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [ typeof(Locator), typeof(string), typeof(SpeckleFilters) ], null);
		if (!type.IsVisible || !type.IsClass || type.IsAbstract || !typeof(Speckle).IsAssignableFrom(type) || constructor == null)
		{
			throw new ValidationException($"Only non-abstract classes derived from \"{typeof(Speckle).FullName}\", with an instance constructor (with a locator, string and speckle filters parameters) is a speckle type. Type \"{type.FullName}\" doesn't meet these requirements.");
		}
		return constructor;
	}

	/// <summary>
	/// Starts the logging of a method, if debug log messages are enabled.
	/// </summary>
	/// <param name="methodInfo">Method information.</param>
	/// <param name="scope">Scope.</param>
	/// <returns>
	/// The logging of a method, if debug log messages are enabled, or null if they aren't.
	/// </returns>
	protected LogManager LogManagerStartMethod(MethodBase methodInfo, string? scope = null)
	{
		// Null is returned when debug logging is off; LogManagerEndMethod returns early in that
		// case, so the null tracer is never used.
		if (!LogManager.LogDebugMessages)
		{
			return null;
		}
		var logFields = new LogRecordFields()
		{
			new LogRecordField("TRID", InstanceId, false, LogRecordFieldPriorities.High),
			new LogRecordField("Scope", scope, false, LogRecordFieldPriorities.Normal),
		};
		return LogManager.DebugStartMethod(methodInfo, logFields);
	}

	/// <summary>
	/// Starts the logging of a method, if debug log messages are enabled.
	/// </summary>
	/// <param name="methodInfo">Method information.</param>
	/// <param name="storehouseKey">Storehouse key.</param>
	/// <param name="sheafType">Sheaf type.</param>
	/// <param name="sheafLock">Sheaf lock mode.</param>
	/// <returns>
	/// The logging of a method, if debug log messages are enabled, or null if they aren't.
	/// </returns>
	protected LogManager LogManagerStartMethod(MethodBase methodInfo, Locator storehouseKey, Type sheafType, SheafLocks sheafLock)
	{
		if (!LogManager.LogDebugMessages)
		{
			return null;
		}
		string? sheafTypeName = sheafType == null ? null : sheafType.FullName;
		var logFields = new LogRecordFields()
		{
			new LogRecordField("TRID", InstanceId, false, LogRecordFieldPriorities.High),
			new LogRecordField("Sheaf lock", sheafLock, false, LogRecordFieldPriorities.Normal),
			new LogRecordField("Sheaf type name", sheafTypeName, false, LogRecordFieldPriorities.Normal),
			new LogRecordField("Instance locator", storehouseKey, false, LogRecordFieldPriorities.Normal),
		};
		return LogManager.DebugStartMethod(methodInfo, logFields);
	}

	/// <summary>
	/// Starts the logging of a method, if debug log messages are enabled.
	/// </summary>
	/// <param name="methodInfo">Method information.</param>
	/// <param name="storehouseKey">Storehouse key.</param>
	/// <param name="sheafTypes">Sheaf types.</param>
	/// <param name="sheafLock">Sheaf lock mode.</param>
	/// <returns>
	/// The logging of a method, if debug log messages are enabled, or null if they aren't.
	/// </returns>
	protected LogManager LogManagerStartMethod(MethodBase methodInfo, Locator storehouseKey, PortableTypes sheafTypes, SheafLocks sheafLock)
	{
		if (!LogManager.LogDebugMessages)
		{
			return null;
		}
		string? sheafTypeNames = sheafTypes == null ? null : sheafTypes.ToString();
		var logFields = new LogRecordFields()
		{
			new LogRecordField("TRID", InstanceId, false, LogRecordFieldPriorities.High),
			new LogRecordField("Sheaf lock", sheafLock, false, LogRecordFieldPriorities.Normal),
			new LogRecordField("Sheaf type names", sheafTypeNames, false, LogRecordFieldPriorities.Normal),
			new LogRecordField("Instance locator", storehouseKey, false, LogRecordFieldPriorities.Normal),
		};
		return LogManager.DebugStartMethod(methodInfo, logFields);
	}

	/// <summary>
	/// Starts the logging of a method, if debug log messages are enabled.
	/// </summary>
	/// <param name="methodInfo">Method information.</param>
	/// <param name="sheafTypes">Sheaf types.</param>
	/// <param name="speckleFilters">Speckle filters.</param>
	/// <param name="sheafLock">Speckle and sheaf lock mode.</param>
	/// <returns>
	/// The logging of a method, if debug log messages are enabled, or null if they aren't.
	/// </returns>
	protected LogManager LogManagerStartMethod(MethodBase methodInfo, PortableTypes sheafTypes, SpeckleFilters? speckleFilters, SheafLocks sheafLock)
	{
		if (!LogManager.LogDebugMessages)
		{
			return null;
		}
		string? sheafTypeNames = sheafTypes == null ? null : sheafTypes.ToString();
		string? speckleFilterText = speckleFilters == null ? null : speckleFilters.ToString();
		var logFields = new LogRecordFields()
		{
			new LogRecordField("TRID", InstanceId, false, LogRecordFieldPriorities.High),
			new LogRecordField("Sheaf lock", sheafLock, false, LogRecordFieldPriorities.Normal),
			new LogRecordField("Sheaf type names", sheafTypeNames, false, LogRecordFieldPriorities.Normal),
			new LogRecordField("Speckle filters", speckleFilterText, false, LogRecordFieldPriorities.Normal),
		};
		return LogManager.DebugStartMethod(methodInfo, logFields);
	}

	/// <summary>
	/// Ends the log of a method, if debug log messages are enabled.
	/// </summary>
	/// <param name="tracer">Method tracer, or null if debug log messages are off.</param>
	/// <param name="scope">Scope.</param>
	protected void LogManagerEndMethod(LogManager tracer, string? scope = null)
	{
		if (!LogManager.LogDebugMessages)
		{
			return;
		}
		var logFields = new LogRecordFields()
		{
			new LogRecordField("TRID", InstanceId, false, LogRecordFieldPriorities.High),
			new LogRecordField("Scope", scope, false, LogRecordFieldPriorities.Normal),
		};
		LogManager.DebugEndMethod(tracer, logFields);
	}

	/// <summary>
	/// Logs the loading of a speckle, if debug log messages are enabled.
	/// </summary>
	/// <param name="speckle">Speckle.</param>
	protected void LogManagerSpeckleLoaded(Speckle? speckle)
	{
		// A null speckle is skipped, so callers may pass a lookup result directly.
		if (!LogManager.LogDebugMessages || speckle == null)
		{
			return;
		}
		var storehouseKey = speckle.StorehouseKey;
		string sheafTypeName = speckle.GetType().FullName;
		var logFields = new LogRecordFields()
		{
			new LogRecordField("TRID", InstanceId, false, LogRecordFieldPriorities.High),
			new LogRecordField("Speckle lock", speckle.StorehouseLock, false, LogRecordFieldPriorities.Normal),
			new LogRecordField("Speckle type name", sheafTypeName, false, LogRecordFieldPriorities.Normal),
			new LogRecordField("Instance locator", storehouseKey, false, LogRecordFieldPriorities.Normal),
		};
		LogManager.DebugAdd("Speckle loaded", logFields);
	}

	/// <summary>
	/// Logs the loading of a sheaf, if debug log messages are enabled.
	/// </summary>
	/// <param name="sheaf">Sheaf.</param>
	protected void LogManagerSheafLoaded(ISheaf? sheaf)
	{
		if (!LogManager.LogDebugMessages || sheaf == null)
		{
			return;
		}
		var storehouseKey = sheaf.InstanceLocator;
		string sheafTypeName = sheaf.GetType().FullName;
		var logFields = new LogRecordFields()
		{
			new LogRecordField("TRID", InstanceId, false, LogRecordFieldPriorities.High),
			new LogRecordField("Sheaf lock", sheaf.StorehouseLock, false, LogRecordFieldPriorities.Normal),
			new LogRecordField("Sheaf type name", sheafTypeName, false, LogRecordFieldPriorities.Normal),
			new LogRecordField("Instance locator", storehouseKey, false, LogRecordFieldPriorities.Normal),
		};
		LogManager.DebugAdd("Sheaf loaded", logFields);
	}

	/// <summary>
	/// Calculates the hashing key specific to a sheaf, which is based on the storehouse hashing key and the storehouse key of the sheaf.
	/// </summary>
	/// <param name="storehouseKey">Storehouse key.</param>
	/// <returns>
	/// The sheaf hashing key.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="storehouseKey"/> is null or empty.
	/// </exception>
	private byte[] GetSheafEncryptionKey(Locator storehouseKey)
	{
		// The per-sheaf key depends only on the storehouse key and the provider header, so the
		// same key always yields the same encryption key.
		ValidationUtils.ObjectHasContent(storehouseKey, nameof(storehouseKey));
		return Provider.Header.GenerateSheafEncryptionKey(storehouseKey);
	}

	/// <summary>
	/// Calculates the hashing key specific to a sheaf, which is based on the storehouse hashing key and the storehouse key of the sheaf.
	/// </summary>
	/// <param name="sheaf">Sheaf.</param>
	/// <returns>
	/// The sheaf hashing key.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheaf"/> is null or empty.
	/// </exception>
	private byte[] GetSheafEncryptionKey(ISheaf sheaf)
	{
		ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
		return Provider.Header.GenerateSheafEncryptionKey(sheaf.InstanceLocator);
	}

	/// <summary>
	/// Checks whether the transaction is open.
	/// </summary>
	/// <exception cref="ValidationException">
	/// If the transaction is not open.
	/// </exception>
	private void CheckIfOpen()
	{
		if (!IsOpen)
		{
			throw new ValidationException("The transaction is closed.", logFields: [ new ExceptionDetail("Storehouse file", Provider.FileName) ]);
		}
	}

	/// <summary>
	/// Closes the access.
	/// </summary>
	private void Close()
	{
		if (!IsOpen)
		{
			return;
		}
		// IsOpen is cleared before anything is disposed, so a second call to Close (from Commit,
		// Rollback or the constructor's catch) returns at once and never disposes or logs twice,
		// even if disposing throws below.
		IsOpen = false;
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod());
		try
		{
			// CommandExecutionException can be thrown.
			if (Transaction != null)
			{
				Transaction.Dispose();
			}
		}
		finally
		{
			// The nested finally blocks make each step independent: the connection is closed even
			// if disposing the transaction throws, and both log scopes are ended even if closing
			// the connection throws.
			try
			{
				// DbException can be thrown.
				if (Connection != null)
				{
					Connection.Close();
				}
			}
			finally
			{
				LogManagerEndMethod(methodTracer);
				// This ends the scope opened by the constructor into InstanceLogManager, so one
				// "Entire database transaction" log scope spans the whole life of the transaction.
				LogManagerEndMethod(InstanceLogManager, DatabaseTransactionLogScope);
			}
		}
	}

	/// <summary>
	/// Replaces the token {StorehouseRealm} in a script with a storehouse realm.
	/// </summary>
	/// <param name="script">Script.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <returns>
	/// A script with {StorehouseRealm} replaced with <paramref name="storehouseRealm"/>.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="script"/> or <paramref name="storehouseRealm"/> is null or empty.
	/// </exception>
	private string ReplaceStorehouseRealm(string script, string storehouseRealm)
	{
		ValidationUtils.TextHasContent(script, nameof(script));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		// The realm is pasted into the script text, not bound as a parameter, so it decides which
		// tables or schema the script targets.
		return TextUtils.Replace(script, "{StorehouseRealm}", storehouseRealm);
	}

	/// <summary>
	/// Replaces the tokens {SheafTypeNameChecksumSeekList} and {SheafTypeNameSeekList} in a script with the seek lists of sheaf type names.
	/// </summary>
	/// <param name="script">Script.</param>
	/// <param name="sheafTypes">Sheaf types.</param>
	/// <returns>
	/// A script with the sheaf type name seek list tokens replaced with the seek lists of <paramref name="sheafTypes"/>.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="script"/> or <paramref name="sheafTypes"/> is null or empty.
	/// </exception>
	private string ReplaceSheafTypeNameSeekList(string script, PortableTypes sheafTypes)
	{
		ValidationUtils.TextHasContent(script, nameof(script));
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		// ListHasContent above already rejects an empty list, so the empty-token branch below only
		// matters if that validation is loosened.
		if (ListUtils.HasContent(sheafTypes))
		{
			// SuperNotNullException can be thrown.
			// FormatException can be thrown.
			string sheafTypeNameChecksumSeek = ProviderTyped.ScriptPlaceholdersTyped.GetSheafTypeNameChecksumSeek(sheafTypes);
			// FormatException can be thrown.
			string sheafTypeNameSeek = ProviderTyped.ScriptPlaceholdersTyped.GetSheafTypeNameSeek(sheafTypes);
			script = TextUtils.Replace(script, "{SheafTypeNameChecksumSeekList}", sheafTypeNameChecksumSeek);
			script = TextUtils.Replace(script, "{SheafTypeNameSeekList}", sheafTypeNameSeek);
		}
		else
		{
			script = TextUtils.Replace(script, "{SheafTypeNameChecksumSeekList}", "");
			script = TextUtils.Replace(script, "{SheafTypeNameSeekList}", "");
		}
		return script;
	}

	/// <summary>
	/// Replaces the speckle filter column and parameter list tokens in a script.
	/// </summary>
	/// <param name="script">Script.</param>
	/// <returns>
	/// A script with the speckle filter column and parameter list tokens replaced.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="script"/> is null or empty.
	/// </exception>
	private string ReplaceSpeckleFilterPlaceholders(string script)
	{
		ValidationUtils.TextHasContent(script, nameof(script));
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterChecksumColumnList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterChecksumColumnList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterTypeNameColumnList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterTypeNameColumnList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterNameColumnList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterNameColumnList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterValueColumnList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterValueColumnList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterChecksumParameterList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterChecksumParameterList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterTypeNameParameterList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterTypeNameParameterList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterNameParameterList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterNameParameterList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterValueParameterList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterValueParameterList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterChecksumColumnParameterList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterChecksumColumnParameterList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterTypeNameColumnParameterList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterTypeNameColumnParameterList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterNameColumnParameterList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterNameColumnParameterList());
		// FormatException can be thrown.
		script = TextUtils.Replace(script, "{SpeckleFilterValueColumnParameterList}", ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterValueColumnParameterList());
		return script;
	}

	/// <summary>
	/// Replaces the tokens {SpeckleFilterChecksumSeekList} and {SpeckleFilterValueSeekList} in a script with the seek lists of the speckle filters.
	/// </summary>
	/// <param name="script">Script.</param>
	/// <param name="seekFilters">Seek filters for speckles or sheafs.</param>
	/// <returns>
	/// A script with the speckle filter seek list tokens replaced with the seek lists of <paramref name="seekFilters"/>.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="script"/> is null or empty.
	/// </exception>
	private string ReplaceSpeckleFilterSeekList(string script, SpeckleFilters? seekFilters)
	{
		ValidationUtils.TextHasContent(script, nameof(script));
		if (ListUtils.HasContent(seekFilters))
		{
			// ValidationException can be thrown.
			seekFilters.EnsureFilterIndexUniqueness();
			// SuperNotNullException can be thrown.
			// FormatException can be thrown.
			string speckleFilterChecksumSeek = ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterChecksumSeek(seekFilters);
			// SuperNotNullException can be thrown.
			// FormatException can be thrown.
			string speckleFilterValueSeek = ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterValueSeek(seekFilters);
			script = TextUtils.Replace(script, "{SpeckleFilterChecksumSeekList}", speckleFilterChecksumSeek);
			script = TextUtils.Replace(script, "{SpeckleFilterValueSeekList}", speckleFilterValueSeek);
		}
		else
		{
			script = TextUtils.Replace(script, "{SpeckleFilterChecksumSeekList}", "");
			script = TextUtils.Replace(script, "{SpeckleFilterValueSeekList}", "");
		}
		return script;
	}

	/// <summary>
	/// Replaces the speckle filter load list tokens in a script with the speckle filters to load.
	/// </summary>
	/// <param name="script">Script.</param>
	/// <param name="loadFilterIdentifiers">Identifiers of the speckle filters to load.</param>
	/// <returns>
	/// A script with the speckle filter load list tokens replaced with the speckle filters to load.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="script"/> is null or empty.
	/// </exception>
	private string ReplaceSpeckleFilterLoadList(string script, SpeckleFilterIdentifiers? loadFilterIdentifiers)
	{
		ValidationUtils.TextHasContent(script, nameof(script));
		if (ListUtils.HasContent(loadFilterIdentifiers))
		{
			// SuperNotNullException can be thrown.
			// FormatException can be thrown.
			string speckleFilterTypeNameLoad = ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterTypeNameLoad(loadFilterIdentifiers);
			// SuperNotNullException can be thrown.
			// FormatException can be thrown.
			string speckleFilterNameLoad = ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterNameLoad(loadFilterIdentifiers);
			// SuperNotNullException can be thrown.
			// FormatException can be thrown.
			string speckleFilterValueLoad = ProviderTyped.ScriptPlaceholdersTyped.GetSpeckleFilterValueLoad(loadFilterIdentifiers);
			script = TextUtils.Replace(script, "{SpeckleFilterTypeNameLoadList}", speckleFilterTypeNameLoad);
			script = TextUtils.Replace(script, "{SpeckleFilterNameLoadList}", speckleFilterNameLoad);
			script = TextUtils.Replace(script, "{SpeckleFilterValueLoadList}", speckleFilterValueLoad);
		}
		else
		{
			script = TextUtils.Replace(script, "{SpeckleFilterTypeNameLoadList}", "");
			script = TextUtils.Replace(script, "{SpeckleFilterNameLoadList}", "");
			script = TextUtils.Replace(script, "{SpeckleFilterValueLoadList}", "");
		}
		return script;
	}

	/// <summary>
	/// Add to a database command a storehouse key parameter.
	/// </summary>
	/// <param name="dbCommand">Database command.</param>
	/// <param name="storehouseKey">Storehouse key.</param>
	private void AddStorehouseKeyParam(DbCommand dbCommand, Locator storehouseKey)
	{
		ValidationUtils.ObjectHasContent(dbCommand, nameof(dbCommand));
		ValidationUtils.ObjectHasContent(storehouseKey, nameof(storehouseKey));
		// The checksum is taken over the key bytes from offset 0 and sent next to the full key, so
		// both describe the same key value.
		ProviderTyped.AddCommandParam(dbCommand, "@StorehouseKeyChecksum", DbType.Int32, false, BufferUtils.ComputeChecksum32(storehouseKey.Value, 0));
		ProviderTyped.AddCommandParam(dbCommand, "@StorehouseKey", DbType.Binary, false, storehouseKey.Value);
	}

	/// <summary>
	/// Add to a database command a storehouse key parameter.
	/// </summary>
	/// <param name="dbCommand">Database command.</param>
	/// <param name="sheaf">Sheaf.</param>
	private void AddStorehouseKeyParam(DbCommand dbCommand, ISheaf sheaf)
	{
		ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
		AddStorehouseKeyParam(dbCommand, sheaf.InstanceLocator);
	}

	/// <summary>
	/// Add to a database command a sheaf type name parameter.
	/// </summary>
	/// <param name="dbCommand">Database command.</param>
	/// <param name="sheafTypeName">Sheaf type name.</param>
	private void AddSheafTypeNameParam(DbCommand dbCommand, string sheafTypeName)
	{
		ValidationUtils.ObjectHasContent(dbCommand, nameof(dbCommand));
		ValidationUtils.ObjectHasContent(sheafTypeName, nameof(sheafTypeName));
		// The checksum is computed from the encoded name while the name itself is sent as a
		// string, so both parameters describe one type name.
		var buffer = DeepTextEncoding.TextToArray(sheafTypeName, true);
		ProviderTyped.AddCommandParam(dbCommand, "@SheafTypeNameChecksum", DbType.Int32, false, BufferUtils.ComputeChecksum32(buffer, 0));
		ProviderTyped.AddCommandParam(dbCommand, "@SheafTypeName", DbType.String, false, sheafTypeName);
	}

	/// <summary>
	/// Add to a database command a sheaf type name parameter.
	/// </summary>
	/// <param name="dbCommand">Database command.</param>
	/// <param name="sheaf">Sheaf.</param>
	private void AddSheafTypeNameParam(DbCommand dbCommand, ISheaf sheaf)
	{
		ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
		AddSheafTypeNameParam(dbCommand, sheaf.GetType().FullName);
	}

	/// <summary>
	/// Add to a database command sheaf type name parameters.
	/// </summary>
	/// <param name="dbCommand">Database command.</param>
	/// <param name="sheafTypes">Sheaf types.</param>
	private void AddSheafTypeNameParams(DbCommand dbCommand, PortableTypes sheafTypes)
	{
		ValidationUtils.ObjectHasContent(dbCommand, nameof(dbCommand));
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		checked
		{
			int count = sheafTypes.Count;
			// Between 1 and 50 types are accepted; positions 0 to count-1 must line up with the
			// seek list text made from the same PortableTypes in ReplaceSheafTypeNameSeekList.
			ValidationUtils.Integer(count, 1, 50, "sheafTypes.Count");
			int position = 0;
			foreach (var type in sheafTypes)
			{
				string sheafTypeNameChecksumParameter = DatabaseParameters.GetSheafTypeNameChecksum(position);
				string sheafTypeNameParameter = DatabaseParameters.GetSheafTypeName(position);
				string sheafTypeName = type.FullName;
				// The checksum is taken over the deep-encoded bytes of the full type name, the
				// same way AddSheafTypeNameParam does. Both paths must keep using the same
				// encoding, or a stored checksum and a searched checksum of one name would differ.
				var buffer = DeepTextEncoding.TextToArray(sheafTypeName, true);
				int sheafTypeNameChecksum = BufferUtils.ComputeChecksum32(buffer, 0);
				ProviderTyped.AddCommandParam(dbCommand, sheafTypeNameChecksumParameter, DbType.Int32, false, sheafTypeNameChecksum);
				ProviderTyped.AddCommandParam(dbCommand, sheafTypeNameParameter, DbType.String, false, sheafTypeName);
				position += 1;
			}
		}
	}

	/// <summary>
	/// Add to a database command speckle filter parameters.
	/// </summary>
	/// <param name="dbCommand">Database command.</param>
	/// <param name="filters">Seek filters for speckles or sheafs.</param>
	/// <param name="includeMissing">Are all filters included, or only filters that are set?</param>
	private void AddSpeckleFilterParams(DbCommand dbCommand, SpeckleFilters? filters, bool includeMissing)
	{
		ValidationUtils.ObjectHasContent(dbCommand, nameof(dbCommand));
		if (ListUtils.HasContent(filters))
		{
			// ValidationException can be thrown.
			filters.EnsureFilterIndexUniqueness();
		}
		checked
		{
			// All 16 filter slots are visited so parameter names stay tied to filter indexes: a
			// filter at index 3 always goes into the four index-3 parameters, whatever other slots
			// are set.
			for (int index = 0; index < 16; ++index)
			{
				// String allocation.
				string speckleFilterChecksumParameter = DatabaseParameters.GetSpeckleFilterChecksum(index);
				// String allocation.
				string speckleFilterTypeNameParameter = DatabaseParameters.GetSpeckleFilterTypeName(index);
				// String allocation.
				string speckleFilterNameParameter = DatabaseParameters.GetSpeckleFilterName(index);
				// String allocation.
				string speckleFilterValueParameter = DatabaseParameters.GetSpeckleFilterValue(index);
				// GetByIndex is only called when filters has content; with no filters every slot
				// counts as unset.
				var filter = ListUtils.HasContent(filters) ? filters.GetByIndex(index) : null;
				if (filter != null)
				{
					// One filter with null value is allowed.
					if (filter.Value != null)
					{
						// ScalarSerializationException can be thrown.
						// EncodingException can be thrown.
						// FormatException can be thrown.
						var buffer = ScalarEncoder.ValueToBuffer(filter.Value, DeepTextEncoding, true);
						// The limit applies to the encoded bytes, not to the original value; for
						// example a 600-character text can exceed 1024 bytes once encoded,
						// depending on DeepTextEncoding.
						if (buffer.Length > 1024)
						{
							throw new ValidationException($"The size of the value of a speckle filter must be at most {1024}, but it's {buffer.Length}.");
						}
						// OverflowException can be thrown.
						int speckleFilterValueChecksum = BufferUtils.ComputeChecksum32(buffer, 0);
						string speckleFilterValueTypeName = filter.Value.GetType().FullName;
						ProviderTyped.AddCommandParam(dbCommand, speckleFilterChecksumParameter, DbType.Int32, true, speckleFilterValueChecksum);
						ProviderTyped.AddCommandParam(dbCommand, speckleFilterTypeNameParameter, DbType.String, true, speckleFilterValueTypeName);
						ProviderTyped.AddCommandParam(dbCommand, speckleFilterNameParameter, DbType.String, true, filter.Identifier.Name);
						ProviderTyped.AddCommandParam(dbCommand, speckleFilterValueParameter, DbType.Binary, true, buffer);
					}
					else
					{
						ProviderTyped.AddCommandParam(dbCommand, speckleFilterChecksumParameter, DbType.Int32, true, null);
						ProviderTyped.AddCommandParam(dbCommand, speckleFilterTypeNameParameter, DbType.String, true, null);
						ProviderTyped.AddCommandParam(dbCommand, speckleFilterNameParameter, DbType.String, true, filter.Identifier.Name);
						ProviderTyped.AddCommandParam(dbCommand, speckleFilterValueParameter, DbType.Binary, true, null);
					}
				}
				else if (includeMissing)
				{
					ProviderTyped.AddCommandParam(dbCommand, speckleFilterChecksumParameter, DbType.Int32, true, null);
					ProviderTyped.AddCommandParam(dbCommand, speckleFilterTypeNameParameter, DbType.String, true, null);
					ProviderTyped.AddCommandParam(dbCommand, speckleFilterNameParameter, DbType.String, true, null);
					ProviderTyped.AddCommandParam(dbCommand, speckleFilterValueParameter, DbType.Binary, true, null);
				}
			}
		}
	}

	/// <summary>
	/// Add to a database command paging parameters.
	/// </summary>
	/// <param name="dbCommand">Database command.</param>
	/// <param name="paging">Paging, or null to disable paging.</param>
	/// <exception cref="ValidationException">
	/// If <paramref name="dbCommand"/> is null or empty.
	/// </exception>
	private void AddPagingParams(DbCommand dbCommand, CollectPaging? paging)
	{
		ValidationUtils.ObjectHasContent(dbCommand, nameof(dbCommand));
		// Without paging no parameters are added; callers then pick the unpaged script, which has
		// no paging placeholders.
		if (paging == null)
		{
			return;
		}
		// OverflowException can be thrown.
		checked
		{
			ProviderTyped.AddCommandParam(dbCommand, "@PagedReadOffset", DbType.Int32, false, paging.Offset);
			ProviderTyped.AddCommandParam(dbCommand, "@PagedReadCount", DbType.Int32, false, paging.Count);
		}
	}

	/// <summary>
	/// Loads speckle filters.
	/// </summary>
	/// <param name="dbReader">Database reader.</param>
	/// <param name="loadFilterIdentifiers">Identifiers of the speckle filters to load.</param>
	/// <returns>
	/// The speckle filters.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="dbReader"/> or <paramref name="loadFilterIdentifiers"/> is null or empty.
	/// </exception>
	private SpeckleFilters LoadSpeckleFilters(DbDataReader dbReader, SpeckleFilterIdentifiers loadFilterIdentifiers)
	{
		ValidationUtils.ObjectHasContent(dbReader, nameof(dbReader));
		ValidationUtils.ListHasContent(loadFilterIdentifiers, nameof(loadFilterIdentifiers));
		var filters = new SpeckleFilters();
		foreach (var loadFilterId in loadFilterIdentifiers)
		{
			int index = loadFilterId.Index;
			// String allocation.
			string speckleFilterTypeNameColumn = DatabaseColumns.GetSpeckleFilterTypeName(index);
			string? speckleFilterTypeName = dbReader[speckleFilterTypeNameColumn] as string;
			// String allocation.
			string speckleFilterNameColumn = DatabaseColumns.GetSpeckleFilterName(index);
			string? speckleFilterName = dbReader[speckleFilterNameColumn] as string;
			// String allocation.
			string speckleFilterValueColumn = DatabaseColumns.GetSpeckleFilterValue(index);
			byte[]? buffer = dbReader[speckleFilterValueColumn] as byte[];
			// A stored filter value needs its type name to be decoded, so a type name without a
			// value, or a value without a type name, is rejected as inconsistent data.
			if ((speckleFilterTypeName != null && buffer == null) || (speckleFilterTypeName == null && buffer != null))
			{
				throw new ValidationException($"For the speckle filter \"{loadFilterId.Name}\" ({index}), the type name and the value must both be either non-null or null.");
			}
			// A null name means an empty slot, which must hold neither type name nor value.
			if (speckleFilterName == null)
			{
				if (speckleFilterTypeName != null || buffer != null)
				{
					throw new ValidationException($"For the speckle filter \"{loadFilterId.Name}\" ({index}), if the filter name is null, the type name and the value must both be null.");
				}
			}
			// ValidationException can be thrown.
			if (speckleFilterName != null && !TextUtils.Equals(loadFilterId.Name, speckleFilterName))
			{
				// A name equal to the overridden name is accepted, but its value is dropped, so
				// that filter is left out of the result instead of being decoded under the wrong
				// identifier.
				if (TextUtils.Equals(loadFilterId.OverriddenName, speckleFilterName))
				{
					// Filters are unidentified after an update.
					buffer = null;
				}
				else
				{
					throw new ValidationException($"The filter name of the speckle filter {index} to load is \"{loadFilterId.Name}\", but the loaded filter name is \"{speckleFilterName}\".");
				}
			}
			// Only slots with a value produce a filter; empty slots and slots with only a name add
			// nothing, so the result may hold fewer filters than were requested.
			if (buffer != null)
			{
				// The type is resolved globally by the stored full name, so renaming or moving a
				// filter value type makes stored values unreadable here.
				Type? speckleFilterValueType = PortableTypes.FindGlobal(speckleFilterTypeName!);
				if (speckleFilterValueType == null)
				{
					throw new ValidationException("Can't find the globally portable type for the value of a speckle filter.", logFields: [ new ExceptionDetail("Type name", speckleFilterTypeName), new ExceptionDetail("Load filter identifier", loadFilterId.Name) ]);
				}
				// ScalarSerializationException can be thrown.
				// EncodingException can be thrown.
				// BufferException can be thrown.
				// OverflowException can be thrown.
				// FormatException can be thrown.
				object filterValue = ScalarEncoder.ValueFromBuffer(buffer!, speckleFilterValueType);
				var filter = new SpeckleFilter(loadFilterId, filterValue);
				// ValidationException can be thrown.
				filters.Add(filter);
			}
		}
		return filters;
	}

	/// <summary>
	/// Gets a sheaf that refers another sheaf for verification or recovery.
	/// </summary>
	/// <param name="sheaf">Sheaf.</param>
	/// <param name="salt">Salt, or null or empty to not augment the provider encryption key.</param>
	/// <param name="encryptionKey">Encryption key.</param>
	/// <returns>
	/// The sheaf referring the verification <paramref name="sheaf"/>.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheaf"/> or <paramref name="encryptionKey"/> is null or empty.
	/// </exception>
	private byte[] GetReferredSheaf(ISheaf sheaf, byte[] salt, byte[] encryptionKey)
	{
		ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
		ValidationUtils.ArrayHasContent(encryptionKey, nameof(encryptionKey));
		var header = Provider.Header;
		// MacException can be thrown.
		// CryptoException can be thrown.
		var referredSheaf = new SymmEncryptedEnvelope(sheaf.InstanceLocator, header.MacAlg, header.CompressionAlg, header.SymmAlg, header.PasswordBlenderAlg);
		referredSheaf.EncryptableDocument = sheaf;
		// SymmCryptoException can be thrown.
		// SerializationException can be thrown.
		byte[] buffer = referredSheaf.SaveToBuffer(salt, encryptionKey, Provider.Serializer);
		// An empty buffer is rejected so no sheaf row is ever written without content.
		ValidationUtils.ObjectHasContent(buffer, "referredSheaf");
		return buffer;
	}

	/// <summary>
	/// Tries to reload a sheaf from the storehouse and verifies whether it is identical with the original object.
	/// </summary>
	/// <param name="sheaf">Sheaf.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="encryptionKey">Encryption key.</param>
	/// <exception cref="SheafReloadException">
	/// If <paramref name="sheaf"/> or <paramref name="storehouseRealm"/> is unable to verify.
	/// </exception>
	private void VerifyReloadSheaf(ISheaf sheaf, string storehouseRealm, byte[] encryptionKey)
	{
		// Check for null to freely handle tests where a null sheaf is sent.
		ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
		// The update version is saved before the reload because LoadSheaf and SetUpdateVersion
		// replace it on the sheaf; the catch block needs the pre-reload value to restore it.
		byte[]? updateVersion = sheaf.SheafUpdateVersion;
		try
		{
			var sheafTypes = new PortableTypes([ sheaf.GetType() ]);
			// CryptoException can be thrown.
			// BufferException can be thrown.
			// TransactionException can be thrown.
			// SerializationException can be thrown.
			// SuperNotNullException can be thrown.
			var reloadedSheaf = LoadSheaf(sheaf.InstanceLocator, storehouseRealm, sheafTypes, encryptionKey, SheafLocks.SharedLock, out var deserializer);
			if (reloadedSheaf == null)
			{
				throw new SheafReloadException("Failed to reload the sheaf.", null, new ExceptionDetail("Sheaf type", sheaf.GetType().FullName), new ExceptionDetail("Sheaf locator", sheaf.InstanceLocator));
			}
			// ValidationException can be thrown.
			if (!deserializer.GetHashSerializer(true).EqualDocuments(sheaf, reloadedSheaf))
			{
				throw new SheafReloadException("The reloaded sheaf is different than the original one.", null, new ExceptionDetail("Sheaf type", sheaf.GetType().FullName), new ExceptionDetail("Sheaf locator", sheaf.InstanceLocator));
			}
			// After a successful check, the sheaf takes the update version now stored in the
			// database, so a later UpdateSheaf on this same object passes its version check.
			sheaf.SetUpdateVersion(reloadedSheaf.SheafUpdateVersion);
		}
		catch (Exception exception)
		{
			// A reloaded sheaf has a different update time from the original one, so it must be set to the original (otherwise it would break the next attempt for an update).
			if (BufferUtils.HasContent(updateVersion))
			{
				sheaf.SetUpdateVersion(updateVersion!);
			}
			// Every failure in the try block is wrapped once more, including the
			// SheafReloadExceptions thrown above, so callers always see a SheafReloadException
			// whose inner exception holds the cause.
			throw new SheafReloadException("Failed to reload the sheaf", exception, new ExceptionDetail("Sheaf type", sheaf.GetType().FullName), new ExceptionDetail("Sheaf locator", sheaf.InstanceLocator));
		}
	}

	/// <summary>
	/// Commits the underlying database transaction.
	/// </summary>
	protected abstract void InternalCommit();

	/// <summary>
	/// Commits the transaction and closes the transaction.
	/// </summary>
	/// <exception cref="CommandExecutionException">
	/// If some exception was thrown when executing a database command.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public void Commit()
	{
		// Commit requires an open transaction. Close runs even if the commit throws, so a failed
		// commit cannot be retried on this instance.
		CheckIfOpen();
		try
		{
			// CommandExecutionException can be thrown.
			// TransactionException can be thrown.
			InternalCommit();
		}
		finally
		{
			Close();
		}
	}

	/// <summary>
	/// Rolls back the transaction and closes the transaction.
	/// </summary>
	public void Rollback()
	{
		try
		{
			// DbException can be thrown.
			if (IsOpen)
			{
				Transaction.Rollback();
			}
		}
		finally
		{
			Close();
		}
	}

	/// <summary>
	/// Adds new storehouse entropy.
	/// The storehouse entropy is a storehouse sheaf that contains encryption entropy (which is stored in an encrypted form in the storehouse header) and configuration.
	/// </summary>
	/// <param name="entropy">Storehouse entropy to add.</param>
	public void AddEntropy(StorehouseEntropy entropy)
	{
		// CryptoException can be thrown.
		// SerializationException can be thrown.
		// TransactionException can be thrown.
		// FormatException can be thrown.
		AddSheaf(entropy, nameof(StorehouseConfiguration));
	}

	/// <summary>
	/// Updates an existing storehouse entropy.
	/// The storehouse entropy is a storehouse sheaf that contains encryption entropy (which is stored in an encrypted form in the storehouse header) and configuration.
	/// </summary>
	/// <param name="entropy">Storehouse entropy to update.</param>
	public void UpdateEntropy(StorehouseEntropy entropy)
	{
		// CryptoException can be thrown.
		// SerializationException can be thrown.
		// TransactionException can be thrown.
		// FormatException can be thrown.
		UpdateSheaf(entropy, nameof(StorehouseConfiguration));
	}

	/// <summary>
	/// Loads an existing storehouse entropy.
	/// The storehouse entropy is a storehouse sheaf that contains encryption entropy (which is stored in an encrypted form in the storehouse header) and configuration.
	/// </summary>
	/// <param name="sheafLock">What type of lock is set on the loaded speckle?</param>
	public StorehouseEntropy LoadEntropy(SheafLocks sheafLock)
	{
		try
		{
			// OverflowException can be thrown.
			// ValidationException can be thrown.
			// BufferException can be thrown.
			// CryptoException can be thrown.
			// SerializationException can be thrown.
			// SuperNotNullException can be thrown.
			// TransactionException can be thrown.
			// CoreSecurityException can be thrown.
			// FormatException can be thrown.
			// InstancingException can be thrown.
			var entropy = LoadSheaf(StorehouseEntropy.PredefinedInstanceLocator, nameof(StorehouseConfiguration), typeof(StorehouseEntropy), sheafLock, out _) as StorehouseEntropy;
			// InstancingException can be thrown.
			ValidationUtils.ObjectType<StorehouseEntropy>(entropy, nameof(entropy));
			return entropy;
		}
		catch (Exception exception)
		{
			// Abort exceptions pass through unwrapped so thread interruption is not reported as a
			// damaged storehouse; every other failure, including a missing row, becomes
			// FailedOpenStorehouseException.
			if (ExceptionUtils.IsAbort(exception))
			{
				throw ExceptionUtils.PreserveStackTrace(exception);
			}
			throw new FailedOpenStorehouseException("Failed to open the storehouse. The entropy was not found.", exception);
		}
	}

	/// <summary>
	/// Adds a new storehouse configuration.
	/// </summary>
	/// <param name="configuration">Storehouse configuration to add.</param>
	public void AddConfiguration(StorehouseConfiguration configuration)
	{
		// CryptoException can be thrown.
		// SerializationException can be thrown.
		// TransactionException can be thrown.
		// FormatException can be thrown.
		AddSheaf(configuration, nameof(StorehouseConfiguration));
	}

	/// <summary>
	/// Updates an existing storehouse configuration.
	/// </summary>
	/// <param name="configuration">Storehouse configuration to update.</param>
	public void UpdateConfiguration(StorehouseConfiguration configuration)
	{
		// CryptoException can be thrown.
		// SerializationException can be thrown.
		// TransactionException can be thrown.
		// FormatException can be thrown.
		UpdateSheaf(configuration, nameof(StorehouseConfiguration));
	}

	/// <summary>
	/// Loads an existing storehouse configuration.
	/// </summary>
	/// <param name="sheafLock">What type of lock is set on the loaded speckle?</param>
	public StorehouseConfiguration LoadConfiguration(SheafLocks sheafLock)
	{
		try
		{
			// OverflowException can be thrown.
			// ValidationException can be thrown.
			// BufferException can be thrown.
			// CryptoException can be thrown.
			// SerializationException can be thrown.
			// SuperNotNullException can be thrown.
			// TransactionException can be thrown.
			// CoreSecurityException can be thrown.
			// FormatException can be thrown.
			// InstancingException can be thrown.
			var configuration = LoadSheaf(StorehouseConfiguration.PredefinedInstanceLocator, nameof(StorehouseConfiguration), typeof(StorehouseConfiguration), sheafLock, out _) as StorehouseConfiguration;
			// InstancingException can be thrown.
			ValidationUtils.ObjectType<StorehouseConfiguration>(configuration, nameof(configuration));
			return configuration;
		}
		catch (Exception exception)
		{
			// Same rule as LoadEntropy: aborts are rethrown, everything else means the storehouse
			// cannot be opened.
			if (ExceptionUtils.IsAbort(exception))
			{
				throw ExceptionUtils.PreserveStackTrace(exception);
			}
			throw new FailedOpenStorehouseException("Failed to open the storehouse. The configuration was not found.", exception);
		}
	}

	/// <summary>
	/// Adds a new empty speckle.
	/// </summary>
	/// <param name="storehouseKey">Storehouse key.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="sheafType">Sheaf type.</param>
	public void AddSpeckle(Locator storehouseKey, string storehouseRealm, Type sheafType)
	{
		ValidationUtils.ObjectHasContent(storehouseKey, nameof(storehouseKey));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		ValidationUtils.ObjectHasContent(sheafType, nameof(sheafType));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), storehouseKey, sheafType, SheafLocks.ExclusiveLock);
		try
		{
			// ValidationException can be thrown.
			var speckle = new Speckle(storehouseKey, sheafType.FullName);
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			// TextException can be thrown.
			string script = ProviderTyped.ScriptsTyped.AddSpeckle_ExclusiveLock;
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			script = ReplaceSpeckleFilterPlaceholders(script);
			dbCommand.CommandText = script;
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddStorehouseKeyParam(dbCommand, speckle.StorehouseKey);
			AddSheafTypeNameParam(dbCommand, speckle.SheafTypeName);
			// No filters are set, but includeMissing adds null parameters for all 16 slots,
			// because the add script names every filter column.
			AddSpeckleFilterParams(dbCommand, null, true);
			// DbException can be thrown.
			using var dbReader = dbCommand.ExecuteReader();
			// The add script must affect exactly one row and return no rows; otherwise the speckle
			// counts as not added.
			if (dbReader == null || dbReader.RecordsAffected != 1 || dbReader.Read())
			{
				throw new ValidationException("The speckle was not added to the storehouse.", logFields: [ new ExceptionDetail("Speckle locator", speckle.StorehouseKey), new ExceptionDetail("Sheaf type", sheafType.FullName) ]);
			}
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Counts speckles that match seek criteria.
	/// </summary>
	/// <param name="sheafTypes">Allowed sheaf types of the speckles to count. Classes (concrete and abstract) that the sheaf types are derived from are allowed as well. However, all sheaf types must have common ancestor.</param>
	/// <param name="seekFilters">Seek filters for speckles or sheafs. Set filters are used for comparison and unset filters are ignored (even though if no filter is set, all speckles are matched).</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheafTypes"/> or <paramref name="storehouseRealm"/> is null or empty, or one or more sheaf types are different from <paramref name="sheafTypes"/> (<see cref="TransactionException.InstancingException"/>).
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public int CountSpeckles(PortableTypes sheafTypes, SpeckleFilters? seekFilters, string storehouseRealm)
	{
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), sheafTypes, seekFilters, SheafLocks.SharedLock);
		try
		{
			if (!sheafTypes.SameCommonAncestor())
			{
				throw new ValidationException("The allowed sheaf types of the speckles to count are different.");
			}
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			// TextException can be thrown.
			string script = ProviderTyped.ScriptsTyped.CountSpeckles;
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			// TextException can be thrown.
			// ValidationException can be thrown.
			script = ReplaceSheafTypeNameSeekList(script, sheafTypes);
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterSeekList(script, seekFilters);
			dbCommand.CommandText = script;
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddSheafTypeNameParams(dbCommand, sheafTypes);
			// ValidationException can be thrown.
			AddSpeckleFilterParams(dbCommand, seekFilters, false);
			// DbException can be thrown.
			object result = dbCommand.ExecuteScalar();
			// The count must arrive as an int; a provider returning a long or decimal fails here
			// instead of being converted.
			ValidationUtils.ObjectType<int>(result, nameof(result));
			return (int)result;
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Collects speckles that match seek criteria.
	/// </summary>
	/// <param name="sheafTypes">Allowed sheaf types of the speckles to collect. Classes (concrete and abstract) that the sheaf types are derived from are allowed as well. However, all sheaf types must have common ancestor.</param>
	/// <param name="seekFilters">Seek filters for speckles or sheafs. Set filters are used for comparison and unset filters are ignored (even though if no filter is set, all speckles are matched).</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="paging">Paging, or null to load all.</param>
	/// <param name="collectedSpeckles">Speckles collected by matching <paramref name="seekFilters"/> and <paramref name="storehouseRealm"/>, or null to create a new list.</param>
	/// <param name="collectedSpeckleType">An explicitly formatted speckle type that derives from <see cref="Speckle"/>, which will be created for each loaded speckle, or null to create instances of <see cref="Speckle"/>.</param>
	/// <param name="loadFilterIdentifiers">Identifiers of the speckle filters to load, or null to not load speckle filters.</param>
	/// <returns>
	/// <paramref name="collectedSpeckles"/>, or a new list if it was null on entry.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheafTypes"/> or <paramref name="storehouseRealm"/> is null or empty, or one or more sheaf types are different from <paramref name="sheafTypes"/> (<see cref="TransactionException.InstancingException"/>).
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public IKernelObservableList CollectSpeckles(PortableTypes sheafTypes, SpeckleFilters? seekFilters, string storehouseRealm, CollectPaging? paging, IKernelObservableList? collectedSpeckles, Type? collectedSpeckleType, SpeckleFilterIdentifiers? loadFilterIdentifiers)
	{
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), sheafTypes, seekFilters, SheafLocks.SharedLock);
		try
		{
			if (!sheafTypes.SameCommonAncestor())
			{
				throw new ValidationException("The allowed sheaf types of the speckles to load are different.");
			}
			if (collectedSpeckles == null)
			{
				collectedSpeckles = new Speckles();
			}
			// A null type means plain Speckle, which is still passed through CheckSpeckleType.
			collectedSpeckleType ??= typeof(Speckle);
			// InstancingException can be thrown.
			var speckleConstructor = CheckSpeckleType(collectedSpeckleType);
			bool loadSpeckleHasFilters = ListUtils.HasContent(loadFilterIdentifiers);
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			// TextException can be thrown.
			string script = paging == null ? ProviderTyped.ScriptsTyped.CollectSpeckles : paging.NewestFirst ? ProviderTyped.ScriptsTyped.CollectSpeckles_PagedNewest : ProviderTyped.ScriptsTyped.CollectSpeckles_PagedOldest;
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			// TextException can be thrown.
			// ValidationException can be thrown.
			script = ReplaceSheafTypeNameSeekList(script, sheafTypes);
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterSeekList(script, seekFilters);
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterLoadList(script, loadFilterIdentifiers);
			dbCommand.CommandText = script;
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddSheafTypeNameParams(dbCommand, sheafTypes);
			// ValidationException can be thrown.
			AddSpeckleFilterParams(dbCommand, seekFilters, false);
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddPagingParams(dbCommand, paging);
			// DbException can be thrown.
			using var dbReader = dbCommand.ExecuteReader();
			while (dbReader != null && dbReader.Read())
			{
				// The stored key bytes are wrapped directly; key and type name must be present,
				// because ObjectType rejects null and other types.
				object storehouseKeyResult = dbReader["StorehouseKey"]!;
				ValidationUtils.ObjectType<byte[]>(storehouseKeyResult, nameof(storehouseKeyResult));
				object? sheafTypeNameResult = dbReader["SheafTypeName"];
				ValidationUtils.ObjectType<string>(sheafTypeNameResult, nameof(sheafTypeNameResult));
				// ValidationException can be thrown.
				var speckleFilters = loadSpeckleHasFilters ? LoadSpeckleFilters(dbReader, loadFilterIdentifiers!) : null;
				string sheafTypeName = (string)sheafTypeNameResult!;
				// TextException can be thrown.
				var sheafType = sheafTypes.Find(sheafTypeName);
				// Rows whose stored type name is not among the allowed types stop the whole
				// collection, not just that row, so results already added to collectedSpeckles
				// stay in the list.
				if (sheafType == null)
				{
					throw new ValidationException("The type of the loaded sheaf is not allowed.", logFields: [ new ExceptionDetail("Sheaf type", sheafTypeName) ]);
				}
				var storehouseKey = new Locator((byte[])storehouseKeyResult);
				// MemberAccessException can be thrown if an attempt is made to call an inaccessible constructor.
				// TargetInvocationException can be thrown.
				// ValidationException can be thrown.
				// TargetException can be thrown.
				// TargetParameterCountException can be thrown.
				// MethodAccessException can be thrown.
				var speckle = collectedSpeckleType == typeof(Speckle) ? new Speckle(storehouseKey, sheafTypeName, speckleFilters) : (Speckle)speckleConstructor.Invoke([ storehouseKey, sheafTypeName, speckleFilters ]);
				// ValidationException can be thrown.
				collectedSpeckles.Add(speckle);
			}
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
		return collectedSpeckles;
	}

	/// <summary>
	/// Collects the first speckle that matches seek criteria.
	/// </summary>
	/// <param name="sheafTypes">Allowed sheaf types of the speckle to collect. Classes (concrete and abstract) that the sheaf types are derived from are allowed as well. However, all sheaf types must have common ancestor.</param>
	/// <param name="seekFilters">Seek filters for speckles or sheafs. Set filters are used for comparison and unset filters are ignored (even though if no filter is set, all speckles are matched).</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="speckleLock">What type of lock will be set on the loaded speckle?</param>
	/// <param name="collectedSpeckleType">An explicitly formatted speckle type that derives from <see cref="Speckle"/>, which will be created for each loaded speckle, or null to create instances of <see cref="Speckle"/>.</param>
	/// <param name="loadFilterIdentifiers">Identifiers of the speckle filters to load, or null to not load speckle filters.</param>
	/// <returns>
	/// The collected speckle, or null if it was not found.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheafTypes"/> or <paramref name="storehouseRealm"/> is null or empty, or one or more sheaf types are different from <paramref name="sheafTypes"/> (<see cref="TransactionException.InstancingException"/>).
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public Speckle? CollectFirstSpeckle(PortableTypes sheafTypes, SpeckleFilters? seekFilters, string storehouseRealm, SheafLocks speckleLock, Type? collectedSpeckleType, SpeckleFilterIdentifiers? loadFilterIdentifiers)
	{
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), sheafTypes, seekFilters, speckleLock);
		try
		{
			if (!sheafTypes.SameCommonAncestor())
			{
				throw new ValidationException("The allowed sheaf types of the speckle to load are different.");
			}
			collectedSpeckleType ??= typeof(Speckle);
			// InstancingException can be thrown.
			var speckleConstructor = CheckSpeckleType(collectedSpeckleType);
			bool loadSpeckleHasFilters = ListUtils.HasContent(loadFilterIdentifiers);
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			// If the lock is accidentally released due to a faulty implementation, referenced sheafs can be deleted after the transaction ends.
			string script;
			switch (speckleLock)
			{
				case SheafLocks.SharedLock:
				{
					script = ProviderTyped.ScriptsTyped.CollectFirstSpeckle_SharedLock;
					break;
				}
				case SheafLocks.UpdateLock:
				{
					script = ProviderTyped.ScriptsTyped.CollectFirstSpeckle_UpdateLock;
					break;
				}
				case SheafLocks.ExclusiveLock:
				{
					script = ProviderTyped.ScriptsTyped.CollectFirstSpeckle_ExclusiveLock;
					break;
				}
				default:
				{
					throw ValidationUtils.Unhandled(speckleLock, nameof(speckleLock));
				}
			}
			// TextException can be thrown.
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			// TextException can be thrown.
			// ValidationException can be thrown.
			script = ReplaceSheafTypeNameSeekList(script, sheafTypes);
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterSeekList(script, seekFilters);
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterLoadList(script, loadFilterIdentifiers);
			dbCommand.CommandText = script;
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddSheafTypeNameParams(dbCommand, sheafTypes);
			// ValidationException can be thrown.
			AddSpeckleFilterParams(dbCommand, seekFilters, false);
			// DbException can be thrown.
			using var dbReader = dbCommand.ExecuteReader();
			if (dbReader == null || !dbReader.Read())
			{
				return null;
			}
			object sheafUpdateVersionResult = dbReader["SheafUpdateVersion"]!;
			ValidationUtils.ObjectType<byte[]>(sheafUpdateVersionResult, nameof(sheafUpdateVersionResult));
			object storehouseKeyResult = dbReader["StorehouseKey"]!;
			ValidationUtils.ObjectType<byte[]>(storehouseKeyResult, nameof(storehouseKeyResult));
			object? sheafTypeNameResult = dbReader["SheafTypeName"];
			ValidationUtils.ObjectType<string>(sheafTypeNameResult, nameof(sheafTypeNameResult));
			// ValidationException can be thrown.
			var speckleFilters = loadSpeckleHasFilters ? LoadSpeckleFilters(dbReader, loadFilterIdentifiers!) : null;
			// The filters are read before the next Read because moving the reader leaves the
			// current row; a second matching row makes the "first" lookup ambiguous and is
			// rejected.
			if (dbReader.Read())
			{
				throw new ValidationException("More than one speckle was found.", logFields: [ new ExceptionDetail("Sheaf types", sheafTypes.ToString()), new ExceptionDetail("Seek filters", seekFilters == null ? "" : seekFilters.ToString()) ]);
			}
			string sheafTypeName = (string)sheafTypeNameResult!;
			// TextException can be thrown.
			var sheafType = sheafTypes.Find(sheafTypeName);
			if (sheafType == null)
			{
				throw new ValidationException("The type of the loaded sheaf is not allowed.", logFields: [ new ExceptionDetail("Sheaf type", sheafTypeName) ]);
			}
			var storehouseKey = new Locator((byte[])storehouseKeyResult);
			// MemberAccessException can be thrown if an attempt is made to call an inaccessible constructor.
			// TargetInvocationException can be thrown.
			// ValidationException can be thrown.
			var speckle = (collectedSpeckleType == typeof(Speckle) ? new Speckle(storehouseKey, sheafTypeName, speckleFilters) : speckleConstructor.Invoke([ storehouseKey, sheafTypeName, speckleFilters ]) as Speckle)!;
			// The update version from the row is kept on the speckle, and this is what a later
			// update sends back as @SheafUpdateVersion.
			speckle.SetLockAndUpdateVersion(speckleLock, (byte[])sheafUpdateVersionResult);
			LogManagerSpeckleLoaded(speckle);
			return speckle;
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Loads a speckle.
	/// </summary>
	/// <param name="storehouseKey">Storehouse key.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="speckleLock">What type of lock will be set on the loaded speckle?</param>
	/// <param name="loadedSpeckleType">An explicitly formatted speckle type that derives from <see cref="Speckle"/>, which will be created, or null to create an instance of <see cref="Speckle"/>.</param>
	/// <param name="loadFilterIdentifiers">Identifiers of the speckle filters to load, or null to not load speckle filters.</param>
	/// <returns>
	/// The loaded speckle, or null if it was not found.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="storehouseKey"/> or <paramref name="storehouseRealm"/> is null or empty, <paramref name="loadedSpeckleType"/> is non-null and does not derive <see cref="Speckle"/>, or the speckle is unexpectedly repeated (<see cref="TransactionException.InstancingException"/>).
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public Speckle? LoadSpeckle(Locator storehouseKey, string storehouseRealm, SheafLocks speckleLock, Type? loadedSpeckleType, SpeckleFilterIdentifiers? loadFilterIdentifiers)
	{
		ValidationUtils.ObjectHasContent(storehouseKey, nameof(storehouseKey));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), storehouseKey, loadedSpeckleType, speckleLock);
		try
		{
			loadedSpeckleType ??= typeof(Speckle);
			// InstancingException can be thrown.
			var speckleConstructor = CheckSpeckleType(loadedSpeckleType);
			bool loadSpeckleHasFilters = ListUtils.HasContent(loadFilterIdentifiers);
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			// If the lock is accidentally released due to a faulty implementation, referenced sheafs can be deleted after the transaction ends.
			string script;
			switch (speckleLock)
			{
				case SheafLocks.SharedLock:
				{
					script = ProviderTyped.ScriptsTyped.LoadSpeckle_SharedLock;
					break;
				}
				case SheafLocks.UpdateLock:
				{
					script = ProviderTyped.ScriptsTyped.LoadSpeckle_UpdateLock;
					break;
				}
				case SheafLocks.ExclusiveLock:
				{
					script = ProviderTyped.ScriptsTyped.LoadSpeckle_ExclusiveLock;
					break;
				}
				default:
				{
					throw ValidationUtils.Unhandled(speckleLock, nameof(speckleLock));
				}
			}
			// TextException can be thrown.
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			// TextException can be thrown.
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterLoadList(script, loadFilterIdentifiers);
			dbCommand.CommandText = script;
			// ValidationException can be thrown.
			AddStorehouseKeyParam(dbCommand, storehouseKey);
			// DbException can be thrown.
			using var dbReader = dbCommand.ExecuteReader();
			if (dbReader != null && dbReader.Read())
			{
				object sheafUpdateVersionResult = dbReader["SheafUpdateVersion"]!;
				ValidationUtils.ObjectType<byte[]>(sheafUpdateVersionResult, nameof(sheafUpdateVersionResult));
				object storehouseKeyResult = dbReader["StorehouseKey"]!;
				ValidationUtils.ObjectType<byte[]>(storehouseKeyResult, nameof(storehouseKeyResult));
				object? sheafTypeNameResult = dbReader["SheafTypeName"];
				ValidationUtils.ObjectType<string>(sheafTypeNameResult, nameof(sheafTypeNameResult));
				// ValidationException can be thrown.
				var speckleFilters = loadSpeckleHasFilters ? LoadSpeckleFilters(dbReader, loadFilterIdentifiers!) : null;
				// Two rows for one key break key uniqueness in the realm, so this is reported
				// instead of silently picking one.
				if (dbReader.Read())
				{
					throw new ValidationException("More than one speckle matched the storehouse key.", logFields: [ new ExceptionDetail("Storehouse key", storehouseKey) ]);
				}
				var storehouseKey2 = new Locator((byte[])storehouseKeyResult);
				string sheafTypeName = (string)sheafTypeNameResult!;
				// MemberAccessException can be thrown if an attempt is made to call an inaccessible constructor.
				// TargetInvocationException can be thrown.
				// ValidationException can be thrown.
				var speckle = (loadedSpeckleType == typeof(Speckle) ? new Speckle(storehouseKey, sheafTypeName, speckleFilters) : speckleConstructor.Invoke([ storehouseKey2, sheafTypeName, speckleFilters ]) as Speckle)!;
				speckle.SetLockAndUpdateVersion(speckleLock, (byte[])sheafUpdateVersionResult);
				return speckle;
			}
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
		return null;
	}

	/// <summary>
	/// Checks whether a speckle exists in the storehouse without loading or verifying it: if it has a sheaf.
	/// </summary>
	/// <param name="storehouseKey">Storehouse key.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <returns>
	/// Whether the speckle exists.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="storehouseKey"/> or <paramref name="storehouseRealm"/> is null or empty.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public bool SpeckleHasSheaf(Locator storehouseKey, string storehouseRealm)
	{
		ValidationUtils.ObjectHasContent(storehouseKey, nameof(storehouseKey));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), storehouseKey, sheafType: null, SheafLocks.SharedLock);
		try
		{
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			string script = ProviderTyped.ScriptsTyped.SpeckleHasDocument;
			// TextException can be thrown.
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			dbCommand.CommandText = script;
			// ValidationException can be thrown.
			AddStorehouseKeyParam(dbCommand, storehouseKey);
			// DbException can be thrown.
			object result = dbCommand.ExecuteScalar();
			ValidationUtils.ObjectType<int>(result, nameof(result));
			// Any scalar other than 1, including 0, means no document. A non-int scalar fails the
			// type check above.
			return (int)result == 1;
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Collects storehouse keys of speckles that match seek criteria.
	/// </summary>
	/// <param name="sheafTypes">Allowed sheaf types of the speckles whose keys to load. Classes (concrete and abstract) that the sheaf types are derived from are allowed as well. However, all sheaf types must have common ancestor.</param>
	/// <param name="seekFilters">Seek filters for speckles or sheafs. Set filters are used for comparison and unset filters are ignored (even though if no filter is set, all speckles are matched).</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="paging">Paging, or null to load all.</param>
	/// <param name="collectedKeys">Keys of sheafs that matched <paramref name="sheafTypes"/>, <paramref name="seekFilters"/> and <paramref name="storehouseRealm"/>, or null to create a new list.</param>
	/// <param name="collectedKeyType">An explicitly formatted storehouse key type that derives from <see cref="Locator"/>, or null to create instances of <see cref="Locator"/>.</param>
	/// <returns>
	/// <paramref name="collectedKeys"/>, or a new list if it was null on entry.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheafTypes"/> or <paramref name="storehouseRealm"/> is null or empty, or one or more sheaf types are different from <paramref name="sheafTypes"/> (<see cref="TransactionException.InstancingException"/>).
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public IKernelObservableList CollectKeys(PortableTypes sheafTypes, SpeckleFilters? seekFilters, string storehouseRealm, CollectPaging? paging, IKernelObservableList? collectedKeys, Type? collectedKeyType)
	{
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), sheafTypes, seekFilters, SheafLocks.SharedLock);
		try
		{
			if (!sheafTypes.SameCommonAncestor())
			{
				throw new ValidationException("The allowed sheaf types of the speckles whose keys to load are different.");
			}
			if (collectedKeys == null)
			{
				// A new Locators list is created only when none was given; otherwise keys are
				// appended to the caller's list.
				collectedKeys = new Locators();
			}
			collectedKeyType ??= typeof(Locator);
			// InstancingException can be thrown.
			var keyConstructor = CheckStorehouseKeyType(collectedKeyType);
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			// TextException can be thrown.
			string script = paging == null ? ProviderTyped.ScriptsTyped.CollectKeys : paging.NewestFirst ? ProviderTyped.ScriptsTyped.CollectKeys_PagedNewest : ProviderTyped.ScriptsTyped.CollectKeys_PagedOldest;
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			// TextException can be thrown.
			// ValidationException can be thrown.
			script = ReplaceSheafTypeNameSeekList(script, sheafTypes);
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterSeekList(script, seekFilters);
			dbCommand.CommandText = script;
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddSheafTypeNameParams(dbCommand, sheafTypes);
			// ValidationException can be thrown.
			AddSpeckleFilterParams(dbCommand, seekFilters, false);
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddPagingParams(dbCommand, paging);
			// DbException can be thrown.
			using var dbReader = dbCommand.ExecuteReader();
			while (dbReader != null && dbReader.Read())
			{
				object storehouseKeyResult = dbReader["StorehouseKey"]!;
				ValidationUtils.ObjectType<byte[]>(storehouseKeyResult, nameof(storehouseKeyResult));
				// MemberAccessException can be thrown if an attempt is made to call an inaccessible constructor.
				// TargetInvocationException can be thrown.
				var storehouseKey = collectedKeyType == typeof(Locator) ? new Locator((byte[])storehouseKeyResult) : keyConstructor.Invoke([ storehouseKeyResult ]);
				// ValidationException can be thrown.
				collectedKeys.Add(storehouseKey);
			}
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
		return collectedKeys;
	}

	/// <summary>
	/// Adds a sheaf uniquely identified by a storehouse key, together with its speckle.
	/// </summary>
	/// <param name="sheaf">Sheaf. It must not be a speckle (<see cref="Speckle"/>).</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="salt">Localization salt, or null or empty to not augment the provider encryption key.</param>
	/// <param name="encryptionKey">Encryption key.</param>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheaf"/> or its speckle or <paramref name="storehouseRealm"/> or are null or empty.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public void AddSheaf(ISheaf sheaf, string storehouseRealm, byte[] salt, byte[] encryptionKey)
	{
		// Check for null to freely handle tests where a null sheaf is sent.
		ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), sheaf.InstanceLocator, sheaf.GetType(), SheafLocks.ExclusiveLock);
		try
		{
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using (var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction))
			{
				string script = ProviderTyped.ScriptsTyped.AddSheaf_ExclusiveLock;
				// TextException can be thrown.
				script = ReplaceStorehouseRealm(script, storehouseRealm);
				script = ReplaceSpeckleFilterPlaceholders(script);
				dbCommand.CommandText = script;
				// TextException can be thrown.
				// ValidationException can be thrown.
				// EncodingException can be thrown.
				sheaf.UpdateTime = DateTime.UtcNow;
				AddStorehouseKeyParam(dbCommand, sheaf);
				AddSheafTypeNameParam(dbCommand, sheaf);
				var filters = sheaf.CollectSpeckleFilters();
				AddSpeckleFilterParams(dbCommand, filters, true);
				// The encrypted envelope is built last, after the filters are collected, because
				// it is what VerifyReloadSheaf decrypts and compares with the sheaf.
				byte[] referredSheaf = GetReferredSheaf(sheaf, salt, encryptionKey);
				// TextException can be thrown.
				// ValidationException can be thrown.
				ProviderTyped.AddBlobCommandParam(dbCommand, "@ReferredSheaf", referredSheaf);
				// DbException can be thrown.
				using (var dbReader = dbCommand.ExecuteReader())
				{
					// An insert must affect exactly one row and return no result set; anything
					// else is treated as a failed add.
					if (dbReader == null || dbReader.RecordsAffected != 1 || dbReader.Read())
					{
						throw new ValidationException("The sheaf with the was not added (or more records were affected).", logFields: [ new ExceptionDetail("Sheaf locator", sheaf.InstanceLocator) ]);
					}
				}
			}
			// The new row is held under an exclusive lock by this transaction, so the in-memory
			// sheaf is marked that way before the reload check. It can then be updated later in
			// the same transaction without another load.
			sheaf.SetLock(SheafLocks.ExclusiveLock);
			VerifyReloadSheaf(sheaf, storehouseRealm, encryptionKey);
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Adds a sheaf uniquely identified by a storehouse key, together with its speckle.
	/// </summary>
	/// <param name="sheaf">Sheaf. It must not be a speckle (<see cref="Speckle"/>).</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheaf"/> or its speckle or <paramref name="storehouseRealm"/> or are null or empty.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public void AddSheaf(ISheaf sheaf, string storehouseRealm)
	{
		// The salt is null here, so the key from GetSheafEncryptionKey is used unaugmented.
		// Loading must use the same per-key derivation, as LoadSheaf(Locator, string, Type, ...)
		// and CollectSheafs do.
		AddSheaf(sheaf, storehouseRealm, null!, GetSheafEncryptionKey(sheaf));
	}

	/// <summary>
	/// Updates an existing sheaf uniquely identified by a storehouse key, together with its speckle.
	/// </summary>
	/// <param name="sheaf">Sheaf. It must not be a speckle (<see cref="Speckle"/>).</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="salt">Localization salt, or null or empty to not augment the provider encryption key.</param>
	/// <param name="encryptionKey">Encryption key.</param>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheaf"/> or its speckle or <paramref name="storehouseRealm"/> or are null or empty, or if the sheaf is not locked for update.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public void UpdateSheaf(ISheaf sheaf, string storehouseRealm, byte[] salt, byte[] encryptionKey)
	{
		// Check for null to freely handle tests where a null sheaf is sent.
		ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		// Only sheaves loaded with an update or exclusive lock may be written. This check runs
		// before logging starts and before any command is built, so a rejected call touches
		// nothing.
		if (sheaf.StorehouseLock != SheafLocks.UpdateLock && sheaf.StorehouseLock != SheafLocks.ExclusiveLock)
		{
			throw new ValidationException("The sheaf was not locked for writing, but an attempt to update it is being made.", logFields: [ new ExceptionDetail("Sheaf locator", sheaf.InstanceLocator) ]);
		}
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), sheaf.InstanceLocator, sheaf.GetType(), sheaf.StorehouseLock);
		try
		{
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using (var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction))
			{
				// The query order sets sheaf update time that empties the update version, so the query always releases the sheaf lock.
				string script;
				switch (sheaf.StorehouseLock)
				{
					case SheafLocks.UpdateLock:
					{
						script = ProviderTyped.ScriptsTyped.UpdateSheaf_UpdateLock;
						break;
					}
					case SheafLocks.ExclusiveLock:
					{
						script = ProviderTyped.ScriptsTyped.UpdateSheaf_ExclusiveLock;
						break;
					}
					default:
					{
						throw ValidationUtils.Unhandled(sheaf.StorehouseLock, "sheaf.StorehouseLock");
					}
				}
				// TextException can be thrown.
				script = ReplaceStorehouseRealm(script, storehouseRealm);
				script = ReplaceSpeckleFilterPlaceholders(script);
				dbCommand.CommandText = script;
				// TextException can be thrown.
				// ValidationException can be thrown.
				sheaf.UpdateTime = DateTime.UtcNow;
				AddStorehouseKeyParam(dbCommand, sheaf);
				// TextException can be thrown.
				// ValidationException can be thrown.
				ProviderTyped.AddCommandParam(dbCommand, "@SheafUpdateVersion", DbType.Binary, false, sheaf.SheafUpdateVersion);
				AddSheafTypeNameParam(dbCommand, sheaf);
				var filters = sheaf.CollectSpeckleFilters();
				AddSpeckleFilterParams(dbCommand, filters, true);
				byte[] referredSheaf = GetReferredSheaf(sheaf, salt, encryptionKey);
				// TextException can be thrown.
				// ValidationException can be thrown.
				ProviderTyped.AddBlobCommandParam(dbCommand, "@ReferredSheaf", referredSheaf);
				// DbException can be thrown.
				using (var dbReader = dbCommand.ExecuteReader())
				{
					// Exactly one row must be changed and the script must return no result rows;
					// zero rows means the version or key did not match, and more than one means
					// the key was not unique.
					if (dbReader == null || dbReader.RecordsAffected != 1 || dbReader.Read())
					{
						throw new SheafUpdateVersionException("The sheaf was not updated (or more records were affected). It's possible that this has happened because another thread has updated the document after the current thread has read it.", null, new ExceptionDetail("Sheaf locator", sheaf.InstanceLocator), new ExceptionDetail("Sheaf update version", TextUtils.ArrayToText16(sheaf.SheafUpdateVersion)));
					}
				}
			}
			// The reload check runs inside the same database transaction, so it reads the row just
			// written, and a failure here leaves the write for the caller to roll back.
			VerifyReloadSheaf(sheaf, storehouseRealm, encryptionKey);
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Updates an existing sheaf uniquely identified by a storehouse key, together with its speckle.
	/// </summary>
	/// <param name="sheaf">Sheaf. It must not be a speckle (<see cref="Speckle"/>).</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheaf"/> or its speckle or <paramref name="storehouseRealm"/> or are null or empty, or if the sheaf is not locked for update.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public void UpdateSheaf(ISheaf sheaf, string storehouseRealm)
	{
		// Same key derivation as AddSheaf(ISheaf, string), so the rewritten envelope stays
		// readable by the key-based loaders.
		UpdateSheaf(sheaf, storehouseRealm, null!, GetSheafEncryptionKey(sheaf));
	}

	/// <summary>
	/// Deletes sheafs that match seek criteria, together with their speckles.
	/// </summary>
	/// <param name="sheafTypes">Allowed sheaf types of the speckles to delete. Classes (concrete and abstract) that the sheaf types are derived from are allowed as well. However, all sheaf types must have common ancestor.</param>
	/// <param name="seekFilters">Seek filters for speckles or sheafs. Set filters are used for comparison and unset filters are ignored. Installing no filter is equivalent to deleting all speckles.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <returns>
	/// The number of deleted speckles.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheafTypes"/> or or <paramref name="storehouseRealm"/> is null or empty, or one or more sheaf types are different from <paramref name="sheafTypes"/> (<see cref="TransactionException.InstancingException"/>).
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public int DeleteSheafs(PortableTypes sheafTypes, SpeckleFilters? seekFilters, string storehouseRealm)
	{
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		ValidationUtils.ListHasContent(seekFilters, nameof(seekFilters));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), sheafTypes, seekFilters, SheafLocks.ExclusiveLock);
		try
		{
			if (!sheafTypes.SameCommonAncestor())
			{
				throw new ValidationException("The allowed sheaf types of the sheafs to delete are different.");
			}
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			string script = ProviderTyped.ScriptsTyped.DeleteSheafs_ExclusiveLock;
			// TextException can be thrown.
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			// TextException can be thrown.
			// ValidationException can be thrown.
			script = ReplaceSheafTypeNameSeekList(script, sheafTypes);
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterSeekList(script, seekFilters);
			dbCommand.CommandText = script;
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddSheafTypeNameParams(dbCommand, sheafTypes);
			// ValidationException can be thrown.
			AddSpeckleFilterParams(dbCommand, seekFilters, false);
			// DbException can be thrown.
			return dbCommand.ExecuteNonQuery();
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Deletes the first sheaf that matches seek criteria, together with its speckle.
	/// </summary>
	/// <param name="sheafTypes">Allowed sheaf types of the sheaf to delete. Classes (concrete and abstract) that the sheaf types are derived from are allowed as well. However, all sheaf types must have common ancestor.</param>
	/// <param name="seekFilters">Seek filters for speckles or sheafs. Set filters are used for comparison and unset filters are ignored. Installing no filter is equivalent to deleting all speckles.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheafTypes"/> or or <paramref name="storehouseRealm"/> is null or empty, or one or more sheaf types are different from <paramref name="sheafTypes"/> (<see cref="TransactionException.InstancingException"/>).
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public void DeleteFirstSheaf(PortableTypes sheafTypes, SpeckleFilters? seekFilters, string storehouseRealm)
	{
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		ValidationUtils.ListHasContent(seekFilters, nameof(seekFilters));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), sheafTypes, seekFilters, SheafLocks.ExclusiveLock);
		try
		{
			if (!sheafTypes.SameCommonAncestor())
			{
				throw new ValidationException("The allowed sheaf types of the sheaf to delete are different.");
			}
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			string script = ProviderTyped.ScriptsTyped.DeleteFirstSheaf_ExclusiveLock;
			// TextException can be thrown.
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			// TextException can be thrown.
			// ValidationException can be thrown.
			script = ReplaceSheafTypeNameSeekList(script, sheafTypes);
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterSeekList(script, seekFilters);
			dbCommand.CommandText = script;
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddSheafTypeNameParams(dbCommand, sheafTypes);
			// ValidationException can be thrown.
			AddSpeckleFilterParams(dbCommand, seekFilters, false);
			// DbException can be thrown.
			int result = dbCommand.ExecuteNonQuery();
			// FormatException can be thrown.
			if (result < 0 || result > 1)
			{
				throw new ValidationException("More than one sheaf was deleted.", logFields: [ new ExceptionDetail("Sheaf types", sheafTypes.ToString()), new ExceptionDetail("Seek filters", seekFilters == null ? "" : seekFilters.ToString()) ]);
			}
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Deletes a sheaf and its speckle.
	/// </summary>
	/// <param name="storehouseKey">Storehouse key.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <exception cref="ValidationException">
	/// If <paramref name="storehouseKey"/> or <paramref name="storehouseRealm"/> is null or empty.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public void DeleteSheaf(Locator storehouseKey, string storehouseRealm)
	{
		ValidationUtils.ObjectHasContent(storehouseKey, nameof(storehouseKey));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), storehouseKey, sheafType: null, SheafLocks.ExclusiveLock);
		try
		{
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			string script = ProviderTyped.ScriptsTyped.DeleteSheaf_ExclusiveLock;
			// TextException can be thrown.
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			dbCommand.CommandText = script;
			// ValidationException can be thrown.
			AddStorehouseKeyParam(dbCommand, storehouseKey);
			// DbException can be thrown.
			int result = dbCommand.ExecuteNonQuery();
			// FormatException can be thrown.
			if (result < 0 || result > 1)
			{
				throw new ValidationException("More than one sheaf was deleted.", logFields: [ new ExceptionDetail("Sheaf locator", storehouseKey) ]);
			}
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Collects sheafs that match seek criteria.
	/// </summary>
	/// <param name="sheafTypes">Allowed sheaf types of the sheafs to collect. Classes (concrete and abstract) that the sheaf types are derived from are allowed as well. However, all sheaf types must have common ancestor.</param>
	/// <param name="seekFilters">Seek filters for speckles or sheafs. Set filters are used for comparison and unset filters are ignored (even though if no filter is set, all sheafs are matched).</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="paging">Paging, or null to load all.</param>
	/// <param name="sheafLock">What kind of lock to apply to each of the collected sheafs.</param>
	/// <param name="collectedSheafs">Sheafs collected by matching <paramref name="sheafTypes"/>, <paramref name="seekFilters"/> and <paramref name="storehouseRealm"/>, or null to create a new list.</param>
	/// <param name="deserializer">Output deserializer that was used for the collected sheafs, or null if no sheafs were collected.</param>
	/// <returns>
	/// <paramref name="collectedSheafs"/>, or a new list if it was null on entry.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheafTypes"/> or <paramref name="storehouseRealm"/> is null or empty, or one or more sheaf types are different from <paramref name="sheafTypes"/> (<see cref="TransactionException.InstancingException"/>).
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public IKernelObservableList CollectSheafs(PortableTypes sheafTypes, SpeckleFilters? seekFilters, string storehouseRealm, CollectPaging? paging, SheafLocks sheafLock, IKernelObservableList? collectedSheafs, out IDeserializer deserializer)
	{
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), sheafTypes, seekFilters, sheafLock);
		try
		{
			if (!sheafTypes.SameCommonAncestor())
			{
				throw new ValidationException("The allowed sheaf types of the sheafs to load are different.");
			}
			if (collectedSheafs == null)
			{
				collectedSheafs = new Sheafs();
			}
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			// The query order sets the sheaf update version to null, so the query always releases the sheaf lock. The query then sets a new update version.
			string script;
			switch (sheafLock)
			{
				case SheafLocks.SharedLock:
				{
					// If the lock is accidentally released due to a faulty implementation, referenced sheafs can be deleted after the transaction ends.
					script = paging == null ? ProviderTyped.ScriptsTyped.CollectSheafs_SharedLock : paging.NewestFirst ? ProviderTyped.ScriptsTyped.CollectSheafs_PagedNewest_SharedLock : ProviderTyped.ScriptsTyped.CollectSheafs_PagedOldest_SharedLock;
					break;
				}
				case SheafLocks.UpdateLock:
				{
					script = paging == null ? ProviderTyped.ScriptsTyped.CollectSheafs_UpdateLock : paging.NewestFirst ? ProviderTyped.ScriptsTyped.CollectSheafs_PagedNewest_UpdateLock : ProviderTyped.ScriptsTyped.CollectSheafs_PagedOldest_UpdateLock;
					break;
				}
				case SheafLocks.ExclusiveLock:
				{
					script = paging == null ? ProviderTyped.ScriptsTyped.CollectSheafs_ExclusiveLock : paging.NewestFirst ? ProviderTyped.ScriptsTyped.CollectSheafs_PagedNewest_ExclusiveLock : ProviderTyped.ScriptsTyped.CollectSheafs_PagedOldest_ExclusiveLock;
					break;
				}
				default:
				{
					throw ValidationUtils.Unhandled(sheafLock, nameof(sheafLock));
				}
			}
			// TextException can be thrown.
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			// TextException can be thrown.
			// ValidationException can be thrown.
			script = ReplaceSheafTypeNameSeekList(script, sheafTypes);
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterSeekList(script, seekFilters);
			dbCommand.CommandText = script;
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddSheafTypeNameParams(dbCommand, sheafTypes);
			// ValidationException can be thrown.
			AddSpeckleFilterParams(dbCommand, seekFilters, false);
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddPagingParams(dbCommand, paging);
			// The out parameter is assigned before the loop so it is defined when no rows match.
			// Each decoded row overwrites it, so after several rows it holds the deserializer of
			// the last sheaf.
			deserializer = null!;
			// DbException can be thrown.
			using var dbReader = dbCommand.ExecuteReader();
			while (dbReader != null && dbReader.Read())
			{
				object sheafUpdateVersionResult = dbReader["SheafUpdateVersion"]!;
				ValidationUtils.ObjectType<byte[]>(sheafUpdateVersionResult, nameof(sheafUpdateVersionResult));
				object storehouseKeyResult = dbReader["StorehouseKey"]!;
				ValidationUtils.ObjectType<byte[]>(storehouseKeyResult, nameof(storehouseKeyResult));
				object? sheafTypeNameResult = dbReader["SheafTypeName"];
				ValidationUtils.ObjectType<string>(sheafTypeNameResult, nameof(sheafTypeNameResult));
				object referredSheafResult = dbReader["ReferredSheaf"]!;
				ValidationUtils.ObjectType<byte[]>(referredSheafResult, nameof(referredSheafResult));
				var storehouseKey = new Locator((byte[])storehouseKeyResult);
				// Each row gets its own encryption key, derived from that row's storehouse key, so
				// this path only reads sheaves written with the key-based overloads and a null
				// salt.
				byte[] sheafEncryptionKey = GetSheafEncryptionKey(storehouseKey);
				string sheafTypeName = (string)sheafTypeNameResult!;
				// TextException can be thrown.
				var sheafType = sheafTypes.Find(sheafTypeName);
				if (sheafType == null)
				{
					throw new ValidationException("The type of the loaded sheaf is not allowed.", logFields: [ new ExceptionDetail("Sheaf type", sheafTypeName) ]);
				}
				// ArgumentNullException can be thrown.
				// OverflowException can be thrown.
				// BufferException can be thrown.
				// PasswordTransformException can be thrown.
				// MacException can be thrown.
				// TypeArrayException can be thrown.
				// InvalidCastException can be thrown.
				// CryptoException can be thrown.
				// SerializationException can be thrown.
				// EncodingException can be thrown.
				// ArgumentOutOfRangeException can be thrown.
				// TextException can be thrown.
				// ArgumentException can be thrown.
				// InstancingException may be thrown if an exception is thrown in the constructor, which is not caused by wrong storehouse data. DecodeExceptions thrown in the constructor are included here.
				var sheafEnvelope = SymmEncryptedEnvelope.LoadFromBuffer((byte[])referredSheafResult, sheafEncryptionKey, sheafType, out deserializer);
				ValidationUtils.ObjectHasContent(sheafEnvelope, nameof(sheafEnvelope));
				var loadedType = sheafEnvelope.EncryptableDocument!.GetType();
				// Here the decrypted type must equal the type named in the row exactly; a subtype
				// stored under another name is rejected.
				if (sheafType != loadedType)
				{
					// ValidationException can be thrown.
					throw new ValidationException("The type of the loaded sheaf is not allowed.", logFields: [ new ExceptionDetail("Sheaf type", loadedType.FullName) ]);
				}
				var sheaf = (ISheaf)sheafEnvelope.EncryptableDocument!;
				// The lock and update version are applied before the sheaf is added, so every
				// collected sheaf can be passed to UpdateSheaf when an update or exclusive lock
				// was asked for.
				sheaf.SetLockAndUpdateVersion(sheafLock, (byte[])sheafUpdateVersionResult);
				collectedSheafs.Add(sheaf);
			}
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
		return collectedSheafs;
	}

	/// <summary>
	/// Collects the first sheaf that matches seek criteria.
	/// </summary>
	/// <param name="sheafTypes">Allowed sheaf types of the sheaf to collect. Classes (concrete and abstract) that the sheaf types are derived from are allowed as well. However, all sheaf types must have common ancestor.</param>
	/// <param name="seekFilters">Seek filters for speckles or sheafs. Set filters are used for comparison and unset filters are ignored (even though if no filter is set, all sheafs are matched).</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="sheafLock">What kind of lock to apply to the collected sheaf.</param>
	/// <param name="deserializer">Output deserializer that was used for the collected sheaf, or null if no sheaf was collected.</param>
	/// <returns>
	/// The collected sheaf, or null if it was not found.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheafTypes"/> or <paramref name="storehouseRealm"/> is null or empty, or one or more sheaf types are different from <paramref name="sheafTypes"/> (<see cref="TransactionException.InstancingException"/>).
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public ISheaf? CollectFirstSheaf(PortableTypes sheafTypes, SpeckleFilters? seekFilters, string storehouseRealm, SheafLocks sheafLock, out IDeserializer deserializer)
	{
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), sheafTypes, seekFilters, sheafLock);
		try
		{
			if (!sheafTypes.SameCommonAncestor())
			{
				throw new ValidationException("The allowed sheaf types of the sheaf to load are different.");
			}
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			// The query order sets the sheaf update version to null, so the query always releases the sheaf lock. The query then sets a new update version.
			string script;
			switch (sheafLock)
			{
				case SheafLocks.SharedLock:
				{
					// If the lock is accidentally released due to a faulty implementation, referenced sheafs can be deleted after the transaction ends.
					script = ProviderTyped.ScriptsTyped.CollectFirstSheaf_SharedLock;
					break;
				}
				case SheafLocks.UpdateLock:
				{
					script = ProviderTyped.ScriptsTyped.CollectFirstSheaf_UpdateLock;
					break;
				}
				case SheafLocks.ExclusiveLock:
				{
					script = ProviderTyped.ScriptsTyped.CollectFirstSheaf_ExclusiveLock;
					break;
				}
				default:
				{
					throw ValidationUtils.Unhandled(sheafLock, nameof(sheafLock));
				}
			}
			// TextException can be thrown.
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			// TextException can be thrown.
			// ValidationException can be thrown.
			script = ReplaceSheafTypeNameSeekList(script, sheafTypes);
			// ValidationException can be thrown.
			script = ReplaceSpeckleFilterSeekList(script, seekFilters);
			dbCommand.CommandText = script;
			// TextException can be thrown.
			// ValidationException can be thrown.
			AddSheafTypeNameParams(dbCommand, sheafTypes);
			// ValidationException can be thrown.
			AddSpeckleFilterParams(dbCommand, seekFilters, false);
			// DbException can be thrown.
			using var dbReader = dbCommand.ExecuteReader();
			if (dbReader == null || !dbReader.Read())
			{
				deserializer = null!;
				return null;
			}
			object sheafUpdateVersionResult = dbReader["SheafUpdateVersion"]!;
			ValidationUtils.ObjectType<byte[]>(sheafUpdateVersionResult, nameof(sheafUpdateVersionResult));
			object storehouseKeyResult = dbReader["StorehouseKey"]!;
			ValidationUtils.ObjectType<byte[]>(storehouseKeyResult, nameof(storehouseKeyResult));
			object? sheafTypeNameResult = dbReader["SheafTypeName"];
			ValidationUtils.ObjectType<string>(sheafTypeNameResult, nameof(sheafTypeNameResult));
			object referredSheafResult = dbReader["ReferredSheaf"]!;
			ValidationUtils.ObjectType<byte[]>(referredSheafResult, nameof(referredSheafResult));
			var storehouseKey = new Locator((byte[])storehouseKeyResult);
			byte[] sheafEncryptionKey = GetSheafEncryptionKey(storehouseKey);
			string sheafTypeName = (string)sheafTypeNameResult!;
			// TextException can be thrown.
			var sheafType = sheafTypes.Find(sheafTypeName);
			if (sheafType == null)
			{
				throw new ValidationException("The type of the loaded sheaf is not allowed.", logFields: [ new ExceptionDetail("Sheaf type", sheafTypeName) ]);
			}
			// ArgumentNullException can be thrown.
			// OverflowException can be thrown.
			// BufferException can be thrown.
			// PasswordTransformException can be thrown.
			// MacException can be thrown.
			// TypeArrayException can be thrown.
			// InvalidCastException can be thrown.
			// CryptoException can be thrown.
			// SerializationException can be thrown.
			// EncodingException can be thrown.
			// ArgumentOutOfRangeException can be thrown.
			// TextException can be thrown.
			// ArgumentException can be thrown.
			// InstancingException may be thrown if an exception is thrown in the constructor, which is not caused by wrong storehouse data. DecodeExceptions thrown in the constructor are included here.
			var sheafEnvelope = SymmEncryptedEnvelope.LoadFromBuffer((byte[])referredSheafResult, sheafEncryptionKey, sheafType, out deserializer);
			ValidationUtils.ObjectHasContent(sheafEnvelope, nameof(sheafEnvelope));
			var loadedType = sheafEnvelope.EncryptableDocument!.GetType();
			if (sheafType != loadedType)
			{
				// ValidationException can be thrown.
				throw new ValidationException("The type of the loaded sheaf is not allowed.", logFields: [ new ExceptionDetail("Sheaf type", loadedType.FullName) ]);
			}
			var sheaf = (ISheaf)sheafEnvelope.EncryptableDocument!;
			// The sheaf is fully decoded and locked before the uniqueness check; if a second row
			// exists, the exception is thrown and the sheaf is discarded.
			sheaf.SetLockAndUpdateVersion(sheafLock, (byte[])sheafUpdateVersionResult);
			if (dbReader.Read())
			{
				throw new ValidationException("More than one sheaf was found.", logFields: [ new ExceptionDetail("Sheaf types", sheafTypes.ToString()), new ExceptionDetail("Seek filters", seekFilters == null ? "" : seekFilters.ToString()) ]);
			}
			LogManagerSheafLoaded(sheaf);
			return sheaf;
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Loads a sheaf uniquely identified by a storehouse key.
	/// </summary>
	/// <param name="storehouseKey">Storehouse key.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="sheafTypes">Allowed sheaf types of the sheaf to load. Classes (concrete and abstract) that the sheaf types are derived from are allowed as well.</param>
	/// <param name="encryptionKey">Encryption key.</param>
	/// <param name="sheafLock">What kind of lock to apply to the loaded sheaf.</param>
	/// <param name="deserializer">Output deserializer that was used for the loaded sheaf, or null if a sheaf was not loaded.</param>
	/// <returns>
	/// The loaded sheaf, or null if it was not found.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="storehouseKey"/> or <paramref name="storehouseRealm"/> or <paramref name="encryptionKey"/> is null or empty, or one or more sheaf types are different from <paramref name="sheafTypes"/> (<see cref="TransactionException.InstancingException"/>), or if a sheaf with key uniqueness more than one was found.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public ISheaf? LoadSheaf(Locator storehouseKey, string storehouseRealm, PortableTypes sheafTypes, byte[] encryptionKey, SheafLocks sheafLock, out IDeserializer deserializer)
	{
		ValidationUtils.ObjectHasContent(storehouseKey, nameof(storehouseKey));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		ValidationUtils.ListHasContent(sheafTypes, nameof(sheafTypes));
		ValidationUtils.ArrayHasContent(encryptionKey, nameof(encryptionKey));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), storehouseKey, sheafTypes, sheafLock);
		try
		{
			if (!sheafTypes.SameCommonAncestor())
			{
				throw new ValidationException("The allowed sheaf types of the sheaf to load are different.");
			}
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			// The query order sets the sheaf update version to null, so the query always releases the sheaf lock. The query then sets a new update version.
			string script;
			switch (sheafLock)
			{
				case SheafLocks.SharedLock:
				{
					// If the lock is accidentally released due to a faulty implementation, referenced sheafs can be deleted after the transaction ends.
					script = ProviderTyped.ScriptsTyped.LoadSheaf_SharedLock;
					break;
				}
				case SheafLocks.UpdateLock:
				{
					script = ProviderTyped.ScriptsTyped.LoadSheaf_UpdateLock;
					break;
				}
				case SheafLocks.ExclusiveLock:
				{
					script = ProviderTyped.ScriptsTyped.LoadSheaf_ExclusiveLock;
					break;
				}
				default:
				{
					throw ValidationUtils.Unhandled(sheafLock, nameof(sheafLock));
				}
			}
			// TextException can be thrown.
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			dbCommand.CommandText = script;
			// ValidationException can be thrown.
			AddStorehouseKeyParam(dbCommand, storehouseKey);
			// DbException can be thrown.
			using var dbReader = dbCommand.ExecuteReader();
			if (dbReader == null || !dbReader.Read())
			{
				deserializer = null!;
				return null;
			}
			object sheafUpdateVersionResult = dbReader["SheafUpdateVersion"]!;
			ValidationUtils.ObjectType<byte[]>(sheafUpdateVersionResult, nameof(sheafUpdateVersionResult));
			// No storehouse key is required for it. This document was searched by the specified key.
			object? sheafTypeNameResult = dbReader["SheafTypeName"];
			ValidationUtils.ObjectType<string>(sheafTypeNameResult, nameof(sheafTypeNameResult));
			object referredSheafResult = dbReader["ReferredSheaf"]!;
			ValidationUtils.ObjectType<byte[]>(referredSheafResult, nameof(referredSheafResult));
			// The check for a second row comes before decryption, so duplicate keys are reported
			// without paying for decoding.
			if (dbReader.Read())
			{
				throw new ValidationException("More than one sheaf matched the storehouse key.", logFields: [ new ExceptionDetail("Storehouse key", storehouseKey) ]);
			}
			string sheafTypeName = (string)sheafTypeNameResult!;
			// TextException can be thrown.
			var sheafType = sheafTypes.Find(sheafTypeName);
			if (sheafType == null)
			{
				throw new ValidationException("The type of the loaded sheaf is not allowed.", logFields: [ new ExceptionDetail("Sheaf type", sheafTypeName) ]);
			}
			// ArgumentNullException can be thrown.
			// OverflowException can be thrown.
			// BufferException can be thrown.
			// PasswordTransformException can be thrown.
			// MacException can be thrown.
			// TypeArrayException can be thrown.
			// InvalidCastException can be thrown.
			// CryptoException can be thrown.
			// SerializationException can be thrown.
			// EncodingException can be thrown.
			// ArgumentOutOfRangeException can be thrown.
			// TextException can be thrown.
			// ArgumentException can be thrown.
			// InstancingException may be thrown if an exception is thrown in the constructor, which is not caused by wrong storehouse data. DecodeExceptions thrown in the constructor are included here.
			var sheafEnvelope = SymmEncryptedEnvelope.LoadFromBuffer((byte[])referredSheafResult, encryptionKey, sheafType, out deserializer);
			ValidationUtils.ObjectHasContent(sheafEnvelope, nameof(sheafEnvelope));
			var loadedType = sheafEnvelope.EncryptableDocument!.GetType();
			// Unlike the collectors, any type in the allowed list is accepted here, not only the
			// type named in the row.
			if (sheafTypes.FindByItem(loadedType) == null)
			{
				// ValidationException can be thrown.
				throw new ValidationException("The type of the loaded sheaf is not allowed.", logFields: [ new ExceptionDetail("Sheaf type", loadedType.FullName) ]);
			}
			var sheaf = (ISheaf)sheafEnvelope.EncryptableDocument!;
			sheaf.SetLockAndUpdateVersion(sheafLock, (byte[])sheafUpdateVersionResult);
			return sheaf;
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Loads a sheaf uniquely identified by a storehouse key.
	/// </summary>
	/// <param name="storehouseKey">Storehouse key.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <param name="sheafType">Allowed sheaf type of the sheaf to load. Classes (concrete and abstract) that the sheaf type is derived from are allowed as well. The provider encryption key is used as the sheaf encryption key.</param>
	/// <param name="sheafLock">What kind of lock to apply to the loaded sheaf.</param>
	/// <param name="deserializer">Output deserializer that was used for the loaded sheaf, or null if a sheaf was not loaded.</param>
	/// <returns>
	/// The loaded sheaf, or null if it was not found.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="storehouseKey"/> or <paramref name="storehouseRealm"/> is null or empty, or the sheaf type is different from that in the database (<see cref="TransactionException.InstancingException"/>).
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public ISheaf? LoadSheaf(Locator storehouseKey, string storehouseRealm, Type sheafType, SheafLocks sheafLock, out IDeserializer deserializer)
	{
		// TextException can be thrown.
		var sheafTypes = PortableTypes.FindAllDerived(sheafType, false);
		// SuperNotNullException can be thrown.
		var sheafEncryptionKey = GetSheafEncryptionKey(storehouseKey);
		// ValidationException can be thrown.
		// SuperNotNullException can be thrown.
		return LoadSheaf(storehouseKey, storehouseRealm, sheafTypes, sheafEncryptionKey, sheafLock, out deserializer);
	}

	/// <summary>
	/// Checks whether a sheaf exists in the storehouse without loading or verifying it: if it exists, and whether its references are identical.
	/// </summary>
	/// <param name="sheaf">Sheaf to check.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <returns>
	/// The existence of <paramref name="sheaf"/> in the storehouse.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="sheaf"/> or <paramref name="storehouseRealm"/> is null or empty.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public SheafExistenceModes SheafExists(ISheaf sheaf, string storehouseRealm)
	{
		// Check for null to handle tests where a null sheaf is sent.
		ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		// The comparison loads with a shared lock and the derived key. A sheaf written with a salt
		// or with another key cannot be decrypted here, and the call fails instead of reporting
		// None.
		ISheaf? currentState = LoadSheaf(sheaf.InstanceLocator, storehouseRealm, sheaf.GetType(), SheafLocks.SharedLock, out var deserializer);
		if (currentState == null)
		{
			return SheafExistenceModes.None;
		}
		// The comparison uses the deserializer directly, not the hash serializer that
		// VerifyReloadSheaf uses.
		if (!deserializer.EqualDocuments(sheaf, currentState))
		{
			return SheafExistenceModes.ExistingDifferent;
		}
		return SheafExistenceModes.ExistingEqual;
	}

	/// <summary>
	/// Gets the type of a sheaf uniquely identified by a storehouse key.
	/// </summary>
	/// <param name="storehouseKey">Storehouse key.</param>
	/// <param name="storehouseRealm">Storehouse realm.</param>
	/// <returns>
	/// The loaded sheaf type, or null if it was not found.
	/// </returns>
	/// <exception cref="ValidationException">
	/// If <paramref name="storehouseKey"/> or <paramref name="storehouseRealm"/> is null or empty, or if a sheaf with key uniqueness more than one was found.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public Type? GetSheafType(Locator storehouseKey, string storehouseRealm)
	{
		ValidationUtils.ObjectHasContent(storehouseKey, nameof(storehouseKey));
		ValidationUtils.TextHasContent(storehouseRealm, nameof(storehouseRealm));
		CheckIfOpen();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), storehouseKey, sheafType: null, SheafLocks.SharedLock);
		try
		{
			// CommandExecutionException can be thrown.
			// SqlException can be thrown.
			using var dbCommand = ProviderTyped.CreateCommand(Connection, Transaction);
			string script = ProviderTyped.ScriptsTyped.GetSheafType_SharedLock;
			// TextException can be thrown.
			script = ReplaceStorehouseRealm(script, storehouseRealm);
			dbCommand.CommandText = script;
			// ValidationException can be thrown.
			AddStorehouseKeyParam(dbCommand, storehouseKey);
			// DbException can be thrown.
			using var dbReader = dbCommand.ExecuteReader();
			if (dbReader == null || !dbReader.Read())
			{
				return null;
			}
			// No storehouse key is required for it. This document was searched by the specified key.
			object? sheafTypeNameResult = dbReader["SheafTypeName"];
			ValidationUtils.ObjectType<string>(sheafTypeNameResult, nameof(sheafTypeNameResult));
			if (dbReader.Read())
			{
				throw new ValidationException("More than one sheaf matched the storehouse key.", logFields: [ new ExceptionDetail("Storehouse key", storehouseKey) ]);
			}
			// Returns null when the stored name does not resolve to a globally portable type, even
			// though a row was found.
			return PortableTypes.FindGlobal((string)sheafTypeNameResult!);
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// The name of the log scope of database transactions.
	/// </summary>
	private const string DatabaseTransactionLogScope = "Entire database transaction";

	/// <summary>
	/// String encoding to use in the instance.
	/// </summary>
	private readonly TextEncoding DeepTextEncoding = KernelUtils.GetDeepTextEncoding();

	/// <summary>
	/// Instance identifier.
	/// </summary>
	private static long LastInstanceId;

	/// <summary>
	/// Backing field for <see cref="Connection"/>.
	/// </summary>
	private DbConnection _Connection;

	/// <summary>
	/// Backing field for <see cref="Transaction"/>.
	/// </summary>
	private DbTransaction _Transaction;

	/// <summary>
	/// LogManager of the lifetime logger of the storehouse.
	/// </summary>
	private LogManager InstanceLogManager;

	/// <summary>
	/// Instance identifier.
	/// </summary>
	private long InstanceId;

	/// <summary>
	/// Backing field for <see cref="Provider"/>.
	/// </summary>
	private IStorehouseProvider _Provider;

	/// <summary>
	/// Backing field for <see cref="IsOpen"/>.
	/// </summary>
	private bool _IsOpen;

	/// <summary>
	/// Initializes a new instance of the <see cref="DatabaseTransaction"/> class.
	/// </summary>
	/// Deserialization constructor.
	protected DatabaseTransaction()
	{
		// The deserialization constructor also takes an id, so log records of every instance can
		// be told apart.
		InstanceId = DatabaseTransaction.CreateInstanceId();
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="DatabaseTransaction"/> class.
	/// </summary>
	/// <param name="storehouseProvider">Storehouse provider.</param>
	/// <exception cref="AbortException">
	/// If this thread is being aborted from an external interruption.
	/// </exception>
	/// <exception cref="ValidationException">
	/// If the <paramref name="storehouseProvider"/> is null or empty.
	/// </exception>
	/// <exception cref="CommandExecutionException">
	/// If some exception was thrown when executing a database command.
	/// </exception>
	/// <exception cref="TransactionException">
	/// If some exception was thrown in the transaction.
	/// </exception>
	public DatabaseTransaction(IStorehouseProvider storehouseProvider)
	{
		// Each instance gets its own id before anything is logged, because every log record
		// carries it in the "TRID" field.
		InstanceId = DatabaseTransaction.CreateInstanceId();
		var methodTracer = LogManagerStartMethod(MethodInfo.GetCurrentMethod());
		try
		{
			// InstanceLogManager stays open for the life of the transaction and is only ended in
			// Close, with the same scope name.
			InstanceLogManager = LogManagerStartMethod(MethodInfo.GetCurrentMethod(), DatabaseTransactionLogScope);
			// ValidationException can be thrown.
			Provider = storehouseProvider;
			// TextException can be thrown.
			string connectionString = ProviderTyped.CreateConnectionString();
			// CommandExecutionException can be thrown.
			Connection = ProviderTyped.CreateConnection(connectionString);
			// DbException can be thrown.
			Connection.Open();
			// DbException can be thrown.
			Transaction = Connection.BeginTransaction(IsolationLevel.ReadCommitted);
			// IsOpen becomes true only after the connection is open and the transaction has begun.
			// CheckIfOpen therefore rejects every operation on a half-built instance.
			IsOpen = true;
		}
		catch (Exception exception)
		{
			// Close only releases resources when IsOpen is set, so it is set here to release
			// whatever was created before the failure.
			IsOpen = true;
			Close();
			// The original exception is rethrown with its stack trace, not wrapped, so callers see
			// the real failure from provider, connection or transaction setup.
			throw ExceptionUtils.PreserveStackTrace(exception);
		}
		finally
		{
			LogManagerEndMethod(methodTracer);
		}
	}

	/// <summary>
	/// Gets or sets the connection with the database.
	/// </summary>
	/// <exception cref="ValidationException">
	/// If the value is null.
	/// </exception>
	private DbConnection Connection
	{
		get => _Connection;
		set
		{
			ValidationUtils.ObjectHasContent(value, nameof(Connection));
			_Connection = value;
		}
	}

	/// <summary>
	/// Gets or sets the transaction.
	/// </summary>
	/// <exception cref="ValidationException">
	/// If the value is null.
	/// </exception>
	protected DbTransaction Transaction
	{
		get => _Transaction;
		set
		{
			ValidationUtils.ObjectHasContent(value, nameof(Transaction));
			_Transaction = value;
		}
	}

	/// <summary>
	/// Gets the database storehouse provider where the transaction is running.
	/// </summary>
	/// <exception cref="ValidationException">
	/// If the value is null.
	/// </exception>
	public IStorehouseProvider Provider
	{
		get => _Provider;
		protected set
		{
			ValidationUtils.ObjectHasContent(value, nameof(Provider));
			_Provider = value;
		}
	}

	/// <summary>
	/// Gets a typed shortcut for <see cref="Provider"/>.
	/// </summary>
	public DatabaseProvider? ProviderTyped => Provider as DatabaseProvider;

	/// <summary>
	/// Gets the accessible storehouse to which the transaction belongs.
	/// </summary>
	public IStorehouseAccess Access => Provider.Access;

	/// <summary>
	/// Gets a typed shortcut for <see cref="Access"/>.
	/// </summary>
	public DatabaseAccess? AccessTyped => ProviderTyped.AccessTyped;

	/// <summary>
	/// Gets a value indicating whether the transaction is open.
	/// </summary>
	public bool IsOpen
	{
		get => _IsOpen;
		protected set => _IsOpen = value;
	}
}

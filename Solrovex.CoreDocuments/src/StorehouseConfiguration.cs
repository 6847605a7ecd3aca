/*
 * Defines a configuration sheaf whose instances are all created with one fixed locator, derived
 * from a constant text, and which records the time of the last backup.
 */
using System;

using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;


namespace Solrovex.CoreDocuments;


/// <summary>A singular <see cref = "Sheaf" /> identified by a predefined locator, recording the time of the last backup.</summary>
public abstract class StorehouseConfiguration:
	Sheaf
{
	public const string PredefinedInstanceLocatorText = "Storehouse configuration";
	private static Locator _PredefinedInstanceLocator;
	private DateTime _LastBackupTime;


	/// <summary>
	/// Each instance passes the same predefined locator to the base, so they all share one
	/// identity.
	/// </summary>
	protected StorehouseConfiguration():
		base(PredefinedInstanceLocator)
	{ }


	public static Locator PredefinedInstanceLocator
	{
		get
		{
			// Built from the constant text on first read and reused afterwards.
			if (_PredefinedInstanceLocator == null)
				_PredefinedInstanceLocator = new Locator(KernelUtils.GetDeepTextEncoding().TextToArray(PredefinedInstanceLocatorText, false));
			return _PredefinedInstanceLocator;
		}
	}


	[Serialize]
	public DateTime LastBackupTime
	{
		get => _LastBackupTime;
		// Public and unvalidated; holds the default DateTime until assigned.
		set => _LastBackupTime = value;
	}
}

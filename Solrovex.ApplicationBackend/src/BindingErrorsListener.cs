/*
 * Attaches a listener to WPF's data-binding trace source at Error level, only when debug messages
 * are logged; the listener's Write and WriteLine ignore every message they receive.
 */
using System.Diagnostics;
using Solrovex.Kernel;

namespace Solrovex.ApplicationBackend
	{
	/// <summary>
	/// Allows a Solrovex application to trace binding errors.
	/// </summary>
	public class BindingErrorsListener : TraceListener
		{
		static BindingErrorsListener ()
			{
			if (LogManager.LogDebugMessages == false)
				return;

			PresentationTraceSources.Refresh();
			}

		public static void Initialize ()
			{
			if (LogManager.LogDebugMessages == false)
				return;

			// Error level limits the binding source's output to errors and worse.
			PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
			PresentationTraceSources.DataBindingSource.Listeners.Add(new BindingErrorsListener());
			}

		public override void Write (string message)
			{
			// Do nothing
			}

		public override void WriteLine (string message)
			{
			// Do nothing
			}
		}
	}

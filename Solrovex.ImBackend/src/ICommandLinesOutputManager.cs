using System;

namespace Solrovex.ImBackend
{
	/// <summary>
	/// Interface modelling an object that manages windows for command lines and their outputs.
	/// </summary>
	public interface ICommandLinesOutputManager
	{
		/// <summary>
		/// Shows the command lines output.
		/// </summary>
		void ShowCommandLinesOutput();

		/// <summary>
		/// Shows the specified command line and its output.
		/// </summary>
		/// <param name="creationTime">Creation time of the command line.</param>
		/// <param name="commandLine">Provides the command line.</param>
		/// <param name="commandLineOutput">The output of the command line.</param>
		void ShowCommandLinesOutput(DateTime creationTime, string commandLine, string commandLineOutput);
	}
}

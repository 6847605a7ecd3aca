/*
 * Declares a parameterless callback that returns whether processing must stop.
 */
using System;

namespace Solrovex.ActionProcessor
{
	public delegate Boolean ProcessingMustStopDelegate();
}

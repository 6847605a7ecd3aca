/*
 * Declares a callback that decides whether multiframe processing of a located instance must stop.
 */
using System;
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor
{
	public delegate bool MultiframeProcessingMustStopDelegate(
		Locator instanceLocator,
		Type locatedDocumentType);
}

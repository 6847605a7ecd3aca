/*
 * Declares an immutable algorithm that maps a retry index to a timespan.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
	public interface IActionClientRetryScheduleAlg : IImmutableAlgorithm
	{
		Double GenerateTimespan(Int32 retryIndex);
	}
}

/*
 * Declares the service manager contract: online and resolver flags, a query for registration and
 * listening state, and stopping all requests or selected ones.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
	public interface IActionServiceManager : IUnclonable, IUnserializable
	{
		Boolean PeerIsOnline
		{
			get;
		}

		Boolean UseUpnResolvers
		{
			get;
		}

		ActionServiceManagerStates AreAllRegisteredAndListening();

		void Stop();

		void StopRequests(Locators requestLocators);
	}
}

/*
 * Declares the client manager contract: it adds one or many request locators, optionally bypassing
 * the scheduler, stops all requests or selected ones, and exposes recipient access states.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor
{
	public interface IActionClientManager : IUnclonable, IUnserializable
	{
		IRecipientAccessStatesManager RecipientAccessStatesManager
		{
			get;
		}

		void Add(
			Locator requestLocator, 
			Boolean ignoreScheduler);

		void Add(
			Locators requestLocators, 
			Boolean ignoreScheduler);

		void Stop();

		void StopRequests(Locators requestLocators);
	}
}

/*
 * Holds a request waiting to be handled and whether the scheduler should be bypassed for it. Its
 * locator must have content, and both values are fixed from outside once constructed.
 */
using Solrovex.Kernel;


namespace Solrovex.ActionClient
{
	public class PendingRequest
	{
		Locator _RequestLocator;
		bool _IgnoreScheduler;



		protected PendingRequest ()
		{}



		public PendingRequest (Locator requestLocator, bool ignoreScheduler)
		{
			RequestLocator = requestLocator;
			IgnoreScheduler = ignoreScheduler;
		}





		public Locator RequestLocator
		{
			get
			{
				return _RequestLocator;
			}

			protected set
			{
				ValidationUtils.ObjectHasContent (value, nameof (RequestLocator));
				_RequestLocator = value;
			}
		}





		public bool IgnoreScheduler
		{
			get
			{
				return _IgnoreScheduler;
			}

			protected set
			{
				_IgnoreScheduler = value;
			}
		}
	}
}

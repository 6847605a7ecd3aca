using System;
using System.Threading;

using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;
using Solrovex.Storehouse;
using Solrovex.Crypto;
using Solrovex.CoreDocuments;
using Solrovex.ActionProcessor;
using Solrovex.Cloning;

namespace Solrovex.ActionClient
{
	/// <summary>Processes actions as an action client for one <see cref="IActionClientHost">action client host</see> on one peer.</summary>
	/// <remarks>The <see cref="ActionClientManager">action client manager</see> client is thread safe and always safe to use.  A client can be passed among different threads likewise.  The <see cref="ActionClientManager">action client manager</see> may be inherited from but it is not recommended.</remarks>
    public class ActionClientManager : IActionClientManager, IUnclonable, IUnserializable
	{
		// constants
		
		/// <summary>
		/// The sleep time in milliseconds for each step of the action client
		/// processing thread while waiting for a packet to be received.
		/// </summary>
		public const int ProcessingSleep = 10;

		// fields

		private readonly object ChannelContextLock = new object();
		
		/// <summary>
		/// The time span in seconds for reloading an action from the client
		/// storehouse if it has been added and has not completed.  It is a
		/// random time span of up to a minute however it is not known when
		/// exactly the action will be executed since that is determined by
		/// the scheduler.
		/// </summary>
		private Double _ClientStorehouseLoadTimespan;

		private readonly Int32 ProcessorCoresCount = SystemUtils.GetProcessorCoresCount();

		private readonly object ClientChannelsLock = new object();
		
		/// <summary>
		/// A list of all the outgoing client action request channels open at
		/// present by the client manager for the client host.  Each channel is
		/// processing one action request at a time with one destination peer.
		/// </summary>
		private ActionClientChannels ClientChannels = new ActionClientChannels();
		
		private readonly object PendingRequestsLock = new object();
		
		/// <summary>
		/// The unprocessed action requests that the client manager is aware of
		/// to be processed by the client host.  Duplicates are not allowed.
		/// When an action request is processed it is removed from this list
		/// after a channel is confirmed started to process the client's request
		/// with the target destination peer.  Processed action requests are
		/// never removed from the action client storehouse though since a
		/// client processor thread may be stopped at any time abruptly.
		/// </summary>
		private PendingRequests PendingRequests = new PendingRequests();
		
		/// <summary>
		/// The context variables which is passed amongst action client
		/// channels, which is duplicated from the action client manager for
		/// each new channel that is created.  It could not be prototyped or
		/// an interface since it is protected.
		/// </summary>
		private ActionClientChannelContext ChannelContext;

		private Thread ProcessingThread;
		
		/// <summary>
		/// True when the action client manager's processing thread has been
		/// requested to stop shortly.  The action client processing thread
		/// will stop shortly after that.
		/// </summary>
		private Boolean _StopProcessingThread;
		
		private readonly object StopProcessingThreadLock = new object();
		
		/// <summary>
		/// The chronometer for determing the time span passing for when an
		/// action can be first checked for load from the storehouse.  The
		/// timing of the paging and checking of the storehouse for outgoing
		/// action requests that can be processed is fixed by time to a
		/// reasonable balance of performance and the storehouse workload.
		/// </summary>
		private Chronometer AddFromStorehouseChrono = new Chronometer();
		
		/// <summary>
		/// The paging offset for loading outgoing action requests from the
		/// storehouse in the action client manager so that late action requests
		/// can be processed if past initial client manager startup.
		/// </summary>
		private Int32 AddFromStorehousePagingOffset;

		// constructors

		/// <summary>Constructor that is necessary for inheritance however is <b>protected</b>.</summary>
		protected ActionClientManager()
		{
			// does nothing since does not ever do anything
		}		

		/// <summary>Constructor that starts it and is the only way to start it.</summary>
		/// <param name="storehouseProvider">The client <see cref="IStorehouseProvider">storehouse provider</see>.</param>
		/// <param name="actionClientTypeNames">The client action client type names as found by <see cref="ClrManager.FindAssemblyProvidersInfo">Clr Manager</see> ClrProvidersInfo.</param>
		/// <param name="cryptoAlgorithmPool">The client <see cref="ICryptoAlgorithmPool">cryptographic algorithm pool</see>.</param>
		/// <param name="coreAlgorithmPool">The client <see cref="ICoreAlgorithmPool">core algorithm pool</see>.</param>
		/// <param name="processorConfiguration">The client manager configuration according to the <see cref="ActionProcessorConfiguration">action processor configuration document</see>.</param>
		/// <param name="actionClientHost">The client's callback host.</param>
		/// <exception cref="ArgumentException"><paramref name="storehouseProvider"/> has no content or <paramref name="actionClientTypeNames"/> has no content.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="storehouseProvider"/> is <b>null</b> or <paramref name="actionClientTypeNames"/> is <b>null</b>.</exception>
		/// <remarks>The <see cref="ActionClientManager">action client manager</see> is immediately constructed and started.</remarks>
		public ActionClientManager(
			IStorehouseProvider storehouseProvider, Strings actionClientTypeNames,
			ICryptoAlgorithmPool cryptoAlgorithmPool, ICoreAlgorithmPool coreAlgorithmPool,
			ActionProcessorConfiguration processorConfiguration,
			IActionClientHost actionClientHost)
		{
			ValidationUtils.ObjectHasContent(storehouseProvider, "storehouseProvider");
			ValidationUtils.ObjectHasContent(actionClientTypeNames, "actionClientTypeNames");

			UpdateRequestMethodInfos updateRequestTypes = new UpdateRequestMethodInfos();
			updateRequestTypes.Add(actionClientTypeNames); // for loading actions to execute those request handlers

			ProcessResponseMethodInfos processResponseTypes = new ProcessResponseMethodInfos();
			processResponseTypes.Add(actionClientTypeNames); // for loading actions to execute those response handlers

			ProcessLastFrameResponseMethodInfos processLastFrameResponseTypes = new ProcessLastFrameResponseMethodInfos();
			processLastFrameResponseTypes.Add(actionClientTypeNames); // for loading actions to execute those response handlers

			RecipientAccessStatesManager manager = new RecipientAccessStatesManager(processorConfiguration.ActionClient.RecipientAccessStatesManager);

			UpnResolutionLocker upnResolutionLocker = new UpnResolutionLocker();

			ActionClientChannelContext context = new ActionClientChannelContext(
				storehouseProvider,
				processorConfiguration,
				updateRequestTypes,
				processResponseTypes,
				processLastFrameResponseTypes,
				cryptoAlgorithmPool,
				coreAlgorithmPool,
				manager,
				upnResolutionLocker,
				actionClientHost);

			// Channels receive a deep copy of the context, not the instance built here.
			ChannelContext = Cloner.Deep(context);

			Start();
		}

		// properties private
		
		private Boolean StopProcessingThread
		{
			get
			{
				lock (StopProcessingThreadLock)
				{
					return _StopProcessingThread;
				}
			}
			set
			{
				lock (StopProcessingThreadLock)
				{
					_StopProcessingThread = value;
				}
			}
		}

		/// <see cref="_ClientStorehouseLoadTimespan"/>
		private Double ClientStorehouseLoadTimespan
		{
			get
			{
				if (_ClientStorehouseLoadTimespan <= 0.0)
				{
					// The wait is redrawn whenever it is zero or less, giving a random delay of up
					// to 60 seconds; with a factor of 0.25 the next storehouse load comes after 15
					// seconds.
					_ClientStorehouseLoadTimespan = 60.0 * EntropyPool.GetReal(true);
				}

				return _ClientStorehouseLoadTimespan;
			}
			set
			{
				_ClientStorehouseLoadTimespan = value;
			}
		}

		/// <summary>The client manager configuration according to the <see cref="ActionProcessorConfiguration">action processor configuration document</see>.</summary>
        public ActionProcessorConfiguration ProcessorConfiguration
        {
			get { return ChannelContext.ProcessorConfiguration; }
        }

		/// <summary>The <see cref="IRecipientAccessStatesManager">recipient access states manager</see>.</summary>
		public IRecipientAccessStatesManager RecipientAccessStatesManager
		{
			get { return ChannelContext.RecipientAccessStatesManager; }
		}

		// methods

		private void ChannelFinished(Locator requestLocator)
		{
			ValidationUtils.ObjectHasContent(requestLocator, "requestLocator");   // check input

			lock (ClientChannelsLock)
			{
				ClientChannels.Remove(requestLocator);
			}
		}

		private void CreateChannel(PendingRequest pendingRequest)
		{
			ValidationUtils.ObjectHasContent(pendingRequest, "pendingRequest");   // check input
			
			// Lock order is always ChannelContextLock, then ClientChannelsLock, then
			// PendingRequestsLock; every method that holds more than one of them takes them in
			// this order, so keep it when adding code or two threads can deadlock.
			lock (ChannelContextLock)
			{
				lock (ClientChannelsLock)
				{
					// One channel per request locator: a locator that already has a running
					// channel is not started a second time.
					if (ClientChannels.ContainsKey(pendingRequest.RequestLocator))
					{
						return; // already started so done
					}

					// ChannelFinished is passed as the callback so the channel removes itself from
					// ClientChannels when it is done.
					ActionClientChannel channel = new ActionClientChannel(ChannelContext, pendingRequest, ChannelFinished);
					ClientChannels.Add(channel);

					LogManager.DebugAddFormat("An action client channel was added for the action request locator \"{0}\".", pendingRequest.RequestLocator);
				}
			}
		}

		private void CreateChannels()
		{
			lock (ChannelContextLock)
			{
				lock (ClientChannelsLock)
				{
					lock (PendingRequestsLock)
					{
						if (PendingRequests.Count <= 0)
						{
							return; // nobody to tell about anything
						}

						// A configured ParallelRequestsMax of zero or less falls back to the
						// number of processor cores, for example 8 parallel channels on an 8 core
						// machine.
						Int32 processingMax = ProcessorConfiguration.ParallelRequestsMax > 0 ? ProcessorConfiguration.ParallelRequestsMax : ProcessorCoresCount;
						Locators activeRequests = new Locators();

						// Requests beyond the parallel limit are skipped, not dropped; they stay
						// pending until a channel finishes and frees a slot.
						foreach (PendingRequest pendingRequest in PendingRequests)
						{
							if (ClientChannels.Count < processingMax)
							{
								CreateChannel(pendingRequest);
								// Pending requests are removed only after the loop ends, because
								// removing them during the foreach would invalidate its
								// enumeration. A request that already had a channel is also added
								// here, so it leaves the pending list as well.
								activeRequests.Add(pendingRequest.RequestLocator);
							}
						}
						foreach (Locator requestLocator in activeRequests)
						{
							Int32 index = PendingRequests.FindIndexByRequestLocator(requestLocator);
							if (index >= 0)
							{
								PendingRequests.RemoveAt(index);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Pages through the "ActionRequestsToSend" storehouse index, asking only for as many
		/// locators as there are free channel slots, so each call moves the offset forward and a
		/// later call picks up requests beyond those already seen. Returns true only when at least
		/// one locator was read.
		/// </summary>
		private Boolean AddFromStorehouse()
		{
			lock (ChannelContextLock)
			{
				lock (ClientChannelsLock)
				{
					lock (PendingRequestsLock)
					{
						Int32 processingMax = ProcessorConfiguration.ParallelRequestsMax > 0 ? ProcessorConfiguration.ParallelRequestsMax : ProcessorCoresCount;
						Int32 addMax = processingMax - ClientChannels.Count;
						if (addMax <= 0)
						{
							LogManager.DebugAddFormat("The action client manager is already processing the maximum number ({0}) of action requests.", processingMax);
							return false;
						}

						Locators requestLocators = null;

						IStorehouseTransaction storehouseTransaction = ChannelContext.StorehouseProvider.CreateTransaction();
						try
						{
							PortableTypes actionRequestTypes = PortableTypes.FindAllDerived(typeof(ActionRequest), false);
							Int32 count = storehouseTransaction.CountSpeckles(actionRequestTypes, null, "ActionRequestsToSend");
							// When the index has shrunk to or below the offset, for instance 5
							// entries with an offset of 8, paging restarts from 0; otherwise the
							// read would start past the end and nothing would ever be loaded
							// again.
							if (count <= AddFromStorehousePagingOffset)
							{
								AddFromStorehousePagingOffset = 0;
							}

							if (count > 0)
							{
								CollectPaging paging = new CollectPaging(false, AddFromStorehousePagingOffset, addMax);
								requestLocators = storehouseTransaction.CollectKeys(actionRequestTypes, null, "ActionRequestsToSend", paging, null, null) as Locators;
								// An empty page also sends the offset back to 0, so the next pass
								// scans from the start.
								if (requestLocators.Count <= 0)
								{
									AddFromStorehousePagingOffset = 0;
								}
								else
								{
									// With an offset of 4 and 3 locators read, the next page
									// starts at 7.
									AddFromStorehousePagingOffset += requestLocators.Count;
								}

								LogManager.DebugAddFormat("The action client manager has loaded for processing {0} action request locators from the storehouse.", requestLocators.Count);
							}
							else
							{
								LogManager.DebugAdd("The action client manager has no action request locators to load for processing from the storehouse.");
							}

							storehouseTransaction.Commit();
						}
						catch (Exception e)
						{
							// The transaction is rolled back and the exception rethrown with its
							// stack trace kept, so the processing loop logs it and keeps running.
							storehouseTransaction.Rollback();
							throw ExceptionUtils.PreserveStackTrace(e);
						}

						if (ListUtils.NoContent(requestLocators))
						{
							return false;
						}

						foreach (Locator requestLocator in requestLocators)
						{
							// this generally does not happen however sometimes while stopping and adding at the same
							// time then the list could have the exact same request locator added twice so check here
							if (PendingRequests.FindItemByRequestLocator(requestLocator) == null)
							{
								PendingRequests.Add(new PendingRequest(requestLocator, false));
							}
						}
						return true;
					}
				}
			}
		}

		private void StopClientChannels()
		{
			lock (ClientChannelsLock)
			{
				foreach (ActionClientChannel channel in ClientChannels)
				{
					// Each channel is told to stop, and the list is cleared straight away. A
					// channel that finishes afterwards calls ChannelFinished for a locator that is
					// no longer in the list.
					channel.Stop();
					LogManager.DebugAddFormat("The action client channel for the action request locator \"{0}\" will stop.", channel.RequestLocator);
				}

				// Only channels are cleared here. Pending requests stay in their list.
				ClientChannels.Clear();
			}
		}

		private void ProcessingThreadHandler()
		{
			try
			{
				LogManager.Add("The action client manager was started.", false);
				AddFromStorehouseChrono.Start();
				while (true)
				{
					try
					{
						Boolean isMaintenance;
						lock (ChannelContextLock)
						{
							isMaintenance = ChannelContext.ActionClientHost.CheckMaintenance();
						}

						if (isMaintenance == false)
						{
							// the chrono must be tested outside of the synchronization lock so that
							// the network driver is not locked and all responses are processed first
							if (AddFromStorehouseChrono.PassedSeconds(ClientStorehouseLoadTimespan))
							{
								// Clearing the wait forces a new random delay to be drawn before
								// the next load.
								ClientStorehouseLoadTimespan = 0.0;
								// load new action requests from the client storehouse periodically if present
								AddFromStorehouse();
							}

							// start any new channels upto the maximum number allowed in parallel
							CreateChannels();
						}
					}
					catch (Exception e)
					{
						// Abort exceptions go to the outer handler so the thread ends. Any other
						// failure is only logged, so one bad pass does not stop the manager.
						if (ExceptionUtils.IsAbort(e))
						{
							// abort exceptions get handled in the parent
							// try-catch in case the thread does not end
							throw ExceptionUtils.PreserveStackTrace(e);
						}

						LogManager.Add(e);
					}

					// check to see if the main thread wants us to stop
					if (StopProcessingThread == true)
					{
						// The abort exception ends the while loop and is handled by the outer
						// catch as a normal stop; the finally block then stops every open channel.
						throw new AbortLongOperationException();
					}

					// let the computer work between loop iterations
					TimeUtils.SleepMilliseconds(ProcessingSleep);
				}
			}
			catch (Exception e)
			{
				// Critical exceptions are rethrown; the finally block still stops the channels
				// before the thread ends.
				if (ExceptionUtils.IsCritical(e))
				{
					throw ExceptionUtils.PreserveStackTrace(e);
				}
				else
				if (ExceptionUtils.IsAbort(e))
				{
					LogManager.Add("The action client manager has been aborted.", false);
				}
				else
				{
					LogManager.Add("The action client manager has failed processing.", e, LogRecordModes.None, true);
				}
			}
			finally
			{
				StopClientChannels();
			}
		}
		
		private void StartProcessingThread()
		{
			ProcessingThread = new Thread(ProcessingThreadHandler);
			// A foreground thread keeps the process alive until this loop has ended and the
			// channels have been stopped.
			ProcessingThread.IsBackground = false; // background threads are abruptly terminated with a critical exception triggering the system to stop
			ProcessingThread.Start();
		}

		private void Start()
		{
			StartProcessingThread();
		}

		/// <summary>Adds a new action request to the list of action requests the <see cref="ActionClientManager">action client manager</see> will process.</summary>
		/// <param name="requestLocator">Locator for the action request.</param>
		/// <param name="ignoreScheduler">True to start the action immediately and ignore the limits imposed by the scheduler, false to schedule it for processing.</param>
		/// <exception cref="ArgumentNullException"><paramref name="requestLocator"/> is <b>null</b>.</exception>
		public void Add(Locator requestLocator, Boolean ignoreScheduler)
		{
			ValidationUtils.ObjectHasContent(requestLocator, "requestLocator");   // check input

			lock (PendingRequestsLock)
			{
				// this generally does not happen however sometimes while stopping and adding at the same
				// time then the list could have the exact same request locator added twice so check here
				if (PendingRequests.FindItemByRequestLocator(requestLocator) == null)
				{
					PendingRequests.Add(new PendingRequest(requestLocator, ignoreScheduler));
				}
			}
		}

		/// <summary>Adds a list of new action requests to the list of action requests the <see cref="ActionClientManager">action client manager</see> will process.</summary>
		/// <param name="requestLocators">List of locators for the action requests.</param>
		/// <param name="ignoreScheduler">True to start the action immediately and ignore the limits imposed by the scheduler, false to schedule it for processing.</param>
		/// <exception cref="ArgumentException"><paramref name="requestLocators"/> has no content.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="requestLocators"/> is <b>null</b>.</exception>
		public void Add(Locators requestLocators, Boolean ignoreScheduler)
		{
			ValidationUtils.ObjectHasContent(requestLocators, "requestLocators"); // check input

			lock (PendingRequestsLock)
			{
				// this generally does not happen however sometimes while stopping and adding at the same
				// time then the list could have the exact same request locator added twice so check here
				foreach (Locator requestLocator in requestLocators)
				{
					// Duplicates are checked one by one, including duplicates inside the given
					// list, so only the first entry for each locator is kept.
					if (PendingRequests.FindItemByRequestLocator(requestLocator) == null)
					{
						PendingRequests.Add(new PendingRequest(requestLocator, ignoreScheduler));
					}
				}
			}
		}

		/// <summary>Stops the <see cref="ActionClientManager">action client manager</see> after the next long operation which would normally be after the next packet is received within a few seconds.</summary>
		/// <remarks>This call returns immediately after requesting the manager to stop.</remarks>
		public void Stop()
		{
			// This only sets the flag. The processing thread sees it at the end of its current
			// pass, at most about ProcessingSleep milliseconds plus the time that pass takes.
			StopProcessingThread = true;
		}

		/// <summary>Stops a list of outgoing action requests by their request locators.</summary>
		/// <param name="requestLocators">Locators for the outgoing action requests.</param>
		public void StopRequests(Locators requestLocators)
		{
			// A null or empty list does nothing, unlike Add, which checks its input.
			if (ListUtils.NoContent(requestLocators))
			{
				return;
			}

			lock (ClientChannelsLock)
			{
				foreach (Locator requestLocator in requestLocators)
				{
					// A locator with no open channel gives null here and is skipped. A request
					// that is only pending is not stopped.
					ActionClientChannel channel = ClientChannels[requestLocator];
					if (channel != null)
					{
						// The channel is not removed from the list here; it stays until it calls
						// ChannelFinished.
						channel.Stop();
					}
				}
			}
		}
	}
}

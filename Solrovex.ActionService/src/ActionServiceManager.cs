using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Solrovex.ActionProcessor;
using Solrovex.CoreDocuments;
using Solrovex.Cloning;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;
using Solrovex.Networking;
using Solrovex.PeerDocuments;
using Solrovex.Pnrp;
using Solrovex.Storehouse;
using Solrovex.Serialization;

namespace Solrovex.ActionService
{
  /// <summary>
  /// An instance of this object has a dedicated execution thread that opens a
  /// set of action services and waits for inbound connections from requestors.
  /// At startup the method <c>Start()</c> invoked by the constructor
  /// starts a dedicated worker thread (using the method <c>ProcessingThreadHandler</c>)
  /// and immediately returns afterwards. Due to this various validation
  /// exceptions -other than errors in the constructor's arguments- are deferred
  /// and need to be monitored in the log file.
  /// </summary>
  public class ActionServiceManager : IActionServiceManager, IUnclonable, IUnserializable
  {
    /// <summary>
    /// Read and written only through StopProcessingThread, so that the flag set by Stop() on a
    /// caller's thread is seen by the processing thread.
    /// </summary>
    private bool _StopProcessingThread;
    private readonly object StopProcessingThreadLock = new object();

    // This is our main processing lock.
    private readonly object MainLock = new object();

    /// <summary>
    /// This field is null until the processing thread is actually about to start.
    /// </summary>
    private ActionServiceManagerContext ServiceManagerContext;

    /// <summary>
    /// Filled by StartListenersAndUpns and cleared by StopServiceListeners; the listeners share
    /// this same instance, so clearing it affects them too.
    /// </summary>
    private ActionServiceVaults ActionServiceVaults = new ActionServiceVaults();

    private PeerRegistrations PeerRegistrations = new PeerRegistrations();

    private PortForwarder PortForwarder = new PortForwarder();
    /// <summary>
    /// Stopped but never set to null, so each restart of the filler registrations first stops the
    /// previous one.
    /// </summary>
    private PeerRegistration FillerUpnClassifiers;
    private ActionServiceListeners ServiceListeners = new ActionServiceListeners();

    /// <summary>
    /// Number of vaults read from the storehouse; AreAllRegisteredAndListening expects at least
    /// this many peer registrations.
    /// </summary>
    private int VaultCount = 0;

    private const int ForwardPortsAttemptCountMax = 10;
    /// <summary>
    /// Seconds before the first retry; each later retry waits two seconds longer.
    /// </summary>
    private const int ForwardPortsSleepInitialTimespan = 10;

    /// <summary>
    /// Milliseconds between checks of the stop flag while idle, so a stop request is noticed within
    /// about this long.
    /// </summary>
    private const int WaitStopRequestTimespan = 10;

    private Thread ProcessingThread = null;

    protected ActionServiceManager() { }

    /// <summary>
    /// You need only one instance of this class in the application.
    /// This constructor starts the processing thread, which opens the listeners
    /// of the action services, starts the peer registrations and sets up the
    /// port forwardings when these are enabled in the configuration.
    /// </summary>
    public ActionServiceManager(
      IStorehouseProvider storehouseProvider,
      Strings actionServiceTypeNames,
      ActionProcessorConfiguration processorConfiguration,
      IActionServiceHost actionServiceHost,
      IActionClientManager actionClientManager)
    {
      // We don't want later changes to these input arguments to impact us
      // in any way, so we will make our own deep copies of these inputs:
      ServiceListenersStorehouseConfiguration serviceListenersStorehouseConfiguration =
        ActionProcessorUtils.LoadStorehouseConfiguration(storehouseProvider);
      ActionServiceManagerContext context =
        new ActionServiceManagerContext(
          storehouseProvider,
          processorConfiguration,
          serviceListenersStorehouseConfiguration.ActionServiceListeners,
          actionServiceTypeNames,
          actionServiceHost,
          actionClientManager);
      // Everything after this works on the deep copy, so later changes to the caller's objects do
      // not reach the manager; the members marked [Unclonable] in the context are not copied this
      // way.
      ServiceManagerContext = Cloner.Deep(context);
      // Returns at once; failures on the processing thread are only logged and never reach the
      // caller.
      Start();
    }

    private bool StopProcessingThread 
    { 
      get { lock (StopProcessingThreadLock) { return _StopProcessingThread; } } 
      set { lock (StopProcessingThreadLock) { _StopProcessingThread = value; } }
    }

    public bool PeerIsOnline { get { return ServiceManagerContext.ProcessorConfiguration.PeerIsOnline; } }
    public bool UseUpnResolvers { get { return ServiceManagerContext.ProcessorConfiguration.UseUpnResolvers; } }
    public bool ForwardPorts { get { return ServiceManagerContext.ProcessorConfiguration.ForwardPorts; } }

    private void StartFillerUpnClassifierRegistrations()
    {
      if (FillerUpnClassifiers != null) { FillerUpnClassifiers.Stop(); }
      // With no peer registrations nothing is padded, and any earlier filler registration stays
      // stopped.
      if ((UseUpnResolvers == false) || (PeerRegistrations.Count <= 0)) { return; }

      FillerUpnClassifiersConfiguration fillerUpnClassifierRegistrations = ServiceManagerContext.ProcessorConfiguration.ActionService.FillerUpnClassifiers;
      fillerUpnClassifierRegistrations.FillClassifiersList();
      // Fills the classifier list up to the configured count, minus one per vault registration;
      // with 12 classifiers and 3 registrations, 9 filler entries are registered. checked makes an
      // out-of-range result throw instead of wrapping.
      int classifiersCount = checked(fillerUpnClassifierRegistrations.ClassifiersCount - PeerRegistrations.Count);
      FillerUpnClassifiers = new ClassifiersPeerRegistration(Locator.Dummy, true, classifiersCount, fillerUpnClassifierRegistrations.Classifiers);
      FillerUpnClassifiers.Start();
    }

    /// <summary>
    /// Starts peer registrations for all actions service vaults: each service
    /// processing identity will have a separate peer registration.
    /// </summary>
    private void StartPeerRegistrations()
    {
      lock (MainLock)
      {
        foreach (ActionServiceVault actionServiceVault in ActionServiceVaults)
        {
          // A registration already held for the same vault is stopped before its replacement is
          // added.
          PeerRegistration peerRegistration = PeerRegistrations[actionServiceVault.Vault.InstanceLocator];
          if (peerRegistration != null) { peerRegistration.Stop(); }
          peerRegistration = new VaultPeerRegistration(actionServiceVault.Vault);
          peerRegistration.Start();
          PeerRegistrations.Add(peerRegistration);
        }
        // Runs last, because the filler count depends on how many vault registrations now exist.
        StartFillerUpnClassifierRegistrations();
      }
    }

    /// <summary>
    /// Stops the peer registrations.
    /// </summary>
    private void StopPeerRegistrations()
    {
      Exception exceptionToPreserve = null;

      try
      {
        lock (MainLock)
        {
          if (PeerRegistrations != null)
          {
            foreach (PeerRegistration peerRegistration in PeerRegistrations)
            {
              // Each stop is isolated, so one failing registration does not keep the rest from
              // stopping.
              try { peerRegistration.Stop(); }
              catch (Exception exception)
              {
                // Critical exceptions are rethrown at once and leave the remaining registrations
                // running.
                if (ExceptionUtils.IsCritical(exception))
                { throw ExceptionUtils.PreserveStackTrace(exception); }

                // An abort is held back and rethrown once all registrations are stopped; if
                // several occur, only the last is kept.
                if (ExceptionUtils.IsAbort(exception))
                { exceptionToPreserve = ExceptionUtils.PreserveStackTrace(exception); }

                LogManager.Add(exception);
              }
            }
            // Clearing here lets the next start begin from an empty set.
            PeerRegistrations.Clear();
          }
          if (FillerUpnClassifiers != null) { FillerUpnClassifiers.Stop(); }
        }
      }
      finally
      {
        // Rethrows a held abort after the lock is released, so cleanup in the caller still runs.
        if (exceptionToPreserve != null)
        { throw ExceptionUtils.PreserveStackTrace(exceptionToPreserve); }
      }
    }

    /// <summary>
    /// Attempts to start forwarding the action service listeners's ports.
    /// </summary>
    private void StartPortForwardings()
    {
      int attemptCount = ForwardPortsAttemptCountMax;
      HashSet<int> successfulAddedPorts = new HashSet<int>();

      bool sleepNeeded = true;
      bool ruleAdditionFailed = false;

      // Tries at most ForwardPortsAttemptCountMax times; setting attemptCount to 0 ends the loop
      // after full success.
      while (ForwardPorts && (attemptCount > 0))
      {
        ruleAdditionFailed = false;
        try
        {
          // Start the Port Forwarding Helper Service
          if (!PortForwarder.HasDiscoveredService)
          { PortForwarder.DiscoverService(); }

          // Service discovery succeeded, so a later failure in this pass does not count as
          // unreachable.
          sleepNeeded = false;

          foreach (ActionServiceListener serviceListener in ServiceListeners)
          {
            ushort processingPort = serviceListener.ProcessingPort;
            // Ports the forwarder refuses are only logged and never retried; they do not count as
            // failed rules.
            if (PortForwarder.MayForward(processingPort) == false)
            {
              LogManager.Add(string.Format(
                "A forwarding rule for the port {0} must be manually added in your router. "
                + "Some ports may be critical to the underlying infrastructure, so check with "
                + "someone who knows if this should be done.", processingPort),
                null, LogRecordModes.Warning, false);
              continue;
            }
            // Ports already forwarded in an earlier attempt are skipped, so a retry only handles
            // the ports that failed.
            if (!successfulAddedPorts.Contains(processingPort))
            {
              try
              {
                PortForwarder.AddRule(null, processingPort, ProtocolType.Tcp);
                successfulAddedPorts.Add(processingPort);
                LogManager.Add(string.Format(
                  "A forwarding rule for the port {0} was added.", processingPort));
              }
              catch (Exception exception)
              {
                // A failed rule is logged and the other ports are still tried; only an abort ends
                // the loop.
                if (ExceptionUtils.IsAbort(exception))
                { throw ExceptionUtils.PreserveStackTrace(exception); }

                ruleAdditionFailed = true;
                LogManager.Add(string.Format(
                  "Failed to add a forwarding rule for the port {0}.", processingPort), exception,
                  LogRecordModes.Warning, false);
              }

              // Checks the stop flag after each rule, so a stop during a long run of additions
              // takes effect quickly.
              if (StopProcessingThread) { throw new AbortLongOperationException(); }
            }
          }

          // Reached only when every allowed port now has a rule.
          if (!ruleAdditionFailed) { attemptCount = 0; }
        }
        catch (Exception exception)
        {
          if (ExceptionUtils.IsAbort(exception))
          { throw ExceptionUtils.PreserveStackTrace(exception); }

          // Reaching here means discovery or enumeration threw; the attempt counts and is retried
          // after a pause.
          sleepNeeded = true;
          // If exception is <see cref="PortForwardingServiceUnreachableException"/>
          LogManager.Add(PortForwarder.NoServiceMessage, exception, LogRecordModes.Warning, false);
        }

        if (StopProcessingThread) { throw new AbortLongOperationException(); }

        if (sleepNeeded || ruleAdditionFailed)
        {
          attemptCount--;

          if (attemptCount > 0)
          {
            // The wait grows with each attempt: 12 s after the first failure, 14 s after the
            // second, up to 28 s before the last attempt. It returns early once a stop is
            // requested.
            TimeUtils.SleepSeconds(
              ForwardPortsSleepInitialTimespan + (2 * (ForwardPortsAttemptCountMax - attemptCount)),
              () => StopProcessingThread);
            if (StopProcessingThread) { throw new AbortLongOperationException(); }
          }
          else
          {
            // Logged once, when the counter reaches zero; the loop then ends.
            LogManager.Add(
              "No more attempts will be made to add port forwarding rules. "
              + "You have to either restart the application to automatically retry, "
              + "or you have to manually add (in your router's configuration) "
              + "forwarding rules for the processing ports of your vaults.",
              null, LogRecordModes.Error, false);
          }
        }
      }
    }

    /// <summary>
    /// Stops port forwardings for all listeners. The port forwardings may have been
    /// established elsewhere for other purposes; therefore stopping them is a matter
    /// of judgement.
    /// </summary>
    private void StopPortForwardings()
    {
      Exception exceptionToPreserve = null;

      try
      {
        foreach (ActionServiceListener serviceListener in ServiceListeners)
        {
          ushort processingPort = serviceListener.ProcessingPort;
          // Only ports that may be forwarded are removed, matching the ones the add step could
          // have touched.
          if (PortForwarder.MayForward(processingPort))
          {
            try
            {
              // Removes the rule whether or not this run added it.
              PortForwarder.RemoveRule(processingPort, ProtocolType.Tcp);
              LogManager.Add(string.Format(
                "A forwarding rule for the port {0} was removed.", processingPort));
            }
            catch (Exception exception)
            {
              // Critical exceptions escape at once, leaving the later ports' rules in place.
              if (ExceptionUtils.IsCritical(exception))
              { throw ExceptionUtils.PreserveStackTrace(exception); }

              // An abort is held back and rethrown after every port has been handled.
              if (ExceptionUtils.IsAbort(exception))
              { exceptionToPreserve = ExceptionUtils.PreserveStackTrace(exception); }

              LogManager.Add(string.Format(
                "Failed to remove a forwarding rule for the port {0}.", processingPort), exception,
                LogRecordModes.Error, false);
            }
          }
        }
      }
      finally
      {
        if (exceptionToPreserve != null)
        { throw ExceptionUtils.PreserveStackTrace(exceptionToPreserve); }
      }
    }

    private void AddServiceListener(
      ActionServiceListenerConfigurations actionServiceListenerConfigurations,
      ProcessRequestMethodInfos processRequestMethodInfos,
      ushort processingPort)
    {
      // A quick check to avoid further processing later.
      ValidationUtils.ListHasContent(actionServiceListenerConfigurations, "actionServiceListenerConfigurations");
      ValidationUtils.ListHasContent(processRequestMethodInfos, "processRequestMethodInfos");
      // Port 0 is rejected; the valid range is 1 to 65535.
      ValidationUtils.Integer(processingPort, 1, ushort.MaxValue, "ProcessingPort");

      lock (MainLock)
      {
        ActionServiceListener serviceListener = ServiceListeners[processingPort];
        // A port already in use by a listener is skipped, so vaults that share a configured port
        // get a single listener.
        if (serviceListener != null) { return; }

        ActionServiceListenerConfiguration actionServiceListenerConfiguration = actionServiceListenerConfigurations[processingPort];
        if (actionServiceListenerConfiguration == null)
        {
          // A vault port that has no configuration of its own borrows the most recent
          // configuration, with its port replaced.
          actionServiceListenerConfiguration = ActionServiceListenerConfiguration.CreateWithPort(
            actionServiceListenerConfigurations.GetMostRecent(), processingPort);
        }

        serviceListener = new ActionServiceListener(new ActionServiceListenerContext(
          ServiceManagerContext.StorehouseProvider,
          ServiceManagerContext.ProcessorConfiguration,
          actionServiceListenerConfiguration,
          ActionServiceVaults,
          processRequestMethodInfos,
          ServiceManagerContext.ActionServiceHost,
          ServiceManagerContext.ActionClientManager));

        // Added under MainLock, so StopRequests and the state check never see a half-built
        // collection.
        ServiceListeners.Add(serviceListener);
        LogManager.Add(string.Format(
          "An action service listener was added for the port {0}.", serviceListener.ProcessingPort));
      }
    }
    // actionServiceListenerConfigurations are the action services configured for this action service manager.
    // actionServiceVaults are the vaults whose processing ports also get a listener.
    private void StartServiceListeners(
      Strings vaultActionServiceTypeNames,
      ActionServiceListenerConfigurations actionServiceListenerConfigurations,
      ActionServiceVaults actionServiceVaults)
    {
      // A quick check to avoid further processing later.
      ValidationUtils.ObjectHasContent(vaultActionServiceTypeNames, "vaultActionServiceTypeNames");
      ValidationUtils.ObjectHasContent(actionServiceListenerConfigurations, "actionServiceListenerConfigurations");

      ProcessRequestMethodInfos processRequestMethodInfos = new ProcessRequestMethodInfos();
      // The manager's own service type names are always registered; the flag is false here and
      // true for the vault type names.
      processRequestMethodInfos.Add(ServiceManagerContext.ActionServiceTypeNames, false);
      if (vaultActionServiceTypeNames.Count > 0)
      {
        processRequestMethodInfos.Add(vaultActionServiceTypeNames, true);
      }

      // Configured ports get their listeners first; vault ports are added afterwards and any that
      // overlap are skipped by AddServiceListener.
      foreach (ActionServiceListenerConfiguration actionServiceListenerConfiguration in actionServiceListenerConfigurations)
      {
        AddServiceListener(actionServiceListenerConfigurations,
          processRequestMethodInfos, actionServiceListenerConfiguration.ProcessingPort);
      }

      foreach (ActionServiceVault actionServiceVault in actionServiceVaults)
      {
        AddServiceListener(actionServiceListenerConfigurations,
          processRequestMethodInfos, actionServiceVault.Vault.ProcessingIdentity.ProcessingPort);
      }
    }
    
    /// <summary>
    /// Stops all listener threads, and then removes all ActionServiceListeners from this object internal collection.
    /// </summary>
    private void StopServiceListeners()
    {
      lock (MainLock)
      {
        foreach (ActionServiceListener serviceListener in ServiceListeners)
        {
          // Stop signals each listener, and the log line says "will stop", so a listener may still
          // be finishing when this loop moves on.
          serviceListener.Stop();
          LogManager.Add(string.Format(
            "The action service listener for the port {0} will stop.", serviceListener.ProcessingPort));
        }
        ServiceListeners.Clear();
        // Also clears the vault set, so a later StartListenersAndUpns does not add the same vaults
        // twice.
        ActionServiceVaults.Clear();
      }
    }

    private void StartListenersAndUpns()
    {
      lock (MainLock)
      {
        Strings vaultActionServiceTypeNames = new Strings();

        IStorehouseTransaction storehouseTransaction = ServiceManagerContext.StorehouseProvider.CreateTransaction();
        try
        {
          IDeserializer speckleDeserializer;
          IKernelObservableList vaults =
            storehouseTransaction.CollectSheafs(
              PortableTypes.FindAllDerived(typeof(Vault)),
              null,
              "ProcessingIdentityContainers",
              null,
              SheafLocks.None,
              null,
              out speckleDeserializer);
          // Set before the loop, so a vault that fails part way still counts toward the expected
          // registrations.
          VaultCount = vaults.Count;
          foreach (Vault vault in vaults)
          {
            try
            {
              vaultActionServiceTypeNames.Add(vault.Appendix.ActionServiceTypeNames);
              ActionServiceVault actionServiceVault = new ActionServiceVault(vault);
              ActionServiceVaults.Add(actionServiceVault);
            }
            catch (Exception exception)
            {
              // One bad vault fails the whole load; the outer catch rolls back the transaction and
              // rethrows.
              throw new ValidationException(string.Format(
                "The action service manager has failed " +
                "to process the vault with the locator \"{0}\".",
                vault.InstanceLocator), ExceptionUtils.PreserveStackTrace(exception));
            }
          }
          // The transaction is only read here; committing ends it before the listeners are
          // started.
          storehouseTransaction.Commit();
        }
        catch (Exception exception)
        {
          storehouseTransaction.Rollback();
          throw ExceptionUtils.PreserveStackTrace(exception);
        }

        // Runs before the UPNs are generated and before any listener opens, so a mismatch on a
        // shared port stops startup early.
        ActionServiceUtils.VerifySameUpnAlgorithmsPerPort(ActionServiceVaults);

        ActionServiceVaults.GenerateUpns();
        StartServiceListeners(
          vaultActionServiceTypeNames,
          ServiceManagerContext.ActionServices,
          ActionServiceVaults);
        if (UseUpnResolvers)
        { StartPeerRegistrations(); }
      }
    }

    /// <summary>
    /// The main processing thread method to start the various listeners and
    /// to set up port forwarding. It then waits for a stop request and finally
    /// releases the port forwardings, the peer registrations and the listeners.
    /// </summary>
    private void ProcessingThreadHandler()
    {
      try
      { // Only one action service manager processes at a time.
        // RunningLock is static, so a second manager waits here until the first one's thread has
        // fully shut down.
        lock (RunningLock)
        {
          try
          {
            StartListenersAndUpns();

            // Ports that could not be forwarded remain unreachable for other peers
            // until a forwarding rule is added manually.
            StartPortForwardings();

            // Wait for the stop request.
            do { TimeUtils.SleepMilliseconds(WaitStopRequestTimespan); }
            while (StopProcessingThread == false);
            // Turns a normal stop into the abort path, so the catch below logs it as an abort and
            // not as a failure.
            throw new AbortLongOperationException();
          }
          finally
          {
            // Shutdown runs in reverse order of startup: forwardings, then registrations, then
            // listeners.
            StopPortForwardings();
            StopPeerRegistrations();
            StopServiceListeners();
          }
        }
      }
      catch (Exception exception)
      {
        // Critical exceptions are rethrown and end the thread; all others are only logged.
        if (ExceptionUtils.IsCritical(exception)) { throw ExceptionUtils.PreserveStackTrace(exception); }
        if (ExceptionUtils.IsAbort(exception))
        { LogManager.Add("The action service manager has been aborted."); }
        else
        {
          LogManager.Add(
            "The action service manager has failed processing.",
            exception, LogRecordModes.Error, true);
        }
      }
    }

    private static readonly object RunningLock = new object();

    private void Start()
    {
      ProcessingThread = new Thread(new ThreadStart(ProcessingThreadHandler));
      // A foreground thread keeps the process alive until the thread ends after Stop().
      ProcessingThread.IsBackground = false;
      ProcessingThread.Start();
    }

    /// <summary>
    /// Checks whether all pieces of the service have been started.
    /// This is useful for potential test automation.
    /// </summary>
    public ActionServiceManagerStates AreAllRegisteredAndListening()
    {
      bool lockTaken = false;
      try
      {
        // Does not wait: while startup or shutdown holds MainLock, the caller gets Busy instead of
        // blocking.
        Monitor.TryEnter(MainLock, ref lockTaken);
        if (lockTaken == false) { return ActionServiceManagerStates.Busy; }

        if (UseUpnResolvers)
        {
          // Fewer registrations than vaults loaded means registration has not finished.
          if (PeerRegistrations.Count < VaultCount) { return ActionServiceManagerStates.Starting; }

          foreach (PeerRegistration peerRegistration in PeerRegistrations)
          {
            if (!peerRegistration.AreAllRegistered())
            { return ActionServiceManagerStates.Starting; }
          }
        }

        // Only the configured listener count is compared; listeners added for vault ports are not
        // counted here.
        if (ServiceListeners.Count < ServiceManagerContext.ActionServices.Count)
        { return ActionServiceManagerStates.Starting; }

        return (ServiceListeners.AreAllListening()) ? ActionServiceManagerStates.Working : ActionServiceManagerStates.Starting;
      }
      finally
      {
        if (lockTaken) { Monitor.Exit(MainLock); }
      }
    }

    /// <summary>
    /// Sets a flag to notify this object's processing thread to stop. Normally,
    /// the state of this object caused by this call can be monitored via another
    /// independent thread accessing method <code>AreAllRegisteredAndListening()</code>.
    /// </summary>
    public void Stop()
    {
      // Only sets the flag; it returns before shutdown is complete.
      StopProcessingThread = true;
    }

    /// <summary>
    /// Passes a stop request for the given request locators to all
    /// ActionServiceListeners, so that the matching running requests can exit
    /// freely instead of being aborted abruptly.
    /// </summary>
    /// <param name="requestLocators">
    /// A list of locators of the requests that are requested to be stopped.
    /// </param>
    public void StopRequests(Locators requestLocators)
    {
      // Blocks while startup holds MainLock, so requests can only be stopped before or after the
      // listeners are being built.
      lock (MainLock)
      {
        foreach (ActionServiceListener serviceListener in ServiceListeners)
        {
          serviceListener.StopRequests(requestLocators);
        }
      }
    }
  }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Solrovex.ActionProcessor;
using Solrovex.Cloning;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Networking;
using Solrovex.Serialization;
using Solrovex.Storehouse;


namespace Solrovex.ActionService
  {
  public class ActionServiceListener
    {
    protected ActionServiceListener()
      {
      // NO default constructor, so that any objects derived from this class will need to provide their own
      }

    public ActionServiceListener(ActionServiceListenerContext listenerContext)
      {
      // A deep copy, so later changes to the caller's context do not reach the running listener
      // and its workers.
      this.ListenerContext = Cloner.Deep<ActionServiceListenerContext>(listenerContext);

      // Starting here means the listener thread runs as soon as construction returns; IsListening
      // turns true only once binding and listening succeed.
      this.Start();
      }


    //

    public const int BindServiceSocketRetrySleep = 10; // seconds

    private int ProcessorCoresCount = SystemUtils.GetProcessorCoresCount();

    /// <summary>
    /// Shared by all listeners, so worker ids are unique across the process; the first id given out
    /// is 1.
    /// </summary>
    private static long LastListenerWorkerInstanceId;
    private readonly object ListenerWorkersLock = new object();
    private ActionServiceListenerWorkers ListenerWorkers = new ActionServiceListenerWorkers();

    private ActionServiceListenerContext ListenerContext;

    private readonly Object StopProcessingThreadLock = new Object();
    private Boolean _StopProcessingThread;
    private Boolean StopProcessingThread
      {
      get { lock(this.StopProcessingThreadLock) return this._StopProcessingThread; }
      set { lock(this.StopProcessingThreadLock) this._StopProcessingThread = value; }
      }

    private readonly Object RequestsBeingProcessedLock = new Object();
    private Int32 _RequestsBeingProcessed;
    private Int32 RequestsBeingProcessed
      {
      get { lock(this.RequestsBeingProcessedLock) return this._RequestsBeingProcessed; }
      set { lock(this.RequestsBeingProcessedLock) this._RequestsBeingProcessed = value; }
      }

    private Thread ProcessingThread;

    public UInt16 ProcessingPort => this.ListenerContext.Configuration.ProcessingPort;
    
    private readonly Object IsListeningLock = new Object();
    private Boolean _IsListening;
    public Boolean IsListening
      {
      get { lock(this.IsListeningLock) return this._IsListening; }
      protected set { lock(this.IsListeningLock) this._IsListening = value; }
      }


    //


    private static Int64 CreateListenerWorkerInstanceId()
      {
      return Interlocked.Increment(ref ActionServiceListener.LastListenerWorkerInstanceId);
      }

    private void ListenerWorkerFinished(Int64 instanceId)
      {
      // Ids come from an increment starting at zero, so every valid id is positive.
      ValidationUtils.Integer(instanceId, 0, Int64.MaxValue, "instanceId");


      lock(ListenerWorkersLock)
        ListenerWorkers.Remove(instanceId);
      }


    private void BindServiceSocket(Socket serviceSocket, IPEndPoint localEndpoint)
      {
      ValidationUtils.ObjectHasContent(serviceSocket, "serviceSocket");
      ValidationUtils.ObjectHasContent(localEndpoint, "localEndpoint");


      // if the port is already being used by another process/thread or remains blocking for just closed socket, we may need to retry a couple times
      while(true)
        {
        try
          {
          serviceSocket.Bind(localEndpoint);

          LogManager.Add("The action service listener has bound its service socket for the port " + this.ProcessingPort + ".");
          
          break;
          }

        // There was a problem binding the socket, so lets respond and then try again
        catch(SocketException exception)
          {
          // Aborts are rethrown rather than retried, so a stop is not swallowed by the bind retry
          // loop.
          if(exception.IsAbort()) throw exception.PreserveStackTrace();

          LogManager.Add("The action service listener has failed to bind its service socket for the port " + this.ProcessingPort + ". "+
                         "A retry will be made in " + ActionServiceListener.BindServiceSocketRetrySleep + " seconds. "+
                         "It's possible that this port is being used by another application, so close that application if you know which it is (use a TCP viewer to find it), or restart your computer.", exception, LogRecordModes.TakeExceptionMessage);

          // The sleep also watches the stop flag, so a stop during the wait ends the retry early
          // instead of after the full ten seconds.
          TimeUtils.SleepSeconds(ActionServiceListener.BindServiceSocketRetrySleep, () => this.StopProcessingThread);

          // Without this check the loop would try to bind again after a stop request.
          if(this.StopProcessingThread) throw new AbortLongOperationException();
          }
        }
      }


    private void RequestThreadHandler(Object threadContext)
      {
      ValidationUtils.ObjectType<ActionServiceListenerWorker>(threadContext, "threadContext");


      // NOTE: we should get the context from the stack variable in the worker we spun off, not from the ListenerContext object,
      //       because with multi-threaded handlers we cannot just switch out the value of the global one used by a single thread pass to either work or for admin operations

      // PROCESS THE EXCEPTIONS THAT COULD BE THROWN
      try
        {
        // run with the worker we spawned
        ((ActionServiceListenerWorker)threadContext).ProcessRequest();        
        }
      catch(Exception exception)
        {
        // If it's critical, we rethrow it, since the calling thread can't do anything productive.
        // This will end up crashing the app if called from the main thread.
        if(exception.IsCritical()) throw exception.PreserveStackTrace();

        if(exception.IsAbort())
          LogManager.DebugAdd("The request handler of the action service listener has been aborted while processing an action request received on port " + this.ProcessingPort + ".");

        else LogManager.Add("The request handler of the action service listener has failed to process an action request received on port " + this.ProcessingPort + ".", exception);
        }
      finally
        {
        // Balances the increment made in the accept loop; being in finally, a slot is freed even
        // when processing fails or is aborted.
        lock(this.RequestsBeingProcessedLock) this.RequestsBeingProcessed--;
        
        LogManager.DebugAddFormat("The action service listener has finished processing an action request received on port {0}.", this.ProcessingPort);
        }
      }


    private void ProcessRequests()
      {
      Socket serviceSocket = null;
      try
        {
        Int32 communicationTimeoutPerMessage = NetworkingUtils.GetCommunicationTimeoutPerData(this.ListenerContext.ProcessorConfiguration.CommunicationTimeoutPerBlob, 1);

        // An IPv6 socket with IPv6Only off accepts IPv4 clients too, as IPv4-mapped addresses.
        serviceSocket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);

        // dual stack for IPv4 + IPv6 (platforms without the protection level option, like Mono, reject it and listen without it)
        try { serviceSocket.SetIPProtectionLevel(IPProtectionLevel.Unrestricted); }
        catch(SocketException exception) when(exception.SocketErrorCode == SocketError.ProtocolOption) { }
        // this is the equivalent of IPv6Only == False
        serviceSocket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);

        // setup immediately, so that handshake and just started worker threads can use the right timeouts
        serviceSocket.ReceiveTimeout = serviceSocket.SendTimeout = TimeUtils.SecondsToMilli(communicationTimeoutPerMessage);

        IPEndPoint localEndpoint = new IPEndPoint(IPAddress.IPv6Any, this.ProcessingPort);

        this.BindServiceSocket(serviceSocket, localEndpoint);

        // start listening
        serviceSocket.Listen(this.ListenerContext.ProcessorConfiguration.ActionService.QueuedConnectionsMax);

        // Set only after Listen succeeds, so callers waiting on IsListening know connections can
        // be queued.
        this.IsListening = true; // the calling thread will be waiting, so we can set it here


        // once listening, do not throw start exceptions, just log the errors - the TCP queue will keep piling up in the mean time
        LogManager.Add("An action service listener was started for the port " + this.ProcessingPort + ".");


        // start the accept loop
        while(true)
          {
          Socket workerSocket = null;
          Socket callingWorkerSocket = null;
          try
            {
            // PROCESS THE EXCEPTIONS THAT COULD BE THROWN
            while(serviceSocket.Poll(1000000, SelectMode.SelectRead) == false)
              {
              // check for the stop after the blocking operation times out
              if(this.StopProcessingThread) throw new AbortLongOperationException();
              }

            // Checking the count, accepting and incrementing all happen under one lock, so the
            // request handler's decrement cannot interleave and the cap cannot be overshot.
            lock(this.RequestsBeingProcessedLock)
              {
              // A configured maximum of zero or less falls back to the processor core count, so
              // the cap is never zero unless the core count is.
              Int32 requestsBeingProcessedMax = this.ListenerContext.ProcessorConfiguration.ParallelRequestsMax > 0 ? this.ListenerContext.ProcessorConfiguration.ParallelRequestsMax : this.ProcessorCoresCount;

              if(this.RequestsBeingProcessed < requestsBeingProcessedMax)
                {
                Byte[] firstFrame = TrafficFilter.AcceptRequest(serviceSocket, this.ListenerContext.ProcessorConfiguration.ActionService, out workerSocket);


                Thread thread = new Thread(this.RequestThreadHandler);
                // Foreground as well, so a request in progress keeps the process alive until it
                // finishes.
                thread.IsBackground = false;


                ActionServiceListenerWorker actionServiceListenerWorker = new ActionServiceListenerWorker(ActionServiceListener.CreateListenerWorkerInstanceId(),
                                                                                                          this.ListenerContext, workerSocket, firstFrame,
                                                                                                          this.ListenerWorkerFinished);

                lock(this.ListenerWorkersLock) this.ListenerWorkers.Add(actionServiceListenerWorker);


                thread.Start(actionServiceListenerWorker);


                // Incremented only after the thread has started; if accepting or starting throws,
                // the count stays unchanged and the catch below closes the worker socket.
                this.RequestsBeingProcessed++;
                }

              // too many requests are already being processed
              else
                {
                // first accept the session from the network socket
                callingWorkerSocket = serviceSocket.Accept();

                // then refuse the request
                throw new ValidationException("The action service listener is processing too many requests.");
                }
              }
            }
          catch(Exception exception)
            {
            // PROCESS THE CRITICAL EXCEPTION
            // if it's critical, rethrow it, which stops the server
            if(exception.IsCritical()) throw exception.PreserveStackTrace();

            // Ordinary errors are logged and the loop keeps accepting; only aborts and critical
            // exceptions leave it.
            if(exception.IsAbort() == false)
              LogManager.Add(exception);


            // FREE CONNECTION RESOURCES
            NetworkingUtils.CloseSocket(callingWorkerSocket);
            NetworkingUtils.CloseSocket(workerSocket);


            // if the stop was requested, don't just repeat, but actually logout
            if(exception.IsAbort()) throw exception.PreserveStackTrace();
            }
          }
        }
      finally
        {
        // Runs on every exit from the loop, including bind failure and stop, so IsListening never
        // stays true after the service socket is closed.
        this.IsListening = false; // finally, not critical, because we do this only in case of stop request flow

        NetworkingUtils.CloseSocket(serviceSocket);
        }
      }

    private void StopListenerWorkers()
      {
      lock(ListenerWorkersLock)
        foreach(ActionServiceListenerWorker listenerWorker in ListenerWorkers)
          listenerWorker.Stop();   
      }

    private void ListenerThreadHandler()
      {
      try
        {
        ProcessRequests();
        }
      catch(Exception exception)
        {
        if(exception.IsCritical()) throw exception.PreserveStackTrace();

        if(exception.IsAbort())
          LogManager.Add("The action service listener has aborted processing for the port " + this.ProcessingPort + ".");

        else LogManager.Add("The action service listener has failed processing for the port " + this.ProcessingPort + ".", exception);
        }
      finally
        {
        // Runs however the listener ends, so workers are told to stop even after a failure.
        this.StopListenerWorkers();
        }
      }


    private void Start()
      {
      // A foreground thread, so the process keeps running until the listener ends.
      this.ProcessingThread = new Thread(this.ListenerThreadHandler); this.ProcessingThread.IsBackground = false;
      this.ProcessingThread.Start();
      }

    /// <summary>
    /// Only raises the flag; the accept loop sees it within about a second, and the bind wait sees
    /// it during its sleep.
    /// </summary>
    public void Stop()
      {
      this.StopProcessingThread = true;
      }

    public void StopRequests(Locators requestLocators)
      {
      lock(ListenerWorkersLock)
        foreach(ActionServiceListenerWorker listenerWorker in ListenerWorkers)
          listenerWorker.StopRequests(requestLocators);   
      }
    }
  }

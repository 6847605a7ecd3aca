using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.PeerToPeer;
using Solrovex.Kernel;

namespace Solrovex.Pnrp
{
    /// <summary>
    /// A peer registration.
    /// </summary>
    public abstract class PeerRegistration
    {
        #region Constants

        /// <summary>
        /// The port to register.
        /// </summary>
        public const int RegistrationPort = 0;

        #endregion


        #region Protected properties

        /// <summary>
        /// The classifier registrations.
        /// </summary>
        protected List<PeerNameRegistration> PeerClassifierRegistrations;


        /// <summary>
        /// Indicates whether only debug logs must be used.
        /// </summary>
        protected bool UseOnlyDebugLogs;

        #endregion


        #region Private properties

        /// <summary>
        /// The locator of the parent of this peer registration.
        /// </summary>
        private Locator _ParentLocator;
        
        #endregion


        #region Constructors

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="parentLocator">
        /// The locator of the parent of this peer registration.
        /// </param>
        /// <param name="useOnlyDebugLogs">
        /// Determines whether only debug logs must be used.
        /// </param>
        public PeerRegistration(Locator parentLocator, bool useOnlyDebugLogs)
        {
            // Assigning through the property runs its content check, so a missing locator is
            // rejected during construction.
            ParentLocator = parentLocator;
            UseOnlyDebugLogs = useOnlyDebugLogs;
        }
        
        #endregion
        

        #region Properties
        
        /// <summary>
        /// The locator of the parent of this peer registration.
        /// </summary>
        public Locator ParentLocator
        {
            get
            {
                return _ParentLocator;
            }
            
            protected set
            {
                // The locator is validated on every assignment because it is the key of
                // PeerRegistrations and appears in every log message.
                ValidationUtils.ObjectHasContent(value, "ParentLocator");

                _ParentLocator = value;
            }
        }
        
        #endregion
        
        
        #region Methods
        

        /// <summary>
        /// Starts the peer registration.
        /// </summary>
        public abstract void Start();


        /// <summary>
        /// Tests whether all the classifier registrations are registered.
        /// </summary>
        protected Boolean IsRegistered()
        {
            // PeerClassifierRegistrations stays null until Start runs, so calling this earlier
            // throws; an empty list returns true.
            foreach (PeerNameRegistration peerClassifierRegistration in PeerClassifierRegistrations)
            {
                if (!peerClassifierRegistration.IsRegistered())
                {
                    return false;
                }
            }

            return true;
        }

        
        /// <summary>
        /// Tests whether all the classifier registrations are registered.
        /// </summary>
        public Boolean AreAllRegistered()
        {
            // Same check as IsRegistered, exposed publicly; it also returns true when Start
            // registered nothing.
            foreach (PeerNameRegistration peerClassifierRegistration in PeerClassifierRegistrations)
            {
                if (!peerClassifierRegistration.IsRegistered())
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Stops the peer registration.
        /// </summary>
        public void Stop()
        {
            // If nothing to do, return
            if (PeerClassifierRegistrations == null)
            {
                // Stop can run before Start or from the catch block of Start, so a null list is
                // simply a no-op.
                return;
            }


            // The last exception to rethrow
            Exception lastRethrowableException = null;

            
            try
            {
                // Stop each classifier registration
                foreach (PeerNameRegistration peerClassifierRegistration in PeerClassifierRegistrations)
                {
                    try
                    {
                        // Null entries and registrations that are no longer registered are
                        // skipped, so calling Stop twice does not stop anything twice.
                        if ((peerClassifierRegistration != null) && peerClassifierRegistration.IsRegistered())
                        {
                            // The classifier
                            string classifier = peerClassifierRegistration.PeerName.Classifier;

                            
                            // Stop
                            peerClassifierRegistration.Stop();
                            

                            // Log
                            string message = string.Format("The peer registration for the classifier \"{0}\" of the document with the locator \"{1}\" was stopped."
                                , classifier
                                , ParentLocator
                            );

                            if (UseOnlyDebugLogs)
                            {
                                LogManager.DebugAdd(message);
                            }
                            else
                            {
                                LogManager.Add(message);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Critical exceptions must not be handled
                        if (exception.IsCritical())
                        {
                            // Critical exceptions leave immediately, without stopping the
                            // remaining registrations.
                            throw exception.PreserveStackTrace();
                        }


                        // If it is a rethrowable exception, then remember it
                        if (exception.IsAbort())
                        {
                            // Only the most recent abort exception is kept; earlier ones are
                            // logged but not rethrown.
                            lastRethrowableException = exception;
                        }


                        // Log it
                        LogManager.Add(exception);
                    }
                }
            }
            finally
            {
                // If a rethrowable exception was caught, then rethrow
                if (lastRethrowableException != null)
                {
                    // The rethrow is in finally, so it happens only after every registration has
                    // been attempted.
                    throw lastRethrowableException.PreserveStackTrace();
                }
            }
        }

        #endregion
    }
}

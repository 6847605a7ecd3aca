using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net;
using System.Net.PeerToPeer;
using System.Reflection;
using Solrovex.Kernel;

namespace Solrovex.Pnrp
{
    /// <summary>
    /// A peer registration for the classifiers.
    /// </summary>
    public class ClassifiersPeerRegistration : PeerRegistration
    {
        #region Private properties

        /// <summary>
        /// The number of classifiers to register.
        /// </summary>
        private int ClassifiersCount;

        /// <summary>
        /// The classifiers to register.
        /// </summary>
        private Strings Classifiers;

        #endregion


        #region Constructors

        /// <summary>
        /// Initializes a new instance.
        /// Note: It is up to the programmer to prefix the classifiers with the realm name if it is desired.
        /// </summary>
        /// <param name="parentLocator">
        /// The locator of the owner of this peer registration.
        /// </param>
        /// <param name="useOnlyDebugLogs">
        /// Determines whether only debug logs must be used.
        /// </param>
        /// <param name="classifiersCount">
        /// The number of classifiers of the peer registration to create.
        /// </param>
        /// <param name="classifiers">
        /// The classifiers of the peer registration to create.
        /// </param>
        public ClassifiersPeerRegistration(Locator parentLocator, bool useOnlyDebugLogs
            , int classifiersCount, Strings classifiers) : base(parentLocator, useOnlyDebugLogs)
        {
            // The count is stored separately from the list and caps how many classifiers Start
            // registers, so classifiers beyond it are ignored; a count of zero or less registers
            // none.
            ValidationUtils.ObjectHasContent(classifiers, "classifiers");

            ClassifiersCount = classifiersCount;
            Classifiers = classifiers;
        }

        #endregion
        

        #region Methods

        /// <summary>
        /// Starts the peer registration.
        /// </summary>
        public override void Start()
        {
            // The outer log scope covers the whole start, while each classifier opens its own
            // nested scope below, so a failure is logged at both levels.
            var logManager = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod(), null);

            // Any failure, including one partway through the loop, stops every registration
            // already stored and is rethrown as a ValidationException wrapping the original
            // exception.
            try
            {
                // The peer registrations
                PeerClassifierRegistrations = new List<PeerNameRegistration>();


                // The registered classifiers count
                int registeredClassifiersCount = 0;


                // Register each classifier
                foreach (string classifier in Classifiers)
                {
                    // If we reached the count, break
                    if (registeredClassifiersCount >= ClassifiersCount)
                    {
                        // Only classifiers whose registration started increment the counter, so
                        // the cap counts successful registrations; a failure leaves the loop
                        // through the outer catch instead.
                        break;
                    }


                    // The logged fields
                    var loggedFields = new LogRecordFields();
                    // The same classifier appearing twice in the list is registered twice and
                    // takes two slots of the count.
                    loggedFields.Add(new LogRecordField("UPN classifier", classifier, false, LogRecordFieldPriorities.Middle));


                    // Log
                    var logManager2 = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod(), loggedFields);

                    // The registration is added to the list only after Start succeeds, so Stop in
                    // the outer catch never sees a registration that was not started.
                    try
                    {
                        // The peer registration
                        PeerNameRegistration peerClassifierRegistration = new PeerNameRegistration(
                            // PeerName
                            new PeerName(classifier, PeerNameType.Unsecured)
                            // The port
                            , PeerRegistration.RegistrationPort
                            // The cloud to which to register the classifier
                            , PnrpConsts.Cloud
                        );

                        // The registration can automatically choose an endpoint -- note:  Do not set the EndPoint property when using this option.
                        peerClassifierRegistration.UseAutoEndPointSelection = true;

                        // Start the registration
                        peerClassifierRegistration.Start();

                        // Store the registration
                        PeerClassifierRegistrations.Add(peerClassifierRegistration);

                        // Log
                        string message = string.Format("The peer registration for the classifier \"{0}\" was started."
                            , classifier
                        );

                        // UseOnlyDebugLogs comes from the constructor, so callers can keep routine
                        // start messages out of the normal log.
                        if (UseOnlyDebugLogs)
                        {
                            LogManager.DebugAdd(message);
                        }
                        else
                        {
                            LogManager.Add(message);
                        }



                        // Increment the registered classifiers count
                        registeredClassifiersCount += 1;
                    }
                    finally
                    {
                        LogManager.DebugEndMethod(logManager2, null);
                    }
                }
            }
            catch (Exception exception)
            {
                // Stop the registrations
                Stop();


                // The explanation names no classifier; the failing one is only in the nested debug
                // log and in the inner exception.
                string explanation = string.Format("Failed to start the peer registration for the classifiers.");
                

                throw new ValidationException(explanation, exception);
            }
            finally
            {
                LogManager.DebugEndMethod(logManager, null);
            }
        }

        #endregion
    }
}

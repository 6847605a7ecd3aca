using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net;
using System.Net.PeerToPeer;
using System.Reflection;
using Solrovex.Kernel;
using Solrovex.CoreDocuments;
using Solrovex.PeerDocuments;

namespace Solrovex.Pnrp
{
    /// <summary>
    /// A peer registration for a vault.
    /// </summary>
    public class VaultPeerRegistration : PeerRegistration
    {
        #region Private properties

        /// <summary>
        /// The vault.
        /// </summary>
        private Vault Vault;


        /// <summary>
        /// The UPNs.
        /// </summary>
        private Upns Upns;
        
        #endregion


        #region Constructors

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        /// <param name="vault">
        /// The vault.
        /// </param>
        public VaultPeerRegistration(Vault vault) : base(vault.InstanceLocator, false)
        {
            // The base constructor has already read vault.InstanceLocator, so a null vault fails
            // there with a NullReferenceException before this check is reached.
            ValidationUtils.ObjectHasContent(vault, "vault");

            Vault = vault;
            // The UPNs are generated once, here, and every Start registers that same set; a
            // changed vault needs a new instance.
            Upns = Vault.GenerateUpns();
        }

        #endregion


        #region Methods

        /// <summary>
        /// Starts the peer registration.
        /// </summary>
        public override void Start()
        {
            // Unlike the classifiers registration there is no count cap, so every generated UPN is
            // registered.
            var logManager = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod(), null);

            try
            {
                // The peer registrations
                PeerClassifierRegistrations = new List<PeerNameRegistration>();


                // Register each UPN
                foreach (Upn upn in Upns)
                {
                    // The logged fields
                    var loggedFields = new LogRecordFields();
                    loggedFields.Add(new LogRecordField("UPN", upn, false, LogRecordFieldPriorities.Middle));


                    // Log
                    var logManager2 = LogManager.DebugStartMethod(MethodBase.GetCurrentMethod(), loggedFields);

                    // Only the UPN classifier becomes the peer name, so two UPNs sharing a
                    // classifier produce two registrations of one name.
                    try
                    {
                        // The peer registration
                        PeerNameRegistration peerClassifierRegistration = new PeerNameRegistration(
                            // PeerName
                            new PeerName(upn.Classifier, PeerNameType.Unsecured)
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
                        string message = string.Format("The peer registration for the UPN \"{0}\" (classifier \"{1}\") of the vault with the locator \"{2}\" was started."
                            , upn
                            , upn.Classifier
                            , ParentLocator
                        );

                        // The base constructor is always given false here, so these messages
                        // always go to the normal log.
                        if (UseOnlyDebugLogs)
                        {
                            LogManager.DebugAdd(message);
                        }
                        else
                        {
                            LogManager.Add(message);
                        }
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


                // On any failure, Stop has already been called on the registrations started so far
                // before this wrapped exception is thrown.
                string explanation = string.Format("Failed to start the peer registration for the vault with the locator \"{0}\"."
                    , ParentLocator
                );
                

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

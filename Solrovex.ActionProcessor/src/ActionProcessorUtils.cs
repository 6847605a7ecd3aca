using System;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Storehouse;

namespace Solrovex.ActionProcessor {
    /// <summary>
    /// Contains action-processor utilities, constants, etc.
    /// </summary>
    public static class ActionProcessorUtils {
        /// <summary>
        /// Gets an <see cref="LocalPeerDirections"/> from an <see cref="ActionProcessingStates"/>.
        /// </summary>
        ///
        /// <param name="processingState">
        /// An <see cref="ActionProcessingStates"/> to convert the <see cref="LocalPeerDirections"/> from.
        /// </param>
        ///
        /// <returns>
        /// An <see cref="LocalPeerDirections"/> that can be used to construct an instance of
        /// <see cref="ICoreTransaction"/>.
        /// </returns>
        public static LocalPeerDirections GetLocalPeerDirection(ActionProcessingStates processingState) {
            // Every state before reception maps to Initiator; Received and RecipientImported are
            // the only other directions.
            if (processingState == ActionProcessingStates.Pending) {
                return LocalPeerDirections.Initiator;
            }
            else if (processingState == ActionProcessingStates.Retry) {
                return LocalPeerDirections.Initiator;
            }
            else if (processingState == ActionProcessingStates.Error) {
                return LocalPeerDirections.Initiator;
            }
            else if (processingState == ActionProcessingStates.Sent) {
                return LocalPeerDirections.Initiator;
            }
            else if (processingState == ActionProcessingStates.Received) {
                return LocalPeerDirections.Recipient;
            }
            else if (processingState == ActionProcessingStates.RecipientImported) {
                return LocalPeerDirections.RecipientImported;
            }
            else {
                // Any new state value must be added here, or this throws for it.
                throw ValidationUtils.Unhandled(processingState, nameof(processingState));
            }
        }

        /// <summary>
        /// Determines whether a port is used in <see cref="ActionServiceListenerConfigurations"/>.
        /// </summary>
        ///
        /// <param name="port">
        /// A <see cref="ushort"/> that represents a port to search for.
        /// </param>
        ///
        /// <param name="configurations">
        /// An instance of <see cref="ActionServiceListenerConfigurations"/> to search in.
        /// </param>
        ///
        /// <returns>
        /// A <see cref="Boolean"/> that represents whether the port is used in the provided
        /// <see cref="ActionServiceListenerConfigurations"/>
        /// </returns>
        public static bool IsUsedServiceProcessingPort(ushort port, ActionServiceListenerConfigurations configurations) {
            // Port 0 is rejected.
            ValidationUtils.Integer(port, 1, 65535, nameof(port));
            ValidationUtils.ObjectHasContent(configurations, nameof(configurations));

            // The cast uses the keyed list indexer, which is expected to return null for an unused
            // port.
            return ((KernelKeyedList<int, ActionServiceListenerConfiguration>)configurations)[port] != null;
        }

        /// <summary>
        /// Gets a port number not used by other instances.
        /// </summary>
        ///
        /// <returns>
        /// A <see cref="ushort"/> that represents a port that can be used for an
        /// <see cref="ActionServiceListenerConfiguration"/>.
        /// </returns>
        public static ushort GetRandomServiceProcessingPort() {
            // Draws from 49152 to 65535, the dynamic port range.
            return (ushort)EntropyPool.GetInt(49152, 65535, true);
        }

        /// <summary>
        /// Gets a port number not used by other instances.
        /// </summary>
        ///
        /// <param name="configurations">
        /// An instance of <see cref="ActionServiceListenerConfigurations"/> to search in.
        /// </param>
        ///
        /// <returns>
        /// A <see cref="ushort"/> that represents a port that can be used for an
        /// <see cref="ActionServiceListenerConfiguration"/>.
        /// </returns>
        public static ushort GetRandomServiceProcessingPort(ActionServiceListenerConfigurations configurations) {
            ushort randomPort;
            ValidationUtils.ObjectHasContent(configurations, nameof(configurations));
            // Repeats until a free port is found; if every port in the range were in use, this
            // would never end.
            do {
                randomPort = GetRandomServiceProcessingPort();
            }
            while (((KernelKeyedList<int, ActionServiceListenerConfiguration>)configurations)[randomPort] != null);

            return randomPort;
        }

        /// <summary>
        /// Gets a port number not used by other instances.
        /// </summary>
        ///
        /// <param name="configuration">
        /// An instance of <see cref="ActionServiceListenerConfiguration"/> to valadate with.
        /// </param>
        ///
        /// <returns>
        /// A <see cref="ushort"/> that represents a port that can be used for an
        /// <see cref="ActionServiceListenerConfiguration"/>.
        /// </returns>
        public static ushort GetRandomServiceProcessingPort(ActionServiceListenerConfiguration configuration) {
            ushort randomPort;
            ValidationUtils.ObjectHasContent(configuration, nameof(configuration));
            // Only excludes the one port of the given configuration.
            do {
                randomPort = GetRandomServiceProcessingPort();
            }
            while (randomPort == configuration.ProcessingPort);

            return randomPort;
        }

        /// <summary>
        /// Gets an instance of <see cref="ServiceListenersStorehouseConfiguration"/> from
        /// a storehouse transaction.
        /// </summary>
        /// 
        /// <param name="transaction">
        /// An instance of <see cref="IStorehouseTransaction"/> from which to load a configuration.
        /// </param>
        ///
        /// <returns>
        /// The loaded instance.
        /// </returns>
        public static ServiceListenersStorehouseConfiguration LoadStorehouseConfiguration(
            IStorehouseTransaction transaction) {

            ValidationUtils.ObjectHasContent(transaction, nameof(transaction));

            // The pattern match rejects both null and configurations of a different type with the
            // same exception.
            if (!(transaction.LoadConfiguration(SheafLocks.Share) is
                ServiceListenersStorehouseConfiguration firstActionRequest)) {
                throw new ValidationException($"A storehouse configuration used by an action processor must be derived from \"{typeof(ServiceListenersStorehouseConfiguration).FullName}\".");
            }

            return firstActionRequest;
        }

        /// <summary>
        /// Loads an instance of <see cref="ServiceListenersStorehouseConfiguration"/> from an instance of
        /// <see cref="Storehouse.IStorehouse"/>.
        /// </summary>
        /// 
        /// <param name="storehouseProvider">
        /// An instance of <see cref="Storehouse.IStorehouseProvider"/> from which to load the configuration from.
        /// </param>
        ///
        /// <returns>
        /// The loaded instance.
        /// </returns>
        public static ServiceListenersStorehouseConfiguration LoadStorehouseConfiguration(
            IStorehouseProvider storehouseProvider) {

            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

            // The transaction is committed only after a successful load; any failure rolls it back
            // before rethrowing.
            var transaction = storehouseProvider.CreateTransaction();
            try {
                var firstRequest = LoadStorehouseConfiguration(transaction);
                transaction.Commit();
                return firstRequest;
            }
            catch (Exception e) {
                transaction.Rollback();
                // Rethrown with its original stack trace kept.
                throw e.PreserveStackTrace();
            }
        }

        /// <summary>
        /// Gets an instance of <see cref="ActionServiceListenerConfigurations"/> from a storehouse transaction.
        /// </summary>
        /// 
        /// <param name="transaction">
        /// An instance of <see cref="IStorehouseTransaction"/> from which to load a configuration.
        /// </param>
        ///
        /// <returns>
        /// The loaded instance.
        /// </returns>
        public static ActionServiceListenerConfigurations LoadServiceListenerConfigurations(
            IStorehouseTransaction transaction) {

            ValidationUtils.ObjectHasContent(transaction, nameof(transaction));

            // Same check as the storehouse configuration loader, with a message naming the action
            // service.
            if (!(transaction.LoadConfiguration(SheafLocks.Share) is
                ServiceListenersStorehouseConfiguration firstActionRequest)) {
                throw new ValidationException($"A storehouse configuration used by an action service must be derived from \"{typeof(ServiceListenersStorehouseConfiguration).FullName}\".");
            }

            // Returns only the listener list, not the whole configuration.
            return firstActionRequest.ActionServiceListeners;
        }

        /// <summary>
        /// Loads an instance of <see cref="ActionServiceListenerConfigurations"/> from an instance of
        /// <see cref="Storehouse.IStorehouse"/>.
        /// </summary>
        /// 
        /// <param name="storehouseProvider">
        /// An instance of <see cref="Storehouse.IStorehouseProvider"/> from which to the configurations from.
        /// </param>
        ///
        /// <returns>
        /// The loaded instance.
        /// </returns>
        public static ActionServiceListenerConfigurations LoadServiceConfigurations(
            IStorehouseProvider storehouseProvider) {

            ValidationUtils.ObjectHasContent(storehouseProvider, nameof(storehouseProvider));

            // Same commit-or-rollback pattern as the storehouse configuration loader.
            var transaction = storehouseProvider.CreateTransaction();
            try {
                var serviceListenerConfigurations = LoadServiceListenerConfigurations(transaction);
                transaction.Commit();
                return serviceListenerConfigurations;
            }
            catch (Exception e) {
                transaction.Rollback();
                throw e.PreserveStackTrace();
            }
        }
    }
}

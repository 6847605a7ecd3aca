using System;
using Solrovex.ActionProcessor;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;

namespace Solrovex.ApplicationDocuments
{
    /// <summary>
    /// <para>Represents a speckle which can contain an action request and the processing state of that request.</para>
    /// </summary>
    public abstract class PossibleActionRequestSpeckle : ViewSpeckle
    {
        private ActionLastProcessingAttempt _LastProcessingAttempt;

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="PossibleActionRequestSpeckle"/> class.</para>
        /// </summary>
        protected PossibleActionRequestSpeckle()
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="PossibleActionRequestSpeckle"/> class.</para>
        /// </summary>
        /// <param name="storehouseKey">Value of <see cref="StorehouseKey"/> of this action request
        /// speckle.</param>
        /// <param name="sheafTypeName">Value of <see cref="SheafTypeName"/> of this action request
        /// speckle.</param>
        public PossibleActionRequestSpeckle(Locator storehouseKey, String sheafTypeName)
            : base(storehouseKey, sheafTypeName)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="PossibleActionRequestSpeckle"/> class.</para>
        /// </summary>
        /// <param name="storehouseKey">Value of <see cref="StorehouseKey"/> of this action request
        /// speckle.</param>
        /// <param name="sheafTypeName">Value of <see cref="SheafTypeName"/> of this action request
        /// speckle.</param>
        /// <param name="loadedSpeckleFilters">Initial loaded speckle filters of this action request
        /// speckle.</param>
        public PossibleActionRequestSpeckle(Locator storehouseKey, String sheafTypeName, SpeckleFilters loadedSpeckleFilters)
            : base(storehouseKey, sheafTypeName, loadedSpeckleFilters)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="PossibleActionRequestSpeckle"/> class.</para>
        /// </summary>
        /// <param name="sheaf">Sheaf to use to initialize this action request speckle.</param>
        public PossibleActionRequestSpeckle(ISheaf sheaf)
            : base(sheaf)
        {
        }

        /// <summary>
        /// <para>Gets or sets value of the last processing attempt of the action request.</para>
        /// </summary>
        public virtual ActionLastProcessingAttempt LastProcessingAttempt
        {
            get
            {
                return _LastProcessingAttempt;
            }

            set
            {
                _LastProcessingAttempt = value;

                // HasNextProcessingAttempt depends on this value, so bound views are told about
                // both changes.
                OnPropertyChanged("LastProcessingAttempt");
                OnPropertyChanged("HasNextProcessingAttempt");
            }
        }

        /// <summary>
        /// <para>Determines if another processing attempt can be applied to this action request.</para>
        /// </summary>
        /// <returns><see langword="true"/> if the another processing attempt can be applied; otherwise
        /// <see langword="false"/>.</returns>
        public Boolean HasNextProcessingAttempt
        {
            get
            {
                // With no recorded attempt, no further attempt is offered.
                if (LastProcessingAttempt == null)
                    return false;

                // Only a request that was sent but not yet answered can take another attempt.
                return LastProcessingAttempt.ProcessingState == ActionProcessingStates.RequestSentNoReplyReceived;
            }
        }

        /// <summary>
        /// <para>Tries to get value of <see cref="ActionRequest.DocumentExpirationTime"/> attached to the
        /// action request.</para>
        /// </summary>
        /// <remarks>
        /// <para>If no such value is attached, <see cref="DateTime.MinValue"/> is returned.</para>
        /// </remarks>
        public DateTime ActionRequestDocumentExpirationTime
        {
            get
            {
                // DateTime.MinValue marks a missing expiration time, so callers must treat it as
                // unset and not as a real past time.
                return TryGetLoadedSpeckleFilter<DateTime>("ActionRequest.DocumentExpirationTime#8", DateTime.MinValue);
            }
        }
    }
}

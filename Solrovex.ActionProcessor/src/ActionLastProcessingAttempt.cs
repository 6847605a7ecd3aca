using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor {
    /// <summary>
    /// Represents a primitive structure that describes the last processing attempt by an action request.
    /// </summary>
    public class ActionLastProcessingAttempt : IDocument {
        /// <summary>
        /// The backing field for the <see cref="ProcessingState"/> property.
        /// </summary>
        ActionProcessingStates _ProcessingState;

        /// <summary>
        /// The backing field for the <see cref="Time"/> property.
        /// </summary>
        DateTime _Time = DateTime.UtcNow;

        /// <summary>
        /// The backing field for the <see cref="ErrorMessage"/> property.
        /// </summary>
        string _ErrorMessage;

        /// <summary>
        /// The backing field for the <see cref="SecondaryProcessingState"/> property.
        /// </summary>
        SecondaryProcessingState _SecondaryProcessingState;

        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected ActionLastProcessingAttempt() { }

        /// <summary>
        /// Constructs a valid instance of this type.
        /// </summary>
        ///
        /// <param name="processingState">
        /// An <see cref="ActionProcessingStates"/> to assigned to the <see cref="ProcessingState"/> property, used
        /// as a value for the <see cref="ProcessingState"/> property.
        /// </param>
        ///
        /// <param name="errorMessage">
        /// A string that represents a message that describes an encountered error, used as a value for the
        /// <see cref="ErrorMessage"/> property.
        /// </param>
        ///
        /// <param name="secondaryProcessingState">
        /// An instance of <see cref="SecondaryProcessingState"/> to be assigned to the
        /// <see cref="SecondaryProcessingState"/> property, used as a value for the
        /// <see cref="SecondaryProcessingState"/> property.
        /// </param>
        public ActionLastProcessingAttempt(
            ActionProcessingStates processingState,
            string errorMessage,
            SecondaryProcessingState secondaryProcessingState) {

            // Time is not a parameter; the field initializer stamps it with the current UTC time
            // at construction.
            ProcessingState = processingState;
            // Accepted as is, including null, since a pending or successful attempt has no error.
            ErrorMessage = errorMessage;
            // May be null; no validation is applied.
            SecondaryProcessingState = secondaryProcessingState;
        }

        /// <summary>
        /// A boolean that represents whether the pending state of this attempt is set.
        /// </summary>
        public bool ProcessingStateIsPending => ProcessingState == ActionProcessingStates.Pending;

        /// <summary>
        /// A boolean that represents whether the retry or error state is set.
        /// </summary>
        public bool ProcessingStateIsRetryOrError =>
            ProcessingState == ActionProcessingStates.Retry || ProcessingState == ActionProcessingStates.Error;

        /// <summary>
        /// An <see cref="ActionProcessingStates"/> that represents the processing state of an action request, used as
        /// a value for the <see cref="ProcessingState"/> property.
        /// </summary>
        [Serialize]
        public ActionProcessingStates ProcessingState {
            get => _ProcessingState;
            protected set => _ProcessingState = value;
        }

        /// <summary>
        /// A string that represents if there was an error, used as a value for the <see cref="ErrorMessage"/> property.
        /// </summary>
        [Serialize (MustBeDeserialized = false)]
        public string ErrorMessage {
            get => _ErrorMessage;
            protected set => _ErrorMessage = value;
        }

        /// <summary>
        /// A <see cref="SecondaryProcessingState"/> used as a value for the
        /// <see cref="SecondaryProcessingState"/> property.
        /// </summary>
        [Serialize (MustBeDeserialized = false)]
        public SecondaryProcessingState SecondaryProcessingState {
            get => _SecondaryProcessingState;
            protected set => _SecondaryProcessingState = value;
        }

        /// <summary>
        /// This property represents the time of any processing attempt. Currently, used as a value for the
        /// <see cref="Time"/> property.
        /// </summary>
        [Serialize]
        public DateTime Time {
            // Stored as UTC because of the initializer; deserialization overwrites it with the
            // stored value.
            get => _Time;
            protected set => _Time = value;
        }
    }
}

using System;
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Contains arguments used to request a host to update its UI pertaining to a request.
    /// </summary>
    public class ActionClientHostUpdateUiContext
    {
        /// <summary>
        /// The backing field for the <see cref="ProcessorConfiguration"/> property.
        /// </summary>
        ActionProcessorConfiguration _ProcessorConfiguration;

        /// <summary>
        /// The backing field for the <see cref="ActionProgress"/> property.
        /// </summary>
        ActionClientProgress _ActionProgress;

        /// <summary>
        /// The backing field for the <see cref="ActionRequest"/> property.
        /// </summary>
        ActionRequest _ActionRequest;

        /// <summary>
        /// The backing field for the <see cref="UpdateRequestContext"/> property.
        /// </summary>
        UpdateActionRequestContext _UpdateRequestContext;

        /// <summary>
        /// The backing field for the <see cref="ActionResponse"/> property.
        /// </summary>
        ActionResponse _ActionResponse;

        /// <summary>
        /// The backing field for the <see cref="Exception"/> property.
        /// </summary>
        Exception _Exception;

        /// <summary>
        /// The backing field for the <see cref="MustFullyUpdateUi"/> property.
        /// </summary>
        bool _MustFullyUpdateUi;

        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected ActionClientHostUpdateUiContext() { }

        /// <summary>
        /// Constructs a valid instance of this type.
        /// </summary>
        ///
        /// <param name="processorConfiguration">
        /// The processor configuration used as a value for the <see cref="ProcessorConfiguration"/> property.
        /// </param>
        ///
        /// <param name="actionProgress">
        /// The action progress used as a value for the <see cref="ActionProgress"/> property.
        /// </param>
        ///
        /// <param name="actionRequest">
        /// The action request used as a value for the <see cref="ActionRequest"/> property.
        /// </param>
        ///
        /// <param name="updateRequestContext">
        /// The context through which the processor is communicating to its correlative UI item.
        /// </param>
        ///
        /// <param name="actionResponse">
        /// The action response used as a value for the <see cref="ActionResponse"/> property.
        /// </param>
        ///
        /// <param name="exception">
        /// The exception used as a value for the <see cref="Exception"/> property.
        /// </param>
        ///
        /// <param name="mustFullyUpdateUi">
        /// The value used as a value for the <see cref="MustFullyUpdateUi"/> property.
        /// </param>
        public ActionClientHostUpdateUiContext(
            ActionProcessorConfiguration processorConfiguration, 
            ActionClientProgress actionProgress, 
            ActionRequest actionRequest, 
            UpdateActionRequestContext updateRequestContext, 
            ActionResponse actionResponse, 
            Exception exception,
            bool mustFullyUpdateUi) {
            // Assignments go through the setters, so a null configuration or progress throws here;
            // request, response, exception and update context may be null.
            ProcessorConfiguration = processorConfiguration;
            ActionProgress = actionProgress;
            ActionRequest = actionRequest;
            UpdateRequestContext = updateRequestContext;
            ActionResponse = actionResponse;
            Exception = exception;
            MustFullyUpdateUi = mustFullyUpdateUi;
        }

        #region -- Properties --

        /// <summary>
        /// An instance of <see cref="ActionProcessorConfiguration"/> used as a value for the
        /// <see cref="ProcessorConfiguration"/> property.
        /// </summary>
        public ActionProcessorConfiguration ProcessorConfiguration {
            get => _ProcessorConfiguration;
            protected set {
                // Required, unlike the request, response and exception, which depend on how far
                // processing got.
                ValidationUtils.ObjectHasContent(value, nameof(ProcessorConfiguration));
                _ProcessorConfiguration = value;
            }
        }

        /// <summary>
        /// An instance of <see cref="ActionClientProgress"/> used as a value for the
        /// <see cref="ActionProgress"/> property.
        /// </summary>
        public ActionClientProgress ActionProgress {
            get => _ActionProgress;
            protected set {
                // Required because the UI update always refers to a progress record.
                ValidationUtils.ObjectHasContent(value, nameof(ActionProgress));
                _ActionProgress = value;
            }
        }
        /// <summary>
        /// An instance of <see cref="ActionRequest"/> used as a value for the
        /// <see cref="ActionRequest"/> property.
        /// </summary>
        public ActionRequest ActionRequest {
            get => _ActionRequest;
            protected set => _ActionRequest = value;
        }

        /// <summary>
        /// An instance of <see cref="UpdateActionRequestContext"/> used as a value for the
        /// <see cref="UpdateRequestContext"/> property.
        /// </summary>
        public UpdateActionRequestContext UpdateRequestContext {
            get => _UpdateRequestContext;
            // Public setter, unlike the other properties, so the update context can be replaced
            // after construction.
            set => _UpdateRequestContext = value;
        }

        /// <summary>
        /// An instance of <see cref="ActionResponse"/> used as a value for the <see cref="ActionResponse"/> property.
        /// </summary>
        public ActionResponse ActionResponse {
            get => _ActionResponse;
            protected set => _ActionResponse = value;
        }

        /// <summary>
        /// An instance of <see cref="Exception"/> used as a value for the <see cref="Exception"/> property.
        /// </summary>
        public Exception Exception {
            get => _Exception;
            protected set => _Exception = value;
        }

        /// <summary>
        /// A boolean used as a value for the <see cref="MustFullyUpdateUi"/> property.
        /// </summary>
        public bool MustFullyUpdateUi {
            get => _MustFullyUpdateUi;
            protected set => _MustFullyUpdateUi = value;
        }

        #endregion
    }
}

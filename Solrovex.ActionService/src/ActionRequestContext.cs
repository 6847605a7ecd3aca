using Solrovex.CoreDocuments;
using Solrovex.Kernel;

namespace Solrovex.ActionService
{
    /// <summary>
    /// What a request handler gets beside the request: the service context, the mutual knowledge of an
    /// anonymous request and the locator of its response. The same instance is passed to every frame of
    /// a multiframe response, so the handler keeps in it what the later frames need.
    /// </summary>
    public class ActionRequestContext
    {
        protected ActionRequestContext()
        {
        }

        public ActionRequestContext(ActionServiceContext serviceContext, Sheaf anonymousKnowledge, Locator actionResponseLocator)
        {
            ServiceContext = serviceContext;
            // Null for every request except an anonymous request with mutual knowledge.
            AnonymousKnowledge = anonymousKnowledge;
            ActionResponseLocator = actionResponseLocator;
        }

        public ActionServiceContext ServiceContext
        {
            get { return _ServiceContext; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ServiceContext));
                _ServiceContext = value;
            }
        }
        private ActionServiceContext _ServiceContext;

        /// <summary>
        /// The tally or the account creation progress that proves the mutual knowledge.
        /// </summary>
        public Sheaf AnonymousKnowledge
        {
            get { return _AnonymousKnowledge; }
            protected set { _AnonymousKnowledge = value; }
        }
        private Sheaf _AnonymousKnowledge;

        public Locator ActionResponseLocator
        {
            get { return _ActionResponseLocator; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(ActionResponseLocator));
                _ActionResponseLocator = value;
            }
        }
        private Locator _ActionResponseLocator;

        /// <summary>
        /// Set by a multiframe handler on the first frame for the frames after it.
        /// </summary>
        public object FrameState
        {
            get { return _FrameState; }
            set { _FrameState = value; }
        }
        private object _FrameState;
    }
}

/*
 * Adds an initiator account context to the base request context. It is stored through a setter
 * that calls ValidationUtils.ObjectHasContent.
 */
using Solrovex.Kernel;

namespace Solrovex.ActionService
{
    public class ActionRequestWithInitiatorContext : ActionRequestContext
    {
        protected ActionRequestWithInitiatorContext()
        {
        }

        public ActionRequestWithInitiatorContext(ActionServiceContext serviceContext, Locator actionResponseLocator, 
            ActionAccountContext initiatorAccountContext) :
            base(serviceContext, null, actionResponseLocator)
        {
            // Sets only this object's property; ActionServiceContext.InitiatorAccountContext is a
            // separate property and is not touched here.
            InitiatorAccountContext = initiatorAccountContext;
        }

        public ActionAccountContext InitiatorAccountContext
        {
            get { return _InitiatorAccountContext; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(InitiatorAccountContext));
                _InitiatorAccountContext = value;
            }
        }
        private ActionAccountContext _InitiatorAccountContext;
    }
}

/*
 * Extends the initiator request context with a second account context for the beneficiary. The
 * base constructors run first, setting the service context, response locator and initiator. The
 * beneficiary is then stored through a setter that calls ValidationUtils.ObjectHasContent.
 */
using Solrovex.Kernel;
using Solrovex.Storehouse;

namespace Solrovex.ActionService
{
    public class ActionRequestWithBeneficiaryContext : ActionRequestWithInitiatorContext
    {
        protected ActionRequestWithBeneficiaryContext()
        {
        }

        public ActionRequestWithBeneficiaryContext(ActionServiceContext serviceContext, Locator actionResponseLocator, 
            ActionAccountContext initiatorAccountContext, ActionAccountContext beneficiaryAccountContext) :
            base(serviceContext, actionResponseLocator, initiatorAccountContext)
        {
            // Assigned after the base chain completes; nothing here checks the beneficiary against
            // the initiator account context.
            BeneficiaryAccountContext = beneficiaryAccountContext;
        }

        public ActionAccountContext BeneficiaryAccountContext
        {
            get { return _BeneficiaryAccountContext; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(BeneficiaryAccountContext));
                _BeneficiaryAccountContext = value;
            }
        }
        private ActionAccountContext _BeneficiaryAccountContext;
    }
}

/*
 * Carries in one object the service configuration and vault, the initiator's tally and account,
 * the request and its response, and a flag for a full UI update. Values are set once through the
 * constructor. The setters are protected, so only subclasses can change them afterwards.
 */
using Solrovex.Kernel;
using Solrovex.PeerDocuments;

namespace Solrovex.ActionProcessor;

public class ActionServiceHostUpdateUiContext
{
    private ActionServiceConfiguration _Configuration;
    private Vault    _ServiceVault;
    private Tally    _InitiatorTally;
    private Account  _InitiatorAccount;
    private ActionRequest _ActionRequest;
    private ActionResponse _ActionResponse;
    private bool _MustFullyUpdateUi;



    /// <summary>
    /// The parameterless constructor leaves every field unset and skips all validation; it is
    /// protected, so only subclasses can use it.
    /// </summary>
    protected ActionServiceHostUpdateUiContext() { }
    public ActionServiceHostUpdateUiContext(ActionServiceConfiguration configuration, Vault serviceVault, Tally initiatorTally,
        Account initiatorAccount, ActionRequest actionRequest, ActionResponse actionResponse, bool mustFullyUpdateUi)
    {
        // Each assignment goes through its property setter, so a null configuration, vault,
        // request or response is rejected here.
        Configuration = configuration;
        ServiceVault = serviceVault;
        InitiatorTally = initiatorTally;
        InitiatorAccount = initiatorAccount;
        ActionRequest = actionRequest;
        ActionResponse = actionResponse;
        MustFullyUpdateUi = mustFullyUpdateUi;
    }



    public ActionServiceConfiguration Configuration
    {
        get => _Configuration;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(Configuration));
            _Configuration = value;
        }
    }
    public Vault ServiceVault
    {
        get => _ServiceVault;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(ServiceVault));
            _ServiceVault = value;
        }
    }
    public Tally InitiatorTally
    {
        get => _InitiatorTally;
        // InitiatorTally and InitiatorAccount have no check, so either may be null, unlike the
        // validated members.
        protected set => _InitiatorTally = value;
    }
    public Account InitiatorAccount
    {
        get => _InitiatorAccount;
        protected set => _InitiatorAccount = value;
    }
    public ActionRequest ActionRequest
    {
        get => _ActionRequest;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(ActionRequest));
            _ActionRequest = value;
        }
    }
    public ActionResponse ActionResponse
    {
        get => _ActionResponse;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(ActionResponse));
            _ActionResponse = value;
        }
    }
    public bool MustFullyUpdateUi
    {
        get => _MustFullyUpdateUi;
        protected set => _MustFullyUpdateUi = value;
    }
}

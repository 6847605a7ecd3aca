/*
 * Response to a session-opening request that reports a processing port.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class OpenSessionActionResponse : ActionResponseWithInitiator
{
    private ushort _ProcessingPort;



    protected OpenSessionActionResponse() { }
    public OpenSessionActionResponse(Locator instanceLocator, ActionRequestWithInitiator actionRequest,
        SecondaryProcessingState secondaryProcessingState) : base(instanceLocator, actionRequest, secondaryProcessingState)
    { }



    [Serialize]
    public ushort ProcessingPort
    {
        get => _ProcessingPort;
        protected set
        {
            // Valid ports are 1 to 65535. The constructor does not assign this value, so the field
            // stays 0 until it is set.
            ValidationUtils.Integer(value,   1, ushort.MaxValue, nameof(ProcessingPort));
            _ProcessingPort = value;
        }
    }
}

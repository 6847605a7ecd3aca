/*
 * Describes one listener: the frame algorithm used for communication, the port it processes on,
 * and the UTC time the description was made. CreateWithPort derives a new description from an
 * existing one and stamps a fresh creation time, so later entries can be told apart by time.
 */
using System;
using Solrovex.Cloning;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class ActionServiceListenerConfiguration : IDocument
{
    private
        ICommunicationFrameAlg _CommunicationFrameAlg;
    /// <summary>
    /// Uses UTC so that creation times of different entries compare consistently.
    /// </summary>
    private DateTime  _CreationTime = DateTime.UtcNow;
    private ushort    _ProcessingPort = 8676;



    protected ActionServiceListenerConfiguration() { }
    public ActionServiceListenerConfiguration(ICommunicationFrameAlg communicationFrameAlg,
        ushort processingPort)
    {
        CommunicationFrameAlg = communicationFrameAlg;
        ProcessingPort = processingPort;
    }



    [Serialize]
    public DateTime CreationTime
    {
        get => _CreationTime;
        protected set => _CreationTime = value;
    }
    [Serialize]
    public ICommunicationFrameAlg CommunicationFrameAlg
    {
        get => _CommunicationFrameAlg;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(CommunicationFrameAlg));
            _CommunicationFrameAlg = value;
        }
    }
    [Serialize]
    public ushort ProcessingPort
    {
        get => _ProcessingPort;
        set
        {
            // Port 0 is rejected, and 65535 is the upper bound.
            ValidationUtils.Integer(value, 1, ushort.MaxValue, nameof(ProcessingPort));
            _ProcessingPort = value;
        }
    }



    public static ActionServiceListenerConfiguration CreateWithPort(ActionServiceListenerConfiguration configuration,
        ushort processingPort)
    {
        // Create a copy of the configuration:
        ActionServiceListenerConfiguration listenerConfiguration = Cloner.Deep(configuration);

        // Update the creation time and processing port values of the copy of the configuration:
        listenerConfiguration.CreationTime = DateTime.UtcNow;
        // The setter re-checks the port range on the copy. The source configuration stays
        // unchanged because only the deep copy is modified.
        listenerConfiguration.ProcessingPort = processingPort;
        return listenerConfiguration;
    }
}

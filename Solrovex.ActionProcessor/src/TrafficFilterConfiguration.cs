/*
 * Limits applied by the traffic filter: how many records are kept, a reset timespan for records,
 * the incoming request count allowed for anonymous peers, and the processable size for known
 * peers. Each setter checks its value. Validate repeats the two unsigned checks from both
 * serialization hooks, so those limits are re-checked whenever the object is written or loaded.
 */
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class TrafficFilterConfiguration : IDocument
{
    private int   _RecordsCountMax = 1000000;
    private int   _RecordResetTimespan = 24;
    private ulong _AnonymousPeerIncomingRequestsCountMax = 2000000000;
    private ulong _KnownPeerProcessableSizeMax = 50000000;



    public TrafficFilterConfiguration() { }



    public int RecordsCountMax
    {
        get => _RecordsCountMax;
        set
        {
            ValidationUtils.Integer(value, 1, int.MaxValue, nameof(RecordsCountMax));
            _RecordsCountMax = value;
        }
    }
    [Serialize]
    public int RecordResetTimespan
    {
        get => _RecordResetTimespan;
        set
        {
            ValidationUtils.Integer(value, 1, int.MaxValue, nameof(RecordResetTimespan));
            _RecordResetTimespan = value;
        }
    }
    [Serialize]
    public ulong AnonymousPeerIncomingRequestsCountMax
    {
        get => _AnonymousPeerIncomingRequestsCountMax;
        set
        {
            // A lower bound of 1 means a zero limit is rejected, and the default 2000000000 is
            // within range.
            ValidationUtils.Integer(value, 1, ulong.MaxValue, nameof(AnonymousPeerIncomingRequestsCountMax));
            _AnonymousPeerIncomingRequestsCountMax = value;
        }
    }
    [Serialize]
    public ulong KnownPeerProcessableSizeMax
    {
        get => _KnownPeerProcessableSizeMax;
        set
        {
            ValidationUtils.Integer(value, 1, ulong.MaxValue, nameof(KnownPeerProcessableSizeMax));
            _KnownPeerProcessableSizeMax = value;
        }
    }

    #region Serialization

    protected virtual void Validate()
    {
        ValidationUtils.Integer(AnonymousPeerIncomingRequestsCountMax, 1, ulong.MaxValue, nameof(AnonymousPeerIncomingRequestsCountMax));
        ValidationUtils.Integer(KnownPeerProcessableSizeMax, 1, ulong.MaxValue, nameof(KnownPeerProcessableSizeMax));
    }
    protected virtual void Serializing() => Validate();
    protected virtual void Deserialized() => Validate();

    #endregion
}

/*
 * Holds the tunable settings of the action service: the connection queue limit, traffic filter
 * settings, a timing roundoff, bounds for download part sizes and the filler classifier settings.
 * Each setter checks only its own range when assigned. Validate adds the rule linking two fields,
 * that the maximum part size is not below the minimum, and it runs from both serialization hooks.
 */
using Solrovex.Crypto;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class ActionServiceConfiguration : IDocument
{
    private int                        _QueuedConnectionsMax = 20;
    private TrafficFilterConfiguration _TrafficFilterConfiguration = new();
    /// <summary>
    /// The setter passes bounds 0.01 and 1 to ValidationUtils.Real, and the default 0.02 lies
    /// between them.
    /// </summary>
    private double                     _TimingAttackProtectionRoundoff = 0.02;
    /// <summary>
    /// The two part size bounds are each checked only against 1..int.MaxValue in their setters, so
    /// they can be assigned in either order; how they relate is checked later by Validate.
    /// </summary>
    private int                        _DownloadFilePartSizeMin = 50000;
    private int                        _DownloadFilePartSizeMax = 200000;
    private FillerUpnClassifiersConfiguration _FillerUpnClassifiers = new();



    public ActionServiceConfiguration() { }



    [Serialize]
    public int QueuedConnectionsMax
    {
        get => _QueuedConnectionsMax;
        set
        {
            ValidationUtils.Integer(value, 1, int.MaxValue, nameof(QueuedConnectionsMax));
            _QueuedConnectionsMax = value;
        }
    }
    /// <summary>
    /// Marked optional for deserialization; the field initializer supplies a default instance.
    /// </summary>
    [Serialize(MustBeDeserialized = false)]
    public TrafficFilterConfiguration TrafficFilterConfiguration
    {
        get => _TrafficFilterConfiguration;
        set
        {
            ValidationUtils.ObjectHasContent(value, nameof(TrafficFilterConfiguration));
            _TrafficFilterConfiguration = value;
        }
    }
    [Serialize]
    public double TimingAttackProtectionRoundoff
    {
        get => _TimingAttackProtectionRoundoff;
        set
        {
            ValidationUtils.Real(value, 0.01, 1, nameof(TimingAttackProtectionRoundoff));
            _TimingAttackProtectionRoundoff = value;
        }
    }
    [Serialize]
    public int DownloadFilePartSizeMin
    {
        get => _DownloadFilePartSizeMin;
        set
        {
            ValidationUtils.Integer(value, 1, int.MaxValue, nameof(DownloadFilePartSizeMin));
            _DownloadFilePartSizeMin = value;
        }
    }
    [Serialize]
    public int DownloadFilePartSizeMax
    {
        get => _DownloadFilePartSizeMax;
        set
        {
            ValidationUtils.Integer(value, 1, int.MaxValue, nameof(DownloadFilePartSizeMax));
            _DownloadFilePartSizeMax = value;
        }
    }
    [Serialize(MustBeDeserialized = false)]
    public FillerUpnClassifiersConfiguration FillerUpnClassifiers
    {
        get => _FillerUpnClassifiers;
        set
        {
            ValidationUtils.ObjectHasContent(value, nameof(FillerUpnClassifiers));
            _FillerUpnClassifiers = value;
        }
    }



    #region Serialization

    /// <summary>
    /// DownloadFilePartSizeMax is the value and DownloadFilePartSizeMin is the lower bound. With
    /// the defaults 200000 and 50000 the check passes, while a max of 40000 against a min of 50000
    /// fails.
    /// </summary>
    protected virtual void Validate()
    {
        ValidationUtils.Integer(DownloadFilePartSizeMax, DownloadFilePartSizeMin, int.MaxValue,
            nameof(DownloadFilePartSizeMax));
    }
    protected virtual void Serializing() => Validate();
    protected virtual void Deserialized() => Validate();

    #endregion
}

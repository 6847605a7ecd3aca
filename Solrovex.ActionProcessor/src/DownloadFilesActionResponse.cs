/*
 * Response that carries one part of an attached file: the file's name, the byte offset where the
 * part starts, the part's bytes, and optional extra data. It also implements the multiframe
 * response interface.
 */
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class DownloadFilesActionResponse : ActionResponseWithInitiator, IMultiframeActionResponse
{
    private AttachedFileName _FileName;
    private long   _FromPosition;
    private byte[] _FilePart;
    private byte[] _DisalignmentData;



    protected DownloadFilesActionResponse() { }
    public DownloadFilesActionResponse(Locator instanceLocator, ActionRequestWithInitiator actionRequest,
        SecondaryProcessingState secondaryProcessingState, AttachedFileName fileName, long fromPosition,
        byte[] filePart, byte[] disalignmentData) : base(instanceLocator, actionRequest, secondaryProcessingState)
    {
        FileName = fileName;
        FromPosition = fromPosition;
        FilePart = filePart;
        DisalignmentData = disalignmentData;
    }



    [Serialize]
    public AttachedFileName FileName
    {
        get => _FileName;
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(FileName));
            _FileName = value;
        }
    }
    [Serialize]
    public long FromPosition
    {
        get => _FromPosition;
        protected set
        {
            // Accepts offsets from 0 up to one below long.MaxValue and rejects negative offsets.
            ValidationUtils.Integer(value, 0, 9223372036854775806, nameof(FromPosition));
            _FromPosition = value;
        }
    }
    [Serialize]
    public byte[] FilePart
    {
        get => _FilePart;
        protected set
        {
            // The file part is checked with ArrayHasContent. DisalignmentData has no check and is
            // optional on deserialization, so it may be null.
            ValidationUtils.ArrayHasContent(value, nameof(FilePart));
            _FilePart = value;
        }
    }
    [Serialize(MustBeDeserialized = false)]
    public byte[] DisalignmentData
    {
        get => _DisalignmentData;
        protected set => _DisalignmentData = value;
    }
}

/*
 * Response to an anonymous file request; it carries the file's bytes along with the remote
 * processing identity.
 */
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.ActionProcessor;

public class GetFileAnonymousActionResponse : AnonymousActionResponse
{
    private byte[] _FileContent;



    protected GetFileAnonymousActionResponse() { }
    public GetFileAnonymousActionResponse(Locator instanceLocator, AnonymousActionRequest actionRequest,
        SecondaryProcessingState secondaryProcessingState, IIdentityPublisher remoteProcessingIdentity,
        byte[] fileContent) : base(instanceLocator, actionRequest, secondaryProcessingState, remoteProcessingIdentity)
    {
        FileContent = fileContent;
    }



    [Serialize(MustBeDeserialized = false)]
    public byte[] FileContent
    {
        get => _FileContent;
        // There is no check on the content, and it is optional on deserialization, so FileContent
        // may be null.
        protected set => _FileContent = value;
    }
}

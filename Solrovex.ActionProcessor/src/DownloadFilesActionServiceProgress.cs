/*
 * Service-side progress record for file downloads. It adds no state and passes every argument to
 * ActionServiceProgress, so it also starts in the Received state.
 */
using Solrovex.Kernel;

namespace Solrovex.ActionProcessor;

public class DownloadFilesActionServiceProgress : ActionServiceProgress
{
    protected DownloadFilesActionServiceProgress() { }
    public DownloadFilesActionServiceProgress(Locator instanceLocator, Locator initiatorUpnFingerprint, Locator recipientUpnFingerprint,
        Locator referredSheafLocator, string referredActionRequestTypeName, SecondaryProcessingState secondaryProcessingState) :
        base(instanceLocator, initiatorUpnFingerprint, recipientUpnFingerprint, referredSheafLocator, referredActionRequestTypeName, secondaryProcessingState)
    { }
}

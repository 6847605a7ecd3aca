using System;

namespace Solrovex.ActionProcessor
{
    /// <summary>
    /// Represents the progress of a <see cref="DownloadFilesActionRequest"/>.
    /// </summary>
    public class DownloadFilesActionClientProgress : ActionClientProgress {
        /// <summary>
        /// Only to be used by code deserialization and similar frameworks.
        /// </summary>
        protected DownloadFilesActionClientProgress() { }

        /// <summary>
        /// Constructs a valid instance of this type.
        /// </summary>
        ///
        /// <param name="instanceLocator">
        /// An instance of <see cref="Kernel.Locator"/> used as a value for the
        /// <see cref="CoreDocuments.Sheaf.InstanceLocator"/> property.
        /// </param>
        ///
        /// <param name="initiatorUpnFingerprint">
        /// An instance of <see cref="Kernel.Locator"/> used as a value for the
        /// <see cref="ActionProgress.InitiatorUpnFingerprint"/> property.
        /// </param>
        ///
        /// <param name="recipientUpnFingerprint">
        /// An instance of <see cref="Kernel.Locator"/> used as a value for the
        /// <see cref="ActionProgress.RecipientUpnFingerprint"/> property.
        /// </param>
        ///
        /// <param name="referredSheafLocator">
        /// An instance of <see cref="Kernel.Locator"/> used as a value for the
        /// <see cref="ActionProgress.ReferredSheafLocator"/> property.
        /// </param>
        ///
        /// <param name="referredActionRequestTypeName">
        /// An instance of <see cref="string"/> used as a value for the
        /// <see cref="ActionProgress.ReferredActionRequestTypeName"/> property.
        /// </param>
        ///
        /// <param name="referredActionRequestLocator">
        /// An instance of <see cref="Kernel.Locator"/> used as a value for the
        /// <see cref="ActionClientProgress.ReferredActionRequestLocator"/> property.
        /// </param>
        ///
        /// <param name="referredActionRequestDocumentExpirationTime">
        /// A <see cref="DateTime"/> used as a value for the
        /// <see cref="ActionClientProgress.DocumentExpirationTime"/> property.
        /// </param>
        ///
        /// <param name="progressIsPermanent">
        /// A <see cref="Boolean"/> used as a value for the <see cref="ActionClientProgress.ProgressIsPermanent"/>
        /// property.
        /// </param>
        public DownloadFilesActionClientProgress(
            Kernel.Locator instanceLocator,
            Kernel.Locator initiatorUpnFingerprint,
            Kernel.Locator recipientUpnFingerprint,
            Kernel.Locator referredSheafLocator,
            string referredActionRequestTypeName,
            Kernel.Locator referredActionRequestLocator,
            DateTime referredActionRequestDocumentExpirationTime,
            bool progressIsPermanent) :
            base(
                instanceLocator,
                initiatorUpnFingerprint,
                recipientUpnFingerprint,
                referredSheafLocator,
                referredActionRequestTypeName,
                referredActionRequestLocator,
                referredActionRequestDocumentExpirationTime,
                progressIsPermanent) { }
    }
}

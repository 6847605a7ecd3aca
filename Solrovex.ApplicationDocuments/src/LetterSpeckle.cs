using System;
using System.Collections.Generic;
using Solrovex.ActionProcessor;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.StarkDocuments;

namespace Solrovex.ApplicationDocuments
{
    /// <summary>
    /// <para>Represents a speckle containing details of a letter stored in a letter storehouse.</para>
    /// </summary>
    public class LetterSpeckle : PossibleActionRequestSpeckle, IRecipientUpnFingerprintContainer
    {
        private Boolean _TimeConsumingLoadingIsComplete;
        private LocalPeerDirections _LocalPeerDirection;
        private String _InitiatorEntityName;
        private String _RecipientEntityName;
        private List<EmoticonSymbolDescriptor> _EmoticonDescriptors;
        private ActionLastProcessingAttempt _LastProcessingAttemptOfAttachedFiles;
        /// <summary>
        /// MinValue marks an expiration time that has not been set.
        /// </summary>
        private DateTime _CarrierActionRequestDocumentExpirationTime = DateTime.MinValue;
        private DateTime _CarrierActionRequestDocumentExpirationTimeOfAttachedFiles = DateTime.MinValue;
        private Double _AttachedFilesProgress;
        private String _AccountAliasTextualForm;

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="LetterSpeckle"/> class.</para>
        /// </summary>
        protected LetterSpeckle()
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="LetterSpeckle"/> class.</para>
        /// </summary>
        /// <param name="storehouseKey">Value of <see cref="StorehouseKey"/> of this letter speckle.</param>
        /// <param name="sheafTypeName">Value of <see cref="SheafTypeName"/> of this letter speckle.</param>
        public LetterSpeckle(Locator storehouseKey, String sheafTypeName)
            : base(storehouseKey, sheafTypeName)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="LetterSpeckle"/> class.</para>
        /// </summary>
        /// <param name="storehouseKey">Value of <see cref="StorehouseKey"/> of this letter speckle.</param>
        /// <param name="sheafTypeName">Value of <see cref="SheafTypeName"/> of this letter speckle.</param>
        /// <param name="loadedSpeckleFilters">Initial loaded speckle filters of this letter.</param>
        public LetterSpeckle(Locator storehouseKey, String sheafTypeName, SpeckleFilters loadedSpeckleFilters)
            : base(storehouseKey, sheafTypeName, loadedSpeckleFilters)
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="LetterSpeckle"/> class.</para>
        /// </summary>
        /// <param name="sheaf">Sheaf to use to initialize this letter speckle.</param>
        public LetterSpeckle(ISheaf sheaf)
            : base(sheaf)
        {
        }

        /// <summary>
        /// <para>Gets or sets value of the last processing attempt of the action request.</para>
        /// </summary>
		/// <exception cref="ValidationException">Local peer direction determined from
		/// <paramref name="value"/> is different from local peer direction determined during the
		/// construction of this instance.</exception>
		/// <exception cref="CompositionException">Value of <see cref="LocalPeerDirections"/> cannot be
		/// determined from <paramref name="value"/>.</exception>
        public override ActionLastProcessingAttempt LastProcessingAttempt
        {
            get
            {
                return base.LastProcessingAttempt;
            }

            set
            {
                // The base value is set first, because the direction is computed from the new
                // attempt.
                base.LastProcessingAttempt = value;
                // Throws on a null value or a conflicting direction, after the base value and its
                // notifications have already changed.
                DetermineLocalPeerDirectionFromLastProcessingAttempt();
            }
        }

        /// <summary>
        /// <para>Gets or sets value determining if this letter speckle reflects the very last instance of the  
        /// associated letter as stored in the UPN peer's letter vault storehouse.</para>
        /// </summary>
        /// <remarks>
        /// <para>In case of carrier and attached files, <see cref="TimeConsumingLoadingIsComplete"/> reflects
        /// the state of the letter itself.</para>
        /// </remarks>
        public Boolean TimeConsumingLoadingIsComplete
        {
            get
            {
                return _TimeConsumingLoadingIsComplete;
            }

            set
            {
                _TimeConsumingLoadingIsComplete = value;
            }
        }

        /// <summary>
        /// <para>Gets or sets value of local peer direction related to current processing attempt.</para>
        /// </summary>
        public LocalPeerDirections LocalPeerDirection
        {
            get
            {
                return _LocalPeerDirection;
            }

            set
            {
                // Several derived properties read the direction, so each one is notified here to
                // keep bound views consistent.
                _LocalPeerDirection = value;

                OnPropertyChanged("LocalPeerDirection");
                OnPropertyChanged("LocalUpnFingerprint");
                OnPropertyChanged("RemoteUpnFingerprint");
                OnPropertyChanged("MayExploreAttachedFiles");
                OnPropertyChanged("MayPlayAttachedMediaFiles");
                OnPropertyChanged("MayExportLetter");
            }
        }

        /// <summary>
        /// <para>Gets locator of the initiator peer's UPN fingerprint as loaded into this speckle
        /// instance.</para>
        /// </summary>
        public Locator InitiatorUpnFingerprint
        {
            get
            {
                return GetLoadedSpeckleFilter<Locator>("Post.InitiatorUpnFingerprint#4");
            }
        }

        /// <summary>
        /// <para>Gets or sets value of the name of the initiator entity as loaded into this speckle
        /// instance.</para>
        /// </summary>
        /// <exception cref="ValidationException"><c>InitiatorEntityName</c> is assigned either an empty value or
        /// a <see langword="null"/> value.</exception>
        public String InitiatorEntityName
        {
            get
            {
                return _InitiatorEntityName;
            }
            set
            {
                ValidationUtils.TextHasContent(value, "InitiatorEntityName");

                _InitiatorEntityName = value;
            }
        }

        /// <summary>
        /// <para>Gets locator of the recipient peer's UPN fingerprint as loaded into this speckle
        /// instance.</para>
        /// </summary>
        public Locator RecipientUpnFingerprint
        {
            get
            {
                return GetLoadedSpeckleFilter<Locator>("Letter.RecipientUpnFingerprint#10");
            }
        }

        /// <summary>
        /// <para>Gets or sets value of the name of the recipient entity as loaded into this speckle
        /// instance.</para>
        /// </summary>
        /// <exception cref="ValidationException"><c>RecipientEntityName</c> is assigned either an empty value or
        /// a <see langword="null"/> value.</exception>
        public String RecipientEntityName
        {
            get
            {
                return _RecipientEntityName;
            }
            set
            {
                ValidationUtils.TextHasContent(value, "RecipientEntityName");

                _RecipientEntityName = value;
            }
        }

        /// <summary>
        /// <para>Gets value of the local peer's UPN fingerprint as loaded into this speckle instance. If the
        /// speckle has not been loaded yet, <see langword="null"/> is returned.</para>
        /// </summary>
        public Locator LocalUpnFingerprint
        {
            get
            {
                // Without a processing attempt the direction is unset, so no fingerprint is
                // picked.
                if (LastProcessingAttempt == null)
                    return null;

                String key;

                // With direction To the local peer is the initiator, otherwise it is the
                // recipient; RemoteUpnFingerprint uses the opposite mapping.
                if (LocalPeerDirection == LocalPeerDirections.To)
                    key = "Post.InitiatorUpnFingerprint#4";
                else
                    key = "Letter.RecipientUpnFingerprint#10";

                return GetLoadedSpeckleFilter<Locator>(key);
            }
        }

        /// <summary>
        /// <para>Gets value of the remote peer's UPN fingerprint as loaded into this speckle instance. If the
        /// speckle has not been loaded yet, <see langword="null"/> is returned.</para>
        /// </summary>
        /// <remarks>
        /// <para>If the local peer's UPN fingerprint requires from a mid-relay, the actual value of
        /// <see cref="RemoteUpnFingerprint"/> is visible only within the corresponding speckle loaded with
        /// the mid-relay's own speckle filters.</para>
        /// </remarks>
        public Locator RemoteUpnFingerprint
        {
            get
            {
                // Without a processing attempt the direction is unset, so no fingerprint is
                // picked.
                if (LastProcessingAttempt == null)
                    return null;

                String key;

                // This is the mirror of LocalUpnFingerprint, so the two always resolve to
                // different filters.
                if (LocalPeerDirection == LocalPeerDirections.To)
                    key = "Letter.RecipientUpnFingerprint#10";
                else
                    key = "Post.InitiatorUpnFingerprint#4";

                return GetLoadedSpeckleFilter<Locator>(key);
            }
        }

        /// <summary>
        /// <para>Gets message summary as loaded into this speckle instance.</para>
        /// </summary>
        /// <remarks>
        /// <para>If no value is loaded, <see langword="null"/> is returned.</para>
        /// </remarks>
        public String MessageSummary
        {
            get
            {
                return TryGetLoadedSpeckleFilter<String>("Post.MessageSummary#5", null);
            }
        }

        /// <summary>
        /// <para>Gets emoticon symbol as loaded into this speckle instance.</para>
        /// </summary>
        /// <remarks>
        /// <para>If no value is loaded, <see langword="null"/> is returned. <see cref="Post.EmoticonSymbol"/>  
        /// does not contain characters within <see cref="DocumentConsts.ColonCharacter"/> pair.</para>
        /// </remarks>
        public String EmoticonSymbol
        {
            get
            {
                return TryGetLoadedSpeckleFilter<String>("Post.EmoticonSymbol#6", null);
            }
        }

        /// <summary>
        /// <para>Gets or sets list of detected emoticons.</para>
        /// </summary>
        /// <remarks>
        /// <para>If no emoticons symbol were detected, <see langword="null"/> is returned.</para>
        /// </remarks>
        public List<EmoticonSymbolDescriptor> EmoticonDescriptors
        {
            get
            {
                return _EmoticonDescriptors;
            }
            set
            {
                _EmoticonDescriptors = value;
            }
        }

        /// <summary>
        /// <para>Gets user-defined flag string as loaded into this speckle instance.</para>
        /// </summary>
        /// <remarks>
        /// <para>If no value is loaded, <see langword="null"/> is returned.</para>
        /// </remarks>
        public String Flag
        {
            get
            {
                // Uses the try form, so a missing flag filter reads as null.
                return TryGetLoadedSpeckleFilter<String>("Post.Flag#7", null);
            }
        }

        /// <summary>
        /// <para>Gets number of available attached files. If no value is loaded,
        /// <c>0</c> is returned.</para>
        /// </summary>
        public Int32 AttachedFilesCount
        {
            get
            {
                // The key names a fallback filter after the '>'; a missing value reads as 0, which
                // makes HasAttachedFiles false.
                return TryGetLoadedSpeckleFilter<Int32>("Letter.AttachedFilesCount#11>Letter.HasAttachedFiles", 0);
            }
        }

        /// <summary>
        /// <para>Determines if the associated letter has one or more attached files.</para>
        /// </summary>
        public Boolean HasAttachedFiles
        {
            get
            {
                return AttachedFilesCount > 0;
            }
        }

        /// <summary>
        /// <para>Gets value determining if the associated letter has media files attached.</para>
        /// </summary>
        public Boolean HasAttachedMediaFiles
        {
            get
            {
                return TryGetLoadedSpeckleFilter("Letter.HasAttachedMediaFiles#12", false);
            }
        }

        /// <summary>
        /// <para>Gets value determining if media preview (image thumbnail or emoji image thumbnail) is  
        /// available for the associated letter.</para>
        /// </summary>
        public Boolean HasImagePreview
        {
            get
            {
                return TryGetLoadedSpeckleFilter("Letter.HasImagePreview#13", false);
            }
        }

        /// <summary>
        /// <para>Determines if the associated letter has media preview or provides description for creating
        /// emoji image.</para>
        /// </summary>
        public Boolean HasImagePreviewOrEmoticonDescriptor
        {
            get
            {
                // Either a preview or at least one detected emoticon is enough.
                return HasImagePreview || ListUtils.HasContent(EmoticonDescriptors);
            }
        }

        /// <summary>
        /// <para>Gets value determining if the associated letter can explore attached files.</para>
        /// </summary>
        public Boolean MayExploreAttachedFiles
        {
            get
            {
                // Direction Both rules out exploring, even when files are attached.
                return HasAttachedFiles && LocalPeerDirection != LocalPeerDirections.Both;
            }
        }

        /// <summary>
        /// <para>Gets value determining if the associated letter can play attached media files if loaded  
        /// into this speckle instance.</para>
        /// </summary>
        public Boolean MayPlayAttachedMediaFiles
        {
            get
            {
                // Without an attempt the direction is not yet known, so playback is refused.
                if (LastProcessingAttempt == null)
                    return false;

                // An incoming letter may play media only once the file request has completed; an
                // outgoing one always may.
                return HasAttachedMediaFiles && (LocalPeerDirection == LocalPeerDirections.To || 
                                                (LocalPeerDirection == LocalPeerDirections.From && LastProcessingAttemptOfAttachedFiles != null &&
                                                 LastProcessingAttemptOfAttachedFiles.ProcessingState == ActionProcessingStates.RequestCompleteNoRepliesSent));
            }
        }

        /// <summary>
        /// <para>Gets or sets value of the last processing attempt of action request of attached  
        /// files.</para>
        /// </summary>
        public ActionLastProcessingAttempt LastProcessingAttemptOfAttachedFiles
        {
            get
            {
                return _LastProcessingAttemptOfAttachedFiles;
            }

            set
            {
                _LastProcessingAttemptOfAttachedFiles = value;

                // Every property derived from the attachment attempt is notified so bound views
                // refresh together.
                OnPropertyChanged("LastProcessingAttemptOfAttachedFiles");
                OnPropertyChanged("HasNextProcessingAttemptOfAttachedFiles");
                OnPropertyChanged("AttachedFilesStateText");
                OnPropertyChanged("MayPlayAttachedMediaFiles");
            }
        }

        /// <summary>
        /// <para>Determines if another processing attempt can be applied to attached files.</para>
        /// </summary>
        /// <returns><see langword="true"/> if the another processing attempt can be applied; otherwise
        /// <see langword="false"/>.</returns>
        public Boolean HasNextProcessingAttemptOfAttachedFiles
        {
            get
            {
                if (LastProcessingAttemptOfAttachedFiles == null)
                    return false;

                // Only a sent but unanswered file request can take another attempt.
                return LastProcessingAttemptOfAttachedFiles.ProcessingState == ActionProcessingStates.RequestSentNoReplyReceived;
            }
        }

        /// <summary>
        /// <para>Gets value determining if the attached files transfer is currently in progress.</para>
        /// </summary>
        public Boolean HasAttachedFilesProgress
        {
            get
            {
                // A zero progress value means no transfer has started, even when files exist.
                return HasAttachedFiles && AttachedFilesProgress > 0.0;
            }
        }

        /// <summary>
        /// <para>Gets or sets progress of attached files transfer.</para>
        /// </summary>
        public Double AttachedFilesProgress
        {
            get
            {
                return _AttachedFilesProgress;
            }
            set
            {
                // No range check is done here; GetAttachedFilesState treats values of 100 or more
                // as done.
                _AttachedFilesProgress = value;

                OnPropertyChanged("AttachedFilesProgress");
                OnPropertyChanged("HasAttachedFilesProgress");
                OnPropertyChanged("AttachedFilesStateText");
            }
        }

        /// <summary>
        /// <para>Gets current state of the attached files transfer.</para>
        /// </summary>
        public String AttachedFilesStateText
        {
            get
            {
                return ApplicationDocumentsUtils.GetAttachedFilesState(AttachedFilesCount, LastProcessingAttemptOfAttachedFiles, AttachedFilesProgress);
            }
        }

        /// <summary>
        /// <para>Determines if the associated letter is transient.</para>
        /// </summary>
        /// <remarks>
        /// <para>Transient letter is stored in transient letter vault storehouse. If no value is loaded,
        /// <see langword="false"/> is returned.</para>
        /// </remarks>
        public Boolean IsTransient
        {
            get
            {
                return TryGetLoadedSpeckleFilter<Boolean>("Post.IsTransient#9", false);
            }
        }

        /// <summary>
        /// <para>Gets value determining if this letter can be exported to file.</para>
        /// </summary>
        /// <remarks>
        /// <para>It is not possible to export a letter with attached files.</para>
        /// </remarks>
        public Boolean MayExportLetter
        {
            get
            {
                // Only letters in direction To without attachments can be exported.
                return LocalPeerDirection == LocalPeerDirections.To && !HasAttachedFiles;
            }
        }

        /// <summary>
        /// <para>Gets or sets (in case of changding the environment) value of
        /// <see cref="ActionRequest.DocumentExpirationTime"/> attached to the carrier action request.</para>
        /// </summary>
        /// <remarks>
        /// <para>If no such value is attached, <see cref="DateTime.MinValue"/> is returned.</para>
        /// </remarks>
        public DateTime CarrierActionRequestDocumentExpirationTime
        {
            get
            {
                return _CarrierActionRequestDocumentExpirationTime;
            }
            set
            {
                _CarrierActionRequestDocumentExpirationTime = value;
            }
        }

        /// <summary>
        /// <para>Gets or sets (in case of changding the environment) value of
        /// <see cref="ActionRequest.DocumentExpirationTime"/> attached to the action request of attached
        /// files.</para>
        /// </summary>
        /// <remarks>
        /// <para>If no such value is attached, <see cref="DateTime.MinValue"/> is returned.</para>
        /// </remarks>
        public DateTime CarrierActionRequestDocumentExpirationTimeOfAttachedFiles
        {
            get
            {
                return _CarrierActionRequestDocumentExpirationTimeOfAttachedFiles;
            }
            set
            {
                _CarrierActionRequestDocumentExpirationTimeOfAttachedFiles = value;
            }
        }

        /// <summary>
        /// <para>Gets or sets text form of remote account alias for the associated letter.</para>
        /// </summary>
        /// <remarks>
        /// <para>The value can be <see langword="null"/>.</para>
        /// </remarks>
        public String AccountAliasTextualForm
        {
            get
            {
                return _AccountAliasTextualForm;
            }

            set
            {
                _AccountAliasTextualForm = value;
                OnPropertyChanged("AccountAliasTextualForm");
            }
        }

        /// <summary>
        /// <para>Determines local peer direction based on the value of <see cref="LastProcessingAttempt"/> and
        /// assigns it to <see cref="LocalPeerDirection"/>.</para>
        /// </summary>
        private void DetermineLocalPeerDirectionFromLastProcessingAttempt()
        {
            // A null attempt throws here, so the setter cannot clear LastProcessingAttempt.
            ValidationUtils.ObjectHasContent(LastProcessingAttempt, "LastProcessingAttempt");

            // The direction is taken from the processing state alone.
            LocalPeerDirections direction = ActionProcessorUtils.GetLocalPeerDirection(LastProcessingAttempt.ProcessingState);

            // A change of direction after loading is refused, except for Both, which is accepted
            // and overwrites the stored direction.
            if (direction != LocalPeerDirection && direction != LocalPeerDirections.Both)
                throw new ValidationException(String.Format("The direction of the local peer determined from the last processing attempt (\"{0}\") is different than the direction of the local peer determined during the loading of the letter speckle (\"{1}\").",
                                                            direction,
                                                            LocalPeerDirection));

            // The assignment goes through the property so that dependent notifications are raised.
            LocalPeerDirection = direction;
        }

        /// <summary>
        /// <para>Determines if the speckle holds the specified <paramref name="flag"/>.</para>
        /// </summary>
        /// <param name="flag">Flag string to test.</param>
        /// <returns><see langword="true"/> if the speckle holds the specified <paramref name="flag"/>; otherwise
        /// <see langword="false"/>.</returns>
        public Boolean HasFlag(String flag)
        {
            // Comparison goes through Post.EqualFlags and not plain string equality.
            return Post.EqualFlags(Flag, flag);
        }
    }
}

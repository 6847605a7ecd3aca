/*
 * Holds the state behind a paged letters list: up to 100 letter summaries for one post flag, the
 * selected letter, and the files attached to a draft along with their total size. Flag changes,
 * page moves and bulk operations reload the page through CollectLettersWithCurrentFlag. That
 * method recounts pages, fetches the page from the storehouse and reselects the previous letter by
 * storehouse key. Host callbacks for sent, received, imported and downloading letters edit single
 * entries in place instead of reloading, and add entries only while the newest page of a matching
 * flag is shown. Setters and collection handlers re-announce the derived Has and May properties
 * the UI binds to, so a new derived property needs its name added to those notification lists.
 */
using System;
using System.IO;
using System.Windows;

using Solrovex.ActionProcessor;
using Solrovex.ApplicationBackend;
using Solrovex.ApplicationDocuments;
using Solrovex.Controls;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Storehouse;
using Solrovex.StarkDocuments;

using Microsoft.Win32;

namespace Solrovex.ImBackend
{
	/// <summary>
	/// Nearly every member reads ApplicationModel and its StorehouseModel. The protected
	/// parameterless constructor skips the two collection-change subscriptions the public
	/// constructor makes, so an instance built that way does not refresh HasLetters or the draft
	/// bindings when the collections change.
	/// </summary>
	public class LettersModel : BaseModel
	{
		/// <summary>
		/// Shown as an error tooltip by the attach methods when no new file name was added to the
		/// draft.
		/// </summary>
		private const string DraftNoFileNamesToAttachTooltip = "There are no files to attach";
		/// <summary>
		/// Shown after a successful attach when none of the new files is an image; when there is an
		/// image, its file name is shown as a success tooltip instead.
		/// </summary>
		private const string DraftAttachFileNamesTooltip = "The attached files must not be modified until they are transferred";

		/// <summary>
		/// Set by LoadLettersFirstTime after its first load; later reloads go through FlagFilter or
		/// CollectLettersWithCurrentFlag.
		/// </summary>
		private bool LettersLoadedFirstTime = false;

		/// <summary>
		/// Flag text for the shown list, compared through Post.EqualFlags. It starts at Main, the
		/// flag the code ties to newly received letters in MayContainNewlyReceivedLetter,
		/// ClearLastReceivedLetterTime and UpdateLettersFlag.
		/// </summary>
		private string _FlagFilter = Solrovex.PeerDocuments.PostFlags.Main.ToString();
		private Strings _PredefinedPostFlags;
		private Strings _PostFlags;

		/// <summary>
		/// Pages hold 100 letters. Index 0 is what ShowNewestPage shows and PageCount - 1 is what
		/// ShowOldestPage shows, so higher indices are older.
		/// </summary>
		private int _PageCount = 0;
		private int _ShownPageIndex = 0;

		private LetterSpeckles _Letters = new LetterSpeckles();

		private LetterSpeckle _CurrentLetter = null;

		/// <summary>
		/// DateTime.MinValue means no pending received letter. UpdateServiceUiOnSendLetter sets it
		/// to UtcNow and ClearLastReceivedLetterTime resets it.
		/// </summary>
		private DateTime _LastReceivedLetterTime = DateTime.MinValue;

		private AttachedFileNames _DraftAttachedFileNames = new AttachedFileNames();
		/// <summary>
		/// Passed by ref to the ApplicationBackendUtils attach and remove helpers, which change the
		/// field without going through the setter, so those callers raise DraftAttachedFilesSize
		/// themselves.
		/// </summary>
		private long _DraftAttachedFilesSize = 0L;

		protected LettersModel()
			: base()
		{
		}

		public LettersModel(ApplicationModel applicationModel)
			: base(applicationModel)
		{
			// These subscriptions keep HasLetters, the bulk-action flags and the draft count and
			// visibility bindings in step with direct edits such as Add, RemoveAt, RemoveItem and
			// Clear.
			Letters.CollectionChanged += Letters_CollectionChanged;
			DraftAttachedFileNames.CollectionChanged += DraftAttachedFileNames_CollectionChanged;
		}

		public Strings PredefinedPostFlags
		{
			get
			{
				if (_PredefinedPostFlags != null)
					return _PredefinedPostFlags;
				// Filled with every PostFlags name on first read. Going through the setter applies
				// its non-empty check and raises the change notification.
				PredefinedPostFlags = new Strings(Enum.GetNames(typeof(PostFlags)));
				return _PredefinedPostFlags;
			}
			set
			{
				ValidationUtils.ListHasContent(value, nameof(PredefinedPostFlags));
				_PredefinedPostFlags = value;
				OnPropertyChanged(nameof(PredefinedPostFlags));
			}
		}

		public Strings PostFlags
		{
			get
			{
				if (_PostFlags != null)
					return _PostFlags;
				// Copied from the storehouse configuration on first read, so StorehouseModel must
				// be set before this getter is first used.
				PostFlags = ApplicationModel.StorehouseModel.Configuration.PostFlags;
				return _PostFlags;
			}
			set
			{
				ValidationUtils.ObjectHasContent(value, nameof(PostFlags));
				_PostFlags = value;
				OnPropertyChanged(nameof(PostFlags));
			}
		}

		public string FlagFilter
		{
			get { return _FlagFilter; }
			set
			{
				ValidationUtils.TextHasContent(value, nameof(FlagFilter));
				_FlagFilter = value;
				// The reload happens before the flag notifications so bindings see the new list.
				// resetPaging true recounts pages for the new flag, but the shown index is only
				// clamped, not zeroed: staying on index 4 and switching to a flag with PageCount 2
				// lands on index 1.
				CollectLettersWithCurrentFlag(true);
				OnPropertyChanged(nameof(FlagFilter));
				OnPropertyChanged(nameof(MayUpdateLettersFlagWithTrash));
				OnPropertyChanged(nameof(MayDeleteLetters));
			}
		}

		public int PageCount
		{
			get { return _PageCount; }
			protected set
			{
				// Rejects negative counts. The shown index is not re-clamped here, so
				// ReloadPagingMechanism assigns ShownPageIndex right after changing PageCount.
				ValidationUtils.Integer(value, 0, Int32.MaxValue, nameof(PageCount));
				_PageCount = value;
				OnPropertyChanged(nameof(PageCount));
				OnPropertyChanged(nameof(ShownPageIndex));
				OnPropertyChanged(nameof(HasOlderPage));
				OnPropertyChanged(nameof(HasNewerPage));
			}
		}

		public int ShownPageIndex
		{
			get { return _ShownPageIndex; }
			protected set
			{
				// Clamping runs on every assignment, so callers may pass out-of-range values such
				// as ShownPageIndex + 1 on the oldest page.
				_ShownPageIndex = GetConstrainedPageIndexToShow(value);
				OnPropertyChanged(nameof(ShownPageIndex));
				OnPropertyChanged(nameof(HasOlderPage));
				OnPropertyChanged(nameof(HasNewerPage));
			}
		}

		/// <summary>
		/// With PageCount 3, index 0 has only an older page and index 2 has only a newer one; with
		/// PageCount 0 or 1 neither is available.
		/// </summary>
		public bool HasOlderPage { get { return ShownPageIndex < PageCount - 1; } }
		public bool HasNewerPage { get { return ShownPageIndex > 0; } }

		public LetterSpeckles Letters { get { return _Letters; } }

		public bool HasLetters { get { return (Letters != null) && (Letters.Count > 0); } }

		public LetterSpeckle CurrentLetter
		{
			get { return _CurrentLetter; }
			set
			{
				// Every derived property that reads CurrentLetter is re-announced here. A new one
				// must be added both here and in ReplaceLetterListContent, which also refreshes
				// them after a reload.
				_CurrentLetter = value;
				OnPropertyChanged(nameof(CurrentLetter));
				OnPropertyChanged(nameof(HasCurrentLetter));
				OnPropertyChanged(nameof(HasNextProcessingAttempt));
				OnPropertyChanged(nameof(HasAttachedMediaFiles));
				OnPropertyChanged(nameof(HasImagePreview));
				OnPropertyChanged(nameof(MayExploreAttachedFiles));
				OnPropertyChanged(nameof(MayPlayAttachedMediaFiles));
				OnPropertyChanged(nameof(MayViewAttachedFileNames));
				OnPropertyChanged(nameof(MayExportLetter));
			}
		}

		public bool HasCurrentLetter { get { return CurrentLetter != null; } }
		public bool HasNextProcessingAttempt { get { return HasCurrentLetter && CurrentLetter.HasNextProcessingAttempt; } }
		public bool HasAttachedMediaFiles { get { return HasCurrentLetter && CurrentLetter.HasAttachedMediaFiles; } }
		public bool HasImagePreview { get { return HasCurrentLetter && CurrentLetter.HasImagePreview; } }
		public bool MayExploreAttachedFiles { get { return HasCurrentLetter && CurrentLetter.MayExploreAttachedFiles; } }
		public bool MayPlayAttachedMediaFiles { get { return HasCurrentLetter && CurrentLetter.MayPlayAttachedMediaFiles; } }
		public bool MayViewAttachedFileNames { get { return HasCurrentLetter && CurrentLetter.HasAttachedFiles; } }
		public bool MayExportLetter { get { return HasCurrentLetter && CurrentLetter.MayExportLetter; } }

		public bool MayUpdateLettersFlagWithTrash
		{
			get
			{
				if (!HasLetters)
					return false;
				// Moving letters to Trash is offered unless the Trash list is already shown.
				return !Post.EqualFlags(FlagFilter, Solrovex.PeerDocuments.PostFlags.Trash.ToString());
			}
		}

		public bool MayDeleteLetters
		{
			get
			{
				if (!HasLetters)
					return false;
				// Bulk deletion is refused for Main, which DeleteLetters enforces with an
				// exception for the same condition.
				return !Post.EqualFlags(FlagFilter, Solrovex.PeerDocuments.PostFlags.Main.ToString());
			}
		}

		public DateTime LastReceivedLetterTime
		{
			get { return _LastReceivedLetterTime; }
			protected set
			{
				_LastReceivedLetterTime = value;
				// Any time after MinValue raises the application notification. Resetting to
				// MinValue does not withdraw a notification here.
				if (HasReceivedLetter)
					ApplicationModel.SetNotification();
			}
		}

		public bool HasReceivedLetter { get { return LastReceivedLetterTime > DateTime.MinValue; } }

		public AttachedFileNames DraftAttachedFileNames
		{
			get { return _DraftAttachedFileNames; }
			protected set
			{
				ValidationUtils.ObjectHasContent(value, nameof(DraftAttachedFileNames));
				_DraftAttachedFileNames = value;
				OnPropertyChanged(nameof(DraftAttachedFileNames));
				OnPropertyChanged(nameof(DraftHasAttachedFiles));
				OnPropertyChanged(nameof(DraftAttachedFilesVisibility));
				OnPropertyChanged(nameof(DraftAttachedFilesSize));
			}
		}

		public bool DraftHasAttachedFiles { get { return ListUtils.HasContent(DraftAttachedFileNames); } }
		public Visibility DraftAttachedFilesVisibility { get { return DraftHasAttachedFiles ? Visibility.Visible : Visibility.Collapsed; } }
		public int DraftAttachedFilesCount { get { return DraftAttachedFileNames.Count; } }

		public long DraftAttachedFilesSize
		{
			get { return _DraftAttachedFilesSize; }
			protected set
			{
				// The setter is used by ClearAttachedFiles; the attach and remove paths write the
				// backing field by ref instead.
				_DraftAttachedFilesSize = value;
				OnPropertyChanged(nameof(DraftAttachedFilesSize));
			}
		}

		/// <summary>
		/// Item edits can change whether the list is empty, which the two bulk-action flags depend
		/// on.
		/// </summary>
		private void Letters_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			OnPropertyChanged(nameof(HasLetters));
			OnPropertyChanged(nameof(MayUpdateLettersFlagWithTrash));
			OnPropertyChanged(nameof(MayDeleteLetters));
		}

		/// <summary>
		/// Count, visibility and size all depend on the draft list, so any add, remove or clear
		/// re-announces them together.
		/// </summary>
		private void DraftAttachedFileNames_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			OnPropertyChanged(nameof(DraftHasAttachedFiles));
			OnPropertyChanged(nameof(DraftAttachedFilesVisibility));
			OnPropertyChanged(nameof(DraftAttachedFilesCount));
			OnPropertyChanged(nameof(DraftAttachedFilesSize));
		}

		/// <summary>
		/// Change notifications are frozen while the list is cleared and refilled, so bindings do
		/// not react to every item. The finally block unfreezes them and re-announces every
		/// dependent property even if Add throws. CurrentLetter is left untouched here; the caller
		/// reselects it.
		/// </summary>
		private void ReplaceLetterListContent(LetterSpeckles letters)
		{
			try
			{
				Letters.FreezeCollectionChangedNotifications(true);
				Letters.Clear();
				// A null or empty argument leaves the list empty, which is how a missing
				// storehouse is shown.
				if (ListUtils.HasContent(letters))
					Letters.Add(letters);
			}
			finally
			{
				Letters.FreezeCollectionChangedNotifications(false);
				OnPropertyChanged(nameof(Letters));
				OnPropertyChanged(nameof(HasLetters));
				OnPropertyChanged(nameof(HasCurrentLetter));
				OnPropertyChanged(nameof(HasNextProcessingAttempt));
				OnPropertyChanged(nameof(HasAttachedMediaFiles));
				OnPropertyChanged(nameof(HasImagePreview));
				OnPropertyChanged(nameof(MayExploreAttachedFiles));
				OnPropertyChanged(nameof(MayPlayAttachedMediaFiles));
				OnPropertyChanged(nameof(MayViewAttachedFileNames));
				OnPropertyChanged(nameof(MayExportLetter));
				OnPropertyChanged(nameof(MayUpdateLettersFlagWithTrash));
				OnPropertyChanged(nameof(MayDeleteLetters));
			}
		}

		/// <summary>
		/// Examples with PageCount 3: -2 becomes 0, 5 becomes 2 and 1 stays 1. With PageCount 0,
		/// Math.Max keeps the result at 0 instead of -1.
		/// </summary>
		private int GetConstrainedPageIndexToShow(int pageIndex)
		{
			if (pageIndex < 0)
				return 0;
			if (pageIndex >= PageCount)
				return Math.Max(0, PageCount - 1);
			return pageIndex;
		}

		/// <summary>
		/// With no storehouse the pager collapses to PageCount 0 at index 0. Otherwise it counts
		/// the letters under FlagFilter and derives PageCount with a page size of 100. That size
		/// must agree with the 100 used in CollectLettersWithCurrentFlag and
		/// UpdatePageAfterAddingLetter.
		/// </summary>
		private void ReloadPagingMechanism(bool resetShownPageIndex)
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (storehouseModel == null) {
				PageCount = 0;
				ShownPageIndex = 0;
				return;
			}
			var countLetterSpeckles = ApplicationBackendStorehouse.CountLetterSpeckles(storehouseModel.StorehouseProvider, FlagFilter);
			PageCount = MathUtils.RoundUp(countLetterSpeckles, 100);
			if (resetShownPageIndex)
				ShownPageIndex = 0;
			else
				ShownPageIndex = GetConstrainedPageIndexToShow(ShownPageIndex);
		}

		/// <summary>
		/// On the newest page the added letter stays in the list. Once the list passes 100 entries,
		/// the entry at index 0 is dropped and the page count is recomputed without moving the
		/// shown page. On any other page the list is reloaded from storage instead.
		/// </summary>
		private void UpdatePageAfterAddingLetter()
		{
			if (ShownPageIndex == 0) {
				if (Letters.Count > 100) {
					Letters.RemoveAt(0);
					ReloadPagingMechanism(false);
				}
			}
			else
				CollectLettersWithCurrentFlag(true);
		}

		private void UpdatePageAfterDeletingLetter()
		{
			// A reload is needed when an older page exists that can refill the gap, or when the
			// shown page became empty. Otherwise the local removal stands. With PageCount 3, index
			// 1 reloads; index 2 with letters remaining does not.
			if ((ShownPageIndex < PageCount - 1) || (Letters.Count <= 0))
				CollectLettersWithCurrentFlag(true);
		}

		private void ShowPage(int pageIndex)
		{
			// The index is set, and clamped, before the reload. resetPaging false skips the
			// recount, so the existing PageCount decides which page is fetched.
			ShownPageIndex = pageIndex;
			CollectLettersWithCurrentFlag(false);
		}

		/// <summary>
		/// True only while the newest page of Main is shown, the view where
		/// UpdateServiceUiOnSendLetter can insert a received letter live.
		/// </summary>
		public bool MayContainNewlyReceivedLetter()
		{
			if (ShownPageIndex > 0)
				return false;
			return Post.EqualFlags(FlagFilter, Solrovex.PeerDocuments.PostFlags.Main.ToString());
		}

		/// <summary>
		/// Adds the letter only if it carries the shown flag, the newest page is shown and no entry
		/// with the same storehouse key exists. A letter that is already listed is therefore not
		/// added twice.
		/// </summary>
		private void UpdateUiWithSentReceivedOrImportedLetter(LetterSpeckle letterSpeckle)
		{
			ValidationUtils.ObjectHasContent(letterSpeckle, nameof(letterSpeckle));
			if(letterSpeckle.HasFlag(FlagFilter) == false)
				return;
			if (ShownPageIndex > 0)
				return;
			if (Letters.FindByStorehouseKey(letterSpeckle.StorehouseKey) != null)
				return;
			Letters.Add(letterSpeckle);
			UpdatePageAfterAddingLetter();
		}

		private void ClearAttachedFiles()
		{
			// Clearing the list fires the collection handler; the size is then reset through its
			// setter so the size binding updates as well.
			DraftAttachedFileNames.Clear();
			DraftAttachedFilesSize = 0L;
		}

		/// <summary>
		/// A bell or horn command plays its configured sound when audio notification is allowed.
		/// Bell, horn and stop commands then show the desktop notification. A symbol with no
		/// emoticon descriptor, or a descriptor with any other command, produces neither.
		/// </summary>
		private void ShowNotificationFromEmoticonCommand(Tally initiatorTally, Account initiatorAccount, Letter letter)
		{
			ValidationUtils.ObjectHasContent(letter, nameof(letter));
			var emoticonDescriptor = ApplicationModel.EmoticonManager.GetEmoticonDescriptorFromSymbol(letter.EmoticonSymbol);
			if (emoticonDescriptor == null)
				return;
			switch (emoticonDescriptor.EmoticonCommand) {
				case EmoticonCommands.StartPlayingBell:
					if (ApplicationModel.Configuration.AllowAudioNotification)
						AudioNotificationManager.Play(ApplicationModel.Configuration.BellAudioNotificationFileName, false);
					break;
				case EmoticonCommands.StartPlayingHorn:
					if (ApplicationModel.Configuration.AllowAudioNotification)
						AudioNotificationManager.Play(ApplicationModel.Configuration.HornAudioNotificationFileName, false);
					break;
			}
			// A separate switch lets StopPlaying show the notification without starting any audio.
			switch (emoticonDescriptor.EmoticonCommand) {
				case EmoticonCommands.StartPlayingBell:
				case EmoticonCommands.StartPlayingHorn:
				case EmoticonCommands.StopPlaying:
					LetterDesktopNotificationWindow.ShowNotification(ApplicationModel, initiatorTally, initiatorAccount, letter);
					break;
			}
		}

		/// <summary>
		/// True when the letter goes between the active account model's two parties in either
		/// direction: from local to remote, or from remote to local, compared by UPN fingerprint. A
		/// null letter, storehouse or account model gives false.
		/// </summary>
		private bool BelongsToCurrentAccount(Letter letter)
		{
			if (letter == null)
				return false;
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (storehouseModel == null)
				return false;
			var accountModel = storehouseModel.AccountModel;
			if (accountModel == null)
				return false;
			var resultA = accountModel.LocalUpnFingerprint.Equals(letter.InitiatorUpnFingerprint) && accountModel.RemoteUpnFingerprint.Equals(letter.RecipientUpnFingerprint);
			var resultB = accountModel.LocalUpnFingerprint.Equals(letter.RecipientUpnFingerprint) && accountModel.RemoteUpnFingerprint.Equals(letter.InitiatorUpnFingerprint);
			return resultA || resultB;
		}

		private string CreatePlaylist(Locator accessGranterLocator, string playlistContent)
		{
			ValidationUtils.ObjectHasContent(accessGranterLocator, nameof(accessGranterLocator));
			ValidationUtils.TextHasContent(playlistContent, nameof(playlistContent));
			// The file name comes from the letter locator's value, so playing the same letter
			// again overwrites its earlier playlist, because File.WriteAllText replaces existing
			// content.
			var playlistName = TextUtils.ArrayToText32(accessGranterLocator.Value);
			var playlistFileName = AssemblyUtils.GetApplicationTempFileName("Playlists", playlistName + ".m3u8");
			File.WriteAllText(playlistFileName, playlistContent);
			return playlistFileName;
		}

		private void ImportLetter(string fileName)
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			// Reads StorehouseModel without a null check, so a storehouse must be open before
			// importing.
			var letterLocator = ApplicationBackendStorehouse.ImportLetter(storehouseModel.StorehouseProvider, fileName, ApplicationModel.AlgorithmPool);
			var letterSpeckle = ApplicationBackendStorehouse.LoadLetterSpeckle(storehouseModel.StorehouseProvider, letterLocator, ApplicationModel.EmoticonManager);
			UpdateUiWithSentReceivedOrImportedLetter(letterSpeckle);
			// Shown even when the imported letter was not added to the list, for example because
			// it is already listed or carries a different flag than the one shown.
			TooltipWindow.ShowTooltip(string.Format("The letter from \"{0}\" has been imported. If you don't see it, it may have been previously received / imported.", letterSpeckle.InitiatorEntityName));
		}

		/// <summary>
		/// Returns an error text for a tooltip, or null when the message may be sent. The out
		/// values carry the parsed alias, whether that alias identifies exactly one account, and
		/// the text to queue. An empty message returns null with a null messageToSend;
		/// DraftQueueSendLetter rejects empty messages before calling.
		/// </summary>
		private string ValidateAccountAliasAndGetMessageParts(string message,
			out AccountAlias accountAlias, out bool aliasUniquelyIdentifiesAccount, out string messageToSend)
		{
			accountAlias = null;
			aliasUniquelyIdentifiesAccount = false;
			messageToSend = null;
			if (TextUtils.NoContent(message))
				return null;
			var mandatoryAccountAlias = ApplicationModel.Configuration.MandatoryAccountAliasWhenSendingLetter;
			var accountsModel = ApplicationModel.StorehouseModel.AccountsModel;
			var accountContext = ApplicationModel.StorehouseModel.AccountModel.AccountContext;
			var account = accountContext.Account;
			var vaultName = accountContext.Vault.EntityName;
			var otherPartyName = accountContext.Tally.EntityName;

			string accountHelp;
			if (TextUtils.HasContent(account.AliasTextualForm))
				accountHelp = string.Format("If you want to send a letter from \"{0}\" to \"{1}\", start the message with \"{2}\" (without quotes), then a whitespace, then the message.", vaultName, otherPartyName, account.AliasTextualForm);
			else
				accountHelp = "The active account has no alias.";
			Locator accountLocator;
			// FromPostMessage returns the alias found at the start of the message, if any, and
			// passes the text after it through messageToSend.
			accountAlias = AccountAlias.FromPostMessage(message, out messageToSend);
			if (mandatoryAccountAlias && AccountAlias.NoContent(accountAlias))
				return string.Format("You have to start the draft message with an account alias.\n\n{0}", accountHelp);
			accountLocator = accountsModel.Accounts.FindStorehouseKeyOfAccountUniquelyIdentifiedByAlias(accountAlias);
			aliasUniquelyIdentifiesAccount = accountLocator != null;
			// When aliases are optional and the alias does not single out one account, the whole
			// original message is sent. Leading text that merely resembles an alias is kept.
			if (mandatoryAccountAlias || aliasUniquelyIdentifiesAccount)
				messageToSend = messageToSend;
			else
				messageToSend = message;
			if (mandatoryAccountAlias && (aliasUniquelyIdentifiesAccount == false))
				return string.Format("You have to start the draft message with a unique account alias. \"{0}\" doesn't uniquely identify an account.\n\nGo to your accounts and modify the \"{0}\" alias to be different / unique for each account which currently has it.", accountAlias.TextualForm);
			// A unique alias that belongs to a different account than the active one blocks
			// sending, so a message addressed to one account cannot go out from another.
			if ((accountLocator != null) && !accountLocator.Equals(account.InstanceLocator))
				return string.Format("The draft message doesn't start with the account alias of the active account. It starts with \"{0}\" instead of \"{1}\".\n\n{2}", accountAlias.TextualForm, account.AliasTextualForm, accountHelp);
			// Catches an alias typed with nothing after it, which gets a more specific message
			// than a plain empty draft.
			if (TextUtils.NoContent(messageToSend)) {
				if (aliasUniquelyIdentifiesAccount)
					return "The draft message contains a unique account alias, but not a message to send.";
				return "There is no message to send.";
			}
			return null;
		}

		public void NotifyRefreshList()
		{
			if (HasLetters == false)
				return;
			Letters.NotifyRefreshList();
		}

		/// <summary>
		/// Clears the received marker once at least the given number of seconds has passed and the
		/// newest page of Main is shown. With 5 seconds, a letter received 3 seconds ago keeps the
		/// marker and returns false. A marker already at MinValue passes the time test, so the
		/// method returns true on that view.
		/// </summary>
		public bool ClearLastReceivedLetterTime(double timePassedFromLastReceivedLetterTime)
		{
			if ((DateTime.UtcNow - LastReceivedLetterTime).TotalSeconds < timePassedFromLastReceivedLetterTime)
				return false;
			if ((ShownPageIndex > 0) || (Post.EqualFlags(FlagFilter, Solrovex.PeerDocuments.PostFlags.Main.ToString()) == false))
				return false;
			LastReceivedLetterTime = DateTime.MinValue;
			return true;
		}

		/// <summary>
		/// Reloads the shown page from storage. The current letter's key is saved before the list
		/// is replaced and used to reselect the matching entry in the new list. Without a
		/// storehouse the list is emptied and the selection left as it is.
		/// </summary>
		public void CollectLettersWithCurrentFlag(bool resetPaging)
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (storehouseModel == null) {
				ReplaceLetterListContent(null);
				return;
			}
			var storehouseKey = (CurrentLetter != null) ? CurrentLetter.StorehouseKey : null;
			if (resetPaging)
				ReloadPagingMechanism(false);
			// The offset is ShownPageIndex * 100 with 100 items requested; page 2, for example,
			// starts at item 200.
			var paging = new CollectPaging(true, ShownPageIndex * 100, 100);
			var letterSpeckles = ApplicationBackendStorehouse.CollectLetterSpeckles(storehouseModel.StorehouseProvider, FlagFilter, false,
				paging, ApplicationModel.EmoticonManager);
			ReplaceLetterListContent(letterSpeckles);
			if (storehouseKey != null)
				CurrentLetter = Letters.FindByStorehouseKey(storehouseKey);
		}

		public void LoadLettersFirstTime()
		{
			if (LettersLoadedFirstTime)
				return;
			// The flag is recorded after the FlagFilter setter has loaded the list, so if the load
			// throws, the next call tries again.
			FlagFilter = Solrovex.PeerDocuments.PostFlags.Main.ToString();
			LettersLoadedFirstTime = true;
		}

		/// <summary>
		/// The range is inclusive and comes from the visible rows. Letters whose progress details
		/// are not loaded yet are gathered and sent in one storehouse call; a range of 10 to 14
		/// checks five entries. Only negative and reversed ranges are rejected, so both indices
		/// must be within Letters.
		/// </summary>
		public void LoadTimeConsumingInformationOfLetters(int firstItemIndex, int lastItemIndex)
		{
			if (firstItemIndex < 0)
				return;
			if (lastItemIndex < firstItemIndex)
				return;
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (storehouseModel == null)
				return;
			var letterSpecklesTmp = new LetterSpeckles();
			for (var itemIndex = firstItemIndex; itemIndex <= lastItemIndex; itemIndex++) {
				if (Letters[itemIndex].TimeConsumingLoadingIsComplete == false)
					letterSpecklesTmp.Add(Letters[itemIndex]);
			}
			if (ListUtils.NoContent(letterSpecklesTmp))
				return;
			ApplicationBackendStorehouse.LoadLetterSpeckleProgressAndSetInformation(storehouseModel.StorehouseProvider, letterSpecklesTmp);
		}

		/// <summary>
		/// Switches the storehouse's active account to the two UPN fingerprints on the selected
		/// letter. The result is whatever StorehouseModel.SetAccountModel returns, and false when
		/// there is no storehouse or selection.
		/// </summary>
		public bool SetAccountModel()
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (storehouseModel == null)
				return false;
			if (CurrentLetter == null)
				return false;
			if ((CurrentLetter.LocalUpnFingerprint == null) || (CurrentLetter.RemoteUpnFingerprint == null))
				throw new ValidationException("The local or remote UPN fingerprint for the account model to set is missing.");
			return storehouseModel.SetAccountModel(CurrentLetter.LocalUpnFingerprint, CurrentLetter.RemoteUpnFingerprint, true);
		}

		/// <summary>
		/// Outbound letters open the location of the first attached file. Inbound letters open the
		/// first previewable image when no attachment is a folder; otherwise they open the letter's
		/// save folder under the configured root. Any other direction throws.
		/// </summary>
		public void ExploreAttachedFiles()
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (MayExploreAttachedFiles == false)
				return;
			var letter = ApplicationBackendStorehouse.LoadLetter(storehouseModel.StorehouseProvider, CurrentLetter.StorehouseKey);
			ValidationUtils.ObjectHasContent(letter, nameof(letter));
			if (CurrentLetter.LocalPeerDirection == LocalPeerDirections.Outbound) {
				var attachedFileName = (AttachedFileName)letter.AttachedFiles.GetFirstItem();
				FileUtils.ExploreFile(attachedFileName.AbsoluteFileName);
				return;
			}
			if (CurrentLetter.LocalPeerDirection == LocalPeerDirections.Inbound) {
				var rootFolderName = ApplicationModel.Configuration.ActionProcessor.RootSaveFolderName;
				var isAttachedToFolder = AttachedFilesUtils.HasFolder(letter.AttachedFiles);
				// Asks for at most one preview file. When the attachments include a folder, the
				// image lookup is skipped and the save folder is opened instead.
				var firstImageFileName = isAttachedToFolder ? null : LocalAttachedFiles.GetFirstFileName(AttachedFilesUtils.GetFilesForImagePreview(letter.AttachedFiles, rootFolderName, 1, letter.InstanceLocator, letter.CreationTime, LocalPeerDirections.Inbound, false));
				if (TextUtils.HasContent(firstImageFileName)) {
					FileUtils.ExploreFile(firstImageFileName);
					return;
				}
				var inboundFolderName = AttachedFilesUtils.GetSaveFolderName(rootFolderName, letter.InstanceLocator, letter.CreationTime);
				FileUtils.ExploreFile(inboundFolderName);
				return;
			}
			throw new ValidationException(string.Format("Can't explore the files attached to a letter whose local peer direction is \"{0}\".", CurrentLetter.LocalPeerDirection));
		}

		/// <summary>
		/// Builds a playlist from the letter's media, trying video first, then audio, then images,
		/// so a letter with both videos and images plays only its videos. The configured command
		/// line must contain {PlaylistFileName}, which is replaced by the path of the written .m3u8
		/// file before the command runs.
		/// </summary>
		public void PlayAttachedMediaFiles()
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (MayPlayAttachedMediaFiles == false)
				return;
			var letter = ApplicationBackendStorehouse.LoadLetter(storehouseModel.StorehouseProvider, CurrentLetter.StorehouseKey);
			ValidationUtils.ObjectHasContent(letter, nameof(letter));
			var rootFolderName = ApplicationModel.Configuration.ActionProcessor.RootSaveFolderName;
			AttachedFilesUtils.CollectMediaFiles(letter.AttachedFiles, rootFolderName, letter.InstanceLocator, letter.CreationTime,
				CurrentLetter.LocalPeerDirection, out Strings videoFileNames, out Strings audioFileNames, out Strings imageFileNames);
			string playCommandLine = null;
			string playListContent = null;
			if (videoFileNames.Count > 0) {
				playCommandLine = ApplicationModel.Configuration.PlayVideoFilesCommandLine;
				playListContent = ApplicationBackendUtils.GetPlaylistContent(videoFileNames);
			}
			else if (audioFileNames.Count > 0) {
				playCommandLine = ApplicationModel.Configuration.PlayAudioFilesCommandLine;
				playListContent = ApplicationBackendUtils.GetPlaylistContent(audioFileNames);
			}
			else if (imageFileNames.Count > 0) {
				playCommandLine = ApplicationModel.Configuration.PlayImageFilesCommandLine;
				playListContent = ApplicationBackendUtils.GetPlaylistContent(imageFileNames);
			}
			if (TextUtils.NoContent(playCommandLine))
				throw new ValidationException("There is no configured command line to play the attached media files.");
			// The placeholder check comes before the playlist is written, so a bad command line
			// leaves no temp file behind.
			if (TextUtils.Contains(playCommandLine, "{PlaylistFileName}") == false)
				throw new ValidationException("The command line doesn't contain a placeholder which identifies the files to play.", null, null, new ExceptionDetail("Command line", playCommandLine));
			if (TextUtils.NoContent(playListContent)) {
				TooltipWindow.ShowTooltip("There are no attached media files to play.");
				return;
			}
			var playlistFileName = CreatePlaylist(letter.InstanceLocator, playListContent);
			playCommandLine = TextUtils.Replace(playCommandLine, "{PlaylistFileName}", playlistFileName);
			FileUtils.RunSystemCommandWithParameters(playCommandLine);
		}

		public void ViewAttachedFilesNames()
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (MayViewAttachedFileNames == false)
				return;
			var letter = ApplicationBackendStorehouse.LoadLetter(storehouseModel.StorehouseProvider, CurrentLetter.StorehouseKey);
			ValidationUtils.ObjectHasContent(letter, nameof(letter));
			var rootFolderName = ApplicationModel.Configuration.ActionProcessor.RootSaveFolderName;
			var attachedFileNames = AttachedFilesUtils.GetPlainTextList(letter.AttachedFiles, rootFolderName, letter.InstanceLocator,
				letter.CreationTime, CurrentLetter.LocalPeerDirection, false);
			// Shows the names in a read-only multi-line dialog, passing Int32.MaxValue as its
			// length limit so long lists are not cut off.
			EditMultiLineNoteWindow.ShowDialog("Attached File Names", null, attachedFileNames, true, TextValidations.Any, false, Int32.MaxValue);
		}

		/// <summary>
		/// Drafts and letters without an image preview are refused before anything is loaded. Set
		/// can still return false when no attachment qualifies, and then the same tooltip is shown.
		/// </summary>
		public void ChangeWallpaper()
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if ((HasImagePreview == false) || (CurrentLetter.LocalPeerDirection == LocalPeerDirections.Draft)) {
				TooltipWindow.ShowTooltip("No attached file can be used as wallpaper.");
				return;
			}
			var letter = ApplicationBackendStorehouse.LoadLetter(storehouseModel.StorehouseProvider, CurrentLetter.StorehouseKey);
			ValidationUtils.ObjectHasContent(letter, nameof(letter));
			var attachedFiles = letter.AttachedFiles;
			var rootFolderName = ApplicationModel.Configuration.ActionProcessor.RootSaveFolderName;
			var textOnImageConfiguration = ApplicationModel.Configuration.TextOnImageConfiguration;
			// The text drawn onto the wallpaper image is built from the selected letter's summary,
			// emoticon symbol and attachments.
			var messageSummary = ApplicationWallpaperUtils.GetTextToWriteOnImage(CurrentLetter.MessageSummary, CurrentLetter.EmoticonSymbol, attachedFiles);
			var wallpaperSet = ApplicationWallpaperUtils.Set(attachedFiles, rootFolderName, CurrentLetter.StorehouseKey, CurrentLetter.CreationTime, CurrentLetter.LocalPeerDirection, messageSummary, textOnImageConfiguration);
			if (wallpaperSet == false)
				TooltipWindow.ShowTooltip("No attached file can be used as wallpaper.");
		}

		/// <summary>
		/// After a yes from the user, copies the letter's image attachments into the custom
		/// emoticons folder. It then passes every file in that folder, not only the copied ones, to
		/// the action client host. Drafts and letters without an image preview are refused before
		/// the question is asked.
		/// </summary>
		public void UpdateWithCustomEmoticons()
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if ((HasImagePreview == false) || (CurrentLetter.LocalPeerDirection == LocalPeerDirections.Draft)) {
				TooltipWindow.ShowTooltip("No attached file can be used as custom emoticon.");
				return;
			}
			var messageWindowResult = MessageWindow.ShowDialog("Do you want to update the emoticons with the ones contained by the image files attached to the letter?", MessageWindowModes.Confirm);
			if (messageWindowResult != QueryMessageResults.Yes)
				return;
			var letter = ApplicationBackendStorehouse.LoadLetter(storehouseModel.StorehouseProvider, CurrentLetter.StorehouseKey);
			ValidationUtils.ObjectHasContent(letter, nameof(letter));
			var attachedFiles = letter.AttachedFiles;
			var rootFolderName = ApplicationModel.Configuration.ActionProcessor.RootSaveFolderName;
			// copierPerformed decides only the closing tooltip; the host is updated from the
			// folder either way.
			var copierPerformed = AttachedFilesUtils.CopyImageFiles(attachedFiles, rootFolderName, CurrentLetter.StorehouseKey, CurrentLetter.CreationTime, CurrentLetter.LocalPeerDirection, ApplicationBackend.AlgorithmPool.GetCustomEmoticonsFolderName());
			var attachedFileNames = new Strings();
			FileUtils.CollectFileNamesFromFolder(ApplicationBackend.AlgorithmPool.GetCustomEmoticonsFolderName(), attachedFileNames);
			ApplicationModel.ActionClientHost.UpdateWithCustomEmoticons(attachedFileNames);
			if (copierPerformed)
				TooltipWindow.ShowTooltip(null);
			else
				TooltipWindow.ShowTooltip("No attached file can be used as custom emoticon.");
		}

		/// <summary>
		/// The retry is requested by the recipient's UPN fingerprint, not by the letter, and runs
		/// only while the selected letter has a next processing attempt.
		/// </summary>
		public void RetrySendLetter()
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (HasNextProcessingAttempt == false)
				return;
			storehouseModel.ActionClientManager.RecipientAccessStatesManager.RetrySendingRequestsAsSoonAsPossible(CurrentLetter.RecipientUpnFingerprint);
			TooltipWindow.ShowTooltip("Retrying soon");
		}

		public void ViewLetterInWindow()
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (HasCurrentLetter == false)
				return;
			var letter = ApplicationBackendStorehouse.LoadLetter(storehouseModel.StorehouseProvider, CurrentLetter.StorehouseKey);
			ValidationUtils.ObjectHasContent(letter, nameof(letter));
			// Loads the full message from the storehouse instead of using the list summary. The
			// 100000 argument matches the message limit DraftQueueSendLetter enforces.
			var noteWindow = new EditMultiLineNoteWindow("Letter", null, letter.Message, true, TextValidations.Default, true, 100000);
			ControlsUtils.ShowDialog(noteWindow);
		}

		/// <summary>
		/// The next entry is found before deletion so the selection moves on instead of clearing.
		/// Removal, reselection and eviction of the cached previews happen only when the storehouse
		/// reports a deletion. The finally block still repages if a step after a successful delete
		/// throws.
		/// </summary>
		public bool DeleteLetter()
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (HasCurrentLetter == false)
				return false;
			var performDelete = false;
			var lastLetterSpeckle = CurrentLetter;
			var nextLetterSpeckle = Letters.FindNext(lastLetterSpeckle, false);
			try {
				performDelete = ApplicationBackendStorehouse.DeleteLetter(storehouseModel.StorehouseProvider, lastLetterSpeckle.StorehouseKey,
					storehouseModel.ActionServiceManager, storehouseModel.ActionClientManager);
				if (performDelete) {
					Letters.RemoveItem(lastLetterSpeckle);
					CurrentLetter = nextLetterSpeckle;
					ImagePreviewsCache.RemoveCachedFromGroup(lastLetterSpeckle.StorehouseKey);
				}
			}
			finally {
				if (performDelete)
					UpdatePageAfterDeletingLetter();
			}
			return performDelete;
		}

		public int DeleteLetters()
		{
			// Checked before any dialog, so the user is never asked about deleting Main letters.
			if (MayDeleteLetters == false)
				throw new ValidationException(string.Format("The letters with the flag \"{0}\" can't be deleted because letters which are received after the deletion starts might also be deleted (and you would not get a chance to see them).", FlagFilter));
			var storehouseModel = ApplicationModel.StorehouseModel;
			// Copied so the count, both prompts, the progress window and the final tooltip all use
			// the flag as it was when the call began.
			var flagFilter = FlagFilter;
			var countLetterSpeckles = ApplicationBackendStorehouse.CountLetterSpeckles(storehouseModel.StorehouseProvider, flagFilter);
			if (countLetterSpeckles <= 0)
				return 0;
			var messageWindowResult = MessageWindow.ShowDialog(string.Format("Do you want to delete {0} letters with the \"{1}\" flag?\n\nIf among these are letters which you have sent with attached files and they are currently being transferred, the transfers will not be interrupted (but the resume feature will not be supported).", countLetterSpeckles, flagFilter), MessageWindowModes.Confirm);
			if (messageWindowResult != QueryMessageResults.Yes)
				return 0;
			// The user must type the flag in lower case; for the Trash flag that is trash.
			var confirmationValue = string.Format("{0}", flagFilter.ToLowerInvariant());
			var confirmationPrompt = string.Format("Type \"{0}\" if you still want to delete the letters.", confirmationValue);
			var confirmationAnswer = EditSingleLineNoteWindow.ShowDialog(null, confirmationPrompt, maxNoteTextLength: 100);
			if ((confirmationAnswer == null) || (TextUtils.Equals(confirmationAnswer, confirmationValue) == false))
				return 0;
			var deletedCount = 0;
			try {
				// The progress window calls this callback with each deleted letter's locator, so
				// that letter's cached image previews are dropped as well.
				var deleteLettersWindow = new DeleteLettersWindow(ApplicationModel, flagFilter, (Locator letterLocator) =>
				{
					ImagePreviewsCache.RemoveCachedFromGroup(letterLocator);
				});
				// A false result returns 0 without reading DeletedCount, so the finally block sees
				// a count of 0 and neither reloads nor shows the tooltip.
				if (deleteLettersWindow.ShowProgressDialog() == false)
					return 0;
				deletedCount = deleteLettersWindow.DeletedCount;
			}
			finally {
				// Reloads whenever at least one letter went, even if the window threw after
				// DeletedCount was read.
				if (deletedCount > 0) {
					CollectLettersWithCurrentFlag(true);
					TooltipWindow.ShowTooltip(string.Format("{0} letters with the \"{1}\" flag have been deleted.", deletedCount, flagFilter));
				}
			}
			return deletedCount;
		}

		public void ShowOldestPage()
		{
			// With PageCount 0 this passes -1, which clamping turns into 0.
			ShowPage(PageCount - 1);
		}

		public void ShowOlderPage()
		{
			// Stepping past the oldest page is clamped back to it, and that page is reloaded
			// anyway.
			ShowPage(ShownPageIndex + 1);
		}

		public void ShowNewerPage()
		{
			ShowPage(ShownPageIndex - 1);
		}

		public void ShowNewestPage()
		{
			ShowPage(0);
		}

		/// <summary>
		/// Moving the selected letter to another flag removes it from this filtered view and
		/// selects the next entry. A request for the flag already shown does nothing. The finally
		/// block runs the post-removal repaging even if the storehouse update throws.
		/// </summary>
		public void UpdateLetterFlag(string flag)
		{
			ValidationUtils.TextHasContent(flag, nameof(flag));
			var storehouseModel = ApplicationModel.StorehouseModel;
			if ((HasCurrentLetter == false) || (Post.EqualFlags(flag, FlagFilter)))
				return;
			var lastLetterSpeckle = CurrentLetter;
			var nextLetterSpeckle = Letters.FindNext(lastLetterSpeckle, false);
			try {
				ApplicationBackendStorehouse.UpdatePostFlag(storehouseModel.StorehouseProvider, lastLetterSpeckle.StorehouseKey, flag);
				Letters.RemoveItem(lastLetterSpeckle);
				CurrentLetter = nextLetterSpeckle;
			}
			finally {
				UpdatePageAfterDeletingLetter();
			}
		}

		public void UpdateLetterFlag(PostFlags flag)
		{
			// Passes the enum name as the flag text.
			UpdateLetterFlag(flag.ToString());
		}

		/// <summary>
		/// Moves every letter under the shown flag to newFlag through a progress window and returns
		/// how many changed. listOutOfSightTime is compared with the last received time. With Main
		/// shown, a letter received at or after it blocks the update before it starts; with 10:00
		/// and a letter at 10:05, the call throws after the confirmation.
		/// </summary>
		public int UpdateLettersFlag(string newFlag, DateTime listOutOfSightTime)
		{
			ValidationUtils.TextHasContent(newFlag, nameof(newFlag));
			if ((HasLetters == false) || (Post.EqualFlags(newFlag, FlagFilter)))
				return 0;
			var storehouseModel = ApplicationModel.StorehouseModel;
			var flagFilter = FlagFilter;
			// Counts the whole flag, not the shown page, which is what the confirmation reports.
			var countLetterSpeckles = ApplicationBackendStorehouse.CountLetterSpeckles(storehouseModel.StorehouseProvider, flagFilter);
			if (countLetterSpeckles <= 0)
				return 0;
			var messageWindowPrompt = string.Format("Do you want to update the flags of {0} letters from the \"{1}\" flag to the \"{2}\" flag?", countLetterSpeckles, flagFilter, newFlag);
			var messageWindowResult = MessageWindow.ShowDialog(messageWindowPrompt, MessageWindowModes.Confirm);
			if (messageWindowResult != QueryMessageResults.Yes)
				return 0;
			if ((LastReceivedLetterTime > DateTime.MinValue) && (listOutOfSightTime <= LastReceivedLetterTime)) {
				if (Post.EqualFlags(FlagFilter, Solrovex.PeerDocuments.PostFlags.Main.ToString()))
					throw new UserInteractionException("A new letter which you may have not seen has been received. The flags can't be updated because the flag of the new letter would also be updated.");
			}
			var updatedCount = 0;
			try {
				var updateLettersFlagWindow = new UpdateLettersFlagWindow(ApplicationModel, flagFilter, newFlag);
				if (updateLettersFlagWindow.ShowProgressDialog() == false)
					return 0;
				updatedCount = updateLettersFlagWindow.UpdatedCount;
			}
			finally {
				// Reloads whenever at least one letter was updated, even if the window threw
				// afterwards.
				if (updatedCount > 0) {
					CollectLettersWithCurrentFlag(true);
					TooltipWindow.ShowTooltip(string.Format("The flags of {0} letters have been updated to \"{1}\".", updatedCount, newFlag));
				}
			}
			// Checked again after the update because a letter can arrive while the progress window
			// runs. The warning tells the user to look under the new flag, where that letter may
			// now be.
			if ((LastReceivedLetterTime > DateTime.MinValue) && (listOutOfSightTime <= LastReceivedLetterTime)) {
				if (Post.EqualFlags(FlagFilter, Solrovex.PeerDocuments.PostFlags.Main.ToString())) {
					var message = string.Format("A new letter which you may have not seen has been received. Its flag may have been updated, so make sure to change the flag filter to \"{0}\" in order to check if any new letter was moved there.", newFlag);
					MessageWindow.ShowDialog(message, MessageWindowModes.Warning);
				}
			}
			return updatedCount;
		}

		/// <summary>
		/// Copies all letters under the shown flag as text, not just the shown page. The text is
		/// built by a progress window, and nothing reaches the clipboard if that window is
		/// cancelled or processes no letters.
		/// </summary>
		public void ClipAllLetters()
		{
			if (HasLetters == false)
				return;
			var storehouseModel = ApplicationModel.StorehouseModel;
			var flagFilter = FlagFilter;
			var countLetterSpeckles = ApplicationBackendStorehouse.CountLetterSpeckles(storehouseModel.StorehouseProvider, flagFilter);
			if (countLetterSpeckles <= 0)
				return;
			var messageWindowResult = MessageWindow.ShowDialog(string.Format("Do you want to copy to the clipboard {0} letters with the \"{1}\" flag?", countLetterSpeckles, FlagFilter), MessageWindowModes.Confirm);
			if (messageWindowResult != QueryMessageResults.Yes)
				return;
			var accounts = storehouseModel.AccountsModel.Accounts;
			var getLettersAsTextWindow = new GetLettersAsTextWindow(ApplicationModel, flagFilter, accounts);
			if ((getLettersAsTextWindow.ShowProgressDialog() == false) || (getLettersAsTextWindow.ProcessedCount <= 0))
				return;
			System.Windows.Clipboard.SetText(getLettersAsTextWindow.LettersAsText);
			TooltipWindow.ShowTooltip(string.Format("{0} letters have been copied to the clipboard.", getLettersAsTextWindow.ProcessedCount));
		}

		public void ClipCurrentLetterSecondaryProcessingStateMessage()
		{
			var storehouseModel = ApplicationModel.StorehouseModel;
			// Reads the selection through StorehouseModel.LettersModel rather than this instance,
			// so it copies from whichever letters model the storehouse currently holds.
			if ((storehouseModel == null) || (storehouseModel.LettersModel == null) || (storehouseModel.LettersModel.HasCurrentLetter == false))
				return;
			// Uses the letter's last processing attempt; the method returns without copying when
			// it has no secondary state or the state has no message.
			var secondaryProcessingState = storehouseModel.LettersModel.CurrentLetter.LastProcessingAttempt.SecondaryProcessingState;
			if ((secondaryProcessingState == null) || TextUtils.NoContent(secondaryProcessingState.Message))
				return;
			System.Windows.Clipboard.SetText(secondaryProcessingState.Message);
			TooltipWindow.ShowTooltip("The secondary processing state of the focused letter has been copied to the clipboard.");
		}

		/// <summary>
		/// Each failed precondition throws with its own message, checked in order: no selection, a
		/// letter that may not be exported, then attached files.
		/// </summary>
		public void ExportLetter(bool exportObfuscated)
		{
			if (HasCurrentLetter == false)
				throw new ValidationException("There is no letter to export.");
			if (CurrentLetter.MayExportLetter == false)
				throw new ValidationException("Only letters to send may be exported.");
			if (CurrentLetter.HasAttachedFiles)
				throw new ValidationException("Can't export the letter because it has attached files.");
			var storehouseModel = ApplicationModel.StorehouseModel;
			var algorithmPool = ApplicationModel.AlgorithmPool;
			ApplicationBackendStorehouse.ExportLetter(storehouseModel.StorehouseProvider, algorithmPool, CurrentLetter.StorehouseKey, exportObfuscated);
		}

		public int ImportLetters()
		{
			// Multiselect is enabled, and the file count decides how the import runs.
			var openFileDialog = new OpenFileDialog();
			openFileDialog.Title = "Import Letters";
			openFileDialog.Multiselect = true;
			openFileDialog.AddExtension = true;
			openFileDialog.DefaultExt = ".vasymm";
			openFileDialog.Filter = FileExtensions.AsymmEncryptedAndPossiblyObfuscatedDocumentFilter;
			openFileDialog.CheckFileExists = true;
			openFileDialog.CheckPathExists = true;
			if ((ControlsUtils.ShowDialog(openFileDialog) == false) || (openFileDialog.FileNames.Length == 0))
				return 0;
			// A single file is imported directly and reports through ImportLetter's own tooltip,
			// without a progress window.
			if (openFileDialog.FileNames.Length == 1) {
				ImportLetter(openFileDialog.FileNames[0]);
				return 1;
			}
			var importedCount = 0;
			try {
				var importLettersWindow = new ImportLettersWindow(ApplicationModel, openFileDialog.FileNames);
				if (importLettersWindow.ShowProgressDialog() == false)
					return 0;
				importedCount = importLettersWindow.ImportedCount;
			}
			finally {
				// After a multi-file import the list is reloaded only while Main is shown and
				// something was imported. The count tooltip appears even when the dialog returned
				// false, because the early return still runs this block.
				if (Post.EqualFlags(FlagFilter, Solrovex.PeerDocuments.PostFlags.Main.ToString()) && (importedCount > 0))
					CollectLettersWithCurrentFlag(true);
				TooltipWindow.ShowTooltip(string.Format("{0} letters have been imported. If you don't see them, they may have been previously received / imported.", importedCount));
			}
			return importedCount;
		}

		public AttachedFileNames DraftAttachFileNames()
		{
			// The helper adds to DraftAttachedFileNames and updates the size field by ref. It
			// returns only the names added by this call, which decide the tooltip and the result.
			var newAttachedFileNames = ApplicationBackendUtils.AttachFileNamesToPost(true, DraftAttachedFileNames, ref _DraftAttachedFilesSize);
			if (ListUtils.NoContent(newAttachedFileNames)) {
				TooltipWindow.ShowTooltip(DraftNoFileNamesToAttachTooltip, TooltipWindowModes.Error);
				return null;
			}
			// The collection handler may already have fired, but these two are raised again
			// because the size changed through the field, bypassing the setter.
			OnPropertyChanged(nameof(DraftAttachedFilesCount));
			OnPropertyChanged(nameof(DraftAttachedFilesSize));
			var firstImageFileName = AttachedFilesUtils.GetFirstImageFileName(newAttachedFileNames);
			if (TextUtils.HasContent(firstImageFileName))
				TooltipWindow.ShowTooltip(firstImageFileName, TooltipWindowModes.Success);
			else
				TooltipWindow.ShowTooltip(DraftAttachFileNamesTooltip);
			return newAttachedFileNames;
		}

		public AttachedFileNames DraftAttachDroppedFileNames(string[] droppedFiles)
		{
			// An empty or null drop shows the error tooltip and returns null before the helper is
			// called.
			if (ArrayUtils.NoContent(droppedFiles)) {
				TooltipWindow.ShowTooltip(DraftNoFileNamesToAttachTooltip, TooltipWindowModes.Error);
				return null;
			}
			var newAttachedFileNames = ApplicationBackendUtils.AttachFileNamesToPost(droppedFiles, DraftAttachedFileNames, ref _DraftAttachedFilesSize);
			if (ListUtils.NoContent(newAttachedFileNames)) {
				TooltipWindow.ShowTooltip(DraftNoFileNamesToAttachTooltip, TooltipWindowModes.Error);
				return null;
			}
			OnPropertyChanged(nameof(DraftAttachedFilesCount));
			OnPropertyChanged(nameof(DraftAttachedFilesSize));
			var firstImageFileName = AttachedFilesUtils.GetFirstImageFileName(newAttachedFileNames);
			if (TextUtils.HasContent(firstImageFileName))
				TooltipWindow.ShowTooltip(firstImageFileName, TooltipWindowModes.Success);
			else
				TooltipWindow.ShowTooltip(DraftAttachFileNamesTooltip);
			return newAttachedFileNames;
		}

		public AttachedFileNames DraftAttachClipboardImage()
		{
			// Unlike the file-attach paths, an empty result returns null without an error tooltip.
			var newAttachedFileNames = ApplicationBackendUtils.AttachClipboardImageToPost(DraftAttachedFileNames, ref _DraftAttachedFilesSize);
			if (ListUtils.NoContent(newAttachedFileNames))
				return null;
			OnPropertyChanged(nameof(DraftAttachedFilesCount));
			OnPropertyChanged(nameof(DraftAttachedFilesSize));
			var firstImageFileName = AttachedFilesUtils.GetFirstImageFileName(newAttachedFileNames);
			if (TextUtils.HasContent(firstImageFileName))
				TooltipWindow.ShowTooltip(firstImageFileName, TooltipWindowModes.Success);
			else
				TooltipWindow.ShowTooltip(DraftAttachFileNamesTooltip);
			return newAttachedFileNames;
		}

		public AttachedFileNames DraftAttachCustomEmoticons()
		{
			// Collects the top-level files of the custom emoticons folder and reuses the drop
			// path, including its error tooltip when the folder is empty.
			var attachedFileNames = FileUtils.CollectFileNamesFromFolderNoRecursing(ApplicationBackend.AlgorithmPool.GetCustomEmoticonsFolderName());
			return DraftAttachDroppedFileNames(attachedFileNames.ToArray());
		}

		public void DraftRemoveAttachedFiles()
		{
			// The helper updates the list and the size field by ref, so the count and size are
			// re-announced here.
			ApplicationBackendUtils.RemoveAttachedFilesFromPost(DraftAttachedFileNames, ref _DraftAttachedFilesSize);
			OnPropertyChanged(nameof(DraftAttachedFilesCount));
			OnPropertyChanged(nameof(DraftAttachedFilesSize));
		}

		public void ViewDraftAttachedFilesNames()
		{
			if (DraftHasAttachedFiles == false)
				return;
			// Lists the draft's attachments in a read-only dialog; nothing opens when the draft
			// has none.
			var attachedFileNames = AttachedFilesUtils.GetPlainTextList(DraftAttachedFileNames);
			EditMultiLineNoteWindow.ShowDialog("Attached File Names", null, attachedFileNames, true, TextValidations.Any, false, Int32.MaxValue);
		}

		/// <summary>
		/// Returns false without queueing when the message is empty, no account model is active or
		/// alias validation fails; alias errors are shown as a tooltip. Longer messages fail
		/// ValidationUtils.Text, which receives 100000 as its limit. On success the letter is
		/// queued with the draft attachments, listed if it qualifies, and handed to the action
		/// client manager.
		/// </summary>
		public bool DraftQueueSendLetter(string message, string emoticonSymbol, bool isTransient)
		{
			if (TextUtils.NoContent(message))
				return false;
			ValidationUtils.Text(message, -1, 100000, TextValidations.Default, nameof(message));
			var storehouseModel = ApplicationModel.StorehouseModel;
			var algorithmPool = ApplicationModel.AlgorithmPool;
			if (storehouseModel.HasAccountModel == false)
				return false;
			var messagePartsError = ValidateAccountAliasAndGetMessageParts(message,
				out AccountAlias accountAlias, out bool aliasUniquelyIdentifiesAccount, out string messageToSend);
			if (TextUtils.HasContent(messagePartsError)) {
				TooltipWindow.ShowTooltip(messagePartsError, TooltipWindowModes.Error);
				return false;
			}
			var letterLocator = ApplicationBackendStorehouse.QueueSendLetter(
				storehouseModel.StorehouseProvider, storehouseModel.AccountModel.LocalUpnFingerprint, storehouseModel.AccountModel.RemoteUpnFingerprint,
				storehouseModel.AccountModel.Vault.ProcessingIdentity,
				storehouseModel.AccountModel.Tally.ProcessingIdentity, storehouseModel.AccountModel.Tally.ActionRequestValidity,
				messageToSend, emoticonSymbol, DraftAttachedFileNames, isTransient,
				algorithmPool.GetMacAlg(), algorithmPool.GetAsymmSigningPadding(), algorithmPool.GetSerializer(),
				out Locator requestLocator);
			// The list entry is loaded by requestLocator, while letterLocator is what goes to the
			// action client manager below.
			var letterSpeckle = ApplicationBackendStorehouse.LoadLetterSpeckle(storehouseModel.StorehouseProvider, requestLocator, ApplicationModel.EmoticonManager);
			UpdateUiWithSentReceivedOrImportedLetter(letterSpeckle);
			// Cleared after QueueSendLetter has used the list, then the visible draft attachment
			// state is reset.
			ClearAttachedFiles();
			storehouseModel.ActionClientManager.Add(letterLocator, true);
			TooltipWindow.CloseTooltip();
			return true;
		}

		/// <summary>
		/// Reloads the sent letter's summary and replaces the listed entry when one exists; a
		/// letter that is not listed is not added. Double.Epsilon sets the progress just above 0.
		/// Any secondary processing output in the response is shown whether or not the letter is
		/// listed.
		/// </summary>
		public void UpdateClientUiOnSendLetter(ActionClientHostUpdateUiContext updateUiContext)
		{
			ValidationUtils.ObjectHasContent(updateUiContext, nameof(updateUiContext));
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (storehouseModel == null)
				return;
			var letterLocator = updateUiContext.ActionProgress.ReferredSheafLocator;
			var letterSpeckle = ApplicationBackendStorehouse.LoadLetterSpeckle(storehouseModel.StorehouseProvider, letterLocator, ApplicationModel.EmoticonManager);
			letterSpeckle.AttachedFilesProgress = Double.Epsilon;
			var existingLetterSpeckle = Letters.FindByStorehouseKey(letterLocator);
			if (existingLetterSpeckle != null)
				Letters.AddOrReplace(existingLetterSpeckle, letterSpeckle);
			if ((updateUiContext.ActionResponse != null) && TextUtils.HasContent(updateUiContext.ActionResponse.SecondaryProcessingOutput))
				((ICommandLinesOutputManager)ApplicationModel.AppViewWindowsManager).ShowCommandLinesOutput(letterSpeckle.CreationTime, letterSpeckle.MessageSummary, updateUiContext.ActionResponse.SecondaryProcessingOutput);
		}

		public void UpdateClientUiOnDownloadFiles(ActionClientHostUpdateUiContext updateUiContext)
		{
			ValidationUtils.ObjectHasContent(updateUiContext, nameof(updateUiContext));
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (storehouseModel == null)
				return;
			var letterLocator = updateUiContext.ActionProgress.ReferredSheafLocator;
			var letterSpeckle = Letters.FindByStorehouseKey(letterLocator);
			if (letterSpeckle == null)
				return;
			// Progress comes from the request's attached files. A failed step resets progress to
			// 0.
			var downloadFilesActionRequest = updateUiContext.ActionRequest as DownloadFilesActionRequest;
			if (downloadFilesActionRequest != null) {
				if (updateUiContext.Exception == null)
					letterSpeckle.AttachedFilesProgress = AttachedFilesUtils.GetProgress(downloadFilesActionRequest.AttachedFiles);
				else
					letterSpeckle.AttachedFilesProgress = 0.0d;
			}
			var lastFrameActionResponse = updateUiContext.ActionResponse as LastFrameActionResponse;
			// Only letters with image previews are checked. When the cached group image does not
			// contain every preview file now on disk, the group is evicted. A forced rebind is
			// requested unless the full reload below will replace the entry anyway.
			if ((downloadFilesActionRequest != null) || (lastFrameActionResponse != null)) {
				if (letterSpeckle.HasImagePreview) {
					var rootFolderName = ApplicationModel.Configuration.ActionProcessor.RootSaveFolderName;
					var inboundImageFileNames = AttachedFilesUtils.GetFilesForImagePreview(downloadFilesActionRequest.AttachedFiles, rootFolderName,
						ApplicationModel.Configuration.ShowPreviewsForAttachedImageFilesCount, letterSpeckle.StorehouseKey, letterSpeckle.CreationTime, letterSpeckle.LocalPeerDirection, true);
					var imageGroupIdentifier = ImagePreviewsCache.GetImageGroupIdentifier(letterSpeckle.StorehouseKey);
					var existingGroupImage = ImagePreviewsCache.GetCachedGroupImage(imageGroupIdentifier, false, true);
					if (ApplicationBackendUtils.GroupImagePreviewContainsAllFiles(existingGroupImage, inboundImageFileNames) == false) {
						ImagePreviewsCache.RemoveCachedFromGroup(imageGroupIdentifier, true);
						if (updateUiContext.MustFullyUpdateUi == false)
							letterSpeckle.ForceRebind = true;
					}
				}
			}
			// A full update swaps the listed entry for a freshly loaded summary, in place.
			if (updateUiContext.MustFullyUpdateUi) {
				var letterSpeckleNew = ApplicationBackendStorehouse.LoadLetterSpeckle(storehouseModel.StorehouseProvider, letterLocator, ApplicationModel.EmoticonManager);
				Letters.AddOrReplace(letterSpeckle, letterSpeckleNew);
				letterSpeckle = letterSpeckleNew;
			}
		}

		/// <summary>
		/// Handles a letter received by the service host. The cast assumes the request is a
		/// SendLetterActionRequest. The letter is listed when it qualifies, the received time is
		/// stamped (which raises the application notification), and its emoticon command plays a
		/// sound or shows a notification.
		/// </summary>
		public void UpdateServiceUiOnSendLetter(ActionServiceHostUpdateUiContext updateUiContext)
		{
			ValidationUtils.ObjectHasContent(updateUiContext, nameof(updateUiContext));
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (storehouseModel == null)
				return;
			var letter = ((SendLetterActionRequest)updateUiContext.ActionRequest).Letter;
			var letterSpeckle = ApplicationBackendStorehouse.LoadLetterSpeckle(storehouseModel.StorehouseProvider, letter.InstanceLocator, ApplicationModel.EmoticonManager);
			UpdateUiWithSentReceivedOrImportedLetter(letterSpeckle);
			LastReceivedLetterTime = DateTime.UtcNow;
			ShowNotificationFromEmoticonCommand(updateUiContext.InitiatorTally, updateUiContext.InitiatorAccount, letter);
		}

		/// <summary>
		/// Looks up the listed letter by the request's AccessGranterLocator and returns when it is
		/// not shown.
		/// </summary>
		public void UpdateServiceUiOnDownloadFiles(ActionServiceHostUpdateUiContext updateUiContext)
		{
			ValidationUtils.ObjectHasContent(updateUiContext, nameof(updateUiContext));
			var storehouseModel = ApplicationModel.StorehouseModel;
			if (storehouseModel == null)
				return;
			var downloadFilesActionRequest = updateUiContext.ActionRequest as DownloadFilesActionRequest;
			if (downloadFilesActionRequest == null)
				return;
			var letterLocator = downloadFilesActionRequest.AccessGranterLocator;
			var letterSpeckle = Letters.FindByStorehouseKey(letterLocator);
			if (letterSpeckle == null)
				return;
			// A full reload happens first, so the progress below is set on the entry that is now
			// in the list.
			if (updateUiContext.MustFullyUpdateUi) {
				var letterSpeckleNew = ApplicationBackendStorehouse.LoadLetterSpeckle(storehouseModel.StorehouseProvider, letterLocator, ApplicationModel.EmoticonManager);
				Letters.AddOrReplace(letterSpeckle, letterSpeckleNew);
				letterSpeckle = letterSpeckleNew;
			}
			letterSpeckle.AttachedFilesProgress = AttachedFilesUtils.GetProgress(downloadFilesActionRequest.AttachedFiles);
		}
	}
}

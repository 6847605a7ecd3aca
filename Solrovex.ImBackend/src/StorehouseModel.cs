/*
 * Holds one open storehouse for the IM front end. The constructor stores the provider and calls
 * Open, which loads the configuration and starts the action client and service managers. Close
 * undoes this: it stops the managers, saves the draft letter, updates entropy and may delete
 * transient letters. The current account is held in AccountModel; every assignment raises change
 * notifications and refreshes the letters list. The Update methods reload that account when the
 * changed account, fingerprint or vault belongs to it. Password change and Restart stop the
 * managers around their work and start them again afterwards.
 */
using System;
using System.Reflection;
using System.Windows;

using Solrovex.ActionClient;
using Solrovex.ActionProcessor;
using Solrovex.ActionService;
using Solrovex.ApplicationBackend;
using Solrovex.Controls;
using Solrovex.CoreDocuments;
using Solrovex.Crypto;
using Solrovex.ImDocuments;
using Solrovex.Kernel;
using Solrovex.PeerDocuments;
using Solrovex.Storehouse;
using ImDocuments = Solrovex.ImDocuments;

namespace Solrovex.ImBackend {
	public class StorehouseModel : BaseModel {

		//Instance fields...

		private IStorehouseProvider     _StorehouseProvider;
		private ImStorehouseConfiguration _Configuration;
		private IActionServiceManager   _ActionServiceManager;
		private IActionClientManager    _ActionClientManager;
		private VaultsModel             _VaultsModel;
		private AccountsModel           _AccountsModel;
		private LettersModel            _LettersModel;
		private AccountModel            _AccountModel;
		private string          _DraftLetterMessage;


		//Constructors...

		protected StorehouseModel() { }

		/// <summary>
		/// Open runs inside the constructor. If opening fails, the constructor throws, and for
		/// non-critical errors Close has already run.
		/// </summary>
		public StorehouseModel( ApplicationModel applicationModel, IStorehouseProvider storehouseProvider ) :
			base( applicationModel ) {

			StorehouseProvider = storehouseProvider;

			Open();
		}


		//Public properties...

		public IStorehouseProvider StorehouseProvider {
			get {
				return _StorehouseProvider;
			}
			protected set {

				ValidationUtils.ObjectHasContent( value, "StorehouseProvider" );

				_StorehouseProvider = value;
				// StorehouseExists and AppTitle are computed from the provider, so they are
				// announced as changed along with it.
				OnPropertyChanged( "StorehouseProvider" );
				OnPropertyChanged( "StorehouseExists" );
				OnPropertyChanged( "AppTitle" );
			}
		}

		public bool StorehouseExists {
			get {
				return StorehouseProvider.StorehouseExists;
			}
		}

		public ImStorehouseConfiguration Configuration {
			get {
				return _Configuration;
			}
			protected set {

				ValidationUtils.ObjectHasContent( value, "Configuration" );

				_Configuration = value;
			}
		}

		public string AppTitle {
			get { return string.Format( ImBackendConsts.AppTitleTemplateWithStorehouseName, "Solrovex", StorehouseProvider.ServerStorehouseName ); }
		}

		public IActionServiceManager ActionServiceManager {
			get {
				return _ActionServiceManager;
			}
			protected set {
				_ActionServiceManager = value;
				OnPropertyChanged( "ActionServiceManager" );
			}
		}

		public IActionClientManager ActionClientManager {
			get {
				return _ActionClientManager;
			}
			protected set {
				_ActionClientManager = value;
				OnPropertyChanged( "ActionClientManager" );
			}
		}

		public VaultsModel VaultsModel {
			get {

				if( _VaultsModel != null ) {
					return _VaultsModel;
				}

				// Created on first read. The null check below always passes after construction, so
				// the first read raises one change notification.
				_VaultsModel = new VaultsModel( ApplicationModel );

				if( _VaultsModel != null ) {
					OnPropertyChanged( "VaultsModel" );
				}

				return _VaultsModel;
			}
			set {
				_VaultsModel = value;
				OnPropertyChanged( "VaultsModel" );
			}
		}

		public AccountsModel AccountsModel {
			get {

				if( _AccountsModel != null ) {
					return _AccountsModel;
				}

				_AccountsModel = new AccountsModel( ApplicationModel );

				if( _AccountsModel != null ) {
					OnPropertyChanged( "AccountsModel" );
				}

				return _AccountsModel;
			}
			set {
				_AccountsModel = value;
				OnPropertyChanged( "AccountsModel" );
			}
		}

		public LettersModel LettersModel {
			get {

				if( _LettersModel != null ) {
					return _LettersModel;
				}

				_LettersModel = new LettersModel( ApplicationModel );

				if( _LettersModel != null ) {
					OnPropertyChanged( "LettersModel" );
				}

				return _LettersModel;
			}
			set {
				_LettersModel = value;
				OnPropertyChanged( "LettersModel" );
			}
		}

		public AccountModel AccountModel {
			get {
				return _AccountModel;
			}
			set {
				_AccountModel = value;
				OnPropertyChanged( "AccountModel" );
				OnPropertyChanged( "HasAccountModel" );
				OnPropertyChanged( "HasAccountModelVisibility" );
				OnPropertyChanged( "MissingAccountModelVisibility" );

				// Reading LettersModel creates it if needed, so any account change, even to null,
				// refreshes the letters list.
				LettersModel.NotifyRefreshList();
			}
		}

		public bool HasAccountModel {
			get {
				return ( AccountModel != null );
			}
		}

		public Visibility HasAccountModelVisibility {
			get {
				return ( AccountModel != null ) ? ( Visibility.Visible ) : ( Visibility.Collapsed );
			}
		}

		public Visibility MissingAccountModelVisibility {
			get {
				return ( AccountModel != null ) ? ( Visibility.Collapsed ) : ( Visibility.Visible );
			}
		}

		public string DraftLetterMessage {
			get {
				return _DraftLetterMessage;
			}
			set {
				_DraftLetterMessage = value;
				OnPropertyChanged( "DraftLetterMessage" );
			}
		}


		//Private methods...

		private void SaveDraftLetterMessage() {
			ImBackendStorehouse.SaveDraftLetterMessage( StorehouseProvider, DraftLetterMessage );
		}

		private void LoadConfiguration( bool fullStart ) {

			Configuration = StorehouseUtils.LoadConfiguration<ImStorehouseConfiguration>( StorehouseProvider, SheafLocks.None );

			if( !fullStart )
			{ return; }

			// Only a full start copies the stored draft into memory. Restart passes false so that
			// a draft being typed is not overwritten.
			DraftLetterMessage = Configuration.DraftLetterMessage;
		}

		private void StartActionService( bool restartClient ) {

			// Stops existing managers first, so calling this again replaces the old managers
			// instead of leaving them running.
			StopActionService( restartClient );

			try {

				if( restartClient ) {

					var allowedClientNames = new Strings();
					       allowedClientNames.Add( typeof( ImClient ).FullName );

					// With the peer offline, a dummy manager is used, so ActionClientManager is
					// still set even when nothing can connect.
					if( ApplicationModel.Configuration.ActionProcessor.PeerIsOnline ) {
						ActionClientManager = new ActionClientManager(
							StorehouseProvider,
							allowedClientNames, ApplicationModel.AlgorithmPool, ApplicationModel.AlgorithmPool,
							ApplicationModel.Configuration.ActionProcessor,
							ApplicationModel.ActionClientHost
						);
					}else {
						LogManager.Add( "The action client manager is offline.", false );
						ActionClientManager = new DummyActionClientManager();
					}
				}

				var allowedServiceNames = new Strings();
				           allowedServiceNames.Add( typeof( ImService ).FullName );

				// The service manager receives the current ActionClientManager. When restartClient
				// is false, that is the client manager kept from before. This is why the client is
				// created before the service.
				if( ApplicationModel.Configuration.ActionProcessor.PeerIsOnline ) {
					ActionServiceManager = new ActionServiceManager(
						StorehouseProvider,
						allowedServiceNames,
						ApplicationModel.Configuration.ActionProcessor,
						ApplicationModel.ActionServiceHost,
						ActionClientManager
					);
				}else {
					LogManager.Add( "The action service manager is offline.", false );
					ActionServiceManager = new DummyActionServiceManager();
				}

			} catch( Exception error ) {
				// Anything already started is stopped again before the error is rethrown, so a
				// failed start leaves no running managers.
				StopActionService( restartClient );
				throw ExceptionUtils.PreserveStackTrace( error );
			}
		}

		private void StopActionService( bool stopClient ) {

			// The client is stopped only on request, but the service is always stopped. Both
			// fields are set to null, so a second call does nothing.
			if( ( stopClient ) && ( ActionClientManager != null ) ) {
				ActionClientManager.Stop();
				ActionClientManager = null;
			}

			if( ActionServiceManager != null ) {
				ActionServiceManager.Stop();
				ActionServiceManager = null;
			}
		}

		private void Open() {

			LogManager logRecord = LogManager.DebugStartMethod( MethodBase.GetCurrentMethod() );

			try {

				try {

					LoadConfiguration( true );

					StartActionService( true );

				}finally {
					// The notification is sent whether or not loading and starting succeed.
					ApplicationModel.SetNotification( this );
				}

			} catch( Exception error ) {
				// Critical errors are rethrown at once. Other errors first close the storehouse so
				// that the managers and the draft are cleaned up.
				if( ExceptionUtils.IsCritical( error ) ) {
					throw ExceptionUtils.PreserveStackTrace( error );
				}else {
					Close();
					throw ExceptionUtils.PreserveStackTrace( error );
				}
			}finally {
				LogManager.DebugEndMethod( logRecord );
			}

			LogManager.Add( string.Format( "The storehouse \"{0}\" was opened.", StorehouseProvider.FileName ), false );
		}

		private void DeleteTransientLetters() {

			// Nothing is shown when the count is zero or less; otherwise a progress dialog removes
			// the transient letters.
			if( ApplicationBackendStorehouse.CountTransientLetterSpeckles( StorehouseProvider ) <= 0 )
			{ return; }

			var window = new DeleteTransientLettersWindow( ApplicationModel );

			window.ShowProgressDialog();
		}


		//Public methods...

		public void Close() {

			LogManager logRecord = LogManager.DebugStartMethod( MethodBase.GetCurrentMethod() );

			try {

				try {

					StopActionService( true );

					SaveDraftLetterMessage();

				}finally {
					// Entropy is updated and the notification sent even if stopping or saving
					// throws.
					StorehouseUtils.UpdateEntropy( StorehouseProvider );
					ApplicationModel.SetNotification( this );
				}

				// Reached only when stopping and saving succeeded. The closed message below is
				// logged in every case.
				DeleteTransientLetters();

			}finally {
				LogManager.DebugEndMethod( logRecord );

				LogManager.Add( string.Format( "The storehouse \"{0}\" was closed.", StorehouseProvider.FileName ), false );
			}
		}

		public void Restart( bool restartClient ) {
			try {

				StopActionService( restartClient );

				// Unlike Open, this loads the configuration without touching the in-memory draft.
				LoadConfiguration( false );

				StartActionService( restartClient );

			}finally {
				ApplicationModel.SetNotification( this );
			}
		}

		public void ChangePassword() {

			var window = new PasswordWindow( "Change Storehouse Password", null, StorehouseProvider.HeaderUserPassword, true );

			bool changed = ControlsUtils.ShowDialog( window );
			if( !changed )
			{ return; }

			try {

				// The managers are stopped before the password changes and started again
				// afterwards. The notification is sent whether or not that works, but the tooltip
				// appears only on success.
				StopActionService( true );

				StorehouseProvider.ChangeHeaderUserPassword( window.Password );

				StartActionService( true );

			}finally {
				ApplicationModel.SetNotification( this );
			}

			TooltipWindow.ShowTooltip( "The password was changed." );
		}

		public bool AddEntropy() {

			var window = new EntropyWindow();

			bool added = ControlsUtils.ShowDialog( window );
			if( !added )
			{ return false; }

			// Runs only when the entropy dialog returns true; a cancelled dialog leaves the
			// storehouse untouched and returns false.
			StorehouseUtils.UpdateEntropy( StorehouseProvider );

			TooltipWindow.ShowTooltip( "Entropy was added to the storehouse." );

			return true;
		}

		public void VerifyAttestingDocument() {
			ImBackendStorehouse.VerifyAttestingDocument( StorehouseProvider, false, null, null, true, null );
		}

		public void UnpackSecuringDocument() {
			ImBackendStorehouse.UnpackSecuringDocument( StorehouseProvider, true, null, null );
		}

		public void ClipStorehouseAttachmentsPassword() {

			// Two confirmations are needed before the clipboard is written: this Yes/No question,
			// then the password dialog below.
			QueryMessageResults result = MessageWindow.ShowDialog( "Do you want to copy to the clipboard the password used for the file attachments of the storehouse? You can use the password in a storehouse manager application to manually manage the storehouse.", MessageWindowModes.YesNo );

			if( result != QueryMessageResults.Yes )
			{ return; }

			var window = new PasswordWindow( "Clip Storehouse Attachments Password", null, StorehouseProvider.HeaderUserPassword, false );

			bool entered = ControlsUtils.ShowDialog( window );
			if( !entered )
			{ return; }

			string password = StorehouseProvider.GetStorehouseAttachmentsPassword();
			Clipboard.SetText( password );

			TooltipWindow.ShowTooltip();
		}

		public void SetAccountModel( Locator accountLocator, bool throwIfMissing ) {
			// With throwIfMissing false and no such account, this sets AccountModel to null, which
			// still refreshes the letters list.
			AccountModel = AccountModel.Load( ApplicationModel, accountLocator, throwIfMissing );
		}

		public void SetAccountModel( AccountAlias accountAlias ) {
			
			// An alias with no content changes nothing.
			if( AccountAlias.NoContent( accountAlias ) )
			{ return; }

			Locator userStorehouseKey = AccountsModel.Accounts.FindStorehouseKeyOfAccountUniquelyIdentifiedByAlias( accountAlias );

			if( userStorehouseKey != null ) {
				// Reloads only when no account is shown or the alias points to a different
				// account. Once resolved, a missing account throws.
				if( ( !HasAccountModel ) || ( !userStorehouseKey.Equals( AccountModel.Account.InstanceLocator ) ) ) {
					SetAccountModel( userStorehouseKey, true );
				}
			}
		}

		public bool SetAccountModel( Locator accountLocalUpnFingerprint, Locator accountRemoteUpnFingerprint, bool throwIfMissing ) {

			// Returns false without reloading when the current account already has both
			// fingerprints. Otherwise it returns true, even if the load set AccountModel to null.
			if( ( AccountModel != null ) && AccountModel.Account.LocalUpnFingerprint.Equals( accountLocalUpnFingerprint ) && AccountModel.Account.RemoteUpnFingerprint.Equals( accountRemoteUpnFingerprint ) )
			{ return false; }

			AccountModel = AccountModel.Load( ApplicationModel, accountLocalUpnFingerprint, accountRemoteUpnFingerprint, throwIfMissing );

			return true;
		}

		public void UpdateAccountModelForAccountLocator( Locator accountLocator, bool throwIfMissing ) {

			ValidationUtils.ObjectHasContent( accountLocator, "accountLocator" );

			if( AccountModel == null )
			{ return; }

			// Reloads the current account from the storehouse only when the changed locator is
			// that account's own. Changes to other accounts are ignored.
			if( accountLocator.Equals( AccountModel.AccountLocator ) )
			{ SetAccountModel( AccountModel.AccountLocator, throwIfMissing ); }
		}

		public void UpdateAccountModelForRemoteUpnFingerprint( Locator accountRemoteUpnFingerprint, bool throwIfMissing ) {

			ValidationUtils.ObjectHasContent( accountRemoteUpnFingerprint, "accountRemoteUpnFingerprint" );

			if( AccountModel == null )
			{ return; }

			// Matches on the remote fingerprint but reloads by the current account's locator.
			if( accountRemoteUpnFingerprint.Equals( AccountModel.RemoteUpnFingerprint ) )
			{ SetAccountModel( AccountModel.AccountLocator, throwIfMissing ); }
		}

		public void UpdateAccountModelForVaultLocator( Locator vaultLocator, bool throwIfMissing ) {

			ValidationUtils.ObjectHasContent( vaultLocator, "vaultLocator" );

			if( AccountModel == null )
			{ return; }

			// The account depends on its vault, so a change to that vault reloads the account
			// context and with it the local name and photo.
			if( vaultLocator.Equals( AccountModel.VaultLocator ) )
			{ SetAccountModel( AccountModel.AccountLocator, throwIfMissing ); }
		}
	}
}

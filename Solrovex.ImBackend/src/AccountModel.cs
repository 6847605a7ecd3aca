/*
 * Wraps one stored account for display and lookup. An account context loaded from the storehouse
 * supplies the account, vault, presenter, tally and the local and remote photos. The two static
 * Load overloads each open a transaction, find the context either by account locator or by a pair
 * of UPN fingerprints, and build the model. The photo getters resize and cache the first image
 * they get, and use the shared missing-photo file when no photo can be used.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

using Solrovex.Controls;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.PeerDocuments;
using Solrovex.Storehouse;

using PeerDocuments = Solrovex.PeerDocuments;

namespace Solrovex.ImBackend {
	public class AccountModel : BaseModel {

		//Static fields...

		public static string MissingPeerPhotoFileName;

		//Instance fields...

		private BitmapSource _LocalSystemImage;
		/// <summary>
		/// Together with the local field above, this holds the first non-null image its getter
		/// produces for the rest of the model's life. While it is null, the getter runs its lookup
		/// again on every read.
		/// </summary>
		private BitmapSource _RemoteSystemImage;

		private IStorehouseProvider _StorehouseProvider;
		private AccountContext _AccountContext;


		//Constructors...

		protected AccountModel() { }

		/// <summary>
		/// This constructor and the parameterless one leave StorehouseProvider and AccountContext
		/// unassigned. Every getter that reads through AccountContext needs those values set first,
		/// through the protected setters.
		/// </summary>
		protected AccountModel( ApplicationModel applicationModel ) :
			base( applicationModel ) { }

		protected AccountModel( ApplicationModel applicationModel, AccountContext accountContext ) :
			base( applicationModel ) {

			// The provider comes from the application model rather than from the context, so the
			// model uses the same storehouse the application has open.
			StorehouseProvider = ApplicationModel.StorehouseProvider;
			AccountContext     = accountContext;
		}


		//Public properties...

		public Account Account {
			get { return AccountContext.Account; }
		}

		public Locator AccountLocator {
			get { return Account.InstanceLocator; }
		}


		public Locator LocalUpnFingerprint {
			get { return Account.LocalUpnFingerprint; }
		}

		public Locator RemoteUpnFingerprint {
			get { return Account.RemoteUpnFingerprint; }
		}


		public Vault Vault {
			get { return AccountContext.Vault; }
		}

		public Locator VaultLocator {
			get { return Vault.InstanceLocator; }
		}


		public string LocalEntityName {
			get { return Vault.Appendix.EntityName; }
		}

		public Photo LocalPhoto {
			get { return AccountContext.LocalPhoto; }
		}

		public BitmapSource LocalSystemImage {
			get {

				// Once cached, the image is returned even if LocalPhoto changes later; only a new
				// model picks up a new photo.
				if( _LocalSystemImage != null ) {
					return _LocalSystemImage;
				}

				// The photo is used only when its Image is a PeerImage with a non-null
				// SystemImage. In that case it is resized to 192 by 192.
				if( LocalPhoto != null ) {
					if( LocalPhoto.Image is PeerImage image && image.SystemImage != null ) {
						_LocalSystemImage = GraphicUtils.ResizeImage( image.SystemImage, 192, 192, true );
					}
				}

				// The shared placeholder file is used when there is no usable photo, and only if a
				// file name has been set. If both are missing, the getter returns null.
				if( _LocalSystemImage == null && TextUtils.HasContent( MissingPeerPhotoFileName ) ) {
					_LocalSystemImage = ImagePreviewsCache.GetCachedOrLoadFirstFrame( MissingPeerPhotoFileName );
				}

				return _LocalSystemImage;
			}
		}

		public Visibility LocalPhotoVisibility {
			get {
				// Reading this calls the LocalSystemImage getter, so the first read of the
				// visibility may resize or load the image.
				return ( LocalSystemImage != null ) ? ( Visibility.Visible ) : ( Visibility.Collapsed );
			}
		}

		public Presenter Presenter {
			get { return AccountContext.Presenter; }
		}

		public Locator PresenterLocator {
			get { return Presenter.InstanceLocator; }
		}

		public Tally Tally {
			get { return AccountContext.Tally; }
		}

		public Locator TallyLocator {
			get { return Tally.InstanceLocator; }
		}

		public string RemoteEntityName {
			get { return Tally.EntityName; }
		}

		public Photo RemotePhoto {
			get { return AccountContext.RemotePhoto; }
		}

		public BitmapSource RemoteSystemImage {
			get {

				if( _RemoteSystemImage != null ) {
					return _RemoteSystemImage;
				}

				if( RemotePhoto != null ) {
					if( RemotePhoto.Image is PeerImage image && image.SystemImage != null ) {
						_RemoteSystemImage = GraphicUtils.ResizeImage( image.SystemImage, 192, 192, true );
					}
				}

				if( _RemoteSystemImage == null && TextUtils.HasContent( MissingPeerPhotoFileName ) ) {
					_RemoteSystemImage = ImagePreviewsCache.GetCachedOrLoadFirstFrame( MissingPeerPhotoFileName );
				}

				return _RemoteSystemImage;
			}
		}

		public Visibility RemotePhotoVisibility {
			get {
				return ( RemoteSystemImage != null ) ? ( Visibility.Visible ) : ( Visibility.Collapsed );
			}
		}


		//Serialized properties...

		[ SerializeAttribute ]
		public IStorehouseProvider StorehouseProvider {
			get {
				return _StorehouseProvider;
			}
			protected set {

				// A missing provider is rejected here, so a deserialized or constructed model
				// never holds an empty provider.
				ValidationUtils.ObjectHasContent( value, "StorehouseProvider" );

				_StorehouseProvider = value;
			}
		}

		[ SerializeAttribute ]
		public AccountContext AccountContext {
			get {
				return _AccountContext;
			}
			protected set {

				ValidationUtils.ObjectHasContent( value, "AccountContext" );

				_AccountContext = value;
			}
		}


		//Public static methods...

		public static AccountModel Load( ApplicationModel applicationModel, Locator accountLocator, bool throwIfMissing ) {

			// Both arguments must have content before a transaction is opened.
			ValidationUtils.ObjectHasContent( applicationModel,     "applicationModel" );
			ValidationUtils.ObjectHasContent( accountLocator, "accountLocator" );

			var transaction = applicationModel.StorehouseProvider.CreateTransaction();

			try {

				// Both lock arguments are SheafLocks.None. The throwIfMissing flag is passed
				// through, so a missing context either throws inside this call or comes back as
				// null.
				AccountContext accountContext = ApplicationBackend.ApplicationBackendStorehouse.LoadAccountContext( transaction, accountLocator, SheafLocks.None, SheafLocks.None, throwIfMissing );

				// A missing account with throwIfMissing false still commits the transaction before
				// returning null, so no transaction is left open.
				if( ( accountContext == null ) && ( !throwIfMissing ) ) {
					transaction.Commit();
					return null;
				}

				var accountModel = new AccountModel( applicationModel, accountContext );

				transaction.Commit();

				return accountModel;

			} catch( Exception error ) {
				// Any failure, including the missing-account exception, rolls the transaction
				// back. The error is then rethrown with its original stack trace.
				transaction.Rollback();
				throw ExceptionUtils.PreserveStackTrace( error );
			}
		}

		public static AccountModel Load( ApplicationModel applicationModel, Locator accountLocalUpnFingerprint, Locator accountRemoteUpnFingerprint, bool throwIfMissing ) {

			ValidationUtils.ObjectHasContent( applicationModel,     "applicationModel" );
			ValidationUtils.ObjectHasContent( accountLocalUpnFingerprint, "accountLocalUpnFingerprint" );
			ValidationUtils.ObjectHasContent( accountRemoteUpnFingerprint, "accountRemoteUpnFingerprint" );

			var transaction = applicationModel.StorehouseProvider.CreateTransaction();

			try {

				// Each filter compares one stored Account field with the given fingerprint.
				// Together they select an account only when both its local and its remote
				// fingerprint match.
				var  accountLocalUpnFingerprintFilter = new SpeckleFilter( "Account.LocalUpnFingerprint#4", accountLocalUpnFingerprint );
				var  accountRemoteUpnFingerprintFilter = new SpeckleFilter( "Account.RemoteUpnFingerprint#5", accountRemoteUpnFingerprint );

				// Only the first matching Account entry in the "Accounts" collection is used; any
				// further matches are ignored.
				Speckle speckle = transaction.CollectFirstSpeckle(
					new PortableTypes( typeof( Account ) ),
					new SpeckleFilters( accountLocalUpnFingerprintFilter, accountRemoteUpnFingerprintFilter ),
					"Accounts"
				);

				// When nothing matches, the method either throws a ValidationException that
				// carries both fingerprints or commits and returns null, depending on
				// throwIfMissing.
				if( speckle == null ) {

					if( throwIfMissing ) {
						throw new ValidationException( "The account is missing.", null, null,
							new ExceptionDetail( "Local UPN fingerprint", accountLocalUpnFingerprint ),
							new ExceptionDetail( "Remote UPN fingerprint", accountRemoteUpnFingerprint )
						);
					}

					transaction.Commit();
					return null;
				}

				var accountStorehouseKey = speckle.StorehouseKey;

				// The storehouse key of the matching entry is used to load the full context, the
				// same way the locator-based overload does.
				var accountContext = ApplicationBackend.ApplicationBackendStorehouse.LoadAccountContext( transaction, accountStorehouseKey, SheafLocks.None, SheafLocks.None, throwIfMissing );
				var model          = new AccountModel( applicationModel, accountContext );

				transaction.Commit();

				return model;

			} catch( Exception error ) {
				transaction.Rollback();
				throw ExceptionUtils.PreserveStackTrace( error );
			}
		}

		public bool MayShowSensualEmoticons() {

			DateTime birthDate = Vault.Appendix.VirtualIdentity.BirthDate;
			DateTime utcNow    = DateTime.UtcNow;

			// True only when a birth date later than KernelConsts.DateMin is stored and 16 years
			// have passed since it. A person born exactly 16 years before the current UTC moment
			// qualifies, and an unset birth date never does.
			return ( birthDate > KernelConsts.DateMin ) && ( birthDate.AddYears( 16 ) <= utcNow );
		}
	}
}

/*
 * A lightweight header for a stored sheaf. Its storehouse key and full type name are serialized,
 * while the lock, the update version and a set of loaded filter values are not. It can be built
 * from a key and a type name, optionally with loaded filters, or copied from a live ISheaf.
 * CreationTime and UpdateTime are read back from the loaded filters using Sheaf's filter
 * identifiers. The three lookup methods differ in how they treat missing filters and null values.
 */
using System;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	public class Speckle: IDocument
	{
        private SheafLocks _StorehouseLock;
		private byte[] _SheafUpdateVersion;
        private SpeckleFilters _LoadedSpeckleFilters;
		private Locator _StorehouseKey;
        private string _SheafTypeName;
		

		
		protected Speckle()
        {
        }


        public Speckle(Locator storehouseKey, string sheafTypeName)
        {
            this.StorehouseKey = storehouseKey;
            this.SheafTypeName = sheafTypeName;
        }

        public Speckle(Locator storehouseKey, string sheafTypeName, SpeckleFilters loadedSpeckleFilters):this(storehouseKey, sheafTypeName)
        {
            this.LoadedSpeckleFilters = loadedSpeckleFilters;
		}

        public Speckle(ISheaf sheaf)
        {
            ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
            this.StorehouseLock = sheaf.StorehouseLock;
            this.SheafUpdateVersion = sheaf.SheafUpdateVersion;
            this.StorehouseKey = sheaf.InstanceLocator;
            // Uses the FullName of the runtime type, so a BlindingSession is recorded under its
            // own name rather than InteractionSession's.
            this.SheafTypeName = sheaf.GetType().FullName;
		}
		

		
		public SheafLocks StorehouseLock
        {
            get { return this._StorehouseLock; }
			protected set { this._StorehouseLock = value; }
		}
		
		public byte[] SheafUpdateVersion
        {
            get { return this._SheafUpdateVersion; }
            // Unlike Sheaf, this setter checks nothing; only SetLockAndUpdateVersion checks the
            // version before storing it.
            protected set { this._SheafUpdateVersion = value; }
        }

        public SpeckleFilters LoadedSpeckleFilters
        {
            get { return this._LoadedSpeckleFilters; }
            set { this._LoadedSpeckleFilters = value; }
		}

        public DateTime CreationTime
        {
            get
            {
                // MinValue stands for unknown when no filters are loaded or the creation time
                // filter is absent or null.
                return this.TryGetLoadedSpeckleFilter(Sheaf.CreationTimeFilterIdentifier, DateTime.MinValue);
            }
        }

        public DateTime UpdateTime
        {
            get
            {
                return this.TryGetLoadedSpeckleFilter(Sheaf.UpdateTimeFilterIdentifier, DateTime.MinValue);
            }
        }

		[Serialize]
        public Locator StorehouseKey
        {
            get { return this._StorehouseKey;  }
			protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(StorehouseKey));
                this._StorehouseKey = value;
			}
		}


        [Serialize]
        public string SheafTypeName
        {
            get { return this._SheafTypeName; }
            protected set
            {
                ValidationUtils.TextHasContent(value, nameof(SheafTypeName));
                this._SheafTypeName = value;
            }
        }


        public void SetLockAndUpdateVersion(SheafLocks storehouseLock, byte[] sheafUpdateVersion)
        {
            ValidationUtils.ArrayHasContent(sheafUpdateVersion, "sheafUpdateVersion");
            this.StorehouseLock = storehouseLock;
            this.SheafUpdateVersion = sheafUpdateVersion;
        }

        public void SetLock(SheafLocks storehouseLock)
        {
            this.StorehouseLock = storehouseLock;
        }

		
		/// <summary>
		/// Returns defaultValue when no filters are loaded, when the name has no filter, or when
		/// the value is null. Otherwise it casts directly, so a stored value of another type throws
		/// InvalidCastException, and a boxed DateTime only unboxes as DateTime.
		/// </summary>
		public TValue TryGetLoadedSpeckleFilter<TValue>(string compositeIdentifier, TValue defaultValue)
        {
            ValidationUtils.TextHasContent(compositeIdentifier, "filterIdentifier");

            if (this.LoadedSpeckleFilters == null)
                return defaultValue;

            // The lookup uses only the name taken from the composite identifier.
            SpeckleFilter speckleFilter = this.LoadedSpeckleFilters.GetByCompositeIdentifier(compositeIdentifier);

            if ((speckleFilter == null)||(speckleFilter.Value == null))
                return defaultValue;

            return (TValue)speckleFilter.Value;
        }

		/// <summary>
		/// For reference types the default is null, so a missing filter and a null value look the
		/// same to the caller.
		/// </summary>
		public TValue TryGetLoadedSpeckleFilter<TValue>(string compositeIdentifier) where TValue: class
        {
            return this.TryGetLoadedSpeckleFilter<TValue>(compositeIdentifier, null);
        }


        /// <summary>
        /// Throws when filters are not loaded or the named filter is absent. It returns null for a
        /// null value or for a value that is not a TValue, since it uses as rather than a cast.
        /// </summary>
        public TValue GetLoadedSpeckleFilterOrNull<TValue>(string compositeIdentifier) where TValue : class
        {
            ValidationUtils.TextHasContent(compositeIdentifier, "compositeIdentifier");
            if (this.LoadedSpeckleFilters == null)
                throw new ValidationException(string.Format("There are no loaded speckle filters from which to get the one with the \"{0}\" composite identifier.", compositeIdentifier));

            SpeckleFilter speckleFilter = this.LoadedSpeckleFilters.GetByCompositeIdentifier(compositeIdentifier);
            if (speckleFilter == null)
                throw new ValidationException(string.Format("The loaded speckle filter with the \"{0}\" composite identifier is missing.", compositeIdentifier));
            return speckleFilter.Value as TValue;
        }

        /// <summary>
        /// The strict form: any missing filter or null value throws ValidationException, and a
        /// mismatched type throws from the direct cast.
        /// </summary>
        public TValue GetLoadedSpeckleFilter<TValue>(string compositeIdentifier)
        {
            ValidationUtils.TextHasContent(compositeIdentifier, "compositeIdentifier");
            if (this.LoadedSpeckleFilters == null)
                throw new ValidationException(string.Format("There are no loaded speckle filters from which to get the one with the \"{0}\" composite identifier.", compositeIdentifier));

            SpeckleFilter speckleFilter = this.LoadedSpeckleFilters.GetByCompositeIdentifier(compositeIdentifier);
            if ((speckleFilter == null)||(speckleFilter.Value == null))
                throw new ValidationException(string.Format("The loaded speckle filter with the \"{0}\" composite identifier is missing.", compositeIdentifier));
            return (TValue)speckleFilter.Value;
        }
    }
}

/*
 * Base for storable documents. Each has an instance locator, creation and update times, a
 * visibility flag, and two non-serialized values, a lock and an update version, which callers set
 * through SetLock, SetUpdateVersion or PrepareToUpdate. Properties tagged with
 * SpeckleFilterAttribute are found by reflection. CollectSpeckleFilterIdentifiers lists their
 * identifiers for a type, and CollectSpeckleFilters pairs each identifier with the instance's
 * current value. ExpirationTime is virtual and unbounded here, so subclasses narrow it.
 */
using System;
using System.Reflection;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;

namespace Solrovex.CoreDocuments
{
	public abstract class Sheaf: ISheaf
    {
		public const string CreationTimeFilterIdentifier = "Sheaf.CreationTime#0";
		public const string UpdateTimeFilterIdentifier = "Sheaf.UpdateTime#1";
		public const string VisibleFilterIdentifier = "Sheaf.Visible#2";
		public const string ProcessingIdentityUpnFingerprintFilterIdentifier = "Sheaf.ProcessingIdentityUpnFingerprint#3";


        /// <summary>
        /// Field initializers run before either constructor body, so CreationTime already holds the
        /// current UTC time when the constructors copy it into UpdateTime. A new sheaf therefore
        /// starts with equal creation and update times.
        /// </summary>
        private DateTime _CreationTime = DateTime.UtcNow;
		private DateTime _UpdateTime;
        private SheafLocks _StorehouseLock;
        private byte[] _SheafUpdateVersion;
        private Locator _InstanceLocator;
        private bool _Visible = true;
		

		
		protected Sheaf()
        {
            this.UpdateTime = this.CreationTime;
        }


        public Sheaf(Locator instanceLocator)
        {
            this.InstanceLocator = instanceLocator;
            this.UpdateTime = this.CreationTime;
        }


        public virtual DateTime ExpirationTime
        {
            get
            {
                // MaxValue means no expiration. InteractionSession overrides this to take the
                // earlier of this value and its own document time.
                return DateTime.MaxValue;
            }
        }

        /// <summary>
        /// The lock and the update version carry no Serialize attribute, unlike the document data
        /// below. They are set through the public methods further down or by subclasses.
        /// </summary>
        public SheafLocks StorehouseLock
        {
			get { return this._StorehouseLock; }
			protected set { this._StorehouseLock = value; }
		}
		
		public byte[] SheafUpdateVersion
        {
            get { return this._SheafUpdateVersion; }
            protected set 
            {
                ValidationUtils.ArrayHasContent(value, nameof(SheafUpdateVersion));
                this._SheafUpdateVersion = value;
            }
        }


		[Serialize]
        public Locator InstanceLocator
        {
            get { return this._InstanceLocator; }
			protected set
            {
                ValidationUtils.ObjectHasContent(value, nameof(InstanceLocator));
                this._InstanceLocator = value;
			}
		}


        [Serialize]
        [SpeckleFilter(Sheaf.CreationTimeFilterIdentifier)]
        public DateTime CreationTime
        {
            get { return this._CreationTime; }
            protected set { this._CreationTime = value; }
        }


        /// <summary>
        /// Update time, which the storehouse sets on every add and update, stays out of the hash
        /// serialization, so a stored signed document keeps its signature; visibility is part of it.
        /// </summary>
        [Serialize(HashSerialization=HashSerializations.Never)]
        [SpeckleFilter(Sheaf.UpdateTimeFilterIdentifier)]
        public DateTime UpdateTime
        {
            get { return this._UpdateTime; }
            set { this._UpdateTime = value; }
        }


        [Serialize(HashSerialization = HashSerializations.Always)]
        [SpeckleFilter(Sheaf.VisibleFilterIdentifier)]
        public bool Visible
        {
            get { return this._Visible; }
            set { this._Visible = value; }
        }


		public static SpeckleFilterIdentifiers CollectSpeckleFilterIdentifiers(Type sheafType)
        {
            SpeckleFilterIdentifiers identifiers = new SpeckleFilterIdentifiers();

            // NonPublic is included, so a protected or private property declared on the type
            // itself, if it has the attribute, also yields an identifier.
            PropertyInfo[] properties = sheafType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (PropertyInfo propertyInfo in properties)
            {
                if (propertyInfo.CanRead)
                {
                    // SpeckleFilterAttribute disallows multiple use, so each property contributes
                    // at most one identifier.
                    object[] attributes = propertyInfo.GetCustomAttributes(typeof(SpeckleFilterAttribute), false);
                    if (attributes != null)
                    {
                        foreach (object attributeObject in attributes)
                        {
                            if (attributeObject != null)
                            {
                                SpeckleFilterAttribute attribute = (SpeckleFilterAttribute)attributeObject;
                                identifiers.Add(attribute.Identifier);
                            }
                        }
                    }
                }
            }
            return identifiers;
        }


        /// <summary>
        /// Only the version goes through the content check in its setter; the lock is stored as
        /// given.
        /// </summary>
        public void SetLockAndUpdateVersion(SheafLocks storehouseLock, byte[] sheafUpdateVersion)
        {
            this.StorehouseLock = storehouseLock;
            this.SheafUpdateVersion = sheafUpdateVersion;
        }

        public void SetLock(SheafLocks storehouseLock)
        {
            this.StorehouseLock = storehouseLock;
        }

        public void SetUpdateVersion(byte[] sheafUpdateVersion)
        {
            this.SheafUpdateVersion = sheafUpdateVersion;
        }
	

        /// <summary>
        /// Copies the lock and version from an already stored sheaf onto this instance, so the new
        /// content carries them forward. The version still passes through this class's content
        /// check.
        /// </summary>
        public void PrepareToUpdate(ISheaf sheaf)
        {
            ValidationUtils.ObjectHasContent(sheaf, nameof(sheaf));
            this.StorehouseLock = sheaf.StorehouseLock;
            this.SheafUpdateVersion = sheaf.SheafUpdateVersion;
        }


        /// <summary>
        /// Same as the sheaf overload, but for a Speckle header. Speckle's own version setter
        /// checks nothing, so the check here is the first one its value meets.
        /// </summary>
        public void PrepareToUpdate(Speckle speckle)
        {
            ValidationUtils.ObjectHasContent(speckle, nameof(speckle));
            this.StorehouseLock = speckle.StorehouseLock;
            this.SheafUpdateVersion = speckle.SheafUpdateVersion;
        }


        public SpeckleFilters CollectSpeckleFilters()
        {
            SpeckleFilters result = new SpeckleFilters();

            PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (PropertyInfo propertyInfo in properties)
            {
                if (propertyInfo.CanRead)
                {
                    object[] attributes = propertyInfo.GetCustomAttributes(typeof(SpeckleFilterAttribute), false);
                    if (attributes != null)
                    {
                        foreach (object attributeObject in attributes)
                        {
                            if (attributeObject != null)
                            {
                                SpeckleFilterAttribute attribute = (SpeckleFilterAttribute)attributeObject;
                                // The value is read at call time, so the filters reflect the
                                // current state. A property whose value ScalarEncoder.IsScalar
                                // rejects makes the SpeckleFilter constructor throw a
                                // ValidationException.
                                object value = propertyInfo.GetValue(this, null);
                                SpeckleFilter filter = new SpeckleFilter(attribute.Identifier, value);
                                result.Add(filter);
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}

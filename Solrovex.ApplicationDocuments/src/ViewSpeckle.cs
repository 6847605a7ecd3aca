using System;
using System.ComponentModel;
using Solrovex.CoreDocuments;
using Solrovex.Kernel;

namespace Solrovex.ApplicationDocuments
{
    /// <summary>
    /// <para>Represents a single speckle used at view layer.</para>
    /// </summary>
    public class ViewSpeckle : Speckle, INotifyPropertyChanged
    {
        private Boolean _ForceRebind;

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="ViewSpeckle"/> class.</para>
        /// </summary>
        protected ViewSpeckle()
        {
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="ViewSpeckle"/> class.</para>
        /// </summary>
        /// <param name="storehouseKey">Value of <see cref="StorehouseKey"/> of this speckle.</param>
        /// <param name="sheafTypeName">Value of <see cref="SheafTypeName"/> of this speckle.</param>
        public ViewSpeckle(Locator storehouseKey, String sheafTypeName)
        {
            // The storehouse key and type name identify the speckle; the type name drives the
            // RefersRealAccount and RefersAccountRequest checks in subclasses.
            StorehouseKey = storehouseKey;
            SheafTypeName = sheafTypeName;
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="ViewSpeckle"/> class.</para>
        /// </summary>
        /// <param name="storehouseKey">Value of <see cref="StorehouseKey"/> of this speckle.</param>
        /// <param name="sheafTypeName">Value of <see cref="SheafTypeName"/> of this speckle.</param>
        /// <param name="loadedSpeckleFilters">Initial loaded speckle filters.</param>
        public ViewSpeckle(Locator storehouseKey, String sheafTypeName, SpeckleFilters loadedSpeckleFilters)
            : this(storehouseKey, sheafTypeName)
        {
            // Filters are assigned after the identity fields are set by the chained constructor.
            LoadedSpeckleFilters = loadedSpeckleFilters;
        }

        /// <summary>
        /// <para>Initializes a new instance of the <see cref="ViewSpeckle"/> class.</para>
        /// </summary>
        /// <param name="sheaf">Sheaf to use to initialize this speckle.</param>
        public ViewSpeckle(ISheaf sheaf)
        {
            ValidationUtils.ObjectHasContent(sheaf, "sheaf");
            
            // Lock and update version are copied from the sheaf, so the speckle reflects that
            // exact sheaf state.
            StorehouseLock = sheaf.StorehouseLock;
            SheafUpdateVersion = sheaf.SheafUpdateVersion;
            StorehouseKey = sheaf.InstanceLocator;
            // The full runtime type name is stored, which is what the type-name checks in
            // subclasses compare against.
            SheafTypeName = sheaf.GetType().FullName;
        }

        /// <summary>
        /// <para>Gets or sets value responsible for triggering a notification about changed property.</para>
        /// </summary>
        /// <remarks>
        /// <para><see cref="ForceRebind"/> was introduced to handle properties that were implicitly loaded  
        /// during the use of the GUI and need to be visually updated.</para>
        /// </remarks>
        public Boolean ForceRebind
        {
            get
            {
                return _ForceRebind;
            }
            set
            {
                // The assigned value is ignored and the flag is toggled, so every assignment
                // changes the value and raises a notification.
                _ForceRebind = !_ForceRebind;
                OnPropertyChanged("ForceRebind");
            }
        }

        /// <summary>
        /// <para>Occurs when a property changed in speckle instance.</para>
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// <para>Sends property changed notification event to attached handlers.</para>
        /// </summary>
        /// <param name="propertyName">Name of the property which triggered this event.</param>
        protected virtual void OnPropertyChanged(String propertyName)
        {
            // Does nothing when no handler is attached.
            if (PropertyChanged != null)
            {
                // The handler list is read twice without a local copy, so this must run on a
                // thread where handlers are not removed at the same time.
                PropertyChangedEventArgs args = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, args);
            }
        }
    }
}

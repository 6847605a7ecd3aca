using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Solrovex.Controls
{
    /// <summary>
    /// Exposes methods and properties required for instances that are managed at the ControlHost and exposed in a user interface
    /// </summary>
    public abstract class ViewUserControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Creates a new Configuration form instance
        /// </summary>
        protected ViewUserControl()
        {
            // The view binds to itself, so XAML bindings resolve against this control's own
            // properties rather than an inherited data context.
            DataContext = this;
        }

        /// <summary>
        /// Creates a new Configuration form instance
        /// </summary>
        /// <param name="model"></param>
        public ViewUserControl(IModel model)
        {
            // Set before Model so bindings see this instance as their source from the start.
            DataContext = this;
            Model = model;
        }

        /// <summary>
        /// Occurs when a value of a public property has been changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Public properties
        private bool _IsChanged;
        /// <summary>
        /// Gets or sets a value indicating if data on this instance has been changed since the last time it was initialized from another source
        /// </summary>
        public bool IsChanged
        {
            get { return _IsChanged; }
            // Only the view changes this flag: LoadUi and SaveUi clear it, OnPropertyChanged sets
            // it.
            protected set { _IsChanged = value; }
        }

        private IModel _Model;
        /// <summary>
        /// Gets the model attached at the constructor
        /// </summary>
        public IModel Model
        {
            get { return _Model; }
            // Model is set once by the constructor; the parameterless constructor leaves it null.
            protected set { _Model = value; }
        }
        #endregion Public properties

        #region Methods
        /// <summary>
        /// Upon save, this is called prior to save to validate the current values on the UI
        /// </summary>
        /// <param name="errorPresenter"></param>
        protected virtual void ValidateUi(FrameworkElement errorPresenter)
        {
            ClearErrorPresenter(errorPresenter);
        }

        /// <summary>
        /// Loads properties onto the UI
        /// </summary>
        protected virtual void LoadUi()
        {
            // Loading resets the dirty flag; overrides should call this after filling the UI, or
            // the load itself leaves the view marked changed.
            IsChanged = false;
        }

        /// <summary>
        /// Saves properties to the Presentation Model
        /// </summary>
        protected virtual void SaveUi(FrameworkElement errorPresenter)
        {
            // Pushes pending control values into their sources first, so the flag is cleared only
            // after the values have been written.
            UpdateContentBindingSources(errorPresenter);

            IsChanged = false;
        }
        #endregion Methods

        /// <summary>
        /// Called upon the change of a property on the PresentationModel
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Every property notification marks the view dirty, including ones raised while
            // loading; LoadUi clears it afterwards.
            IsChanged = true;
            // No subscribers is normal before the view is bound; the event is then skipped.
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }

        #region Validation methods
        /// <summary>
        /// Clears all controls of erros using Validation.ClearInvalid
        /// </summary>
        /// <param name="errorPresenter"></param>
        public void ClearErrorPresenter(FrameworkElement errorPresenter)
        {
            // Errors are cleared before validation runs so messages from an earlier save do not
            // linger.
            ControlsUtils.ClearErrorPresenter(this, errorPresenter);
        }

        /// <summary>
        /// Finds all the controls that have an expression to set a BindingSource and invokes UpdateBindingSources
        /// </summary>
        /// <param name="errorPresenter"></param>
        protected void UpdateContentBindingSources(FrameworkElement errorPresenter)
        {
            ControlsUtils.UpdateBindingSources(this, errorPresenter);
        }
        #endregion Validation methods

        #region Methods
        /// <summary>
        /// Called from the ControlHost when the control enters display.  This allows this instance to initialize any ILogger instances that may be needed
        /// </summary>
        public virtual void EnteringUi()
        {
        }

        /// <summary>
        /// Called from the ControlHost when another item is selected.  This allows this instance to dispose any ILogger instances that it may hold
        /// </summary>
        public virtual void ExitingUi()
        {
        }
        #endregion Methods
    }
}

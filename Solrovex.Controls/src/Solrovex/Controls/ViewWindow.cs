using System.ComponentModel;
using System.Windows;

namespace Solrovex.Controls
{
    /// <summary>
    /// Root class for all Solrovex configuartion forms
    /// </summary>
    public abstract class ViewWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Creates a new instance
        /// </summary>
        public ViewWindow()
        {
            // The window binds to itself, so bindings resolve against its own properties.
            DataContext = this;
        }

        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="model">Presentation model to attach to this instance</param>
        public ViewWindow(IModel model)
        {
            DataContext = this;
            // The Model setter raises PropertyChanged, which also marks a freshly constructed
            // window as changed until LoadUi runs.
            Model = model;
        }

        /// <summary>
        /// Occurs when a value of a public property has been changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #region Proeprties
        private bool _IsChanged;
        /// <summary>
        /// Gets or sets a value indicating if data on this instance has been changed since the last time it was initialized from another source
        /// </summary>
        public bool IsChanged
        {
            get { return _IsChanged; }
            protected set { _IsChanged = value; }
        }

        private IModel _Model;
        /// <summary>
        /// Gets the model attached at the constructor
        /// </summary>
        public IModel Model
        {
            get { return _Model; }
            protected set
            {
                _Model = value;
                // Raising the notification here marks the window dirty through OnPropertyChanged.
                OnPropertyChanged("Model");
            }
        }
        #endregion Properties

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
        /// Initializes the UI with values from the Model
        /// </summary>
        protected virtual void LoadUi()
        {
            // Resets the dirty flag; call after populating the UI so load-time notifications do
            // not count as edits.
            IsChanged = false;
        }

        /// <summary>
        /// Initializes the Model with values from the UI
        /// </summary>
        protected virtual void SaveUi(FrameworkElement errorPresenter)
        {
            // Writes control values to their sources before clearing the flag.
            UpdateContentBindingSources(errorPresenter);

            IsChanged = false;
        }
        #endregion Methods

        /// <summary>
        /// Called upon the change of a property on this instance
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Any notification marks the window changed, whatever property raised it.
            IsChanged = true;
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
    }
}

using Solrovex.Controls;
using Solrovex.Kernel;
using Solrovex.Kernel.Serialization;
using Solrovex.Networking;

namespace Solrovex.ImBackend
{
    /// <summary>
    /// Represents a model whose the lifetime is the same as the main window.  
    /// </summary>
    public abstract class BaseModel 
        : NotifyPropertyChanged, IModel
    {
        #region Private fields
        private ApplicationModel _ApplicationModel;
        #endregion
        #region Protected constructors
        /// <summary>
        /// Creates an instance for the <see cref="Solrovex.Kernel.Serialization.IDocument"/> interface.
        /// </summary>
        protected BaseModel()
        {
        }
        #endregion
        #region Public constructors
        /// <summary>
        /// Creates an instance with the <see cref="ApplicationModel"/>.
        /// </summary>
        /// <param name="applicationModel">The application model.</param>
        public BaseModel(ApplicationModel applicationModel)
        {
            // Goes through the property setter, so a null application model is rejected at
            // construction and no instance is left without one.
            ApplicationModel = applicationModel;
        }
        #endregion
        #region Public properties
        /// <summary>
        /// The application model.
        /// </summary>
        public ApplicationModel ApplicationModel
        {
            get
            {
                return _ApplicationModel;
            }
            protected set
            {
                // Null is rejected here; the parameterless constructor is the only path that
                // leaves this field unset.
                ValidationUtils.ObjectHasContent(value, nameof(ApplicationModel));
                _ApplicationModel = value;
                // Raised on every assignment, including the one in the constructor, before any
                // handler could be attached.
                OnPropertyChanged(nameof(ApplicationModel));
            }
        }
        #endregion
    }
}

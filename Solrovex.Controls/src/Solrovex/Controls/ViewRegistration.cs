using System;
using System.Linq;
using Solrovex.Kernel;

namespace Solrovex.Controls
{
    /// <summary>
    /// Descibes a registration for the application
    /// </summary>
    public class ViewRegistration
    {
        /// <summary>
        /// Creates a new instance
        /// </summary>
        protected ViewRegistration()
        {
        }

        /// <summary>
        /// Creates a new instance
        /// </summary>
        /// <param name="sortKey">The unique SortKey for the registration</param>
        /// <param name="title">The title to display on the tab page</param>
        /// <param name="tooltip">The tooltip for the tab page</param>
        /// <param name="viewType">the Type to create a control from that is derived from ViewUserControl</param>
        /// <param name="model">the model to back the ViewUserControl</param>
        public ViewRegistration(string sortKey, string title, string tooltip, Type viewType, IModel model)
        {
            SortKey = sortKey;
            Title = title;
            Tooltip = tooltip;
            ViewType = viewType;
            Model = model;
        }

        #region Properties
        private string _SortKey;
        /// <summary>
        /// Gets the SortKey for this instance
        /// </summary>
        public string SortKey
        {
            get { return _SortKey; }
            protected set
            {
                // An empty sort key is rejected, because the registration collection keys items by
                // it.
                ValidationUtils.TextHasContent(value, "SortKey");
                _SortKey = value;
            }
        }

        private string _Title;
        /// <summary>
        /// Gets the Title for this registration that is unique in the application
        /// </summary>
        public string Title
        {
            get { return _Title; }
            protected set
            {
                // Title must have content; it is shown on the tab page.
                ValidationUtils.TextHasContent(value, "Title");
                _Title = value;
            }
        }

        private string _Tooltip;
        /// <summary>
        /// Gets the Tooltip for this registration
        /// </summary>
        public string Tooltip
        {
            get { return _Tooltip; }
            protected set { _Tooltip = value; }
        }

        private Type _ViewType;
        /// <summary>
        /// Gets the control Type for this registration
        /// </summary>
        public Type ViewType
        {
            get { return _ViewType; }
            protected set
            {
                ValidationUtils.ObjectHasContent(value, "ViewType");
                _ViewType = value;
                // Changing the view type drops the cached control so the next read builds one of
                // the new type.
                _ViewUserControl = null;
            }
        }

        private IModel _Model;
        /// <summary>
        /// Gets the PresentationModel assigned to this registration instance
        /// </summary>
        public IModel Model
        {
            get { return _Model; }
            protected set { _Model = value; }
        }

        private ViewUserControl _ViewUserControl;
        /// <summary>
        /// Gets a ViewUserControl instance for the registration
        /// </summary>
        public ViewUserControl ViewUserControl
        {
            get
            {
                if (_ViewUserControl != null)
                    return _ViewUserControl;

                // The view is created once and cached; the type must have a public constructor
                // taking one argument assignable from IModel, or this throws. A null Model is
                // passed as the sole argument.
                _ViewUserControl = Activator.CreateInstance(ViewType, new object[] {Model}) as ViewUserControl;
                return _ViewUserControl;
            }
        }
        #endregion Properties

        /// <summary>
        /// Creates a new instance of a ViewUserControl for this registration
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public ViewUserControl GetViewUserControl(IModel model)
        {
            // Changing the model drops the cached control, so the returned control is built
            // with the given model.
            if (model != Model)
                _ViewUserControl = null;
            Model = model;
            return ViewUserControl;
        }
    }
}

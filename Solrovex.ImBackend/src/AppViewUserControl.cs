/*
 * Base user control that stores an ApplicationModel as its Model and passes it through
 * ValidationUtils.ObjectHasContent before storing it.
 */
using Solrovex.Controls;
using Solrovex.Kernel;

namespace Solrovex.ImBackend;

public class AppViewUserControl : ViewUserControl
{
    public AppViewUserControl()
    {
    }

    public AppViewUserControl(ApplicationModel applicationModel)
        : base(applicationModel)
    {
        ApplicationModel = applicationModel;
    }

    public ApplicationModel? ApplicationModel
    {
        // Returns null when Model is unset or holds another type, because the cast uses as.
        get { return Model as ApplicationModel; }
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(ApplicationModel));
            Model = value;
            OnPropertyChanged(nameof(ApplicationModel));
        }
    }
}

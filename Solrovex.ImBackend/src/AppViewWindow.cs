/*
 * Abstract window base that binds to itself and reaches the storehouse through its
 * ApplicationModel. The storehouse properties are computed from ApplicationModel on each read, so
 * its setter raises change notifications for them as well; without this, bindings to them would
 * keep stale values.
 */
using Solrovex.Kernel;
using Solrovex.Controls;
using Solrovex.Storehouse;

namespace Solrovex.ImBackend;

public abstract class AppViewWindow : ViewWindow
{
    protected AppViewWindow()
    {
        // DataContext is the window itself, so XAML bindings resolve against properties such as
        // StorehouseExists.
        DataContext = this;
    }

    public AppViewWindow(ApplicationModel applicationModel)
    {
        ValidationUtils.ObjectHasContent(applicationModel, nameof(applicationModel));
        DataContext = this;
        ApplicationModel = applicationModel;
    }

    public ApplicationModel? ApplicationModel
    {
        get { return Model as ApplicationModel; }
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(ApplicationModel));
            Model = value;
            OnPropertyChanged(nameof(ApplicationModel));
            OnPropertyChanged(nameof(StorehouseModel));
            OnPropertyChanged(nameof(StorehouseProvider));
            OnPropertyChanged(nameof(StorehouseExists));
        }
    }

    /// <summary>
    /// Because of the null-forgiving operator, reading this before ApplicationModel is set throws a
    /// NullReferenceException instead of returning null.
    /// </summary>
    public StorehouseModel StorehouseModel { get { return ApplicationModel!.StorehouseModel; } }

    public IStorehouseProvider StorehouseProvider
    {
        get
        {
            if (StorehouseModel == null)
                return null!;

            return StorehouseModel.StorehouseProvider;
        }
    }

    public bool StorehouseExists
    {
        // Reads the provider's own flag only when a provider is available; otherwise the result is
        // false.
        get { return (StorehouseProvider != null && StorehouseProvider.StorehouseExists); }
    }
}

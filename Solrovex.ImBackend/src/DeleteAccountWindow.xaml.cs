/*
 * Progress dialog that deletes one account from the storehouse in the background. The constructor
 * checks the locator and both action managers. ExecuteCore then passes them, with the window's
 * storehouse provider and progress object, to the backend delete. The job returns no result, so
 * the success hook is empty.
 */
using System.ComponentModel;

using Solrovex.ActionProcessor;
using Solrovex.ApplicationBackend;
using Solrovex.Controls;
using Solrovex.Kernel;

namespace Solrovex.ImBackend;

public partial class DeleteAccountWindow : BackgroundOperationWindow
{
    /// <summary>
    /// This constructor leaves the locator and managers unset.
    /// </summary>
    protected DeleteAccountWindow()
    {
        InitializeComponent();
        LoadUi();
    }

    public DeleteAccountWindow(ApplicationModel applicationModel, Locator accountLocator, IActionServiceManager serviceManager, IActionClientManager clientManager) :
        base(applicationModel)
    {
        ValidationUtils.ObjectHasContent(accountLocator, nameof(accountLocator));
        ValidationUtils.ObjectHasContent(serviceManager, nameof(serviceManager));
        ValidationUtils.ObjectHasContent(clientManager, nameof(clientManager));

        AccountLocator = accountLocator;
        ServiceManager = serviceManager;
        ClientManager = clientManager;

        InitializeComponent();
        LoadUi();
    }

    private Locator AccountLocator;
    private IActionServiceManager ServiceManager;
    private IActionClientManager ClientManager;

    protected override void BackgroundOperationSuccessful(RunWorkerCompletedEventArgs e)
    {
    }

    protected override object? ExecuteCore()
    {
        // Runs on the worker thread; an abort raised here is caught by the base Execute.
        ApplicationBackendStorehouse.DeleteAccount(this.StorehouseModel!.StorehouseProvider, AccountLocator, ServiceManager, ClientManager, LongOperationProgress);

        return null;
    }
}

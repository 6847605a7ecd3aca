/*
 * Progress dialog that deletes one vault from the storehouse in the background. The constructor
 * checks the locator and both action managers. ExecuteCore then passes them, with the storehouse
 * provider and progress object, to the backend delete. The job returns nothing, so the success
 * hook is empty.
 */
using System.ComponentModel;

using Solrovex.ApplicationBackend;
using Solrovex.Controls;
using Solrovex.Kernel;
using Solrovex.ActionProcessor;

namespace Solrovex.ImBackend;

public partial class DeleteVaultWindow : BackgroundOperationWindow
{
    /// <summary>
    /// This constructor leaves the locator and managers unset.
    /// </summary>
    protected DeleteVaultWindow()
    {
        InitializeComponent();
        LoadUi();
    }

    public DeleteVaultWindow(ApplicationModel applicationModel, Locator vaultLocator, IActionServiceManager serviceManager, IActionClientManager clientManager) :
        base(applicationModel)
    {
        ValidationUtils.ObjectHasContent(vaultLocator, nameof(vaultLocator));
        ValidationUtils.ObjectHasContent(serviceManager, nameof(serviceManager));
        ValidationUtils.ObjectHasContent(clientManager, nameof(clientManager));

        VaultLocator = vaultLocator;
        ServiceManager = serviceManager;
        ClientManager = clientManager;

        InitializeComponent();
        LoadUi();
    }

    private Locator VaultLocator;
    private IActionServiceManager ServiceManager;
    private IActionClientManager ClientManager;

    protected override void BackgroundOperationSuccessful(RunWorkerCompletedEventArgs e)
    {
    }

    protected override object? ExecuteCore()
    {
        // Runs on the worker thread; an abort raised here is caught by the base Execute and yields
        // a null result.
        ApplicationBackendStorehouse.DeleteVault(this.StorehouseModel!.StorehouseProvider, VaultLocator, ServiceManager, ClientManager, LongOperationProgress);

        return null;
    }
}

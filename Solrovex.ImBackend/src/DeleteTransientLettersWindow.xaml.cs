/*
 * Progress dialog that deletes transient letters and then compacts the storehouse. ExecuteCore
 * returns the number of letters deleted, which BackgroundOperationSuccessful copies into
 * DeletedCount once the job has finished.
 */
using System.ComponentModel;

using Solrovex.ApplicationBackend;
using Solrovex.Kernel;

namespace Solrovex.ImBackend;

public partial class DeleteTransientLettersWindow : BackgroundOperationWindow
{
    protected DeleteTransientLettersWindow()
    {
        InitializeComponent();
        LoadUi();
    }

    public DeleteTransientLettersWindow(ApplicationModel applicationModel) :
        base(applicationModel)
    {
        InitializeComponent();
        LoadUi();
    }

    private int _DeletedCount;
    public int DeletedCount
    {
        get { return _DeletedCount; }
        protected set
        {
            _DeletedCount = value;
            OnPropertyChanged(nameof(DeletedCount));
        }
    }

    /// <summary>
    /// Starts as true and changes to false when compaction begins, so the view can tell the two
    /// phases apart.
    /// </summary>
    private bool _DeletingLetters = true;
    public bool DeletingLetters
    {
        get { return _DeletingLetters; }
        protected set
        {
            _DeletingLetters = value;
            OnPropertyChanged(nameof(DeletingLetters));
        }
    }

    protected override void BackgroundOperationSuccessful(RunWorkerCompletedEventArgs e)
    {
        ValidationUtils.ObjectHasContent(e, nameof(e));

        if (e.Result == null)
            return;

        DeletedCount = (int)e.Result;
    }

    protected override object? ExecuteCore()
    {
        int deletedCount = 0;

        try
        {
            StorehouseModel smodel = StorehouseModel!;

            ApplicationBackendStorehouse.DeleteTransientLetters(smodel.StorehouseProvider, LongOperationProgress, smodel.ActionServiceManager, smodel.ActionClientManager, out deletedCount);

            // Compaction runs only when at least one letter was deleted; with zero deletions the
            // storehouse is left as it is.
            if (deletedCount > 0)
            {
                DeletingLetters = false;
                smodel.StorehouseProvider.CompactStorehouse(null, false);
            }
        }
        catch (AbortLongOperationException)
        {
        }

        // An abort during deletion or compaction is caught here, so the count the out parameter
        // held is still returned and the result is never null.
        return deletedCount;
    }
}

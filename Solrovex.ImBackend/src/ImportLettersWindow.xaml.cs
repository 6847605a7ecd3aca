/*
 * Progress dialog that imports letters from a list of files into the storehouse, using the
 * application's algorithm pool, and reports how many were imported. ExecuteCore returns the count
 * on the worker thread, and BackgroundOperationSuccessful stores it in ImportedCount.
 */
using System.ComponentModel;

using Solrovex.ApplicationBackend;
using Solrovex.Kernel;

namespace Solrovex.ImBackend;

public partial class ImportLettersWindow : BackgroundOperationWindow
{
    protected ImportLettersWindow()
    {
        InitializeComponent();
        LoadUi();
    }

    public ImportLettersWindow(ApplicationModel applicationModel, string[] fileNames)
        : base(applicationModel)
    {
        // Assigned through the property setter, so the file list is passed to the content check
        // before InitializeComponent runs.
        FileNames = fileNames;
        InitializeComponent();
        LoadUi();
    }

    private string[]? _FileNames;
    public string[]? FileNames
    {
        get { return _FileNames; }
        protected set
        {
            ValidationUtils.ObjectHasContent(value, nameof(FileNames));
            _FileNames = value;
            OnPropertyChanged(nameof(FileNames));
        }
    }

    private int _ImportedCount;
    public int ImportedCount
    {
        get { return _ImportedCount; }
        protected set
        {
            _ImportedCount = value;
            OnPropertyChanged(nameof(ImportedCount));
        }
    }

    protected override void BackgroundOperationSuccessful(RunWorkerCompletedEventArgs e)
    {
        ValidationUtils.ObjectHasContent(e, nameof(e));

        if (e.Result == null)
            return;

        // Unboxes the count from ExecuteCore; an abort is caught there, so this also runs after a
        // cancel and stores the partial count.
        ImportedCount = (int)e.Result;
    }

    protected override object? ExecuteCore()
    {
        int importedCount = 0;

        // On abort, the count the import had already written through the out parameter is still
        // returned. A cancel therefore reports the letters imported so far.
        try
        {
            ApplicationBackendStorehouse.ImportLetters(StorehouseModel!.StorehouseProvider, FileNames, LongOperationProgress, ApplicationModel!.AlgorithmPool, out importedCount);
        }
        catch (AbortLongOperationException)
        {
        }

        return importedCount;
    }
}

/*
 * Progress dialog that gathers the letters of a set of accounts as text, passing an optional flag
 * to the backend. ExecuteCore packs the text and the processed count into one result object.
 * BackgroundOperationSuccessful unpacks them into ProcessedCount and LettersAsText. Both are set
 * once on completion and, unlike Flag, without a change notification.
 */
using System.ComponentModel;

using Solrovex.ApplicationBackend;
using Solrovex.ApplicationDocuments;
using Solrovex.Kernel;

namespace Solrovex.ImBackend;

public partial class GetLettersAsTextWindow : BackgroundOperationWindow
{
    /// <summary>
    /// Accounts to read; the public constructor checks them for content.
    /// </summary>
    private AccountOrRequestSpeckles Accounts;

    protected GetLettersAsTextWindow()
    {
        InitializeComponent();
        LoadUi();
    }

    public GetLettersAsTextWindow(ApplicationModel applicationModel, string? flag, AccountOrRequestSpeckles accounts)
        : base(applicationModel)
    {
        ValidationUtils.ObjectHasContent(accounts, nameof(accounts));

        // Flag may be null; it is passed to the backend unchanged.
        Flag = flag;
        Accounts = accounts;
        InitializeComponent();
        LoadUi();
    }

    private string? _Flag;
    public string? Flag
    {
        get { return _Flag; }
        protected set
        {
            _Flag = value;
            OnPropertyChanged(nameof(Flag));
        }
    }

    private int _ProcessedCount;
    /// <summary>
    /// Filled only by BackgroundOperationSuccessful after a run without error.
    /// </summary>
    public int ProcessedCount
    {
        get { return _ProcessedCount; }
        protected set
        {
            _ProcessedCount = value;
        }
    }

    private string? _LettersAsText;
    public string? LettersAsText
    {
        get { return _LettersAsText; }
        protected set
        {
            _LettersAsText = value;
        }
    }

    #region Background methods

    protected override void BackgroundOperationSuccessful(RunWorkerCompletedEventArgs e)
    {
        ValidationUtils.ObjectHasContent(e, nameof(e));

        if (e.Result == null)
            return;

        // ExecuteCore returns this type, so the cast matches the worker's Result.
        BackgroundWorkerResult bwr = (BackgroundWorkerResult)e.Result;
        ProcessedCount = bwr.ProcessedCount;
        LettersAsText = bwr.LettersAsText;
    }

    protected override object? ExecuteCore()
    {
        string? lettersAsText = null;
        int processedCount = 0;

        // An abort still returns whatever text and count the backend wrote through the out
        // parameters before stopping.
        try
        {
            ApplicationBackendStorehouse.GetLettersAsText(StorehouseModel!.StorehouseProvider, Flag, Accounts, LongOperationProgress, out lettersAsText, out processedCount);
        }
        catch (AbortLongOperationException)
        {
        }

        // lettersAsText can still be null after an abort; the ! only silences the nullable
        // warning.
        return new BackgroundWorkerResult(processedCount, lettersAsText!);
    }

    /// <summary>
    /// Carries both out outputs from the worker thread back to the UI thread as a single Result
    /// object.
    /// </summary>
    private class BackgroundWorkerResult
    {
        public int ProcessedCount;
        public string LettersAsText;

        public BackgroundWorkerResult(int processedCount, string lettersAsText)
        {
            ProcessedCount = processedCount;
            LettersAsText = lettersAsText;
        }
    }

    #endregion
}

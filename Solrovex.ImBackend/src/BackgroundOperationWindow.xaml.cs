/*
 * Base for modal progress dialogs that run a single job on a BackgroundWorker. Loading the window
 * starts the worker. DoWork calls the subclass's ExecuteCore while a LongOperationProgress sends
 * progress through ReportProgress into ProgressPercentage and ElapsedTime. Cancel sets the abort
 * flag on that progress object. On completion the window either records the worker's exception or
 * passes the result to BackgroundOperationSuccessful, then sets DialogResult. ShowProgressDialog
 * shows the window modally and rethrows any recorded exception on the caller's thread.
 */
using System;
using System.ComponentModel;
using System.Windows;

using Solrovex.Controls;
using Solrovex.Kernel;

namespace Solrovex.ImBackend;

public abstract class BackgroundOperationWindow : AppViewWindow
{
    /// <summary>
    /// Created on the worker thread inside Execute; subclasses pass it to backend calls, which
    /// report progress and see the abort flag through it.
    /// </summary>
    protected LongOperationProgress? LongOperationProgress;
    private BackgroundWorker? BackgroundWorker;
    /// <summary>
    /// Exception captured from the worker; ShowProgressDialog rethrows it after the dialog closes.
    /// </summary>
    private Exception? Error;

    protected BackgroundOperationWindow() { }

    public BackgroundOperationWindow(ApplicationModel applicationModel)
        : base(applicationModel) { }

    #region Properties

    private double _ProgressPercentage;
    public double ProgressPercentage
    {
        get { return _ProgressPercentage; }
        protected set
        {
            _ProgressPercentage = value;
            OnPropertyChanged(nameof(ProgressPercentage));
        }
    }

    private TimeSpan _ElapsedTime;
    public TimeSpan ElapsedTime
    {
        get { return _ElapsedTime; }
        protected set
        {
            _ElapsedTime = value;
            OnPropertyChanged(nameof(ElapsedTime));
        }
    }

    #endregion

    #region Event handlers

    protected void ViewWindow_Loaded(object sender, RoutedEventArgs e)
    {
        Start();
    }

    protected void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stop only sets a flag, so the worker may still be running when DialogResult closes
            // the window.
            Stop();
            DialogResult = false;
        }
        finally
        {
            BackgroundWorker!.Dispose();
        }
    }

    private void BackgroundWorker_DoWork(object? sender, DoWorkEventArgs e)
    {
        e.Result = Execute();
    }

    private void BackgroundWorker_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        if (e.Error != null)
        {
            Error = e.Error;
            // DialogResult can be set only while the window is shown as a dialog, so a completion
            // that arrives after the window has closed skips it.
            if (IsVisible == true)
                DialogResult = false;
            return;
        }

        BackgroundOperationSuccessful(e);

        if (IsVisible == true)
            DialogResult = true;
    }

    private void BackgroundWorker_ProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        // Undoes the 10000 scaling in Lop_Progress. For example, a LastProgress of 0.4237 is
        // reported as 4237 and shown as 42.37, so two decimals survive the int transport.
        ProgressPercentage = e.ProgressPercentage / 100.0;
        ElapsedTime = (TimeSpan)e.UserState!;
    }

    #endregion

    private void Lop_Progress(LongOperationProgress lop)
    {
        // The checked cast throws OverflowException for a scaled value outside the int range
        // instead of wrapping silently.
        BackgroundWorker!.ReportProgress(checked((int)(10000.0 * lop.LastProgress)), lop.ElapsedTimeSpan);
    }

    private object? Execute()
    {
        LongOperationProgress = new LongOperationProgress(new LongOperationProgressDelegate(Lop_Progress));
        LongOperationProgress.Start(null);

        try
        {
            // An abort returns null, which reaches BackgroundOperationSuccessful as a null Result.
            return ExecuteCore();
        }
        catch (AbortLongOperationException)
        {
        }

        return null;
    }

    private void Start()
    {
        BackgroundWorker = new BackgroundWorker();
        BackgroundWorker.WorkerSupportsCancellation = true;
        BackgroundWorker.WorkerReportsProgress = true;
        BackgroundWorker.DoWork += BackgroundWorker_DoWork;
        BackgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        BackgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;
        BackgroundWorker.RunWorkerAsync();
    }

    private void Stop()
    {
        if (LongOperationProgress != null)
            LongOperationProgress.IsAbort = true;
    }

    public bool ShowProgressDialog()
    {
        bool r = ControlsUtils.ShowDialog(this);

        // Error is checked only after the modal loop ends, so a job failure reaches the caller as
        // the original exception and not as a false result.
        if (Error != null)
            throw Error;

        return r;
    }

    protected abstract void BackgroundOperationSuccessful(RunWorkerCompletedEventArgs e);
    protected abstract object? ExecuteCore();
}

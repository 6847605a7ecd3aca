/*
 * Starts, as soon as it is constructed, a background worker that queues action requests which push
 * an updated presenter. It uses a storehouse provider obtained through Cloner.Deep, a vault
 * locator, a crypto algorithm pool and an action client manager, all kept in fields. The worker
 * runs Execute, which calls QueueActionRequests once and logs non-critical failures instead of
 * raising them, so they don't reach the constructor's caller.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;
using Solrovex.ActionProcessor;
using Solrovex.Crypto;
using Solrovex.Cloning;
using Solrovex.Kernel;
using Solrovex.Storehouse;

namespace Solrovex.ImBackend
{
    public partial class QueuePushUpdatePresenterEngine
    {
        #region Instance Fields

        private IStorehouseProvider StorehouseProvider;
        private Locator VaultLocator;
        private ICryptoAlgorithmPool CryptoAlgorithmPool;
        private IActionClientManager ActionClientManager;
        private BackgroundWorker BackgroundWorker;

        #endregion

        #region Protected Constructors

        protected QueuePushUpdatePresenterEngine() { }

        #endregion

        #region Public Constructors

        public QueuePushUpdatePresenterEngine(IStorehouseProvider storehouseProvider, Locator vaultLocator, ICryptoAlgorithmPool cryptoAlgorithmPool, IActionClientManager actionClientManager)
        {
            ValidationUtils.ObjectHasContent(storehouseProvider, "storehouseProvider");
            ValidationUtils.ObjectHasContent(vaultLocator, "vaultLocator");
            ValidationUtils.ObjectHasContent(cryptoAlgorithmPool, "cryptoAlgorithmPool");
            ValidationUtils.ObjectHasContent(actionClientManager, "actionClientManager");

            this.StorehouseProvider = Cloner.Deep(storehouseProvider);
            this.VaultLocator = vaultLocator;
            this.CryptoAlgorithmPool = cryptoAlgorithmPool;
            this.ActionClientManager = actionClientManager;

            // Called last, after every field is assigned, so they are all set before the worker
            // thread can begin.
            this.StartProcessing();
        }

        #endregion

        #region Instance Methods

        #region Misc.

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            this.Execute();
        }


        private void Execute()
        {
            try
            {
                this.QueueActionRequests();
            }
            catch (Exception exception)
            {
                // Critical exceptions are rethrown and end up in the worker's completion result.
                // An abort is expected and only noted at debug level, while any other failure is
                // logged.
                if (ExceptionUtils.IsCritical(exception))
                    throw ExceptionUtils.PreserveStackTrace(exception);

                if (ExceptionUtils.IsAbort(exception))
                    LogManager.DebugAddFormat("The queueing of action requests which push an updated presenter has been aborted.");
                else
                    LogManager.Add(exception);
            }
        }


        private void StartProcessing()
        {
            this.BackgroundWorker = new BackgroundWorker();
            // Cancellation and progress reporting are off, so CancelAsync can't be used to stop
            // this run.
            this.BackgroundWorker.WorkerSupportsCancellation = false;
            this.BackgroundWorker.WorkerReportsProgress = false;
            this.BackgroundWorker.DoWork += new DoWorkEventHandler(this.BackgroundWorker_DoWork);

            this.BackgroundWorker.RunWorkerAsync();
        }

        #endregion

        #endregion
    }
}

using System;
using System.Windows.Threading;
using Solrovex.ActionProcessor;
using Solrovex.Kernel;

namespace Solrovex.ImBackend
{
    public abstract class ActionProcessorHost : IActionProcessorHost
    {
        #region Instance Fields

        private ApplicationModel _ApplicationModel;

        #endregion

        #region Protected Constructors

        protected ActionProcessorHost() { }


        public ActionProcessorHost(ApplicationModel applicationModel)
        {
            this.ApplicationModel = applicationModel;
        }

        #endregion

        #region Instance Properties

        public ApplicationModel ApplicationModel
        {
            get
            {
                return _ApplicationModel;
            }
            protected set
            {
                // The application model must not be null, because every dispatcher call below goes
                // through it.
                ValidationUtils.ObjectHasContent(value, "ApplicationModel");
                _ApplicationModel = value;
            }
        }

        #endregion

        #region Instance Methods

        #region Misc.

        private bool CheckMaintenanceOnUiThread()
        {
            try
            {
                return this.ApplicationModel.CheckMaintenance();
            }
            catch (Exception exception)
            {
                if (ExceptionUtils.IsCritical(exception))
                    throw ExceptionUtils.PreserveStackTrace(exception);

                LogManager.Add(exception);
                throw new BackgroundOperationException(exception);
            }
        }

        #endregion

        #region IActionProcessorHost Members

        public bool CheckMaintenance()
        {
            object output = this.ApplicationModel.Dispatcher.Invoke(delegate()
            {
                return this.CheckMaintenanceOnUiThread();
            }, DispatcherPriority.Background);

            // A null result from the dispatcher counts as no maintenance, so the unboxing below
            // never sees null.
            if (output == null)
                return false;

            return (bool)output;
        }

        #endregion

        #endregion
    }
}

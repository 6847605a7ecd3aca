/*
 * Base class for processor hosts that owns the application model and the dispatcher marshalling
 * every derived host relies on. InvokeOnUiThread queues a delegate on the model's dispatcher and
 * blocks the caller until it ends, then returns its result or rethrows its exception on the
 * caller's thread; a call made on the UI thread runs directly. CheckMaintenance uses it to run the
 * model's maintenance check on the UI thread.
 */
using System;
using System.Threading;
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
            // Protected so that a derived class built with the parameterless constructor can
            // assign the model later; every assignment, including the constructor's, is validated
            // first.
            protected set
            {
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


        /// <summary>
        /// Runs the method on the UI thread at background priority and waits for it, as Dispatcher.Invoke
        /// does, rethrowing its exception here; Mono's Dispatcher implements BeginInvoke only.
        /// </summary>
        protected T InvokeOnUiThread<T>(Func<T> method)
        {
            // On the UI thread itself the method runs at once, as Invoke runs it.
            if (this.ApplicationModel.Dispatcher.CheckAccess())
                return method();

            // These locals, captured by the delegate, carry the result or the exception back from
            // the UI thread. The caller reads them only after the event is set, so the writes come
            // before the reads. If the operation aborts, they keep their defaults and default(T)
            // is returned.
            T result = default(T);
            Exception error = null;
            ManualResetEventSlim finished = new ManualResetEventSlim();
            // Background priority lets pending input and rendering on the dispatcher go first, so
            // the caller may wait until they are done.
            DispatcherOperation operation = this.ApplicationModel.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)delegate()
            {
                try
                {
                    result = method();
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                finally
                {
                    finished.Set();
                }
            });
            // A dispatcher that has shut down aborts the operation, and Invoke then returns.
            operation.Aborted += delegate { finished.Set(); };
            // The handler above is attached after BeginInvoke, so an abort that already happened
            // would never set the event; checking the status covers that case and avoids waiting
            // forever.
            if (operation.Status != DispatcherOperationStatus.Aborted)
                finished.Wait();

            if (error != null)
                throw ExceptionUtils.PreserveStackTrace(error);

            return result;
        }


        protected void InvokeOnUiThread(Action method)
        {
            this.InvokeOnUiThread<object>(delegate() { method(); return null; });
        }

        #endregion

        #region IActionProcessorHost Members

        public bool CheckMaintenance()
        {
            object output = this.InvokeOnUiThread(delegate()
            {
                return this.CheckMaintenanceOnUiThread();
            });

            // If the dispatcher aborts the check, the result is the default and maintenance
            // reports false.
            if (output == null)
                return false;

            return (bool)output;
        }

        #endregion

        #endregion
    }
}

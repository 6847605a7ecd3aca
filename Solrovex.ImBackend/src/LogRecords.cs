/*
 * Uses the kernel log record list unchanged, except that its count limit is fixed at 500 records.
 */
using Solrovex.Kernel;

namespace Solrovex.ImBackend
{
    public class LogRecords : Solrovex.Kernel.LogRecords
    {
        #region Constructors

        public LogRecords() { }

        #endregion

        #region Instance Properties

        protected override int CountLimit
        {
            get
            {
                return 500;
            }
        }

        #endregion
    }
}

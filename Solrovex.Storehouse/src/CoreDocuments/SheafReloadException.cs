using System;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
    /// <summary>
    /// Exception thrown when a sheaf has to be reloaded
    /// </summary>
    public class SheafReloadException: BaseException
    {
        /// <summary>
        /// This constructor is for serializable compliance and should not be used programmatically
        /// </summary>
        protected SheafReloadException()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="exception">The inner exception</param>
        /// <param name="details">The exception details</param>
        public SheafReloadException(string message, Exception exception = null, params ExceptionDetail[] details): base(message, exception, details)
        {
        }
    }
}

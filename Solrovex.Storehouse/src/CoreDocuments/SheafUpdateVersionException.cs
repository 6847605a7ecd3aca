using System;
using Solrovex.Kernel;

namespace Solrovex.CoreDocuments
{
    /// <summary>
    /// Exception thrown when a sheaf update fails because of its version; the operation can be retried
    /// </summary>
    public class SheafUpdateVersionException: RetryCrossServiceException
    {
        /// <summary>
        /// This constructor is for serializable compliance and should not be used programmatically
        /// </summary>
        protected SheafUpdateVersionException()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="exception">The inner exception</param>
        /// <param name="details">The exception details</param>
        public SheafUpdateVersionException(string message, Exception exception = null, params ExceptionDetail[] details): base(message, exception, details)
        {
        }
    }
}

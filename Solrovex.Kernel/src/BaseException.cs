/*
 * Serves as the base for the kernel's exceptions, carrying a list of named details and two flags,
 * DoLog and ShowToUser, both true unless changed. The public constructor copies any details given
 * after the message and inner exception into Details, in their order.
 */
using System;

namespace Solrovex.Kernel
{
    public abstract class BaseException : Exception, IPortableType
    {
        private ExceptionDetails _Details = new ExceptionDetails();
        private bool _DoLog = true;
        private bool _ShowToUser = true;

        protected BaseException()
        {
        }

        public BaseException(string message, Exception exception = null, params ExceptionDetail[] details)
            : base(message, exception)
        {
            if (ListUtils.HasContent(details))
            {
                foreach (ExceptionDetail detail in details)
                {
                    this.Details.Add(detail);
                }
            }
        }

        public ExceptionDetails Details { get => _Details; protected set => _Details = value; }
        public bool DoLog { get => _DoLog; set => _DoLog = value; }
        public bool ShowToUser { get => _ShowToUser; set => _ShowToUser = value; }
    }
}

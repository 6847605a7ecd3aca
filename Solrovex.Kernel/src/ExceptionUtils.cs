/*
 * Classifies exceptions and their inner-exception chains to decide whether to log them or show
 * them to the user, and whether they count as critical, fatal across services, or an abort; it
 * also builds the text shown to the user. The private NonRecursive predicates judge a single
 * exception, and their public counterparts walk the InnerException links and succeed on the first
 * match. BaseException instances carry their own DoLog and ShowToUser flags. Other exceptions are
 * judged by type, and thread abort, interruption, cancellation and TargetInvocationException are
 * left out of logging and display.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;

namespace Solrovex.Kernel
{
    public static class ExceptionUtils
    {
        /// <summary>
        /// Format of one detail line: a tab, an asterisk, then the name and the value.
        /// </summary>
        public const string DetailTemplate = "\t* {0}: {1}";


        /// <summary>
        /// Judges only the given exception, not its inner ones. A BaseException is decided by DoLog
        /// alone; other types are logged unless they signal cancellation or interruption or are
        /// TargetInvocationException wrappers, whose inner exception the chain walk in ShouldLog
        /// reaches instead.
        /// </summary>
        private static bool ShouldLogNonRecursive(Exception exception)
        {
            if (exception == null)
            {
                return false;
            }
            if (exception is BaseException)
            {
                if (((BaseException)exception).DoLog)
                {
                    return true;
                }
            }
            else if (!(exception is TargetInvocationException)  &&
                     !(exception is ThreadAbortException)  &&
                     !(exception is ThreadInterruptedException)  &&
                     !(exception is OperationCanceledException))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same rule as ShouldLogNonRecursive, but keyed on ShowToUser.
        /// </summary>
        private static bool ShouldShowNonRecursive(Exception exception)
        {
            if (exception == null)
            {
                return false;
            }
            if (exception is BaseException)
            {
                if (((BaseException)exception).ShowToUser)
                {
                    return true;
                }
            }
            else if (!(exception is TargetInvocationException)  &&
                     !(exception is ThreadAbortException)  &&
                     !(exception is ThreadInterruptedException)  &&
                     !(exception is OperationCanceledException))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for the runtime exception types listed below and for CriticalException; inner
        /// exceptions are not examined here.
        /// </summary>
        private static bool IsCriticalNonRecursive(Exception exception)
        {
            if (exception == null)
            {
                return false;
            }
            return ((exception is AccessViolationException)  ||   // CLI Spec §10.5
                     (exception is DataMisalignedException)  ||
                     (exception is InsufficientExecutionStackException)  ||
                     (exception is InvalidProgramException)  ||
                     (exception is OutOfMemoryException)  ||
                     (exception is StackOverflowException)  ||
                     (exception is CriticalException));
        }

        /// <summary>
        /// Filter for GetPresenterMessage that returns true for an exception to leave out: null, a
        /// BaseException with ShowToUser off, or one of the four wrapper and cancellation types.
        /// Any other exception, including a BaseException with ShowToUser on, returns false and so
        /// contributes to the message.
        /// </summary>
        private static bool ShouldAvoidExceptionInPresenterMessage(Exception exception)
        {
            if (exception == null)
            {
                return true;
            }
            if (exception is BaseException)
            {
                if (!((BaseException)exception).ShowToUser)
                {
                    return true;
                }
            }
            return ((exception is TargetInvocationException)  ||
                     (exception is ThreadAbortException)  ||
                     (exception is ThreadInterruptedException)  ||
                     (exception is OperationCanceledException));
        }

        /// <summary>
        /// Walks the chain outermost first, so a wrapper that would not be logged itself is still
        /// logged when any inner exception qualifies.
        /// </summary>
        public static bool ShouldLog(Exception exception)
        {
            while (exception != null)
            {
                if (ShouldLogNonRecursive(exception))
                {
                    return true;
                }
                exception = exception.InnerException;
            }
            return false;
        }

        public static bool ShouldShow(Exception exception)
        {
            // A BackgroundOperationException anywhere in the chain suppresses display, even if
            // another link would qualify.
            if (exception != null  &&  HasException<BackgroundOperationException>(exception))
            {
                return false;
            }
            while (exception != null)
            {
                if (ShouldShowNonRecursive(exception))
                {
                    return true;
                }
                exception = exception.InnerException;
            }
            return false;
        }

        /// <summary>
        /// An InvalidOperationException wrapping an OutOfMemoryException counts as critical,
        /// because the whole chain is checked.
        /// </summary>
        public static bool IsCritical(this Exception exception)
        {
            while (exception != null)
            {
                if (IsCriticalNonRecursive(exception))
                {
                    return true;
                }
                exception = exception.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Resolves the name through PortableTypes to a type derived from Exception, then tests it
        /// against each candidate with IsAssignableFrom, so subclasses match. Empty inputs or a
        /// name that does not resolve give false.
        /// </summary>
        public static bool IsDerivedFromException(string errorTypeName, params Type[] exceptionTypes)
        {
            if (ArrayUtils.NoContent(exceptionTypes)  ||  TextUtils.NoContent(errorTypeName))
            {
                return false;
            }
            Type errorType = PortableTypes.GetGlobal(errorTypeName, typeof(Exception), false);
            if (errorType == null)
            {
                return false;
            }
            foreach (Type candidateType in exceptionTypes)
            {
                if (candidateType.IsAssignableFrom(errorType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the outermost exception in the chain that is, or derives from, TException, or
        /// null if there is none.
        /// </summary>
        public static TException FindException<TException>(Exception exception) where TException : Exception
        {
            while (exception != null)
            {
                if (exception is TException)
                {
                    return exception as TException;
                }
                exception = exception.InnerException;
            }
            return null;
        }

        public static bool HasException<TException>(this Exception exception) where TException : Exception
        {
            return (FindException<TException>(exception) != null);
        }

        public static bool IsCrossServiceException(Exception exception)
        {
            return (exception is CrossServiceException);
        }

        public static bool IsCrossServiceMessageException(Exception exception)
        {
            if (IsCrossServiceException(exception))
            {
                return true;
            }
            // A Win32Exception counts only when SystemUtils recognises its native error code as a
            // cross-service one.
            if (exception is System.ComponentModel.Win32Exception  &&  SystemUtils.IsCrossServiceWindowsErrorCode(((System.ComponentModel.Win32Exception)exception).NativeErrorCode))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works on a type name rather than an instance; the type list is the same one that
        /// FindFatalCrossServiceException checks.
        /// </summary>
        public static bool IsFatalCrossServiceException(string errorTypeName)
        {
            return IsDerivedFromException(errorTypeName,
                                           typeof(FatalCrossServiceException),
                                           typeof(CriticalException),
                                           typeof(AccessViolationException),     // CLI Spec §10.5
                                           typeof(DataMisalignedException),
                                           typeof(InsufficientExecutionStackException),
                                           typeof(InvalidProgramException),
                                           typeof(OutOfMemoryException),
                                           typeof(StackOverflowException));
        }

        /// <summary>
        /// Returns the outermost matching exception in the chain, or null.
        /// </summary>
        public static Exception FindFatalCrossServiceException(this Exception exception)
        {
            while (exception != null)
            {
                if (exception is FatalCrossServiceException  ||
                     exception is CriticalException  ||
                     exception is AccessViolationException  ||     // CLI Spec §10.5
                     exception is DataMisalignedException  ||
                     exception is InsufficientExecutionStackException  ||
                     exception is InvalidProgramException  ||
                     exception is OutOfMemoryException  ||
                     exception is StackOverflowException)
                {
                    return exception;
                }
                exception = exception.InnerException;
            }
            return null;
        }

        /// <summary>
        /// Treats cancellation, interruption, AbortLongOperationException and any critical
        /// exception found in the chain as an abort.
        /// </summary>
        public static bool IsAbort(this Exception exception)
        {
            while (exception != null)
            {
                if (exception is ThreadAbortException  ||
                     exception is ThreadInterruptedException  ||
                     exception is OperationCanceledException  ||
                     exception is AbortLongOperationException  ||
                     IsCriticalNonRecursive(exception))
                {
                    return true;
                }
                exception = exception.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Builds the user-facing text in this order: the ErrorContext of an outermost
        /// ValidationException, then message, then each qualifying exception's message and detail
        /// lines from outer to inner. With onlyCrossService set, only cross-service exceptions or
        /// recognised Win32 errors contribute. A null exception returns message unchanged.
        /// </summary>
        public static string GetPresenterMessage(string message, Exception exception, bool onlyCrossService = false)
        {
            if (exception == null)
            {
                return message;
            }

            StringBuilder builder = new StringBuilder();
            // Only the outermost exception is checked for ErrorContext; a ValidationException
            // further down contributes just its message and details.
            ValidationException validationException = exception as ValidationException;
            if (validationException != null  &&  TextUtils.HasContent(validationException.ErrorContext))
            {
                TextUtils.AddWithLineBreaks(builder, 0, validationException.ErrorContext);
            }
            if (TextUtils.HasContent(message))
            {
                TextUtils.AddWithLineBreaks(builder, 2, message);
            }

            while (exception != null)
            {
                if (!ShouldAvoidExceptionInPresenterMessage(exception)  &&  (!onlyCrossService  ||  IsCrossServiceMessageException(exception)))
                {
                    if (TextUtils.HasContent(exception.Message))
                    {
                        TextUtils.AddWithLineBreaks(builder, 2, exception.Message);
                    }

                    string details = GetDetails(exception);
                    if (TextUtils.HasContent(details))
                    {
                        TextUtils.AddWithLineBreaks(builder, 1, details);
                    }
                }
                exception = exception.InnerException;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns null for anything other than a BaseException, and an empty string when it has no
        /// details. The lines are joined with line breaks, but the last one has none, so the text
        /// ends without a trailing line break.
        /// </summary>
        public static string GetDetails(Exception exception)
        {
            BaseException baseException = exception as BaseException;
            if (baseException == null)
            {
                return null;
            }

            StringBuilder builder = new StringBuilder();
            int count = baseException.Details.Count;
            int iDetail = 0;
            foreach (ExceptionDetail detail in baseException.Details)
            {
                if (iDetail < count - 1)
                {
                    builder.AppendLine(string.Format(DetailTemplate, detail.Name, detail.Value));
                }
                else
                {
                    builder.Append(string.Format(DetailTemplate, detail.Name, detail.Value));
                }
                iDetail++;
            }
            return builder.ToString();
        }

        /// <summary>
        /// ExceptionDispatchInfo rethrows the exception and keeps its original stack trace, so for
        /// a non-null argument this method never returns normally; the return is reached only when
        /// exception is null.
        /// </summary>
        public static Exception PreserveStackTrace(this Exception exception)
        {
            if (exception != null)
            {
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
            return exception;
        }
    }
}

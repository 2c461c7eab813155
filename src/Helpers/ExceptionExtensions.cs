using System;

namespace Oblatix.ManicTime.ServerWizard.Helpers
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The innermost exception of the chain, or the exception itself where it has none.
        /// </summary>
        public static Exception GetInnerException(this Exception exception)
        {
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return exception;
        }
    }
}

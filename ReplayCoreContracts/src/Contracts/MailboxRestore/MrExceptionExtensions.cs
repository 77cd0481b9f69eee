using System;
using System.ServiceModel;
using System.Text;
using MailboxRestore.Contracts.Exceptions;

namespace Replay.Core.Contracts.MailboxRestore
{
    /// <summary>
    /// The message of an exception as the user reads it: a fault of the mailbox restore host gives its message in
    /// the culture of the Core, any other exception its own message.
    /// </summary>
    public static class MrExceptionExtensions
    {
        /// <summary>
        /// Returns the localized message of <paramref name="exception"/> when it has one, else its message; with
        /// <paramref name="includeInnerExceptions"/> the messages of its inner exceptions follow, one a line.
        /// </summary>
        public static string TryGetLocalizedMessage(this Exception exception, bool includeInnerExceptions)
        {
            if (exception == null)
            {
                return string.Empty;
            }

            var text = new StringBuilder(GetMessage(exception));
            if (includeInnerExceptions)
            {
                for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
                {
                    text.AppendLine().Append(GetMessage(inner));
                }
            }

            return text.ToString();
        }

        private static string GetMessage(Exception exception)
        {
            var fault = exception as FaultException<FaultExceptionDetails>;
            if (fault != null && fault.Detail != null)
            {
                return string.IsNullOrEmpty(fault.Detail.LocalizedExceptionMessage) ? fault.Detail.Message : fault.Detail.LocalizedExceptionMessage;
            }

            return exception.Message;
        }
    }
}

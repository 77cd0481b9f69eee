using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Replay.Core.Contracts.Diagnostics;
using WCFClientBase;

namespace Replay.Core.Implementation.Diagnostics
{
    /// <summary>
    /// Turns exceptions into readable texts with the handlers given for exception types; an
    /// exception without a handler gives its own message.
    /// </summary>
    public static class ExceptionBeautifyingHelper
    {
        private const string ExceptionSuffix = "Exception";

        /// <summary>
        /// The text of the exception itself, by the handler of its type or of its nearest base type.
        /// </summary>
        public static ExceptionText PrettyPrintException(Exception exception, IDictionary<Type, Func<Exception, ExceptionText>> handlers)
        {
            if (exception == null)
            {
                return new ExceptionText();
            }
            for (var type = exception.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                Func<Exception, ExceptionText> handler;
                if (handlers != null && handlers.TryGetValue(type, out handler))
                {
                    var text = handler(exception);
                    if (text != null)
                    {
                        return text;
                    }
                }
            }
            return new ExceptionText { Message = exception.Message };
        }

        /// <summary>
        /// The text of an exception and, where the predicate asks for it, of its inner exceptions:
        /// the outer message stays and the inner text becomes the detail. An aggregate exception is
        /// read through its first inner exception.
        /// </summary>
        public static ExceptionText PrettyPrintExceptionTree(Exception exception, IDictionary<Type, Func<Exception, ExceptionText>> handlers,
            Func<Exception, bool> isProcessInnerExceptionsRequired)
        {
            var aggregate = exception as AggregateException;
            if (aggregate != null)
            {
                var inner = aggregate.Flatten().InnerExceptions.FirstOrDefault();
                if (inner != null)
                {
                    return PrettyPrintExceptionTree(inner, handlers, isProcessInnerExceptionsRequired);
                }
            }

            var text = PrettyPrintException(exception, handlers);
            if (exception != null && exception.InnerException != null && isProcessInnerExceptionsRequired != null &&
                isProcessInnerExceptionsRequired(exception))
            {
                var innerText = PrettyPrintExceptionTree(exception.InnerException, handlers, isProcessInnerExceptionsRequired);
                var innerParts = new[] { innerText.Message, innerText.Detail }.Where(p => !string.IsNullOrEmpty(p)).Distinct();
                var detail = string.Join(Environment.NewLine, innerParts);
                if (!string.IsNullOrEmpty(detail))
                {
                    text = new ExceptionText
                           {
                               Message = text.Message,
                               Detail = string.IsNullOrEmpty(text.Detail) ? detail : text.Detail + Environment.NewLine + detail
                           };
                }
            }
            return text;
        }

        /// <summary>
        /// A server error for the exception whose message and detail are the readable text.
        /// </summary>
        public static ServerError CreateServerErrorForException(Exception exception, IDictionary<Type, Func<Exception, ExceptionText>> handlers,
            Func<Exception, bool> isProcessInnerExceptionsRequired)
        {
            if (exception == null)
            {
                return null;
            }
            var text = PrettyPrintExceptionTree(exception, handlers, isProcessInnerExceptionsRequired);
            var error = new ServerError(exception);
            error.Message = text.Message;
            error.Detail = text.Detail;
            return error;
        }

        /// <summary>
        /// A type name in words: "Replay.X.RepositoryUnavailableException" gives "Repository unavailable".
        /// </summary>
        public static string BeautifyExceptionTypeName(string exceptionTypeName)
        {
            if (string.IsNullOrEmpty(exceptionTypeName))
            {
                return exceptionTypeName;
            }
            var name = exceptionTypeName;
            var genericMark = name.IndexOf('`');
            if (genericMark >= 0)
            {
                name = name.Substring(0, genericMark);
            }
            var lastDot = name.LastIndexOf('.');
            if (lastDot >= 0)
            {
                name = name.Substring(lastDot + 1);
            }
            if (name.EndsWith(ExceptionSuffix, StringComparison.Ordinal) && name.Length > ExceptionSuffix.Length)
            {
                name = name.Substring(0, name.Length - ExceptionSuffix.Length);
            }
            var words = Regex.Replace(name, @"(?<=[a-z0-9])([A-Z])|(?<=[A-Z])([A-Z][a-z])", " $1$2").Trim();
            return words.Length > 1 ? words.Substring(0, 1) + words.Substring(1).ToLowerInvariant() : words;
        }
    }
}

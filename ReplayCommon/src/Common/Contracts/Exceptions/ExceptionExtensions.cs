using System;
using System.Collections.Generic;

namespace Replay.Common.Contracts.Exceptions
{
    /// <summary>
    /// Walks an exception tree.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exceptions that an exception stands for: the inner exceptions of an <see cref="AggregateException"/>, flattened
        /// (in their order), or the exception itself; empty for null.
        /// </summary>
        public static IEnumerable<Exception> Flatten(this Exception exception)
        {
            if (exception == null)
            {
                yield break;
            }

            var aggregate = exception as AggregateException;
            if (aggregate == null)
            {
                yield return exception;
                yield break;
            }

            foreach (var inner in aggregate.Flatten().InnerExceptions)
            {
                yield return inner;
            }
        }
    }
}

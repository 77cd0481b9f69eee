using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// Thrown when a SQL*Plus command run against an Oracle instance fails; the message is the innermost error reported.
    /// </summary>
    [Serializable]
    public class SqlPlusCommandExecutorException : Exception
    {
        public SqlPlusCommandExecutorException()
        {
        }

        public SqlPlusCommandExecutorException(string message)
            : base(message)
        {
        }

        public SqlPlusCommandExecutorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected SqlPlusCommandExecutorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

// Stand-in for Microsoft.SqlServer.ConnectionInfo (SQL Server Management Objects), whose package's dependencies no package registry here serves.
using System;
using System.Runtime.Serialization;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>
    /// An argument that is not valid; the message names the argument.
    /// </summary>
    [Serializable]
    public class InvalidArgumentException : ArgumentException
    {
        public InvalidArgumentException()
        {
        }

        public InvalidArgumentException(string argumentName)
            : base(argumentName)
        {
        }

        public InvalidArgumentException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidArgumentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Oracle.OracleExceptions
{
    /// <summary>
    /// An exception for Oracle metadata errors, serializable through its protected constructor.
    /// </summary>
    [Serializable]
    public class OracleMetadataException : Exception
    {
        public OracleMetadataException()
        {
        }

        public OracleMetadataException(string message)
            : base(message)
        {
        }

        public OracleMetadataException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected OracleMetadataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    /// <summary>
    /// The pairing of the Cores or the machine is not in a state that allows the operation.
    /// </summary>
    [Serializable]
    public class InvalidPairingStateException : ReplicationException
    {
        public InvalidPairingStateException()
        {
        }

        public InvalidPairingStateException(string message)
            : base(message)
        {
        }

        public InvalidPairingStateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected InvalidPairingStateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Ssh
{
    /// <summary>
    /// An SSH connection to a machine failed (host unreachable, login refused); the inner exception,
    /// when set, is the one the SSH library raised.
    /// </summary>
    [Serializable]
    public class SshException : Exception
    {
        public SshException()
        {
        }

        public SshException(string message)
            : base(message)
        {
        }

        public SshException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected SshException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

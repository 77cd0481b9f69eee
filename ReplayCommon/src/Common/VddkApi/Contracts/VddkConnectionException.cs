using System;
using System.Runtime.Serialization;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// A virtual machine's disks can't be reached through the virtual disk library (e.g. a broken disk chain).
    /// </summary>
    [Serializable]
    public class VddkConnectionException : Exception
    {
        public VddkConnectionException()
        {
        }

        public VddkConnectionException(string message)
            : base(message)
        {
        }

        public VddkConnectionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VddkConnectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

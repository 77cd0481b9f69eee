using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.O3E.Phantom
{
    /// <summary>
    /// The volume snapshots a repository keeps in memory do not match what the repository holds; the repository needs maintenance.
    /// </summary>
    [Serializable]
    public class SnapshotsInMemoryInvalidException : Exception
    {
        public SnapshotsInMemoryInvalidException()
        {
        }

        public SnapshotsInMemoryInvalidException(string message)
            : base(message)
        {
        }

        public SnapshotsInMemoryInvalidException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected SnapshotsInMemoryInvalidException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

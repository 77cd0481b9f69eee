using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    /// <summary>
    /// RemoteVolumeImageReplicationException is an implementation of the <see cref="ReplicationException"/> class.
    /// </summary>
    [Serializable]
    public class RemoteVolumeImageReplicationException : ReplicationException
    {
        /// <exclude />
        public RemoteVolumeImageReplicationException()
        {
        }

        /// <exclude />
        public RemoteVolumeImageReplicationException(string message)
            : base(message)
        {
        }

        /// <exclude />
        public RemoteVolumeImageReplicationException(Exception innerException)
            : base(String.Empty, innerException)
        {
        }

        /// <exclude />
        public RemoteVolumeImageReplicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <exclude />
        protected RemoteVolumeImageReplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

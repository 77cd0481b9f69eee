/*
 * Signals that seed drives could not be synchronized; because it derives from
 * ReplicationException, a handler for the base type also catches it, so more specific catches must
 * come first.
 */
using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    /// <summary>
    /// The seed drives could not be synchronized with the target Core.
    /// </summary>
    [Serializable]
    public class SeedDrivesSynchronizationException : ReplicationException
    {
        public SeedDrivesSynchronizationException()
        {
        }

        public SeedDrivesSynchronizationException(string message)
            : base(message)
        {
        }

        public SeedDrivesSynchronizationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, passing everything to the
        /// ReplicationException constructor.
        /// </summary>
        protected SeedDrivesSynchronizationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

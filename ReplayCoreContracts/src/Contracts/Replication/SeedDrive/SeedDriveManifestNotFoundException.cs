/*
 * Signals that no seed drive manifest was found; because it derives from ReplicationException, a
 * handler for the base type also catches it, so more specific catches must come first.
 */
using System;
using System.Runtime.Serialization;
using Replay.Core.Contracts.Replication;

namespace Replay.Core.Contracts.Replication.SeedDrive
{
    /// <summary>
    /// No seed drive manifest was found at the given location.
    /// </summary>
    [Serializable]
    public class SeedDriveManifestNotFoundException : ReplicationException
    {
        public SeedDriveManifestNotFoundException()
        {
        }

        public SeedDriveManifestNotFoundException(string message)
            : base(message)
        {
        }

        public SeedDriveManifestNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, passing everything to the
        /// ReplicationException constructor.
        /// </summary>
        protected SeedDriveManifestNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

/*
 * An exception for a worker's disk that failed because another failure came first. Besides the
 * standard constructors, it has one that builds the message from the disk's metadata.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.VolumesAndDisksWorker
{
    /// <summary>
    /// A disk of a worker failed because another disk or disk it depends on failed.
    /// </summary>
    [Serializable]
    public class CascadeDiskFailureException : Exception
    {
        public CascadeDiskFailureException()
        {
        }

        public CascadeDiskFailureException(string message)
            : base(message)
        {
        }

        public CascadeDiskFailureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The message is formatted with the invariant culture, so it is the same in every locale.
        /// A null metadata leaves the quotes empty, because string.Format writes a null argument as
        /// nothing.
        /// </summary>
        public CascadeDiskFailureException(IDiskMetadata diskMetadata)
            : base(string.Format(System.Globalization.CultureInfo.InvariantCulture, "The disk '{0}' failed because a disk or disk it depends on failed.", diskMetadata == null ? null : diskMetadata.Name))
        {
        }

        protected CascadeDiskFailureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

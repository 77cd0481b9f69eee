/*
 * An exception for a worker's volume that failed because another failure came first. Besides the
 * standard constructors, it has one that builds the message from the volume's display name.
 */
using System;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.VolumesAndDisksWorker
{
    /// <summary>
    /// A volume of a worker failed because another volume or disk it depends on failed.
    /// </summary>
    [Serializable]
    public class CascadeVolumeFailureException : Exception
    {
        public CascadeVolumeFailureException()
        {
        }

        public CascadeVolumeFailureException(string message)
            : base(message)
        {
        }

        public CascadeVolumeFailureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The message is formatted with the invariant culture, so it is the same in every locale.
        /// A null metadata leaves the quotes empty, because string.Format writes a null argument as
        /// nothing.
        /// </summary>
        public CascadeVolumeFailureException(IVolumeMetadata volumeMetadata)
            : base(string.Format(System.Globalization.CultureInfo.InvariantCulture, "The volume '{0}' failed because a volume or disk it depends on failed.", volumeMetadata == null ? null : volumeMetadata.DisplayName))
        {
        }

        protected CascadeVolumeFailureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

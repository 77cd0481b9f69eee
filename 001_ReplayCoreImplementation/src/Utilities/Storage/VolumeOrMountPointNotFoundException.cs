using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.Utilities.Storage
{
    /// <summary>
    /// Follows the usual exception pattern; the protected constructor is what lets a [Serializable]
    /// exception be deserialized.
    /// </summary>
    [Serializable]
    public class VolumeOrMountPointNotFoundException : Exception
    {
        public VolumeOrMountPointNotFoundException()
        {
        }

        public VolumeOrMountPointNotFoundException(string message)
            : base(message)
        {
        }

        public VolumeOrMountPointNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected VolumeOrMountPointNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

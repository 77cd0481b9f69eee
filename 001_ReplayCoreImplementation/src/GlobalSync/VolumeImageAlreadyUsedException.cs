/*
 * Exception that UsedVolumeImageIdsRegistry.RegisterOrThrow throws when a requested volume image
 * id already belongs to a registered set; it provides the standard exception constructors,
 * including serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Replay.Core.Implementation.GlobalSync
{
    [Serializable]
    public class VolumeImageAlreadyUsedException : Exception
    {
        public VolumeImageAlreadyUsedException(string message) : base(message) { }

        public VolumeImageAlreadyUsedException(string message, Exception innerException)
            : base(message, innerException) { }

        public VolumeImageAlreadyUsedException() { }
        protected VolumeImageAlreadyUsedException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        { }
    }
}

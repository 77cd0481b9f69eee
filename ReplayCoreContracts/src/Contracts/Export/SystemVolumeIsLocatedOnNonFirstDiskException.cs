using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export
{
    /// <summary>
    /// The system volume of the machine to export is not on its first disk, so the exported machine would not boot.
    /// </summary>
    [Serializable]
    public class SystemVolumeIsLocatedOnNonFirstDiskException : ExportException
    {
        public SystemVolumeIsLocatedOnNonFirstDiskException()
        {
        }

        public SystemVolumeIsLocatedOnNonFirstDiskException(string message)
            : base(message)
        {
        }

        public SystemVolumeIsLocatedOnNonFirstDiskException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected SystemVolumeIsLocatedOnNonFirstDiskException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

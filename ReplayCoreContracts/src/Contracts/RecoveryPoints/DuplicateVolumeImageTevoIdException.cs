namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Thrown when a recovery point already holds a volume image of the same driver volume.
    /// </summary>
    [Serializable]
    public class DuplicateVolumeImageTevoIdException : InvalidOperationException
    {
        public DuplicateVolumeImageTevoIdException()
        {
        }

        public DuplicateVolumeImageTevoIdException(string message)
            : base(message)
        {
        }

        public DuplicateVolumeImageTevoIdException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DuplicateVolumeImageTevoIdException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

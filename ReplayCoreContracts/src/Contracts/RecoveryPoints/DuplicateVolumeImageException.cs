namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Thrown when a recovery point already holds a volume image with the same id.
    /// </summary>
    [Serializable]
    public class DuplicateVolumeImageException : InvalidOperationException
    {
        public DuplicateVolumeImageException()
        {
        }

        public DuplicateVolumeImageException(string message)
            : base(message)
        {
        }

        public DuplicateVolumeImageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected DuplicateVolumeImageException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

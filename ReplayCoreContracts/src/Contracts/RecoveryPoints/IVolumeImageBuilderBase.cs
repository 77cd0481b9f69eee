namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Threading;

    /// <summary>
    /// Builds a new volume image; disposing it without a commit drops what was built.
    /// </summary>
    public interface IVolumeImageBuilderBase : IDisposable
    {
        VolumeImageBuilderParameters Parameters { get; }

        void WriteCustomMetadata<T>(string name, T value);

        /// <summary>
        /// Completes the image, adds it to the recovery point catalog and returns it.
        /// </summary>
        IVolumeImage Commit(CancellationToken cancellationToken);

        /// <summary>
        /// Marks the committed image as complete, once the job that built it is done with it.
        /// </summary>
        void MarkComplete(IVolumeImage volumeImage);
    }
}

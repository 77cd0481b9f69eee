namespace Replay.Core.Contracts.RecoveryPoints
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Replay.Common.Contracts;

    /// <summary>
    /// Deletes volume images that it holds locked; disposing it releases those it did not delete.
    /// </summary>
    public interface IVolumeImageDeleter : IDisposable
    {
        /// <summary>
        /// Gets the number of images to delete.
        /// </summary>
        int Count { get; }

        Task StartDelete(CancellationToken cancellationToken, ProgressCallback progressCallback, bool ignoreExceptions = false);

        /// <summary>
        /// Deletes the images; <paramref name="progressCallback"/> gets the number deleted so far, <paramref name="errorHandler"/> each failure.
        /// </summary>
        Task StartDelete(CancellationToken cancellationToken, Action<ulong> progressCallback, bool ignoreExceptions = false, Action<IVolumeImage, Exception> errorHandler = null);
    }
}

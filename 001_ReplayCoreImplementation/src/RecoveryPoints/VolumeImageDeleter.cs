/*
 * Deletes a de-duplicated set of volume images on a background task, newest first, and reports
 * progress after each one. The constructor fixes the order and registers the images as volatile.
 * Both StartDelete overloads run DoDelete and differ only in what their callback receives. Dispose
 * ends the volatile registration.
 */
namespace Replay.Core.Implementation.RecoveryPoints
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Replay.Common.Contracts;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Implementation.GlobalSync;
    using Replay.Logging;

    /// <summary>
    /// Deletes volume images one by one, the newest first, so that no image is deleted while an image built on it is
    /// left. While it lives, the images are registered as volatile, so that nothing else picks them up.
    /// </summary>
    public sealed class VolumeImageDeleter : IVolumeImageDeleter
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IList<IVolumeImage> _volumeImages;

        private IDisposable _registryLockHandle;

        public VolumeImageDeleter(IEnumerable<IVolumeImage> volumeImages, IVolatileVolumeImagesRegistryService volatileVolumeImagesRegistryService)
        {
            // Images sharing a ReallyUniqueId collapse to the first one given. Descending creation
            // time means images created at t1 < t2 < t3 are deleted in the order t3, t2, t1.
            _volumeImages = volumeImages
                .GroupBy(x => x.ReallyUniqueId)
                .Select(x => x.First())
                .OrderByDescending(x => x.UtcCreatedTimestamp)
                .ToList();

            // Without a registry service no registration is made, and Dispose then has nothing to
            // release.
            if (volatileVolumeImagesRegistryService != null)
            {
                _registryLockHandle = volatileVolumeImagesRegistryService.Register(_volumeImages);
            }
        }

        public int Count
        {
            get { return _volumeImages.Count; }
        }

        /// <summary>
        /// <paramref name="progressCallback"/> gets the number of images deleted so far and their total.
        /// </summary>
        public Task StartDelete(CancellationToken cancellationToken, ProgressCallback progressCallback, bool ignoreExceptions = false)
        {
            return Task.Factory.StartNew(
                () => DoDelete(cancellationToken, ignoreExceptions, null, (done, size) =>
                {
                    if (progressCallback != null)
                    {
                        // The total is the fixed list size, and the byte count that DoDelete
                        // passes is dropped.
                        progressCallback(done, (ulong)_volumeImages.Count);
                    }
                }),
                cancellationToken);
        }

        /// <summary>
        /// <paramref name="progressCallback"/> gets the bytes of the images deleted so far.
        /// </summary>
        public Task StartDelete(CancellationToken cancellationToken, Action<ulong> progressCallback, bool ignoreExceptions = false, Action<IVolumeImage, Exception> errorHandler = null)
        {
            return Task.Factory.StartNew(
                () => DoDelete(cancellationToken, ignoreExceptions, errorHandler, (done, size) =>
                {
                    if (progressCallback != null)
                    {
                        // Only the running byte total is passed on. Image counts are dropped.
                        progressCallback(size);
                    }
                }),
                cancellationToken);
        }

        public void Dispose()
        {
            if (_registryLockHandle != null)
            {
                _registryLockHandle.Dispose();
                // Clearing the handle makes a second Dispose do nothing.
                _registryLockHandle = null;
            }
        }

        private void DoDelete(CancellationToken cancellationToken, bool ignoreExceptions, Action<IVolumeImage, Exception> errorHandler, Action<ulong, ulong> reportProgress)
        {
            ulong deleted = 0;
            ulong deletedBytes = 0;

            // Every image must also implement IVolumeImageInternal, or the cast throws when the
            // loop reaches it.
            foreach (var volumeImage in _volumeImages.Cast<IVolumeImageInternal>())
            {
                // Cancellation is checked before each image. A cancel therefore stops between
                // images, leaving the newer ones deleted and the older ones kept.
                cancellationToken.ThrowIfCancellationRequested();

                // The size is read before deleting, and it is counted even when the deletion fails
                // and the failure is ignored.
                var size = volumeImage.Size;
                try
                {
                    // The delete request takes the image out of its recovery point; Delete deletes only a requested image.
                    volumeImage.MarkUncommitted();
                    volumeImage.Delete(cancellationToken, ignoreExceptions);
                    _logger.Debug("Volume image '{0}' ({1}) was deleted", volumeImage.DisplayName, volumeImage.Id);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation always ends the task, even when ignoreExceptions or an
                    // errorHandler is given.
                    throw;
                }
                catch (Exception exception)
                {
                    // An errorHandler takes precedence over ignoreExceptions, and in both cases
                    // the loop moves on. With neither, the first failure ends the task and all
                    // older images are kept.
                    if (errorHandler != null)
                    {
                        errorHandler(volumeImage, exception);
                    }
                    else if (ignoreExceptions)
                    {
                        _logger.WarnException(exception, "Volume image '{0}' could not be deleted", volumeImage.DisplayName);
                    }
                    else
                    {
                        throw;
                    }
                }

                // A failed image that was passed over still counts as done in both progress
                // totals.
                deleted++;
                deletedBytes += size;
                reportProgress(deleted, deletedBytes);
            }
        }
    }
}

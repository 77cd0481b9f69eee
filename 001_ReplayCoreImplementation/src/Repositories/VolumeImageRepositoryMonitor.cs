/*
 * Watches a repository's status changes and disposes the associated volume image once the
 * repository becomes unmounted, if deletion of the image was requested and has not yet happened.
 */
namespace Replay.Core.Implementation.Repositories
{
    using Replay.Core.Contracts.Repositories;
    using Implementation.RecoveryPoints;

    public class VolumeImageRepositoryMonitor : IVolumeImageRepositoryMonitor
	{
		private IVolumeImageInternal _volumeImage;
		private IRepository _repository;

		/// <summary>
		/// Must be called before the start and stop methods, which dereference the stored
		/// repository.
		/// </summary>
		public void Initialize(IVolumeImageInternal volumeImage, IRepository repository)
		{
			_volumeImage = volumeImage;
			_repository = repository;
		}

		public void StartMonitoringUnmountedEvent()
		{
            _repository.RepositoryStatusChanged += DisposeImageOnUnmounting;
		}

		public void StopMonitoringUnmountedEvent()
		{
            // Use the same instance that subscribed, because the handler removed here is bound to
            // it.
            _repository.RepositoryStatusChanged -= DisposeImageOnUnmounting;
		}

		private void DisposeImageOnUnmounting(object sender, RepositoryStatusChangedEventArgs e)
		{
			if (e.NewStatus == RepositoryStatus.Unmounted)
			{
				if (_volumeImage.IsDeleteRequested && !_volumeImage.IsDeleted)
				{
					_volumeImage.Dispose();
				}
			}
		}
	}
}

/*
 * Declares a monitor that is given its volume image and repository through Initialize, with
 * separate calls to start and stop watching the unmounted event.
 */
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;

namespace Replay.Core.Implementation.Repositories
{
    public interface IVolumeImageRepositoryMonitor
    {
        void Initialize(IVolumeImageInternal volumeImage, IRepository repository);

        void StartMonitoringUnmountedEvent();

        void StopMonitoringUnmountedEvent();
    }
}

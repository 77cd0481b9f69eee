using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Raises the events of IRepositoryServiceEventsProvider.
    /// </summary>
    public interface IRepositoryServiceEventsRaiser
    {
        void OnDeletingRepositoryStarted(DeleteRepositoryStartedEventArgs eventArgs);
    }
}

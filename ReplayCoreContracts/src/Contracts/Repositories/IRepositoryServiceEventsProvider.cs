using System;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Events of the repository services that other services listen to.
    /// </summary>
    public interface IRepositoryServiceEventsProvider
    {
        event EventHandler<DeleteRepositoryStartedEventArgs> DeleteRepositoryStarted;
    }
}

using System;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    /// <summary>
    /// Events of the repository services that other services listen to.
    /// </summary>
    public interface IRepositoryServiceEventsProvider
    {
        event EventHandler<DeleteRepositoryStartedEventArgs> DeleteRepositoryStarted;
    }
}

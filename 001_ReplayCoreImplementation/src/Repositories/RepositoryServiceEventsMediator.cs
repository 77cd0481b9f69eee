/*
 * Relays DeleteRepositoryStarted: the raiser calls OnDeletingRepositoryStarted, which invokes
 * subscribers with this mediator as the sender and does nothing when none are attached.
 */
using System;
using Replay.Core.Contracts.Repositories;

namespace Replay.Core.Implementation.Repositories
{
    public class RepositoryServiceEventsMediator : IRepositoryServiceEventsProvider, IRepositoryServiceEventsRaiser
    {
        public event EventHandler<DeleteRepositoryStartedEventArgs> DeleteRepositoryStarted;

        public void OnDeletingRepositoryStarted(DeleteRepositoryStartedEventArgs eventArgs)
        {
            var handler = DeleteRepositoryStarted;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }
    }
}

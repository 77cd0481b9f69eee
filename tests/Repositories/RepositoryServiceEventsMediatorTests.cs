/*
 * Checks that the mediator acts as both the provider and the raiser of repository service events.
 * An event raised through the raiser interface reaches handlers subscribed through the provider,
 * with the mediator as sender and the same repository id. Raising with no handlers attached throws
 * nothing.
 */
using System;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.Repositories;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class RepositoryServiceEventsMediatorTests
    {
        [Fact]
        public void DeleteStartedReachesTheListenersWithItsRepository()
        {
            var mediator = new RepositoryServiceEventsMediator();
            IRepositoryServiceEventsProvider provider = mediator;
            IRepositoryServiceEventsRaiser raiser = mediator;
            var repositoryId = Guid.NewGuid();
            Guid received = Guid.Empty;
            object sender = null;
            provider.DeleteRepositoryStarted += (s, e) =>
            {
                sender = s;
                received = e.RepositoryId;
            };

            raiser.OnDeletingRepositoryStarted(new DeleteRepositoryStartedEventArgs { RepositoryId = repositoryId });

            Assert.Equal(repositoryId, received);
            // Assert.Same confirms that the sender is the mediator instance itself.
            Assert.Same(mediator, sender);
        }

        [Fact]
        public void RaisingWithoutListenersDoesNothing()
        {
            var mediator = new RepositoryServiceEventsMediator();

            // There is no assertion: the test passes as long as raising with an empty handler list
            // throws nothing.
            mediator.OnDeletingRepositoryStarted(new DeleteRepositoryStartedEventArgs { RepositoryId = Guid.NewGuid() });
        }
    }
}

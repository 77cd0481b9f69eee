/*
 * Tests that RepositoryCleaner subscribes to the services container's ShuttingDown event and
 * queues no further persistent-queue drain once the host begins to shut down. The fake container
 * collects the handler the cleaner adds, so the test can raise the event itself.
 */
using System;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.DeferredDelete.Contracts;
using Replay.Core.Implementation.DeferredDelete.Implementation;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Tests.Jobs;
using Replay.ServiceHost.Contracts.Services;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class RepositoryCleanerTests
    {
        [Fact]
        public void PersistentQueueDrainIsQueuedUntilTheHostBeginsToShutDown()
        {
            EventHandler shuttingDown = null;
            // The fake container's event subscription only adds the handler to the local delegate,
            // which the test raises later.
            var services = new InterfaceFake<IServicesContainer>()
                .On("add_ShuttingDown", a => { shuttingDown += (EventHandler)a[0]; return null; })
                .Object;
            var repository = new InterfaceFake<IDvmRepositoryInternal>().On("get_Name", _ => "Repository1").Object;

            using (var cleaner = new RepositoryCleaner(repository, new InterfaceFake<IFileVersionDeleteHelper>().Object, new InterfaceFake<IBackgroundJobService>().Object, services))
            {
                cleaner.StartDeleteItemsFormPersistentQueue();
                // One drain request sits in the queue after the first start.
                Assert.Equal(1, cleaner.GetCurrentQueueSnapshot().Count());

                Assert.NotNull(shuttingDown);
                shuttingDown(this, EventArgs.Empty);
                cleaner.StartDeleteItemsFormPersistentQueue();

                // Still one: the start after shutdown began adds nothing to the queue.
                Assert.Equal(1, cleaner.GetCurrentQueueSnapshot().Count());
            }
        }
    }
}

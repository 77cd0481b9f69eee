/*
 * Checks three things about MetadataCacheService. Core metadata is fetched once and then served
 * from the cache, disposing does not hang while machines are still loading, and a machine's
 * connection failure is kept and handed back. Create wires the service to a configuration folder
 * unique to each test and to a shared fake metadata service. Unless a storage is passed in, it
 * also uses a fake agents storage.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Implementation.Cache;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Agents.Cache;
using Replay.Core.Contracts.Events;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Metadata.Cache;
using Replay.ServiceHost.Implementation.Configuration;
using WCFClientBase;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Core metadata kept in the metadata cache, and the stop of the cache service.
    /// </summary>
    public class MetadataCacheServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "metadata-cache-test-" + Guid.NewGuid().ToString("N"));
        private readonly Fake<ICoreMetadataService> _coreMetadata = new Fake<ICoreMetadataService>();
        private readonly Fake<IAgentsStorage> _agentsStorage = new Fake<IAgentsStorage>();

        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public void CoreMetadataIsAskedOnceThenServedFromTheCache()
        {
            var fetches = 0;
            // Each fetch gets a new host name, core-1, then core-2 and so on, so the returned name
            // tells which fetch it came from. Interlocked keeps the count exact should fetches run
            // on other threads.
            _coreMetadata.On("GetCurrent", _ => new CoreMetadata { HostName = "core-" + Interlocked.Increment(ref fetches) });

            using (var service = Create())
            {
                service.Initialize();

                Assert.Equal("core-1", service.GetCoreMetadata().HostName);
                // The summary is answered from the same single fetch, so the count stays at 1.
                Assert.Equal("core-1", service.GetCoreSummaryMetadata().HostName);
                Assert.Equal(1, fetches);
            }
        }

        [Fact]
        public void StopEndsWhileTheAgentsAreStillLoading()
        {
            // The agents storage never reports its agents loaded (no agents service runs).
            _agentsStorage.Returns("get_AgentsLoaded", false);
            // There is no using block here, because Dispose itself is what the test times.
            var service = Create();
            service.Initialize();

            // Running Dispose on a task lets the test give up after 20 seconds instead of hanging
            // the whole run.
            var stop = Task.Run(() => service.Dispose());

            Assert.True(stop.Wait(TimeSpan.FromSeconds(20)));
        }

        [Fact]
        public void AgentThatDoesNotAnswerHasItsConnectionErrorKept()
        {
            var storage = new AgentsStorage();
            var agentId = Guid.NewGuid();
            var refused = new ServiceMethodCallFailedException("The connection was refused.");
            storage.Add(new Fake<IProtectedAgent>()
                .Returns("get_Id", agentId)
                .On("VerifyConnect", _ => { throw refused; })
                .Object);

            // Initialize is not called, yet the error thrown by VerifyConnect is still found for
            // the machine.
            using (var service = Create(storage))
            {
                Assert.Same(refused, service.GetAgentConnectionError(agentId));
                // Both overloads hand back the very exception that was thrown, and an unknown
                // machine id gives null.
                Assert.Same(refused, service.GetAgentConnectionError(agentId, false));
                Assert.Null(service.GetAgentConnectionError(Guid.NewGuid()));
            }
        }

        private MetadataCacheService Create(IAgentsStorage storage = null)
        {
            return new MetadataCacheService(
                new ConfigurationService(_folder),
                new PolicyFactory(),
                storage ?? _agentsStorage.Object,
                new Fake<IEventGenerator>().Object,
                _coreMetadata.Object,
                new Fake<IAgentsServiceEventsProvider>().Object,
                new Fake<IAgentCacheService>().Object);
        }
    }
}

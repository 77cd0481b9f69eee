/*
 * Tests OracleLogTruncationQueueService, built over a real ConfigurationService in a unique temp
 * folder and a real entry factory. The job service and event generator are fakes. PushJobToStart
 * records each request's agent id and returns a job fake, and GenerateEvent keeps the last event
 * details. The test checks that a second truncation for an agent whose truncation is still running
 * reuses the running entry and raises a skipped event, while another agent starts at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.Oracle;
using Replay.Core.Contracts.Oracle.LogTruncation;
using Replay.Core.Implementation.Oracle.LogTruncation;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Core.Tests.Applications
{
    /// <summary>
    /// The queue of Oracle archive log truncations: one truncation per agent at a time.
    /// </summary>
    public class OracleLogTruncationQueueServiceTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance keeps configuration files from being shared between
        /// runs. Dispose removes it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "p10-oracle-truncation-" + Guid.NewGuid().ToString("N"));
        private readonly Fake<IBackgroundJobService> _backgroundJobService = new Fake<IBackgroundJobService>();
        private readonly Fake<IEventGenerator> _eventGenerator = new Fake<IEventGenerator>();
        private readonly List<Guid> _startedAgents = new List<Guid>();
        private readonly OracleLogTruncationQueueService _queue;
        private OracleLogTruncationEventDetailsInfo _details;

        public OracleLogTruncationQueueServiceTests()
        {
            // ReadConfiguration returns a default configuration.
            _backgroundJobService.Returns("ReadConfiguration", new BackgroundJobServiceConfiguration());
            _backgroundJobService.On("PushJobToStart", args =>
            {
                // Single() requires each pushed request to carry exactly one agent id, and throws
                // otherwise.
                _startedAgents.Add(((OracleLogTruncationJobRequest)args[0]).AgentIds.Single());
                var job = new Fake<IOracleLogTruncationJob>();
                // ContinueWith returns the same fake, so continuations chained onto the started
                // job get a job back.
                job.On("ContinueWith", _ => job.Object);
                return job.Object;
            });
            // Keeps only the most recent event's details. The test expects exactly one event, so
            // this is that event.
            _eventGenerator.On("GenerateEvent", args => { _details = (OracleLogTruncationEventDetailsInfo)args[0]; return null; });

            _queue = new OracleLogTruncationQueueService(new ConfigurationService(_folder), new OracleLogTruncationQueueEntryFactory(_backgroundJobService.Object),
                _backgroundJobService.Object, _eventGenerator.Object);
        }

        /// <summary>
        /// xUnit calls Dispose after each test. The recursive delete runs only if the service
        /// created the folder.
        /// </summary>
        public void Dispose()
        {
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        private static OracleLogTruncationJobRequest Request(Guid agentId)
        {
            return new OracleLogTruncationJobRequest { AgentIds = new AgentIdsCollection { agentId } };
        }

        [Fact]
        public void AnotherTruncationForAnAgentBeingTruncatedIsSkippedWhileOtherAgentsStart()
        {
            var agent = Guid.NewGuid();
            var otherAgent = Guid.NewGuid();

            var first = _queue.EnqueueOracleLogTruncation(Request(agent));
            var again = _queue.EnqueueOracleLogTruncation(Request(agent));
            var other = _queue.EnqueueOracleLogTruncation(Request(otherAgent));

            // The repeated request for the same agent returns the running entry instead of a new
            // one.
            Assert.Same(first, again);
            Assert.Equal(OracleLogTruncationQueueEntryStatus.Running, first.Status);
            Assert.Equal(OracleLogTruncationQueueEntryStatus.Running, other.Status);
            // Only two jobs are pushed, first agent then other agent, so the repeat started
            // nothing.
            Assert.Equal(new[] { agent, otherAgent }, _startedAgents);
            // Each GenerateEvent call's generic type argument identifies the event type raised.
            // There must be exactly one, the skipped event, for the first agent.
            var raised = _eventGenerator.Methods.Where(m => m.Name == "GenerateEvent").Select(m => m.GetGenericArguments()[0]);
            Assert.Equal(new[] { typeof(OracleLogTruncationSkippedForAgentEvent) }, raised);
            Assert.Equal(agent.ToString(), _details.AgentId);
        }
    }
}

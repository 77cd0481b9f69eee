/*
 * Checks which background jobs the canceler picks when a machine is removed, without cancelling
 * anything. The fake jobs organizer stores the predicate passed to CancelWhere, and each test asks
 * that predicate about fake jobs whose request lists a machine id.
 */
using System;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Agents.Jobs;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Tests.RecoveryPoints;
using Xunit;

namespace Replay.Core.Tests.Agents
{
    /// <summary>
    /// Removing a machine cancels its jobs, but never its deletion jobs; when its recovery points are
    /// kept, the jobs that use recovery points (export here) keep running too.
    /// </summary>
    public class AgentJobsCancelerTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        /// <summary>
        /// Set only when the canceler calls CancelWhere, so each test must call
        /// CancelAllJobsForAgentWithId before reading it.
        /// </summary>
        private IJobPredicate _cancelled;

        [Fact]
        public void RemovingAMachineWithItsRecoveryPointsCancelsAllButItsDeletionJobs()
        {
            CreateCanceler().CancelAllJobsForAgentWithId(_agentId, true);

            Assert.True(_cancelled.Is(Job<IBackgroundJob>(_agentId)));
            Assert.True(_cancelled.Is(Job<IExportJob>(_agentId)));
            Assert.False(_cancelled.Is(Job<IDeleteAgentJob>(_agentId)));
            // A job whose request names another machine is not matched, even a plain background
            // job.
            Assert.False(_cancelled.Is(Job<IBackgroundJob>(Guid.NewGuid())));
        }

        [Fact]
        public void KeepingTheRecoveryPointsKeepsTheJobsThatUseThem()
        {
            CreateCanceler().CancelAllJobsForAgentWithId(_agentId, false);

            Assert.True(_cancelled.Is(Job<IBackgroundJob>(_agentId)));
            Assert.False(_cancelled.Is(Job<IExportJob>(_agentId)));
        }

        private AgentJobsCanceler CreateCanceler()
        {
            // The ClusterNodesAgents getter returns an empty dictionary, so no cluster node agents
            // are known to the canceler.
            var agents = new Fake<IAgentsProvider>().Returns("get_ClusterNodesAgents", new AgentsDictionary<IClusterNodeAgent>()).Object;
            // Returns an already completed task, so a caller that waits on CancelWhere goes on at
            // once.
            var organizer = new Fake<IBackgroundJobsOrganizer>().On("CancelWhere", args => { _cancelled = (IJobPredicate)args[0]; return System.Threading.Tasks.Task.FromResult(0); }).Object;
            return new AgentJobsCanceler(agents, organizer);
        }

        private static TJob Job<TJob>(Guid agentId) where TJob : class, IBackgroundJob
        {
            // The machine id travels in the request's AgentIds list, which the predicate reads
            // through the job's Request getter.
            var request = new PersistCoreStateJobRequest();
            request.AgentIds.Add(agentId);
            return new Fake<TJob>().Returns("get_Request", request).Object;
        }
    }
}

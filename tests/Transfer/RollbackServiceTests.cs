/*
 * Builds a RollbackService over one known agent and a fake job queue that records each pushed
 * request in _queued. It also gets an active-job list the tests fill by hand and a recovery point
 * provider that knows only rp1. The tests check that a valid restore is pushed exactly once. They
 * also check that an unknown agent, an unknown recovery point or a restore already active for the
 * agent throws InvalidOperationException and queues nothing new.
 */
using System;
using System.Collections.Generic;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Rollback;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// Starting a restore of a recovery point to a machine: it is queued once; an unknown machine, a missing recovery
    /// point or a restore already running for the machine is refused.
    /// </summary>
    public class RollbackServiceTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        /// <summary>
        /// The provider fake returns this same list on every ActiveJobs call, so jobs added later
        /// in a test are seen by the service.
        /// </summary>
        private readonly List<IBackgroundJob> _active = new List<IBackgroundJob>();
        private readonly List<BackgroundJobRequest> _queued = new List<BackgroundJobRequest>();

        private RollbackService CreateService()
        {
            var agents = new AgentsStorage();
            agents.Add(new Fake<IAgent>().Returns("get_Id", _agentId).Object);
            var jobs = new Fake<IBackgroundJobService>().On("PushJobToStart", args =>
            {
                _queued.Add((BackgroundJobRequest)args[0]);
                // Each pushed job gets a new id, and the test expects StartRollback to return a
                // non-empty Guid.
                return new Fake<IBackgroundJob>().Returns("get_Id", Guid.NewGuid()).Object;
            });
            var provider = new Fake<IBackgroundJobsProvider>().On("get_ActiveJobs", _ => _active);
            // Any id other than rp1 yields null, so rp2 in the tests has no recovery point.
            var points = new Fake<IRecoveryPointsProvider>().On("GetRecoveryPoint", args => (string)args[0] == "rp1" ? new Fake<IRecoveryPoint>().Object : null);
            return new RollbackService(jobs.Object, provider.Object, agents, null, points.Object);
        }

        private RollbackJobRequest Request(Guid agentId, string recoveryPointId)
        {
            return new RollbackJobRequest { RecoveryPointId = recoveryPointId, Target = new RollbackTarget { Type = RollbackTargetType.Machine, AgentId = agentId } };
        }

        [Fact]
        public void ARestoreIsQueuedOnceForItsMachine()
        {
            var service = CreateService();
            var request = Request(_agentId, "rp1");

            Assert.NotEqual(Guid.Empty, service.StartRollback(request));
            Assert.Same(request, Assert.Single(_queued));

            // An active rollback job whose request targets the same agent makes the second start
            // throw. Assert.Single then confirms that no second request reached the queue.
            _active.Add(new Fake<IRollbackJob>().Returns("get_Request", request).Object);
            Assert.Throws<InvalidOperationException>(() => service.StartRollback(Request(_agentId, "rp1")));
            Assert.Single(_queued);
        }

        [Fact]
        public void AnUnknownMachineOrAMissingRecoveryPointIsRefused()
        {
            var service = CreateService();

            // A random agent id is unknown to the agent storage, and rp2 is unknown to the
            // recovery point provider.
            Assert.Throws<InvalidOperationException>(() => service.StartRollback(Request(Guid.NewGuid(), "rp1")));
            Assert.Throws<InvalidOperationException>(() => service.StartRollback(Request(_agentId, "rp2")));
            Assert.Empty(_queued);
        }
    }
}

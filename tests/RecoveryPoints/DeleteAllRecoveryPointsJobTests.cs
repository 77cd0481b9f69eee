/*
 * Tests the job that deletes all recovery points of an agent. Its LockForDelete fake records its
 * arguments and returns a deleter that counts its StartDelete calls. The repository fake is online
 * and known under _repositoryId, and the agent's info names that repository. A nested subclass
 * calls Initialize and DoDeleteJob directly, so the delete runs on the test thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints.DeleteJobs;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class DeleteAllRecoveryPointsJobTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly Guid _repositoryId = Guid.NewGuid();
        private readonly Fake<IRecoveryPointsService> _service = new Fake<IRecoveryPointsService>();
        private readonly Fake<IAgentsRecoveryPointsProvider> _agentsRecoveryPoints = new Fake<IAgentsRecoveryPointsProvider>();
        private readonly Fake<IRepository> _repository = new Fake<IRepository>();
        /// <summary>
        /// The argument array of each LockForDelete call, in call order.
        /// </summary>
        private readonly List<object[]> _locks = new List<object[]>();
        /// <summary>
        /// The number of StartDelete calls across all deleters.
        /// </summary>
        private int _deletes;

        public DeleteAllRecoveryPointsJobTests()
        {
            var deleter = new Fake<IVolumeImageDeleter>()
                .Returns("get_Count", 2)
                .On("StartDelete", _ => { _deletes++; return Task.FromResult(0); });
            // Each call returns the same deleter, which reports two items.
            _service.On("LockForDelete", args => { _locks.Add(args); return deleter.Object; });
            _repository.Returns("get_Status", RepositoryStatus.Online).Returns("get_Name", "repo");
            // Links the agent to _repositoryId, so that repository is chosen when the request
            // names none.
            _agentsRecoveryPoints.Returns("GetAgentRecoveryPointsInfo", new AgentRecoveryPointsInfo
            {
                AgentId = _agentId,
                AgentDisplayName = "agent",
                RepositorySummaryInfo = new RepositorySummaryInfo { Id = _repositoryId },
            });
        }

        /// <summary>
        /// Runs the job's own delete step directly, as its background task would.
        /// </summary>
        private sealed class Job : DeleteAllRecoveryPointsJob
        {
            public Job(DeleteAllRecoveryPointsJobRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            /// <summary>
            /// Initialize must come before DoDeleteJob, as it does when the job runs on its own.
            /// </summary>
            public void Delete()
            {
                Initialize();
                DoDeleteJob();
            }
        }

        private Job CreateJob(params Guid[] repositories)
        {
            var request = new DeleteAllRecoveryPointsJobRequest();
            request.AgentIds.Add(_agentId);
            if (repositories.Length > 0)
            {
                // Set only when repositories are given; otherwise the request names none and the
                // whole agent is deleted.
                request.Repositories = new Replay.Common.Contracts.CollectionDataContracts.GuidCollection(repositories.ToList());
            }

            // The agent has no recovery points to query.
            var points = new Fake<IRecoveryPointsDictionary<IRecoveryPoint>>().Returns("get_Values", new List<IRecoveryPoint>());
            var allRepositories = new Fake<IRepositoriesDictionary<IRepository>>()
                .On("ContainsKey", args => (Guid)args[0] == _repositoryId)
                .Returns("get_Item", _repository.Object);
            var used = new Fake<IUsedVolumeImageIdsRegistry>().Returns("RegisterOrWait", new Fake<IUsedVolumeImageIdsDisposer>().Object);
            return new Job(request)
            {
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("QueryRecoveryPoints", points.Object).Object,
                AgentsRecoveryPointsProvider = _agentsRecoveryPoints.Object,
                RecoveryPointsService = _service.Object,
                RepositoriesProvider = new Fake<IRepositoriesProvider>().Returns("get_AllRepositories", allRepositories.Object).Object,
                UsedVolumeImageIdsRegistry = used.Object,
                RollupFactory = new Fake<IRollupFactory>().Object,
            };
        }

        [Fact]
        public void AllPointsOfTheAgentAreDeletedUnderOneLock()
        {
            CreateJob().Delete();

            var locked = Assert.Single(_locks);
            // With no repositories named, a single lock is taken whose only argument is the agent
            // id.
            Assert.Equal(new object[] { _agentId }, locked);
            Assert.Equal(1, _deletes);
        }

        [Fact]
        public void NamedRepositoriesAreDeletedOneAtATime()
        {
            var other = Guid.NewGuid();
            CreateJob(_repositoryId, other).Delete();

            // Each named repository gets its own lock, with the repository id as the second
            // argument, in the order of the request.
            Assert.Equal(new[] { _repositoryId, other }, _locks.Select(x => (Guid)x[1]));
            Assert.Equal(2, _deletes);
        }

        [Fact]
        public void NothingIsDeletedForAnUnknownAgentOrAnUnreachableRepository()
        {
            // An offline repository makes the job throw before it locks anything.
            _repository.Returns("get_Status", RepositoryStatus.Offline);
            Assert.Throws<InvalidOperationException>(() => CreateJob().Delete());

            // The repository is still offline here, and the agent info is now null as well.
            _agentsRecoveryPoints.Returns("GetAgentRecoveryPointsInfo", null);
            Assert.Throws<InvalidOperationException>(() => CreateJob().Delete());
            // Neither failed run reached LockForDelete.
            Assert.Empty(_locks);
        }
    }
}

/*
 * Tests two delete jobs that share one preparation. The chain job deletes a recovery point with
 * the images depending on it, and the orphans job deletes only the point's orphaned images.
 * Prepare attaches a fake recovery point that returns _dependent and _orphans. It adds a
 * LockForDelete fake that copies the images it is given into _locked and returns a deleter that
 * counts StartDelete calls. Both agents dictionaries are empty, so the agent is not among the
 * known agents. The nested subclasses call Initialize and DoDeleteJob directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Implementation.Utilities.RateCalculation;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Rollup;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints.DeleteJobs;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// Deleting a recovery point with the images that depend on it, and deleting the orphaned images of a recovery point.
    /// </summary>
    public class DeleteRecoveryPointsChainJobTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        /// <summary>
        /// The images passed to each LockForDelete call, copied at call time.
        /// </summary>
        private readonly List<IVolumeImage[]> _locked = new List<IVolumeImage[]>();
        private readonly IVolumeImage[] _dependent = { new Fake<IVolumeImage>().Object, new Fake<IVolumeImage>().Object };
        private readonly IVolumeImage[] _orphans = { new Fake<IVolumeImage>().Object };
        /// <summary>
        /// Whether each GetAllDependentVolumeImages call asked to skip incrementals.
        /// </summary>
        private readonly List<bool> _skipIncremental = new List<bool>();
        private int _deletes;

        private sealed class ChainJob : DeleteRecoveryPointsChainJob
        {
            public ChainJob(DeleteRecoveryPointsJobRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            public void Delete()
            {
                Initialize();
                DoDeleteJob();
            }
        }

        private sealed class OrphansJob : DeleteOrphanVolumeImagesChainJob
        {
            public OrphansJob(DeleteOrphanVolumeImagesChainRequest request)
                : base(request)
            {
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            public void Delete()
            {
                Initialize();
                DoDeleteJob();
            }
        }

        private T Prepare<T>(T job)
            where T : DeleteRecoveryPointsJobBase
        {
            var recoveryPoint = new Fake<IRecoveryPoint>()
                .Returns("get_AgentId", _agentId)
                .Returns("get_DisplayName", "point")
                .Returns("GetOrphanVolumeImages", _orphans)
                .On("GetAllDependentVolumeImages", args =>
                {
                    // A call with no arguments is recorded as false.
                    _skipIncremental.Add(args.Length > 0 && (bool)args[0]);
                    return _dependent;
                });
            var deleter = new Fake<IVolumeImageDeleter>()
                .Returns("get_Count", 2)
                .On("StartDelete", _ => { _deletes++; return Task.FromResult(0); });

            // Every job gets the same agent id, which matches the recovery point and the agent
            // info.
            job.Request.AgentIds.Add(_agentId);
            job.RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("GetRecoveryPoint", recoveryPoint.Object).Object;
            job.AgentsRecoveryPointsProvider = new Fake<IAgentsRecoveryPointsProvider>()
                .Returns("GetAgentRecoveryPointsInfo", new AgentRecoveryPointsInfo { AgentId = _agentId, AgentDisplayName = "gone agent" }).Object;
            job.RecoveryPointsService = new Fake<IRecoveryPointsService>()
                .On("LockForDelete", args => { _locked.Add(((IEnumerable<IVolumeImage>)args[0]).ToArray()); return deleter.Object; }).Object;
            job.AgentsProvider = new Fake<IAgentsProvider>()
                .Returns("get_AllAgents", new AgentsDictionary<IAgent>())
                .Returns("get_AllKnownAgents", new AgentsDictionary<IAgent>()).Object;
            job.RepositoriesProvider = new Fake<IRepositoriesProvider>().Object;
            job.UsedVolumeImageIdsRegistry = new Fake<IUsedVolumeImageIdsRegistry>()
                .Returns("RegisterOrWait", new Fake<IUsedVolumeImageIdsDisposer>().Object).Object;
            job.RollupFactory = new Fake<IRollupFactory>().Object;
            return job;
        }

        [Fact]
        public void TheRecoveryPointAndTheImagesDependingOnItAreDeletedUnderOneLock()
        {
            var job = Prepare(new ChainJob(new DeleteRecoveryPointsJobRequest { RecoveryPointId = "rp", SkipIncremental = true }));

            job.Delete();

            // Exactly one lock is taken, and it covers exactly the dependent images.
            Assert.Equal(_dependent, Assert.Single(_locked));
            Assert.Equal(1, _deletes);
            // Every recorded call asked to skip incrementals, matching SkipIncremental = true in
            // the request; an empty list would also pass.
            Assert.All(_skipIncremental, Assert.True);
            // The chain job's summary uses the UnknownAgent text when the agent is not in either
            // agents dictionary.
            Assert.Contains(Replay.Core.Implementation.RecoveryPoints.RecoveryPointsLocalization.UnknownAgent, job.Summary);
        }

        [Fact]
        public void OnlyTheOrphanedImagesAreDeletedAndAForgottenAgentIsNamedFromItsRecoveryPoints()
        {
            var job = Prepare(new OrphansJob(new DeleteOrphanVolumeImagesChainRequest { RecoveryPointId = "rp" }));

            job.Delete();

            // Only the orphaned images are locked, not the dependent ones.
            Assert.Equal(_orphans, Assert.Single(_locked));
            Assert.Equal(1, _deletes);
            // The orphans job instead names the agent from its recovery points info.
            Assert.Contains("gone agent", job.Summary);
        }
    }
}

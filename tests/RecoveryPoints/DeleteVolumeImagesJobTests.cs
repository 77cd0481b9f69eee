/*
 * Drives DeleteVolumeImagesJob through a nested subclass that runs its Initialize and DoDeleteJob
 * steps in order, with each collaborator built by Fake and configured by member name. CreateJob
 * wires a recovery points provider that resolves ids from the _images dictionary filled by
 * AddImage. It also wires a service whose LockForDelete appends the images it receives to _locked
 * and hands back a deleter whose StartDelete bumps _deletes. The tests then read _locked, _deletes
 * and the job's Summary to see which images were found, locked together and named.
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
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints.DeleteJobs;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class DeleteVolumeImagesJobTests
    {
        private readonly Guid _agentId = Guid.NewGuid();
        private readonly Dictionary<string, IVolumeImage> _images = new Dictionary<string, IVolumeImage>();
        /// <summary>
        /// Each LockForDelete call adds one array, copied with ToArray when the call is made, so a
        /// test can count the lock calls and compare their contents in order.
        /// </summary>
        private readonly List<IVolumeImage[]> _locked = new List<IVolumeImage[]>();
        private int _deletes;

        private sealed class Job : DeleteVolumeImagesJob
        {
            public Job(DeleteVolumeImagesJobRequest request)
                : base(request)
            {
                // The base job gets a real RateCalculatorFactory, while every other dependency is
                // assigned as a Fake in CreateJob's initializer.
                RateCalculatorFactory = new RateCalculatorFactory();
            }

            public void Delete()
            {
                // Initialize runs first and DoDeleteJob second; the tests see the outcome only
                // through the fakes' counters and the job's Summary.
                Initialize();
                DoDeleteJob();
            }
        }

        private void AddImage(string id)
        {
            // Each image reports "image <id>" as its display name, which the Summary assertions
            // look for, and an empty NextImages list.
            _images[id] = new Fake<IVolumeImage>()
                .Returns("get_DisplayName", "image " + id)
                .Returns("get_NextImages", new List<IVolumeImage>()).Object;
        }

        private Job CreateJob(params string[] ids)
        {
            var request = new DeleteVolumeImagesJobRequest();
            request.AgentIds.Add(_agentId);
            foreach (var id in ids)
            {
                request.VolumeImageIds.Add(id);
            }

            // Count is the number of ids requested, unknown ones included: "1", "unknown", "2"
            // gives 3. StartDelete returns a completed task after counting the call.
            var deleter = new Fake<IVolumeImageDeleter>()
                .Returns("get_Count", ids.Length)
                .On("StartDelete", _ => { _deletes++; return Task.FromResult(0); });
            // The service records the images passed to LockForDelete and returns the deleter
            // above, so each StartDelete call follows a lock.
            var service = new Fake<IRecoveryPointsService>()
                .On("LockForDelete", args => { _locked.Add(((IEnumerable<IVolumeImage>)args[0]).ToArray()); return deleter.Object; });
            var agents = new Fake<IAgentsRecoveryPointsProvider>()
                .Returns("GetAgentRecoveryPointsInfo", new AgentRecoveryPointsInfo { AgentId = _agentId, AgentDisplayName = "agent" });
            var points = new Fake<IRecoveryPointsDictionary<IRecoveryPoint>>().Returns("get_Values", new List<IRecoveryPoint>());
            // FindVolumeImage returns null for any id that AddImage did not register, which is how
            // "unknown" ends up unfound.
            var provider = new Fake<IRecoveryPointsProvider>()
                .On("FindVolumeImage", args => _images.TryGetValue((string)args[0], out var image) ? image : null)
                .Returns("QueryRecoveryPoints", points.Object);

            return new Job(request)
            {
                RecoveryPointsProvider = provider.Object,
                AgentsRecoveryPointsProvider = agents.Object,
                RecoveryPointsService = service.Object,
                RepositoriesProvider = new Fake<IRepositoriesProvider>().Object,
                UsedVolumeImageIdsRegistry = new Fake<IUsedVolumeImageIdsRegistry>()
                    .Returns("RegisterOrWait", new Fake<IUsedVolumeImageIdsDisposer>().Object).Object,
                RollupFactory = new Fake<IRollupFactory>().Object,
            };
        }

        [Fact]
        public void TheFoundImagesAreDeletedUnderOneLockAndUnknownIdsAreDropped()
        {
            AddImage("1");
            AddImage("2");
            var job = CreateJob("1", "unknown", "2");

            job.Delete();

            // Three ids were requested and two were found: a single lock holds images 1 and 2 in
            // request order, and the unknown id is absent.
            var locked = Assert.Single(_locked);
            Assert.Equal(new[] { _images["1"], _images["2"] }, locked);
            // One StartDelete call covers the whole lock, not one call per image.
            Assert.Equal(1, _deletes);
            Assert.Contains("image 1", job.Summary);
            Assert.Contains("image 2", job.Summary);
        }

        [Fact]
        public void NothingFoundMeansNothingToDelete()
        {
            // With no id resolvable, the job throws ArgumentException before any lock is taken.
            var job = CreateJob("unknown");

            Assert.Throws<ArgumentException>(() => job.Delete());
            Assert.Empty(_locked);
        }

        [Fact]
        public void TheSummaryNamesAtMostFiveImages()
        {
            // Ids "1" through "7", all registered below.
            var ids = Enumerable.Range(1, 7).Select(i => i.ToString()).ToArray();
            foreach (var id in ids)
            {
                AddImage(id);
            }

            var job = CreateJob(ids);
            job.Delete();

            // The summary names images 1 to 5 and then an ellipsis, so "image 6" and "image 7" do
            // not appear.
            Assert.Contains("image 5 ...", job.Summary);
            Assert.DoesNotContain("image 6", job.Summary);
        }
    }
}

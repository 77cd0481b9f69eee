/*
 * Tests the check job for an agent's recovery points, using one fake image, "image-1", whose
 * snapshot type is set per test. The image hands out a fake chain lock. The job builder fake
 * records each child request it gets and always returns the same fake read check child. The calls
 * made on the image, the lock and the child are then inspected. Run invokes the job's non-public
 * action by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.GlobalSync;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class CheckAgentRecoveryPointsJobTests
    {
        private readonly List<BackgroundJobRequest> _childRequests = new List<BackgroundJobRequest>();
        private readonly Fake<IVolumeImageLock> _lock = new Fake<IVolumeImageLock>();
        private readonly Fake<IAgentVolumesReadCheckJob> _child = new Fake<IAgentVolumesReadCheckJob>();
        /// <summary>
        /// Set anew by CreateJob, so the tests can inspect the calls made on the image.
        /// </summary>
        private Fake<IVolumeImageInternal> _image;

        private CheckAgentRecoveryPointsJob CreateJob(IImplementationDependentVolumeSnapshot snapshot)
        {
            _image = new Fake<IVolumeImageInternal>()
                .Returns("get_Id", "image-1")
                .Returns("get_VolumeSnapshot", snapshot)
                .Returns("LockChain", _lock.Object);
            // Asks for a read check only.
            var request = new CheckAgentRecoveryPointsJobRequest { Targets = RecoveryPointsCheckTargets.CheckRead };
            request.AgentIds.Add(Guid.NewGuid());
            request.VolumeImagesIds.Add("image-1");

            return new CheckAgentRecoveryPointsJob(request)
            {
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("FindVolumeImage", _image.Object).Object,
                VolatileVolumeImagesRegistry = new Fake<IVolatileVolumeImagesRegistryService>().On("ExcludeRegistered", args => args[0]).Object,
                BackgroundJobBuilder = new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
                {
                    _childRequests.Add((BackgroundJobRequest)args[0]);
                    return _child.Object;
                }).Object,
                BackgroundJobsOrganizer = new Fake<IBackgroundJobsOrganizer>().Object,
            };
        }

        private static void Run(CheckAgentRecoveryPointsJob job)
        {
            var action = (Action)typeof(CheckAgentRecoveryPointsJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        [Fact]
        public void AReadCheckLocksTheChainsRunsTheReadCheckChildAndReleasesTheLocks()
        {
            var job = CreateJob(new Fake<IImplementationDependentVolumeSnapshot>().Object);

            Run(job);

            // Exactly one child request is expected, and it must be a read check request.
            var readRequest = Assert.IsType<AgentVolumesReadCheckJobRequest>(_childRequests.Single());
            Assert.Equal(ReadCheckMode.BySoftwareChecksum, readRequest.ReadCheckMode);
            Assert.Same(_image.Object, readRequest.VolumeImages.Single());
            Assert.Contains("LockChain", _image.Calls);
            // Only StartJob and Wait are kept, and StartJob must come before Wait; the job waits
            // for the child it started.
            Assert.Equal(new[] { "StartJob", "Wait" }, _child.Calls.Where(x => x == "StartJob" || x == "Wait"));
            // The chain lock is disposed once the child is done.
            Assert.Contains("Dispose", _lock.Calls);
        }

        [Fact]
        public void ImagesOfABackupRepositoryRefuseTheWholeCheckBeforeAnyLock()
        {
            // A backup-based snapshot makes the job refuse the check.
            var job = CreateJob(new Fake<IBackupBasedVolumeSnapshot>().Object);

            Assert.Throws<NotSupportedException>(() => Run(job));
            // The refusal comes before any chain is locked and before any child request is made.
            Assert.DoesNotContain("LockChain", _image.Calls);
            Assert.Empty(_childRequests);
        }
    }
}

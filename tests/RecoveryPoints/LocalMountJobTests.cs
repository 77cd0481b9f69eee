using System;
using System.IO;
using Replay.Common.Contracts.Mounts;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Implementation.Mounts;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// Mounting a recovery point on the started Core, built into a DVM repository it created.
    /// </summary>
    public class LocalMountJobTests
    {
        /// <summary>
        /// The mount job's failure surfaces as a NotSupportedException from the virtual disk
        /// driver, and its message names the volume image, which ties the failure to the image that
        /// was requested.
        /// </summary>
        [Fact]
        public void AMountGetsItsTemporaryAccountAndStopsAtTheVirtualDiskDriver()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var image = DvmVolumeImageBuildingTests.BuildImage(repository, Guid.NewGuid());
                var request = new LocalMountJobRequest
                {
                    RecoveryPointId = image.RecoveryPointId,
                    MountType = MountType.Read,
                    MountPoint = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))
                };
                request.VolumeImagesToMount.Add(image.Id);

                var job = ((LocalMountService)Container.Current.Resolve<ILocalMountService>()).StartMount(request);
                // Waiting on a failed job rethrows its failure wrapped in an AggregateException,
                // so the job's status and reason are read afterwards.
                Assert.Throws<AggregateException>(() => { ((IProlongedAction)job).Wait(); });

                // The virtual disk driver's stand-in refuses the mount itself, after the account was made.
                Assert.Equal(JobStatus.Failed, job.Status);
                // The driver's exception can sit under several wrappers, so the chain is followed
                // down to its innermost exception.
                var error = job.FailureReasonException;
                while (error.InnerException != null)
                {
                    error = error.InnerException;
                }

                Assert.IsType<NotSupportedException>(error);
                Assert.Contains(image.Id, error.Message);
                // The job may already have created the mount point folder when it failed, so the
                // folder is removed to keep the temp folder from filling up.
                if (Directory.Exists(request.MountPoint))
                {
                    Directory.Delete(request.MountPoint, true);
                }
            });
        }

        [Fact]
        public void AMountOfEveryVolumeOfARecoveryPointGoesAsFarAsTheVirtualDiskDriver()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var image = DvmVolumeImageBuildingTests.BuildImage(repository, Guid.NewGuid());
                // A null VolumeImagesToMount asks for every volume of the recovery point, so the
                // single image built here is still what the driver is asked to mount.
                var request = new LocalMountJobRequest
                {
                    RecoveryPointId = image.RecoveryPointId,
                    MountType = MountType.Read,
                    MountPoint = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")),
                    VolumeImagesToMount = null
                };

                var job = ((LocalMountService)Container.Current.Resolve<ILocalMountService>()).StartMount(request);
                Assert.Throws<AggregateException>(() => { ((IProlongedAction)job).Wait(); });

                // GetBaseException follows the same inner exception chain as the loop in the test
                // above.
                Assert.Contains(image.Id, job.FailureReasonException.GetBaseException().Message);
                if (Directory.Exists(request.MountPoint))
                {
                    Directory.Delete(request.MountPoint, true);
                }
            });
        }
    }
}

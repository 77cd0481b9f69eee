/*
 * Drives recovery point mounts through the running Core's mount service and jobs, in a repository
 * that DvmRepositoryCreationTests.WithNewRepository makes, holding one image built by
 * DvmVolumeImageBuildingTests.BuildImage. The first two tests mount either a listed image or the
 * whole recovery point. Each waits for the job to fail at the virtual disk driver and requires the
 * innermost exception to name the image's Id. The third builds the recovery point job itself and
 * replaces its driver, WMI and child-job dependencies. It blocks the volume's mount until
 * cancellation and checks which mounts the cancelled job dismounts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Mounts;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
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
        [Fact]
        public void AMountGetsItsTemporaryAccountAndStopsAtTheVirtualDiskDriver()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var image = DvmVolumeImageBuildingTests.BuildImage(repository, Guid.NewGuid());
                var request = MountRequest(image);

                // StartMount is reached through the LocalMountService class, so the resolved
                // service is cast to it.
                var job = ((LocalMountService)Container.Current.Resolve<ILocalMountService>()).StartMount(request);
                // The job must end in a failure, which Wait reports as an AggregateException; if
                // Wait returned normally the test would fail.
                Assert.Throws<AggregateException>(() => { ((IProlongedAction)job).Wait(); });

                // The virtual disk driver's stand-in refuses the mount itself, after the account was made.
                Assert.Equal(JobStatus.Failed, job.Status);
                var error = job.FailureReasonException;
                // The failure can be wrapped several times, so InnerException is followed down to
                // the innermost exception.
                while (error.InnerException != null)
                {
                    error = error.InnerException;
                }

                Assert.IsType<NotSupportedException>(error);
                Assert.Contains(image.Id, error.Message);
                // The job may or may not have made the mount point before failing, so the folder
                // and its contents are removed only if present.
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
                // Unlike MountRequest, no image Id is listed: VolumeImagesToMount is null, and the
                // mount is still expected to reach the built image.
                var request = new LocalMountJobRequest
                {
                    RecoveryPointId = image.RecoveryPointId,
                    MountType = MountType.Read,
                    MountPoint = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")),
                    VolumeImagesToMount = null
                };

                var job = ((LocalMountService)Container.Current.Resolve<ILocalMountService>()).StartMount(request);
                Assert.Throws<AggregateException>(() => { ((IProlongedAction)job).Wait(); });

                Assert.Contains(image.Id, job.FailureReasonException.GetBaseException().Message);
                if (Directory.Exists(request.MountPoint))
                {
                    Directory.Delete(request.MountPoint, true);
                }
            });
        }

        [Fact]
        public void ACancelledMountDismountsItsOwnMountsButNotTheOtherMountsOfTheRecoveryPoint()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var image = DvmVolumeImageBuildingTests.BuildImage(repository, Guid.NewGuid());
                var request = MountRequest(image);
                // The folder the service assigns this image is used twice: under this request's
                // mount point, where the job mounts, and under an unrelated temp folder for a
                // second mount of the same image.
                var folder = Container.Current.Resolve<ILocalMountService>().GetSubdirectoriesForVolumeImagesToMount(new[] { image })[image];
                var ours = Path.Combine(request.MountPoint, folder);
                var elsewhere = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), folder);
                var dismounted = new List<string>();
                // Both mounts report the same image Id and differ only in mount point; each
                // Dismount records the mount point it was called on.
                var mounts = new[] { elsewhere, ours }.Select(mountPoint => new Fake<IVirtualDiskDriverMount>()
                    .Returns("get_MountPoint", mountPoint)
                    .Returns("get_VolumeImageId", image.Id)
                    .On("Dismount", _ => { dismounted.Add(mountPoint); return null; }).Object).ToList();
                // Set once a child job reaches MountLocal, so the test cancels only after mounting
                // has begun.
                var mounting = new ManualResetEventSlim();
                var builder = Container.Current.Resolve<IBackgroundJobInstanceBuilder>();
                // Built through the real builder instead of StartMount, so its dependencies can be
                // replaced before StartJob.
                var job = (LocalMountRecoveryPointJob)builder.CreateJob((BackgroundJobRequest)request);
                job.VirtualDiskDriverService = new Fake<IVirtualDiskDriverService>().Returns("GetMounts", mounts).Object;
                job.WmiWrapperFactory = new Fake<IWmiWrapperFactory>()
                    .Returns("Create", new Fake<IWmiWrapper>().Returns("EnumShares", new List<ShareFolder>()).Object).Object;
                // The virtual disk driver can't be had here: the volume's mount waits until the job is cancelled.
                job.BackgroundJobInstanceBuilder = new Fake<IBackgroundJobInstanceBuilder>().On("CreateJob", args =>
                {
                    var child = (LocalMountVolumeImageJob)builder.CreateJob((ChildBackgroundJobRequest)args[0]);
                    child.LocalMountFactory = new Fake<ILocalMountFactory>().On("MountLocal", mountArgs =>
                    {
                        mounting.Set();
                        ((CancellationToken)mountArgs[6]).WaitHandle.WaitOne();
                        throw new OperationCanceledException();
                    }).Object;
                    return child;
                }).Object;

                job.StartJob();
                Assert.True(mounting.Wait(TimeSpan.FromSeconds(30)));
                job.Cancel();
                Assert.ThrowsAny<Exception>(() => ((IProlongedAction)job).Wait());

                Assert.Equal(JobStatus.Canceled, job.Status);
                // Only the mount under this request's mount point is dismounted, and only once;
                // the other mount of the same image is kept.
                Assert.Equal(new[] { ours }, dismounted);
            });
        }

        /// <summary>
        /// Builds a read mount of one listed image into a new, uniquely named temp folder; Add is
        /// called on VolumeImagesToMount without creating it, so the request must already hold the
        /// list.
        /// </summary>
        private static LocalMountJobRequest MountRequest(IVolumeImage image)
        {
            var request = new LocalMountJobRequest
            {
                RecoveryPointId = image.RecoveryPointId,
                MountType = MountType.Read,
                MountPoint = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))
            };
            request.VolumeImagesToMount.Add(image.Id);
            return request;
        }
    }
}

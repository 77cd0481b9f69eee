/*
 * Runs a volume-image mount job once, with a faked factory, and checks what the job passes to the
 * factory and what it keeps. The fake factory records each MountLocal argument array, reports 1 of
 * 4 through the progress callback found at argument index 5, and returns a fixed mount. After
 * Initialize, the job's non-public JobActionInternal delegate is fetched by reflection and invoked
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Common.Contracts.Mounts;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.Mounts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// The child job that mounts one volume image on the Core (for file searches and restores).
    /// </summary>
    public class LocalMountVolumeImageJobTests
    {
        [Fact]
        public void TheImageIsMountedSharedAtTheGivenPathAndTheMountIsKept()
        {
            var image = new Fake<IVolumeImage>().Returns("get_DisplayName", "C:").Object;
            var mount = new Fake<ILocalMount>().Object;
            var calls = new List<object[]>();
            var factory = new Fake<ILocalMountFactory>().On("MountLocal", args =>
            {
                // The callback's 1 of 4 is what the 25 progress asserted below is derived from.
                calls.Add(args);
                ((ProgressCallback)args[5])(1, 4);
                return mount;
            });
            var job = new LocalMountVolumeImageJob(new LocalMountVolumeImageJobRequest
            {
                VolumeImage = image,
                MountType = MountType.Read,
                MountFlags = MountFlags.ReadOnly,
                DriveLetter = @"C:\mounts\1",
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Returns("get_CancellationToken", CancellationToken.None).Object,
            })
            {
                LocalMountFactory = factory.Object,
                RateCalculatorFactory = new Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory(),
            };
            job.Initialize();

            ((Action)typeof(LocalMountVolumeImageJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job))();

            var call = Assert.Single(calls);
            Assert.Same(image, call[0]);
            // Only ReadOnly was requested, and the job adds NonExclusiveMount to it, so the image
            // is mounted shared.
            Assert.Equal(MountFlags.ReadOnly | MountFlags.NonExclusiveMount, (MountFlags)call[2]);
            Assert.Equal(@"C:\mounts\1", call[3]);
            // The job keeps the very object the factory returned.
            Assert.Same(mount, job.LocalMount);
            // 1 of 4 gives 25, so progress is held as a percentage of the callback's total.
            Assert.Equal(25UL, job.Progress);
        }
    }
}

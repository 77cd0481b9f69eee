/*
 * Runs a cancellable child background job that mounts one volume image locally through the
 * injected mount factory and keeps the resulting mount for callers. Initialization sets a summary
 * from the image name and the localized mount type. The job action adds the non-exclusive flag,
 * mounts through MountLocal, and turns the factory's progress callback into a percentage.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Mounts;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Mounts
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "It's correct.")]
    [BackgroundJobStaticInfo(BackgroundJobType.LocalMountRecoveryPoint,
                             IsCancelable = true,
                             JobProgressUnitName = "percent")]
    public class LocalMountVolumeImageJob : ChildBackgroundJob, ILocalMountVolumeImageJob
    {
        public LocalMountVolumeImageJob(LocalMountVolumeImageJobRequest request)
            : base(request)
        {
        }

        public new LocalMountVolumeImageJobRequest Request
        {
            get { return (LocalMountVolumeImageJobRequest)base.Request; }
        }

        /// <summary>
        /// Null until the job action's mount returns; only this job sets it.
        /// </summary>
        public ILocalMount LocalMount { get; private set; }

        [Contracts.Utilities.ExternalDependency]
        public ILocalMountFactory LocalMountFactory { get; set; }

        protected override Action JobActionInternal
        {
            get
            {
                return () =>
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    // Changes the request itself, so the flag stays on the request after the job
                    // runs.
                    Request.MountFlags |= Common.Contracts.VirtualDiskDriver.MountFlags.NonExclusiveMount;

                    // MountLocal targets the loopback address; the start epoch is 0 and the
                    // security provider is "NEGOTIATE".
                    LocalMount = LocalMountFactory.MountLocal(Request.VolumeImage,
                                                              0,
                                                              Request.MountFlags,
                                                              Request.DriveLetter,
                                                              "NEGOTIATE",
                                                              (progress, totalWork) => { Progress = ((ulong)((double)progress / totalWork * 100)); },
                                                              CancellationToken);
                };
            }
        }

        protected override void InitializeJobInternal()
        {
            Summary = MountsLocalization.Culture.Format(MountsLocalization.Mounting,
                                                        Request.VolumeImage.DisplayName,
                                                        Request.MountType.ToLocalizedString());
        }
    }
}

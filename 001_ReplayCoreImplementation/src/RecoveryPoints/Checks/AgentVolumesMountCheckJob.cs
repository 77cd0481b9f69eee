/*
 * A child background job that checks volume images by mounting and at once dismounting each one,
 * in request order on a single thread. Each failure is logged and kept with its image, so the
 * remaining images are still tried. After the last image, all failures are thrown together in one
 * RecoveryPointCheckException. The check helper is created at initialization and released in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.RecoveryPoints.Checks
{
    /// <summary>
    /// Mounts each requested volume image read-only on the Core, one at a time, dismounts it again and reports the
    /// images that failed to mount when the job ends.
    /// </summary>
    [SuppressMessage(
        "Microsoft.Design",
         "CA1063:ImplementIDisposableCorrectly",
         Justification = "It is correct")]
    [BackgroundJobStaticInfo(
        BackgroundJobType.AgentVolumesMountCheck,
        JobProgressUnitName = "machines",
        IsCancelable = true)]
    public sealed class AgentVolumesMountCheckJob : ChildBackgroundJob, IAgentVolumesCheckJob
    {
        /// <summary>
        /// Created in InitializeJobInternal, which must run before DoJobInternal; set to null on
        /// disposal so a second Dispose does nothing.
        /// </summary>
        private ICheckJobHelper _helper;

        public AgentVolumesMountCheckJob(AgentVolumesMountCheckJobRequest request)
            : base(request)
        {
        }

        public new AgentVolumesMountCheckJobRequest Request => (AgentVolumesMountCheckJobRequest)base.Request;

        [ExternalDependency]
        public ICheckJobHelperFactory CheckHelperFactory { get; set; }

        protected override Action JobActionInternal => DoJobInternal;

        protected override void InitializeJobInternal()
        {
            _helper = CheckHelperFactory.Create(Id);
            // The first number counts distinct recovery points, not images: three images from two
            // points give 2.
            Summary = SafeFormatter.Format(
                RecoveryPointsLocalization.Culture,
                RecoveryPointsLocalization.CheckingVolumeImagesByMount,
                Request.VolumeImages.Select(x => x.RecoveryPointId).Distinct().Count(),
                _helper.GetVolumeNamesForSummary(Request.VolumeImages, "Mount check"));
            // One unit per image, whether it mounts or not.
            TotalWork = (ulong)Request.VolumeImages.Count;
        }

        /// <summary>
        /// Disposing the helper dismounts whatever is still mounted.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_helper != null)
            {
                _helper.Dispose();
                _helper = null;
            }

            base.Dispose(disposing);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any mount failure is the result of the check")]
        private void DoJobInternal()
        {
            var failures = new Dictionary<IVolumeImage, Exception>();
            foreach (var volumeImage in Request.VolumeImages)
            {
                CancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // A dismount failure after a good mount is caught too and recorded as a
                    // failure of that image.
                    _helper.MountVolumeImage(volumeImage, false);
                    _helper.DismountVolumeImage(volumeImage);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Cancellation is kept out by the catch filter, so it ends the job instead of
                    // being counted as a mount failure.
                    failures[volumeImage] = ex;
                    Logger.ErrorException(ex, "Failed to mount volume image with id {0} during checking", volumeImage.Id);
                }

                Progress++;
            }

            // Throwing only after the loop lets every image be tried; the message names each
            // failed image and the inner exception holds all their errors.
            if (failures.Any())
            {
                throw new RecoveryPointCheckException(
                    SafeFormatter.Format(
                        RecoveryPointsLocalization.Culture,
                        RecoveryPointsLocalization.FailedToMountOneOrMoreVolumeImages,
                        string.Join(", ", failures.Keys.Select(x => x.VolumeDisplayName))),
                    new AggregateException(failures.Values));
            }
        }
    }
}

/*
 * Deletes chosen volume images of a single agent and then re-links the images that followed them.
 * The requested ids are resolved to images, and unknown ids are dropped. The summary is built and
 * the images are deleted under a lock from RecoveryPointsService, with progress reported. Each
 * successor image is then resolved against the agent's current volume images on the same driver
 * volumes.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.Collections;
using Replay.Core.Contracts.RecoveryPoints;
using System.Linq;
using Replay.Common.Contracts;
using Replay.Core.Contracts;
using System.Collections.Generic;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs;

namespace Replay.Core.Implementation.RecoveryPoints.DeleteJobs
{
    [BackgroundJobStaticInfo(BackgroundJobType.DeleteVolumeImages, IsCancelable = true, JobProgressUnitName = "percent")]
    public class DeleteVolumeImagesJob : DeleteRecoveryPointsJobBase
    {
        /// <summary>
        /// This is the most volume names listed in the summary.
        /// </summary>
        const byte MaxDisplayingDeletedVolumesCount = 5;
        private readonly DeleteVolumeImagesJobRequest _deleteVolumeImagesJobRequest;

        public DeleteVolumeImagesJob(DeleteVolumeImagesJobRequest request)
            : base(request)
        {
            _deleteVolumeImagesJobRequest = request;
        }

        /// <summary>
        /// The requested ids are the ones registered as in use, including ids that later resolve to
        /// no image.
        /// </summary>
        public override IEnumerable<string> UsedVolumeImagesIds { get { return _deleteVolumeImagesJobRequest.VolumeImageIds; } }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "There is nothing hard here")]
        protected override void DoDeleteJob()
        {
            // This total of 100 matches the percentage that ProgressCallbackHandlerDelete writes.
            TotalWork = 100;
                    
            var agentRecoveryPointsInfo = AgentsRecoveryPointsProvider.GetAgentRecoveryPointsInfo(Request.AgentIds.SingleOrDefault(), false);
            if (agentRecoveryPointsInfo == null)
            {
                throw new InvalidOperationException(RecoveryPointsLocalization.SpecifiedAgentIdDoesNot);   
            }

            // Ids for which no image is found are dropped silently.
            var volumeImagesForDeleteLocal = _deleteVolumeImagesJobRequest
                .VolumeImageIds
                .Select(x => RecoveryPointsProvider.FindVolumeImage(x))
                .Where(y => y != null).ToArray();

            // Names are sorted and the first five are kept; with seven images the summary lists
            // five names followed by " ...".
            var volumesNames = string.Join(", ", volumeImagesForDeleteLocal
                    .Select(x => x.DisplayName).OrderBy(x=>x).Take(MaxDisplayingDeletedVolumesCount));

            var message = string.Format(
                RecoveryPointsLocalization.Culture,
                RecoveryPointsLocalization.DeletingVolumeImages,
                volumeImagesForDeleteLocal.Count(),
                (volumeImagesForDeleteLocal.Count() > MaxDisplayingDeletedVolumesCount) ? (volumesNames + " ...") : volumesNames,
                agentRecoveryPointsInfo.AgentDisplayName);
            // A summary message given in the request takes the place of the generated one.
            Summary = string.IsNullOrEmpty(_deleteVolumeImagesJobRequest.SummaryMessage) ? message : _deleteVolumeImagesJobRequest.SummaryMessage;
            Phase = RecoveryPointsLocalization.DeletingVolumeImagesPhase;
        
            // This check comes after the summary is set, so a job with nothing to delete still
            // shows its summary before it fails.
            if (!volumeImagesForDeleteLocal.Any())
            {
                throw new ArgumentException(RecoveryPointsLocalization.NothingToDelete);
            }

            using (var volumeImageDeleter = RecoveryPointsService.LockForDelete(volumeImagesForDeleteLocal))
            {
                Count = volumeImageDeleter.Count;
                // Wait blocks until deletion ends; a cancellation arrives as an
                // AggregateException, which the base job action handles.
                volumeImageDeleter.StartDelete(CancellationToken, ProgressCallbackHandlerDelete, false).Wait();
            }

            // Collects the distinct successor images of all deleted images; each one is added only
            // once.
            var volumeImagesForResolves = new List<IVolumeImage>();
            
            foreach (var volumeImage in volumeImagesForDeleteLocal)
            {
                foreach (var item in volumeImage.NextImages)
                {
                    if (!volumeImagesForResolves.Contains(item))
                    {
                        volumeImagesForResolves.Add(item);
                    }
                }
            }

            var driverVolumeIds = volumeImagesForResolves.Select(x => x.DriverVolumeId).ToList();
            var allVolumeImagesForResolve = RecoveryPointsProvider
                .QueryRecoveryPoints(
                        agentRecoveryPointsInfo.AgentId, false, false)
                .Values
                .SelectMany(rp => rp.VolumeImages)
                .Where(x => driverVolumeIds.Contains(x.DriverVolumeId))
                .ToList();

            // The cast in foreach throws InvalidCastException for any successor that is not a
            // VolumeImage.
            foreach (VolumeImage volumeImage in volumeImagesForResolves)
            {
                volumeImage.ResolveRelatives(allVolumeImagesForResolve);
            }
        }
    }
}

/*
 * Replicates one agent's incomplete volume images and requested recovery points to a cloud
 * transfer service as a cancelable child background job. Initialization resolves the agent, opens
 * a transfer channel, loads the images and recovery points, and sums their bytes to send into
 * TotalWork. The job first sends the incomplete images, where any failure aborts it. It then sends
 * each recovery point oldest first, wrapping each in start and finish calls on the service. A
 * failed image is collected, and its driver volume is excluded from later points until a base
 * image for it appears; after all points, any collected failure makes the job throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cloud.Common.Communication.Wcf;
using Cloud.DRaaS.Common.Contracts.RecoveryPoints;
using Cloud.DRaaS.Common.Contracts.Transfer;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Implementation.Utilities;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Replication.Cloud;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.CloudStorage;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Transfer.Cloud;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Replication.Cloud
{
    [BackgroundJobStaticInfo(BackgroundJobType.CloudReplicationTransfer, IsCancelable = true, JobKind = BackgroundJobKind.Normal,
        JobProgressUnitName = "bytes")]
    public class CloudReplicationTransferJob : ChildBackgroundJob, ICloudReplicationTransferJob
    {
        /// <summary>
        /// Ids of volume images that failed across every recovery point; CheckJobSuccess throws if
        /// any were collected once the loop over points ends.
        /// </summary>
        private readonly IList<string> _failedVolumeImages = new List<string>();
        /// <summary>
        /// Driver volume ids whose images failed; later images on these volumes are skipped until a
        /// recovery point contains a base image for that volume.
        /// </summary>
        private readonly HashSet<Guid> _forbiddenVolumeDriverIdsToTransfer = new HashSet<Guid>();

        private IList<IRecoveryPoint> _recoveryPoints;
        private IList<IVolumeImage> _incompleteVolumeImages;
        private ITransferService _transferServiceClient;
        private IAgent _agent;
        /// <summary>
        /// Held as long so ProgressCallback can update it with Interlocked.Add; TransmittedData
        /// exposes it as ulong.
        /// </summary>
        private long _transmittedData;

        public CloudReplicationTransferJob(CloudReplicationTransferJobRequest request) : base(request)
        {
            // Rate and estimated time remaining are set explicitly in ProgressCallback from the
            // sender's reports.
            AutoRateCalculation = false;
        }

        public CloudReplicationTransferJobRequest Request => (CloudReplicationTransferJobRequest)base.Request;

        public ulong TransmittedData => (ulong)_transmittedData;

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public ICloudChannelFactory<ITransferService> TransferServiceChannelFactory { get; set; }

        [ExternalDependency]
        public IStorageServiceClientFactory StorageServiceClientFactory { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IApplicationIdService ApplicationIdService { get; set; }

        [ExternalDependency]
        public IEncryptionKeyService EncryptionKeyService { get; set; }

        protected override Action JobActionInternal => DoJob;

        /// <summary>
        /// Transmitted bytes per elapsed second, e.g. 1,000,000 bytes over 4 s gives 250,000; zero
        /// elapsed time yields 0 instead of dividing by zero.
        /// </summary>
        protected override double FinalRate => RateCalculator.ElapsedTime.TotalSeconds > 0
            ? TransmittedData / RateCalculator.ElapsedTime.TotalSeconds
            : 0;

        public override BackgroundJobInfo SelectInfo()
        {
            var info = base.SelectInfo();
            // Adds the byte counter to the base job info so callers see transmitted data alongside
            // progress.
            info.TransmittedData = TransmittedData;
            return info;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "As design")]
        protected override void InitializeJobInternal()
        {
            // Single throws unless the request carries exactly one agent id; that agent is used
            // for every query and request below.
            _agent = AgentsProvider.AllAgents[Request.AgentIds.Single()];
            // The one channel is kept for the whole job and serves every start and finish call on
            // the transfer service.
            _transferServiceClient = TransferServiceChannelFactory.CreateChannel();

            // Must follow the assignment of _agent, because recovery points are queried by
            // _agent.Id.
            InitializeRecoveryPointsCollections();

            Summary = SafeFormatter.Format(ReplicationLocalization.Culture,
                ReplicationLocalization.CloudReplicationTransferOfAgent, _agent.DisplayName);
        }

        private void DoJob()
        {
            // Incomplete images go first; an exception there ends the job before any recovery
            // point is started.
            TransferIncompleteVolumeImages();
            TransferRecoveryPoints();
        }

        /// <summary>
        /// totalDone is added to Progress, so each call reports a delta; missedDone is added to the
        /// transmitted counter, e.g. (65536, 32768, r) raises Progress by 65536 and TransmittedData
        /// by 32768.
        /// </summary>
        private void ProgressCallback(ulong totalDone, ulong missedDone, double rate)
        {
            Progress += totalDone;
            Rate = rate;
            Interlocked.Add(ref _transmittedData, (long)missedDone);
            // Recorded after Progress is updated so the remaining-time estimate on the next line
            // reflects this report.
            RateCalculator.AddObservationPoint(DateTime.UtcNow, Progress, TotalWork);
            EstimatedTimeRemaining = RateCalculator.TimeRemaining;
        }

        private void InitializeRecoveryPointsCollections()
        {
            // Summed as decimal and cast to ulong once at the end for TotalWork.
            decimal totalWork = 0;
            _incompleteVolumeImages = new List<IVolumeImage>(Request.IncompleteVolumeImageIds.Count);
            foreach (var volumeImageId in Request.IncompleteVolumeImageIds)
            {
                var volumeImage = RecoveryPointsProvider.FindVolumeImage(volumeImageId);
                _incompleteVolumeImages.Add(volumeImage);
                totalWork += CalculateBytesToSend(volumeImage);
            }

            // Only this agent's protected, readable recovery points whose id is in the request are
            // kept; a requested id the query does not return is simply not transferred or counted.
            if (Request.RecoveryPointIds.Any())
            {
                _recoveryPoints = new List<IRecoveryPoint>(Request.RecoveryPointIds.Count);
                foreach (var recoveryPointsPair in RecoveryPointsProvider.QueryRecoveryPoints(_agent.Id, includeUnprotected: false, includeUnreadable:false))
                {
                    if (Request.RecoveryPointIds.Contains(recoveryPointsPair.Key))
                    {
                        _recoveryPoints.Add(recoveryPointsPair.Value);
                        foreach (var volumeImage in recoveryPointsPair.Value.VolumeImages)
                        {
                            totalWork += CalculateBytesToSend(volumeImage);
                        }
                    }
                }
            }
            else
            {
                // An empty list still lets TransferRecoveryPoints run to CheckJobSuccess without
                // sending anything.
                _recoveryPoints = new List<IRecoveryPoint>(0);
            }
            TotalWork = (ulong)totalWork;
        }

        private void TransferIncompleteVolumeImages()
        {
            if (_incompleteVolumeImages.Any())
            {
                Phase = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.CloudReplicationOfRecoveryPoints);
                // Sent oldest first by creation timestamp.
                var volumeImagesSorted = _incompleteVolumeImages.OrderBy(x => x.UtcCreatedTimestamp);
                try
                {
                    // ignoreErrors is false, so the first failing image rethrows and the out list
                    // is discarded; the catch below also turns cancellation into this failure.
                    TransferVolumeImages(volumeImagesSorted, out _, false);
                }
                catch (Exception ex)
                {
                    Logger.ErrorException(ex, "Cloud replication transfer of incomplete volume images has failed");
                    var message = SafeFormatter.Format(ReplicationLocalization.Culture,
                        ReplicationLocalization.CloudReplicationTransferOfAgentFailed, _agent.DisplayName);
                    // The original exception is logged above and replaced by a localized message
                    // naming the agent.
                    throw new InvalidOperationException(message);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2219:DoNotRaiseExceptionsInExceptionClauses", Justification = "We dont't hide any exceptions")]
        private void TransferRecoveryPoints()
        {
            // Points are sent oldest first.
            var recoveryPointsSorted = _recoveryPoints.OrderBy(x => x.UtcCreateTimestamp);

            Phase = SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.CloudReplicationOfRecoveryPoints);
            foreach (var recoveryPoint in recoveryPointsSorted)
            {
                // ToArray snapshots the lazy query before SetForbiddenForTransferVolumeImages
                // changes the set it filters on.
                var volumeImagesToTransfer = GetVolumeImagesToTransfer(recoveryPoint).ToArray();

                if (volumeImagesToTransfer.Any())
                {
                    // The start request describes every image of the point, including any skipped
                    // here because its volume is excluded.
                    StartRecoveryPointTransfer(recoveryPoint);
                    try
                    {
                        Logger.Debug("Sending volume images of recovery point '{0}' started", recoveryPoint.Id);
                        // With the default ignoreErrors of true, image failures are collected
                        // instead of thrown; cancellation still propagates.
                        TransferVolumeImages(volumeImagesToTransfer, out var failedVolumeImages);
                        SetForbiddenForTransferVolumeImages(failedVolumeImages);

                        //collect all volume images failed to transfer and throw a job exception finally
                        StoreFailedVolumeImages(failedVolumeImages);
                    }
                    finally
                    {
                        // Runs on success, failure and cancellation, so every started point is
                        // also finished on the service.
                        FinishRecoveryPointTransfer(_agent.Id, recoveryPoint.Id);
                    }

                }
                else
                {
                    // Reached when a point has no images left after exclusion, which fails the
                    // whole job.
                    Logger.Error("Replication transfer has failed. Allowed to transfer volume images were not found");
                    var message = SafeFormatter.Format(ReplicationLocalization.Culture,
                        ReplicationLocalization.CloudReplicationTransferOfAgentFailed, _agent.DisplayName);
                    throw new InvalidOperationException(message);
                }

            }

            // Reached only after every point was processed; per-image failures are reported here,
            // after all points.
            CheckJobSuccess();


        }

        private void CheckJobSuccess()
        {
            if (_failedVolumeImages.Any())
            {
                string failedVolumeImages = string.Join(", ", _failedVolumeImages);
                Logger.Error("Transferring volume images '{0}' failed.", failedVolumeImages);
                var message = SafeFormatter.Format(ReplicationLocalization.Culture,
                    ReplicationLocalization.SomeVolumeImagesTranferFailed);
                throw new InvalidOperationException(message);
            }
        }

        private void StartRecoveryPointTransfer(IRecoveryPoint recoveryPoint)
        {
            // The key id and metadata come from the first image only and apply to the whole point;
            // First throws if the point has no images.
            var volumeImages = recoveryPoint.VolumeImages.ToArray();

            var volumeImageCollection = GetVolumeImageInfoCollection(volumeImages);
            var encryptionKeyId = volumeImages.First().EncryptionKeyId;
            var metadata = volumeImages.First().Metadata;
            // A null or empty key id means the point is unencrypted, and the request then carries
            // no exported key.
            var isEncrypted = !string.IsNullOrEmpty(encryptionKeyId);

            StartReplicationTransferRequest request;
            if (isEncrypted)
            {
                var encryptionKey = EncryptionKeyService.ExportKey(encryptionKeyId);
                request = new StartReplicationTransferRequest(ApplicationIdService.CoreId, _agent.Id, _agent.Repository.Id, metadata, volumeImageCollection,
                    _agent.DisplayName, recoveryPoint.Id, recoveryPoint.UtcCreateTimestamp, Request.VolumeImageChainUpdates, encryptionKey);
            }
            else
            {
                request = new StartReplicationTransferRequest(ApplicationIdService.CoreId, _agent.Id, _agent.Repository.Id, metadata, volumeImageCollection,
                    _agent.DisplayName, recoveryPoint.Id, recoveryPoint.UtcCreateTimestamp, Request.VolumeImageChainUpdates, null);
            }
            
            try
            {
                // The request is serialized to a stream that is disposed once the streamed call
                // returns.
                using (var requestStream1 = CloudTransferHelper.SerializeTransferRequest(request))
                {
                    _transferServiceClient.StartTransferStreamed(requestStream1);
                }
                

                Logger.Debug("Replication of recovery point '{0}' started", recoveryPoint.Id);
            }
            catch (Exception ex)
            {
                Logger.DebugException(ex, "Starting transfer of recovery point '{0}' failed", recoveryPoint.Id);
                // Rethrows with the original stack after logging.
                throw;
            }
        }

        private void FinishRecoveryPointTransfer(Guid agentId, string recoveryPointId)
        {
            try
            {
                _transferServiceClient.FinishTransfer(new FinishReplicationTransferRequest(ApplicationIdService.CoreId, agentId, recoveryPointId));
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex, "Finishing replication transfer of recovery point '{0}' failed", recoveryPointId);

                // During cancellation a finish failure is only logged; since this runs from a
                // finally block, throwing would replace the pending cancellation exception.
                if (!CancellationToken.IsCancellationRequested)
                {
                    var message = SafeFormatter.Format(ReplicationLocalization.Culture,
                        ReplicationLocalization.CloudReplicationTransferOfAgentFailed, _agent.DisplayName);
                    
                    throw new InvalidOperationException(message);
                }
            }
        }
        
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#",
            Justification = "It's ok")]
        private void TransferVolumeImages(IEnumerable<IVolumeImage> volumeImages, out IList<IVolumeImage> failedVolumeImages, bool ignoreErrors = true)
        {
            failedVolumeImages = new List<IVolumeImage>();

            foreach (var volumeImage in volumeImages)
            {
                try
                {
                    var volumeInfo = StartVolumeImageTransfer(volumeImage);
                    TransferVolumeImage(volumeImage, volumeInfo);
                    FinishVolumeImageTransfer(volumeImage);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is never counted as an image failure and always stops the loop.
                    throw;
                }
                catch (Exception)
                {
                    Logger.Error("Sending volume image with id: '{0}' has failed", volumeImage.Id);
                    failedVolumeImages.Add(volumeImage);

                    if (!ignoreErrors)
                        throw;
                }
            }
        }

        private VolumeTransferInfo StartVolumeImageTransfer(IVolumeImage volumeImage)
        {
            try
            {
                // The returned transfer info tells the sender where to upload the image.
                var volumeInfo = _transferServiceClient.StartVolumeImageTransfer(ApplicationIdService.CoreId, volumeImage.Id);
                return volumeInfo;
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex, "Starting volume image transfer with id: '{0}' has failed", volumeImage.Id);
                throw;
            }
        }

        private void TransferVolumeImage(IVolumeImage volumeImage, VolumeTransferInfo volumeInfo)
        {
            try
            {
                // The sender is disposed after Send; progress reports flow into ProgressCallback
                // and the job's token allows cancellation.
                using (var volumeImageSender = new CloudVolumeImageSender(volumeImage, volumeInfo, StorageServiceClientFactory))
                {
                    volumeImageSender.Send(ProgressCallback, CancellationToken);
                }
            }
            catch (Exception ex)
            {
                if (ex is AggregateException aggregateEx)
                {
                    // Unwraps nested aggregates so a cancellation inside the sender surfaces as
                    // OperationCanceledException, which TransferVolumeImages rethrows instead of
                    // counting as a failure.
                    var innerEx = aggregateEx.Flatten().InnerException;
                    if (innerEx is OperationCanceledException)
                        throw innerEx;
                }

                Logger.ErrorException(ex, "Sending of volume image with id: '{0}' has failed", volumeImage.Id);
                throw;
            }
        }

        private void FinishVolumeImageTransfer(IVolumeImage volumeImage)
        {
            try
            {
                _transferServiceClient.FinishVolumeImageTransfer(ApplicationIdService.CoreId, volumeImage.Id);                
            }
            catch (Exception ex)
            {
                Logger.ErrorException(ex, "Volume image transfer finishing has failed (recovery point id: '{0}'; volume image id: '{1}')", volumeImage.RecoveryPointId, volumeImage.Id);
                throw;
            }
        }

        private IEnumerable<IVolumeImage> GetVolumeImagesToTransfer(IRecoveryPoint recoveryPoint)
        {
            // Base images in this point lift the exclusion of their driver volume. For example,
            // volume A fails in point 1, an incremental image of A in point 2 is skipped, and a
            // base image of A in point 3 clears A so it is sent.
            var forbiddenDriverVolumeIds = recoveryPoint.VolumeImages
                .Where(vi => vi.IsBaseImage)
                .Select(x => x.DriverVolumeId)
                .Intersect(_forbiddenVolumeDriverIdsToTransfer);

            foreach (var forbiddenDriverVolumeId in forbiddenDriverVolumeIds)
            {
                _forbiddenVolumeDriverIdsToTransfer.Remove(forbiddenDriverVolumeId);
            }

            // Lazy filter over the exclusion set; the caller materializes it before the set
            // changes.
            var result = recoveryPoint.VolumeImages.Where(vi => !_forbiddenVolumeDriverIdsToTransfer.Contains(vi.DriverVolumeId));

            return result;
        }

        private void SetForbiddenForTransferVolumeImages(IEnumerable<IVolumeImage> failedVolumeImages)
        {
            var failedDriverVolumeIds = failedVolumeImages.Select(vi => vi.DriverVolumeId);

            // Except leaves out ids already in the set, so only new driver volume ids are added.
            _forbiddenVolumeDriverIdsToTransfer.AddRange(failedDriverVolumeIds.Except(_forbiddenVolumeDriverIdsToTransfer));
        }

        private void StoreFailedVolumeImages(IEnumerable<IVolumeImage> failedVolumeImages)
        {
            var ids = failedVolumeImages.Select(x => x.Id);
            // Ids are appended per point and reported together by CheckJobSuccess.
            _failedVolumeImages.AddRange(ids);
        }

        

        /// <summary>
        /// Converts each local image into the cloud contract's volume info and wraps them in one
        /// collection for the start request.
        /// </summary>
        private static global::Cloud.DRaaS.Common.Contracts.RecoveryPoints.VolumeImageInfoCollection GetVolumeImageInfoCollection(IEnumerable<IVolumeImage> volumeImages)
        {
            var drVolumeImages =
                volumeImages.Select(ToDRaaSVolumeInfo).ToList();
            var volumeImageCollection = new global::Cloud.DRaaS.Common.Contracts.RecoveryPoints.VolumeImageInfoCollection(drVolumeImages);
            return volumeImageCollection;
        }
        private static global::Cloud.DRaaS.Common.Contracts.RecoveryPoints.VolumeImageInfo ToDRaaSVolumeInfo(IVolumeImage volumeImage)
        {

            var result = new global::Cloud.DRaaS.Common.Contracts.RecoveryPoints.VolumeImageInfo
            {
                DisplayName = volumeImage.VolumeDisplayName,
                DriverVolumeId = volumeImage.DriverVolumeId,
                EpochNumber = volumeImage.EpochNumber,
                GuidName = volumeImage.VolumeName.GuidName,
                IsClean = volumeImage.VolumeMetadata.IsClean ?? true,
                PreviousEpochNumber = volumeImage.PreviousEpochNumber,
                PreviousVolumeImageId = volumeImage.PreviousImage != null ? volumeImage.PreviousImage.Id : string.Empty,
                Size = volumeImage.Size,
                RawCapacity = volumeImage.VolumeMetadata.RawCapacity,
                VolumeImageId = volumeImage.Id,
                VolumeImageStatus = volumeImage.Status
            };

            // The cast throws if the image does not implement IVolumeImageInternal; it gives
            // access to the custom metadata and header.
            var volumeImageInternal = (IVolumeImageInternal)volumeImage;
            var customMetadata = volumeImageInternal.ReadCustomMetadataCollection();
            // The image header is added to the custom metadata when absent, and the collection is
            // then binary-serialized into the info.
            if (!customMetadata.ContainsKey(CustomMetadataKeys.Header))
            {
                var header = volumeImageInternal.ReadHeader();
                customMetadata.Add(CustomMetadataKeys.Header, header);
            }
            result.CustomMetadata = BinarySerializer.Serialize(customMetadata);

            return result;

        }

        /// <summary>
        /// Counts the bytes to send from the image's allocated blocks, expressed in 32768-byte
        /// units; e.g. 3 set bits after translation give 98,304 bytes. These sums form TotalWork,
        /// against which ProgressCallback reports progress.
        /// </summary>
        private static ulong CalculateBytesToSend(IVolumeImage volumeImage)
        {
            // The image is mounted read-only and released as soon as the allocated blocks are
            // counted.
            using (var bitmapLayer = volumeImage.MountReadOnlyRaw())
            {
                var allocatedBlocks = bitmapLayer.GetAllocatedBlocks();
                IBitmap allocatedPickedBlocks = allocatedBlocks.TranslateUnits(8192ul, 32768ul);
                var bytesToSend = allocatedPickedBlocks.CountSetBits() * 32768ul;
                return bytesToSend;
            }
        }
    }
}

/*
 * Replicates a set of volume images to a remote slave core, one at a time from oldest to newest,
 * on a background task. Before sending, it asks the remote side how much data is still missing, to
 * fix a total for progress reports. For each image it opens a replication session, sends the data
 * through a sender from the sender factory and drives the remote commit until it completes. It
 * then records the latest replicated recovery point. Progress from the senders is summed into
 * running totals, and exported encryption keys are cached per key id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.Repositories.FileAbstraction;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.VolumeImage;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Replication.VolumeImage
{
    public class VolumeImagesReplicator : IVolumeImagesReplicator
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IVolumeImageSenderFactory _volumeImageSenderFactory;
        private readonly VolumeImageReplicatorRequest _request;
        /// <summary>
        /// Maps an encryption key id to its exported key, so images that share a key export it only
        /// once.
        /// </summary>
        private readonly Dictionary<string, ExportedKey> _exportedKeysCache;

        public VolumeImagesReplicator(IEncryptionKeyService encryptionKeyService, IVolumeImageSenderFactory volumeImageSenderFactory, VolumeImageReplicatorRequest request)
        {
            _encryptionKeyService = encryptionKeyService;
            _volumeImageSenderFactory = volumeImageSenderFactory;
            _request = request;
            _exportedKeysCache = new Dictionary<string, ExportedKey>();
        }

        #region IVolumeImageReplicator Members

        /// <summary>
        /// Raised around the remote commit of each image. The finished event is raised even when
        /// committing throws or is cancelled.
        /// </summary>
        public event EventHandler CommittingVolumeImageStarted;
        public event EventHandler CommittingVolumeImageFinished;

        public Task StartTransferring(CancellationToken cancellationToken, Action<ulong, ulong, ulong, double> progressCallback)
        {
            // The token is also passed to StartNew, so a token already cancelled before the task
            // starts leaves the task cancelled without running the transfer.
            return Task.Factory.StartNew(() => TransferVolumeImages(cancellationToken, progressCallback), cancellationToken);
        }

        #endregion

        private void TransferVolumeImages(CancellationToken cancellationToken, Action<ulong, ulong, ulong, double> progressCallback)
        {
            // Oldest first by creation time; the ordering is deferred and runs when the foreach
            // below enumerates it.
            var goodVolumeImages = _request.VolumeImages.OrderBy(vi => vi.UtcCreatedTimestamp);
            // Computed once before any transfer, so the same total is reported with every progress
            // update.
            ulong totalBytesToTransfer = CalculateBytesToTransfer(cancellationToken);
            long totalBytesProceed = 0;
            long totalMissedBytesProceed = 0;

            // Senders report per-call increments, and this wrapper adds them to the shared totals
            // before forwarding cumulative values. For example, updates of 4096 and 8192 bytes
            // reach the caller as 4096 and then 12288. Interlocked.Add keeps the sums correct if
            // reports arrive from several threads.
            Action<ulong, ulong, double> intermediateProgressCallback = 
                (bytesProceed, missedBytesProceed, rate) =>
                {
                    if (progressCallback != null)
                    {
                        var totalProceed = (ulong)Interlocked.Add(ref totalBytesProceed, (long)bytesProceed);
                        var totalMissedProceed = (ulong)Interlocked.Add(ref totalMissedBytesProceed, (long)missedBytesProceed);
                        progressCallback(totalProceed, totalMissedProceed, totalBytesToTransfer, rate);
                    }
                };

            // Images are sent one at a time; an exception from any image stops the ones after it.
            foreach (IVolumeImage volumeImage in goodVolumeImages)
                TransferVolumeImage(cancellationToken, volumeImage, intermediateProgressCallback);
        }

        private ulong CalculateBytesToTransfer(CancellationToken cancellationToken)
        {
            ulong total = 0;
            // Only the first image's agent and repository type decide, for all images, whether the
            // direct O3E count is used. First throws if VolumeImages is empty.
            var client = _request.RemoteReplicatedSlaveAgent.RemoteSlaveCore.GetCoreReplicationClient();
            var remoteAgentInfo = client.GetAgentInfo(_request.VolumeImages.First().AgentId);

            bool directO3EReplication = remoteAgentInfo.RepositoryType == RepositoryType.O3E &&
                                        _request.VolumeImages.First().RepositoryInfo.RepositoryType == RepositoryType.O3E;
            foreach (IVolumeImage volumeImage in _request.VolumeImages)
            {
                if (directO3EReplication)
                    total += CalculateBytesToTransferO3EDirect(volumeImage);
                else
                    total += CalculateBytesToTransfer(volumeImage, cancellationToken);
            }

            return total;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This should not throw")]
        private ulong CalculateBytesToTransfer(IVolumeImage volumeImage, CancellationToken cancellationToken)
        {
            try
            {
                var transferredBlocks = _request.RemoteReplicatedSlaveAgent.GetTransferredBlocksForParticularVolumeImage(
                                                                                                 volumeImage.AgentId,
                                                                                                 volumeImage.DriverVolumeId,
                                                                                                 volumeImage.EpochNumber,
                                                                                                 cancellationToken);
                // Blocks already on the remote side count as 8192 bytes each. For example, a
                // 1,048,576-byte image with 64 transferred blocks leaves 1,048,576 - 524,288 =
                // 524,288 bytes.
                return volumeImage.Size - transferredBlocks.CountSetBits()*8192ul;
            }
            catch (Exception exception)
            {
                // If the remote query fails, the whole image size is counted, so the total is
                // still produced.
                _logger.WarnException(exception, "Failed to get previously transferred blocks. Will send entire volume image");
                return volumeImage.Size;
            }
        }

        private void TransferVolumeImage(CancellationToken cancellationToken, IVolumeImage volumeImage, Action<ulong, ulong, double> progressCallback)
		{
            _logger.Debug("Starting to transfer volume image '{0}'; {1} data to send", volumeImage.DisplayName, ByteCount.Format(volumeImage.Size));
            var client = _request.RemoteReplicatedSlaveAgent.RemoteSlaveCore.GetCoreReplicationClient();
            var remoteAgentInfo = client.GetAgentInfo(volumeImage.AgentId);

            // For each image, direct O3E replication requires both this image's repository and the
            // remote agent's repository to be O3E.
            bool directO3EReplication = remoteAgentInfo.RepositoryType == RepositoryType.O3E &&
                                        volumeImage.RepositoryInfo.RepositoryType == RepositoryType.O3E;

            Guid sessionId = StartReplicationSession(client, volumeImage, directO3EReplication);
            // An empty id means StartReplicationSession found no volume metadata and has already
            // logged it. The image is skipped without failing the whole transfer.
            if (sessionId == Guid.Empty)
                return;
            

			try
			{
				var senderRequest = new VolumeImageSenderRequest
									{
										JobId = _request.JobId,
										MaxTransferSpeed = _request.MaxTransferSpeed,
										NumberParallelPipelines = _request.NumberParallelPipelines,
										RemoteReplicatedSlaveAgent = _request.RemoteReplicatedSlaveAgent,
										CoreReplicationClient = client,
										SessionId = sessionId,
										VolumeImage = volumeImage,
                                        RemoteRepositoryType = remoteAgentInfo.RepositoryType,
										CancellationToken = cancellationToken
									};

				var volumeImageSender = _volumeImageSenderFactory.Create(senderRequest); 
				// The commit below begins only after SendIt returns.
				volumeImageSender.SendIt(cancellationToken, progressCallback);

			    if (CommittingVolumeImageStarted != null) 
                    CommittingVolumeImageStarted(this, new EventArgs());
			    try
			    {
			        // Asks the remote side to end the session successfully, then polls the commit
			        // until it reports done. Cancellation is checked between polls, so a cancelled
			        // job leaves the loop with OperationCanceledException.
			        _request.RemoteReplicatedSlaveAgent.StartEndingVolumeImageReplicationSession(client, senderRequest.JobId, sessionId, true);
			        while (!_request.RemoteReplicatedSlaveAgent.PokeVolumeImageCommittingProcess(senderRequest.JobId, sessionId))
			            cancellationToken.ThrowIfCancellationRequested();
			    }
			    finally
			    {
			        if (CommittingVolumeImageFinished != null) 
                        CommittingVolumeImageFinished(this, new EventArgs());
			    }
			    
			    // In OnlyReplicateUnreplicated mode the latest replicated recovery point is left
			    // unchanged.
			    if (!_request.ReplicationMode.HasFlag(ReplicationMode.OnlyReplicateUnreplicated))
                    _request.RemoteReplicatedSlaveAgent.SetLatestReplicatedRecoveryPoint(volumeImage.UtcCreatedTimestamp);
			}
            catch (Exception exception)
			{
                // Any failure, including cancellation, ends the remote session with success set to
                // false before the exception propagates.
                _logger.ErrorException(exception, "Sender failed to send volume image '{0}'; ending volume image replication session", volumeImage.DisplayName);

                try
                {
                    _request.RemoteReplicatedSlaveAgent.EndVolumeImageReplicationSession(client, _request.JobId, sessionId, false);
                }
                catch (WCFClientBase.InvalidResponseException)
                {
                    // If ending the session gets an invalid response, the original error is
                    // replaced by a localized closed-connection message. Otherwise the original
                    // exception is rethrown below.
                    throw new InvalidOperationException(SafeFormatter.Format(ReplicationLocalization.Culture, ReplicationLocalization.TheConncetionWasUnexpectedlyClosed));
                }
                throw;
			}
        }

        private Guid StartReplicationSession(ICoreReplicationClient coreReplicationClient, IVolumeImage volumeImage, bool directO3EReplication)
        {
            var volumeImageInternal = volumeImage as IVolumeImageInternal;

            // Only these four metadata entries are read; each is fetched by key into the matching
            // session request field below.
            CustomMetadataDictionary customMetadataCollection = volumeImageInternal.ReadCustomMetadataCollection(new[]
			              		{
			              			"disks",
			              			"shadowCopyFiles",
			              			"EsxVolumeSnapshotMetadata",
                                    "HyperVVolumeSnapshotMetadata"
			              		});

            var header = volumeImage.Header;
			// Finds the volume whose name matches the header name. SingleOrDefault throws if more
			// than one volume matches.
			var volume = header.Metadata.Volumes.SingleOrDefault(v => v.Name == header.Name);

			if (volume == null)
			{
                _logger.Error("Unable to locate volume metadata for volume image '{0}'; skipping", volumeImage.DisplayName);
				return Guid.Empty;
			}

			// The direct O3E subtype is created here so that the cast in the call at the end
			// holds.
			StartVolumeImageReplicationSessionRequest sessionRequest;
            if (directO3EReplication)
                sessionRequest = new StartO3EDirectVolumeImageReplicationSessionRequest();
            else
                sessionRequest = new StartVolumeImageReplicationSessionRequest();

			sessionRequest.AgentId = _request.RemoteReplicatedSlaveAgent.Id;
			sessionRequest.Header = header;
			sessionRequest.VolumePhysicalDisks = customMetadataCollection.GetValue<Agent.Contracts.Transfer.VolumePhysicalDisksCollection>("disks");
			sessionRequest.EsxVolumeSnapshotMetadata = customMetadataCollection.GetValue<Core.Contracts.VSphere.DiskVolumes.EsxVolumeSnapshotMetadata>("EsxVolumeSnapshotMetadata");
            sessionRequest.HyperVVolumeSnapshotMetadata = customMetadataCollection.GetValue<Core.Contracts.HyperV.HyperVVolumeSnapshotMetadata>("HyperVVolumeSnapshotMetadata");
			sessionRequest.ShadowCopyFiles = customMetadataCollection.GetValue<Common.Contracts.Transfer.ShadowCopyFilesCollection>("shadowCopyFiles");
			sessionRequest.ImageSize = volumeImage.Size;
			// Capacity comes from the volume snapshot when the image exposes the internal
			// interface, otherwise from the volume metadata's raw capacity.
			sessionRequest.TotalCapacity = volumeImageInternal != null ? volumeImageInternal.VolumeSnapshot.Capacity : volume.RawCapacity;
			sessionRequest.IsCompressed = volumeImage.IsCompressed;
			sessionRequest.IsDeduplicated = volumeImage.IsDeduplicated;
			sessionRequest.SessionTimeout = _request.SessionTimeout;
			sessionRequest.JobId = _request.JobId;
            if (volumeImage.EncryptionKeyId != null)
            {
                // Only images with a key id get a key; it is exported once per key id and attached
                // to the session request.
                var exportedKey = GetExportedEncryptionKey(volumeImage);
                sessionRequest.EncryptionKey = exportedKey;
            }

            if (directO3EReplication)
                return _request.RemoteReplicatedSlaveAgent.StartNewO3EDirectVolumeImageReplicationSession(coreReplicationClient, (StartO3EDirectVolumeImageReplicationSessionRequest)sessionRequest);
            return _request.RemoteReplicatedSlaveAgent.StartNewVolumeImageReplicationSession(coreReplicationClient, sessionRequest);
        }

        private ExportedKey GetExportedEncryptionKey(IVolumeImage volumeImage)
        {
            if (!_exportedKeysCache.ContainsKey(volumeImage.EncryptionKeyId))
            {
                ExportedKey exportedKey = _encryptionKeyService.ExportKey(volumeImage.EncryptionKeyId);
                // The exported key is renamed with a localized pattern that combines its name with
                // this machine's name, and the renamed key is what gets cached.
                exportedKey.Name = String.Format(CultureInfo.InvariantCulture, ReplicationLocalization.ReplicatedKeyNamePattern,
                                                 exportedKey.Name, Environment.MachineName);
                _exportedKeysCache.Add(volumeImage.EncryptionKeyId, exportedKey);
            }
            return _exportedKeysCache[volumeImage.EncryptionKeyId];
        }

        private static ulong CalculateBytesToTransferO3EDirect(IVolumeImage volumeImage)
        {
            var volumeImageInternal = volumeImage as IVolumeImageInternal;
            var volumeSnapshot = volumeImageInternal.VolumeSnapshot as Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom.O3EBasedVolumeSnapshot;
            var o3eVolumeSnapshot = volumeSnapshot.O3ESnapshot;
            // Encrypted O3E snapshots use the O3E block size, others 8192 bytes. For example, 100
            // set bits in an unencrypted snapshot's bitmap give 819,200 bytes.
            uint blockSize = o3eVolumeSnapshot.Specification.IsEncrypted ? Replay.Common.O3E.Contracts.O3EConstants.BlockSize : 8192u;
            UInt64 count = o3eVolumeSnapshot.GetIndividualBitmap().CountSetBits() * blockSize;
            return count;
        }
    }
}

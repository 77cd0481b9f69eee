/*
 * Builds a volume snapshot from blocks the agent sends straight into cloud storage.
 * PerformCloudTransfer has to run first: it records the transfer info and, when there is a
 * transfer agent client, polls that client once a second, reporting progress as increments, until
 * the transfer completes or is cancelled. Commit then tells the transfer service the image is
 * finished, at most once, and looks up the image by its id; Flush does only the lookup. Custom
 * metadata lives only in a locked in-memory dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cloud.Common.Communication.Wcf;
using Cloud.DRaaS.Common.Contracts.Transfer;
using Replay.Common.Contracts;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.CloudStorage
{
    /// <summary>
    /// Builds a volume snapshot whose blocks the agent sends straight into cloud storage: the builder follows the agent's
    /// progress, finishes the volume image transfer with the cloud transfer service and hands back the snapshot of the
    /// cloud volume image that the recovery points know under the transferred id.
    /// </summary>
    public sealed class CloudVolumeSnapshotBuilder : IImplementationDependentCloudVolumeSnapshotBuilder
    {
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// The wait runs on the cancellation token's handle, so a cancellation cuts the pause
        /// short.
        /// </summary>
        private static readonly TimeSpan ProgressPollInterval = TimeSpan.FromSeconds(1);

        private readonly CloudVolumeImageBuilderParameters _parameters;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly IEncryptionKeyService _encryptionKeyService; // the keys of the agent's encrypted cloud images
        private readonly ICloudChannelFactory<ITransferService> _transferServiceFactory;
        private readonly Guid _coreId;
        /// <summary>
        /// Both metadata methods lock on this dictionary, so it can be used from several threads.
        /// </summary>
        private readonly Dictionary<string, object> _customMetadata = new Dictionary<string, object>();
        private CloudVolumeImageTransferInfo _transferInfo;
        /// <summary>
        /// Set only after the service call returns, so later Commits skip the call; if the call
        /// throws the flag stays false and the next Commit tries again.
        /// </summary>
        private bool _transferFinished;

        public CloudVolumeSnapshotBuilder(CloudVolumeImageBuilderParameters parameters, IRecoveryPointsProvider recoveryPointsProvider,
            IEncryptionKeyService encryptionKeyService, ICloudChannelFactory<ITransferService> transferServiceFactory, Guid coreId)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            _parameters = parameters;
            _recoveryPointsProvider = recoveryPointsProvider;
            _encryptionKeyService = encryptionKeyService;
            _transferServiceFactory = transferServiceFactory;
            _coreId = coreId;
        }

        public void PerformCloudTransfer(CloudVolumeImageTransferInfo transferInfo, ProgressCallback progress)
        {
            if (transferInfo == null)
            {
                throw new ArgumentNullException(nameof(transferInfo));
            }

            // Stored before the agent client check, so Commit can finish the transfer even when
            // there is no agent to poll.
            _transferInfo = transferInfo;
            Logger.Debug("Cloud transfer of volume image '{0}' into snapshot '{1}' (parent '{2}') started", transferInfo.VolumeImageId,
                transferInfo.SnapshotFileName, transferInfo.ParentSnapshotFileName);

            var agentClient = _parameters.TransferAgentClient;
            if (agentClient == null)
            {
                // With no agent client, nothing is polled and the method returns with only the
                // transfer info recorded.
                return;
            }

            // Bytes already passed to the callback, so the callback gets increments: totals of 10
            // MB then 25 MB produce calls of 10 MB and then 15 MB.
            ulong reported = 0;
            while (true)
            {
                _parameters.CancellationToken.ThrowIfCancellationRequested();

                var transferProgress = agentClient.GetDataTransferProgress(_parameters.TransferSessionId);
                if (transferProgress != null)
                {
                    // Only growth is reported; a null progress reply skips both the report and the
                    // completion test, and polling goes on.
                    if (progress != null && transferProgress.TransferredBytes > reported)
                    {
                        progress(transferProgress.TransferredBytes - reported, transferProgress.TotalBytes);
                        reported = transferProgress.TransferredBytes;
                    }

                    if (transferProgress.IsCompleted)
                    {
                        break;
                    }
                }

                // WaitOne returns early on cancellation, and the check at the top of the next pass
                // then throws OperationCanceledException.
                _parameters.CancellationToken.WaitHandle.WaitOne(ProgressPollInterval);
            }
        }

        public T ReadCustomMetadata<T>(string name)
        {
            lock (_customMetadata)
            {
                object value;
                // A missing name yields default(T); a value stored under another type makes the
                // cast throw InvalidCastException.
                return _customMetadata.TryGetValue(name, out value) ? (T)value : default(T);
            }
        }

        public void WriteCustomMetadata<T>(string name, T value)
        {
            lock (_customMetadata)
            {
                _customMetadata[name] = value;
            }
        }

        public IImplementationDependentVolumeSnapshot Commit(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The transfer is finished before the lookup, so the returned snapshot belongs to a
            // completed image.
            FinishTransfer();
            return GetTransferredSnapshot();
        }

        public IImplementationDependentVolumeSnapshot Flush(CancellationToken cancellationToken)
        {
            // The blocks are already in cloud storage; what was sent so far is the snapshot's current state.
            cancellationToken.ThrowIfCancellationRequested();
            return GetTransferredSnapshot();
        }

        public void Dispose()
        {
        }

        private void FinishTransfer()
        {
            if (_transferInfo == null)
            {
                throw new InvalidOperationException("The cloud transfer of the volume image was not performed.");
            }

            if (!_transferFinished)
            {
                // A new channel is created for each call.
                _transferServiceFactory.CreateChannel().FinishVolumeImageTransfer(_coreId, _transferInfo.VolumeImageId);
                _transferFinished = true;
            }
        }

        private IImplementationDependentVolumeSnapshot GetTransferredSnapshot()
        {
            // A missing transfer info, an image that is not found and an image that is not an
            // IVolumeImageInternal all end in the same exception below.
            var volumeImage = _transferInfo == null ? null : _recoveryPointsProvider.FindCloudVolumeImage(_transferInfo.VolumeImageId) as IVolumeImageInternal;
            if (volumeImage == null)
            {
                throw new InvalidOperationException("Failed to find cloud volume image");
            }

            return volumeImage.VolumeSnapshot;
        }
    }
}

using System;
using System.Threading;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Implementation.Internal;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Logging;

namespace Replay.Core.Implementation.O3E.Phantom
{
    /// <summary>
    /// Builder of a snapshot that the agent writes into the storage server directly: the blocks it writes are the
    /// bitmap of the builder parameters, and the transfer is followed through the agent's progress until it is done.
    /// </summary>
    internal class O3EVolumeSnapshotBuilderDirectToTarget : O3EVolumeSnapshotBuilder, IO3EVolumeSnapshotBuilderDirectToTarget
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private static readonly TimeSpan _progressPollingInterval = TimeSpan.FromSeconds(1);

        private readonly VolumeImageBuilderParametersDirectToTarget _parameters;

        public O3EVolumeSnapshotBuilderDirectToTarget(IO3EVolumeSnapshotRegistryInternal volumeSnapshotRegistry, O3EVolumeSnapshotRelationsInfo relationsInfo, IO3EDeviceInternal device, ulong totalCapacityInBytes, VolumeImageBuilderParametersDirectToTarget parameters, O3ERecordProcessingPipelineParameters pipelineParameters, O3EVersionInfo versionInfo)
            : base(volumeSnapshotRegistry, relationsInfo, device, totalCapacityInBytes, pipelineParameters, versionInfo)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters");

            _parameters = parameters;
            if (parameters.Bitmap != null)
            {
                SetBitmap(parameters.Bitmap);
            }
        }

        /// <summary>
        /// Follows the agent's transfer of the volume into the storage server until the agent reports it complete,
        /// reporting the bytes moved; a cancelled transfer ends with the Cancelling stage and OperationCanceledException.
        /// </summary>
        public void PerformDirectToTargetTransfer(ProgressCallbackWithStage progress)
        {
            if (_parameters.TransferAgentClient == null)
                throw new InvalidOperationException("No agent client is given for the direct-to-target transfer");

            Report(progress, 0, 0, O3EDirectToTargetTransferStage.PreparingAgentData);
            ulong reported = 0;
            while (true)
            {
                if (_parameters.CancellationToken.IsCancellationRequested)
                {
                    Report(progress, 0, 0, O3EDirectToTargetTransferStage.Cancelling);
                    _parameters.CancellationToken.ThrowIfCancellationRequested();
                }

                TransferProgressInfo info = _parameters.TransferAgentClient.GetDataTransferProgress(_parameters.TransferSessionId);
                if (info != null)
                {
                    // The callback takes the bytes moved since the last report.
                    ulong transferred = info.TransferredBytes;
                    if (transferred > reported)
                    {
                        Report(progress, transferred - reported, info.TotalBytes, O3EDirectToTargetTransferStage.TransferringData);
                        reported = transferred;
                    }
                    if (info.IsCompleted)
                    {
                        break;
                    }
                }
                _parameters.CancellationToken.WaitHandle.WaitOne(_progressPollingInterval);
            }
            _logger.Debug("Direct-to-target transfer of volume '{0}' has completed: {1} bytes", _parameters.VolumeName, reported);
            Report(progress, 0, reported, O3EDirectToTargetTransferStage.Completed);
        }

        private static void Report(ProgressCallbackWithStage progress, ulong current, ulong total, O3EDirectToTargetTransferStage stage)
        {
            if (progress != null)
            {
                progress(current, total, (int)stage);
            }
        }
    }
}

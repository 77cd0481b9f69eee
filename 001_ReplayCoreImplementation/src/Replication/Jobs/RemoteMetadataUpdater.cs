/*
 * Runs a metadata update for one replicated agent on a background task and reports it through a
 * BackgroundJobInfo that callers poll via Status. StartRemoteMetadataUpdate replaces the status
 * and the cancellation source, then starts DoMetadataUpdateInternal, which applies the agent info,
 * matches local volume images to metadata entries, and copies each entry's volume image components
 * into the header of its image. Cancel acts on the source from the latest start, so it must follow
 * one. Exceptions in the work are caught and recorded in the status instead of faulting the
 * returned task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Replay.Common.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Logging;

using WCFClientBase;

namespace Replay.Core.Implementation.Replication.Jobs
{
    /// <summary>
    /// Applies what the source Core sent for a replicated agent outside the job queue: first the
    /// agent settings, then the components of every local volume image that has a metadata entry.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Not worried about CancellationTokenSource leaking")]
    public class RemoteMetadataUpdater : IRemoteMetadataUpdater
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        /// <summary>
        /// Both are set anew by every start; the work task then updates _status while Status hands
        /// out that same object.
        /// </summary>
        private BackgroundJobInfo _status;
        private CancellationTokenSource _cancellationTokenSource;

        public RemoteMetadataUpdater(IRecoveryPointsProvider recoveryPointsProvider)
        {
            _recoveryPointsProvider = recoveryPointsProvider;
        }

        public BackgroundJobInfo Status => _status;

        public Task StartRemoteMetadataUpdate(
            IRemoteReplicatedMasterAgent remoteMasterAgent,
            ICollection<ReplicatedVolumeImageMetadataInfo> replicatedVolumeImageMetadata,
            RemoteReplicatedAgentInfo agentInfo)
        {
            _logger.Debug("Starting remote metadata update on agent with id '{0}'", remoteMasterAgent.Id);

            // A new source for each start means Cancel reaches only the most recent update.
            _cancellationTokenSource = new CancellationTokenSource();
            _status = new BackgroundJobInfo
                      {
                          WorkUnit = JobProgressUnit.Bytes.Name,
                          Status = Replay.Reporting.Contracts.JobStatus.Running,
                          Phase = ReplicationLocalization.UpdatingMetadataInProgress
                      };

            // The token is also passed to StartNew, so a cancel made before the task begins keeps
            // the work from running at all.
            return Task.Factory.StartNew(
                () => DoMetadataUpdateInternal(remoteMasterAgent, replicatedVolumeImageMetadata, agentInfo, _cancellationTokenSource.Token),
                _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Cancellation is cooperative: the work checks the token before each image, so an image
        /// that is already being updated finishes first.
        /// </summary>
        public void Cancel()
        {
            _cancellationTokenSource.Cancel();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch Exception here")]
        private void DoMetadataUpdateInternal(
            IRemoteReplicatedMasterAgent remoteMasterAgent,
            ICollection<ReplicatedVolumeImageMetadataInfo> replicatedVolumeImageMetadata,
            RemoteReplicatedAgentInfo agentInfo,
            CancellationToken cancellationToken)
        {
            var agentId = remoteMasterAgent.Id;
            try
            {
                // Agent settings are applied before any image, so if this call throws, no image
                // changes and the status becomes Failed.
                remoteMasterAgent.UpdateAgentInfo(agentInfo);

                // Ids are compared in the 5.4 form on both sides, so either id format matches.
                var processingVolumeImages = _recoveryPointsProvider
                    .QueryRecoveryPoints(agentId)
                    .Values
                    .SelectMany(rp => rp.VolumeImages)
                    .Where(vi => replicatedVolumeImageMetadata
                        .Any(mi => VolumeImageIdGenerator.ConvertTo54XFormat(mi.Id, agentId) == VolumeImageIdGenerator.ConvertTo54XFormat(vi.Id, agentId)))
                    .ToList();

                // TotalWork counts matched local images, not metadata entries: with five entries
                // of which three match local images, it is 3 and the other two entries are
                // ignored.
                _status.TotalWork = (ulong)processingVolumeImages.Count;

                foreach (var image in processingVolumeImages)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // First cannot miss here because the image passed the same match in the filter
                    // above; when several entries match, the earliest in the collection wins.
                    var imageMetadata = replicatedVolumeImageMetadata
                        .First(x => VolumeImageIdGenerator.ConvertTo54XFormat(x.Id, agentId) == VolumeImageIdGenerator.ConvertTo54XFormat(image.Id, agentId));

                    // Only the components are copied from the entry; the lambda sets no other
                    // header field.
                    image.UpdateHeader(header => header.VolumeImageComponents = imageMetadata.ImageHeader.VolumeImageComponents);
                    _status.Progress++;
                }

                // Reached only when every matched image was updated without cancellation or error.
                _status.Status = Replay.Reporting.Contracts.JobStatus.Finished;
                _logger.Debug("Remote metadata update for agent with id '{0}': remote metadata update finished successfully", agentId);
            }
            catch (OperationCanceledException ex)
            {
                SetCancelledStatus(ex, agentId);
            }
            catch (Exception ex)
            {
                // A cancellation wrapped as the inner exception of another error still reports
                // Cancelled rather than Failed.
                if (ex.InnerException is OperationCanceledException)
                {
                    SetCancelledStatus(ex, agentId);
                }
                else
                {
                    // Images updated before the error keep their new components.
                    _logger.ErrorException(ex, "Failed to perform remote metadata update on agent with id {0}", agentId);
                    _status.Status = Replay.Reporting.Contracts.JobStatus.Failed;
                    _status.FailureReason = new ServerError(ex);
                }
            }
        }

        private void SetCancelledStatus(Exception ex, Guid agentId)
        {
            _status.Status = Replay.Reporting.Contracts.JobStatus.Cancelled;
            _status.FailureReason = new ServerError(ex);
            _logger.Debug("Remote metadata update for agent with id '{0}' was cancelled by user", agentId);
        }
    }
}

/*
 * Runs one volume transfer through a direct-to-target image builder, and reports events for volume
 * transfers. VolumeTransferJobDirectToTarget overrides hooks of VolumeTransferJobBase to supply a
 * transfer agent client and image builders. StartTransferringDataInternal then drives the builder
 * on a separate task. CreateBuilderParameters assembles the builder's settings, including
 * repository connection details taken from the repository and protection configuration, and it
 * calls GetTransferAgentClient itself. Progress reported by the builder comes back through
 * WriterProgressCallback into Progress and the job phase. VolumeTransferJobReportingComponent
 * swaps generic job events for volume transfer events and attaches the image size to them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Implementation.TaskParallelLibraryExtensions;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Transfer;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;
using Replay.Core.Implementation.CloudStorage;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Core.Implementation.O3E.Phantom;
using Replay.Common.Contracts;
using Replay.Common.Implementation.Utilities;
using Replay.Logging;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// Background job which represents IDedupVolume transfer/write to local repository
    /// </summary>
    [BackgroundJobStaticInfo(BackgroundJobType.VolumeTransferDirectToTarget, IsCancelable = true, JobProgressUnitName = "bytes")]
    public class VolumeTransferJobDirectToTarget : VolumeTransferJobBase
    {
        public VolumeTransferJobDirectToTarget(VolumeTransferJobRequestDirectToTarget request) : base(request)
        {
        }

        /// <summary>
        /// Starts transfer
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "The exception is passed to task completion source")]
        protected override Task StartTransferringDataInternal()
        {
            // Status and StartTime are set before the worker task starts, so the job already shows
            // as in progress even if the task faults at once.
            Status = Replay.Reporting.Contracts.JobStatus.InProgress;
            StartTime = DateTime.UtcNow;

            // The whole transfer runs inside this task. The progress lambda turns the builder's
            // first value into whole 8192-unit blocks, and WriterProgressCallback multiplies them
            // back. For example, a value of 20000 becomes 2 blocks and adds 16384 to Progress. The
            // total argument is not used.
            var task = Task.Factory.StartNew(() =>
            {
                // The cast assumes VolumeImageBuilder came from one of the DirectToTarget factory
                // methods below; any other builder throws InvalidCastException inside the task,
                // which then faults.
                var transferImageBuilder = (IVolumeImageBuilderDirectToTarget)VolumeImageBuilder;
                transferImageBuilder.PerformDirectToTargetTransfer(
                    (thisTime, total, stage) => WriterProgressCallback(thisTime / 8192UL, (O3EDirectToTargetTransferStage)stage));
            });

            // ContinueWith without options runs whether the transfer succeeded, failed or was
            // canceled, so OnTransferTasksCompleted always receives the finished task in a
            // one-element array and decides what its outcome means.
            var onTransferTasksCompletedTask = task.ContinueWith(parent => OnTransferTasksCompleted(new[] { parent }));

            onTransferTasksCompletedTask.ContinueWith(
                parent =>
                {
                    // Only a failure of OnTransferTasksCompleted itself is logged here. The
                    // outcome of that continuation, not of the transfer task directly, is handed
                    // to TaskCompletionSource, whose Task is what this method returns.
                    if (parent.Exception != null)
                        Logger.ErrorException(parent.Exception, "On Transfer Tasks Completed call failed");

                    TaskCompletionSource.TrySetFromTask(parent);
                }).IgnoreExceptions();

            return TaskCompletionSource.Task;
        }

        /// <summary>
        /// Hyper-V virtual machine agent clients are given the agent to build the direct-to-target
        /// client, and any other client uses its parameterless overload. CreateBuilderParameters
        /// casts the result to IDirectToTargetTransferAgentClient.
        /// </summary>
        protected override ITransferAgentClient GetTransferAgentClient()
        {
            var agent = Request.TransferParameters.Agent;
            var agentClient = agent.GetAgentClient();
            var hypervAgentClient = agentClient as HyperVVirtualMachineAgentClient;

            return hypervAgentClient != null ? hypervAgentClient.GetDirectToTargetTransferAgentClient(agent) : agentClient.GetDirectToTargetTransferAgentClient();
        }

        /// <summary>
        /// Both builder factories receive parameters converted by CreateBuilderParameters, so each
        /// call also fetches a new transfer agent client.
        /// </summary>
        protected override IVolumeImageBuilderBase CreateVolumeImageBuilder(VolumeImageBuilderParameters parameters)
        {
            var transferParameters = CreateBuilderParameters(parameters);

            return VolumeImageBuilderFactory.CreateVolumeImageBuilderDirectToTarget(transferParameters);
        }

        /// <summary>
        /// The incremental builder is additionally handed the previous volume image to build on.
        /// </summary>
        protected override IVolumeImageBuilderBase CreateIncrementalVolumeImageBuilder(VolumeImageBuilderParameters parameters,
            IVolumeImage previousVolumeImage)
        {
            var transferParameters = CreateBuilderParameters(parameters);

            return VolumeImageBuilderFactory.CreateIncrementalVolumeImageBuilderDirectToTarget(transferParameters, previousVolumeImage);
        }

        protected override void InitializeJobInternal()
        {
        }

        /// <summary>
        /// Progress grows by the block count times 8192. Stages not listed in the switch leave the
        /// phase as it was, and both Cancelling and Completed reset it to None.
        /// </summary>
        private void WriterProgressCallback(ulong blocksWrittenThisWrite, O3EDirectToTargetTransferStage stage)
        {
            Progress = Progress + blocksWrittenThisWrite * 8192UL;

            switch (stage)
            {
                case O3EDirectToTargetTransferStage.TransferringData:
                    UpdatePhase(TransferPhase.Transferring);
                    break;
                case O3EDirectToTargetTransferStage.PreparingAgentData:
                    UpdatePhase(TransferPhase.CreatingVolumeSnapshotFile);
                    break;
                case O3EDirectToTargetTransferStage.Cancelling:
                case O3EDirectToTargetTransferStage.Completed:
                    UpdatePhase(TransferPhase.None);
                    break;
            }
        }

        /// <summary>
        /// The repository must implement IO3ERepository, or the cast below throws.
        /// </summary>
        private VolumeImageBuilderParametersDirectToTarget CreateBuilderParameters(VolumeImageBuilderParameters parameters)
        {
            var repository = (IO3ERepository)parameters.Repository;
            var config = Request.TransferParameters.Agent.Configuration.OfProtection.Get();
            // Client-side deduplication is on only when both the repository's low-level
            // configuration and the request's transfer configuration enable it; a null request
            // value counts as false.
            var sideDedupe = repository.Configuration.LowLevelConfiguration.ClientSideDeduplication && Request.TransferParameters.TransferConfiguration.ClientSideDeduplication.GetValueOrDefault();

            // ProcessorCount sums the cores of every processor in the header metadata, giving 0
            // for an empty list. Storage group and device names switch to their encrypted variants
            // when EnableSafeDataStoring is set.
            O3EConnectionParameters connectionParameters = new O3EConnectionParameters
            {
                ProcessorCount = (uint)parameters.Header.Metadata.Processors.Sum(x => x.NumberOfCores),
                MemorySize = parameters.Header.Metadata.PhysicalMemory / 2, // Use half of available memory on machine being backed up
                StorageGroupName = config.StorageConfiguration.EnableSafeDataStoring ? repository.RepositoryPath.EncryptedStorageGroupName() : repository.RepositoryPath.DefaultStorageGroupName(),
                DeviceName = config.StorageConfiguration.EnableSafeDataStoring ? repository.RepositoryPath.EncryptedDeviceName() : repository.RepositoryPath.DefaultDeviceName(),
                Credentials = repository.Credentials,
                ClientSideDeduplication = sideDedupe
            };

            // For a repository on this machine, the connection is flagged as local. A loopback or
            // machine-name host is replaced by the local IP, and any other local host name is
            // kept. This writes Host on the Credentials object taken from the repository.
            if (NetworkHelper.IsLocalHostStatic(repository.RepositoryInfo.HostName))
            {
                connectionParameters.IsLocalRepository = true;
                connectionParameters.Credentials.Host = NetworkHelper.IsLoopbackOrMachineName(repository.RepositoryInfo.HostName)
                    ? NetworkHelper.GetLocalIPStatic()
                    : repository.RepositoryInfo.HostName;
            }

            // TransferSessionId comes from the request's SnapshotSetId and Bitmap is BlocksToSend.
            // ParallelWrites uses MaxConcurrentDirectToTargetWrites unless it is 0, in which case
            // it is the agent's total core count: two processors of 4 cores give 8.
            var imageParameters = new VolumeImageBuilderParametersDirectToTarget
                                  {
                                      AgentDisplayName = parameters.AgentDisplayName,
                                      AgentId = parameters.AgentId,
                                      CancellationToken = Request.CancellationToken,
                                      EnableCompression = parameters.EnableCompression,
                                      EnableDedupe = parameters.EnableDedupe,
                                      EncryptionKeyId = parameters.EncryptionKeyId,
                                      Header = parameters.Header,
                                      ImageSize = parameters.ImageSize,
                                      TotalCapacity = parameters.TotalCapacity,
                                      ReplicationMode = parameters.ReplicationMode,
                                      Repository = parameters.Repository,
                                      TransferSessionId = Request.SnapshotSetId,
                                      ConnectionParameters = connectionParameters,
                                      VolumeName = Request.VolumeName.GuidName,
                                      TransferAgentClient = (IDirectToTargetTransferAgentClient)GetTransferAgentClient(),
                                      Bitmap = BlocksToSend,
                                      ParallelWrites =
                                          Request.TransferParameters.TransferConfiguration.MaxConcurrentDirectToTargetWrites ==
                                          0
                                              ? (uint)Request.AgentMetadata.Processors.Sum(x => x.NumberOfCores)
                                              : Request.TransferParameters.TransferConfiguration.MaxConcurrentDirectToTargetWrites
                                  };

            return imageParameters;
        }
    }

    /// <summary>
    /// Reporting component that generates events of started/finished/canceled/failed transfers
    /// </summary>
    public class VolumeTransferJobReportingComponent : ChildBackgroundJobReportingComponent
    {
        /// <summary>
        /// Maps the four generic job event types to their volume transfer counterparts. The map is
        /// static, so every instance hands the same dictionary to the base class.
        /// </summary>
        private static readonly Dictionary<BackgroundJobEventType, Type> OverriddenEventsMap = new Dictionary<BackgroundJobEventType, Type>
                                                                                                  {
                                                                                                      {
                                                                                                          BackgroundJobEventType.Started,
                                                                                                          typeof (
                                                                                                              VolumeTransferStartedEvent
                                                                                                              )
                                                                                                          },
                                                                                                      {
                                                                                                          BackgroundJobEventType.Finished,
                                                                                                          typeof (
                                                                                                              VolumeTransferFinishedEvent
                                                                                                              )
                                                                                                          },
                                                                                                      {
                                                                                                          BackgroundJobEventType.Canceled,
                                                                                                          typeof (
                                                                                                              VolumeTransferCanceledEvent
                                                                                                              )
                                                                                                          },
                                                                                                      {
                                                                                                          BackgroundJobEventType.Failed,
                                                                                                          typeof (
                                                                                                              VolumeTransferFailedEvent
                                                                                                              )
                                                                                                          }
                                                                                                  };

        private readonly bool _isBaseImage;

        private readonly ulong _totalWork;

        public VolumeTransferJobReportingComponent(IBackgroundJob owner, bool isBaseImage, ulong totalWork)
            : base(owner, OverriddenEventsMap)
        {
            _isBaseImage = isBaseImage;
            _totalWork = totalWork;
        }

        /// <summary>
        /// Yields a single details entry for the owner. _totalWork lands in BaseImageSize for a
        /// base image and in IncrementalImageSize otherwise, and the other size is 0. So an
        /// incremental transfer with work 1000 reports 0 and 1000.
        /// </summary>
        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            yield return new TransferEventDetailsInfo
                         {
                             AgentIds = new AgentIdsCollection { Owner.Id },
                             BaseImageSize = _isBaseImage ? _totalWork : 0,
                             IncrementalImageSize = _isBaseImage ? 0 : _totalWork
                         };
        }
    }
}

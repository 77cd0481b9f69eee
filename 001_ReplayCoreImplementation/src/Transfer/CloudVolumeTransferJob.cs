/*
 * Runs a volume transfer whose image is built in a cloud repository, filling in the hooks of
 * VolumeTransferJobBase. InitializeVolumeImage derives the image id and size from the driver
 * metadata and the block bitmap. FindPreviousVolumeImage looks up an earlier image through the
 * cloud recovery points service and then the local provider. Both builder factories go through
 * CreateBuilderParameters, which requires a cloud repository and a cloud transfer agent client.
 * StartTransferringDataInternal opens the image transfer with the cloud transfer service, then
 * runs the builder on a background task that reports progress and completion back to the base
 * class.
 */
using Replay.Common.Contracts;
using Replay.Common.Contracts.ApplicationId;
using Replay.Core.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Logging;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Utilities;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Reporting.Contracts;
using Cloud.Common.Communication.Wcf;
using Cloud.DRaaS.Common.Contracts.Transfer;
using Cloud.DRaaS.Common.Contracts.RecoveryPoints;
using Replay.Core.Contracts.HyperV;
using System;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Implementation.TaskParallelLibraryExtensions;
using System.Globalization;
using VolumeImageInfo = Cloud.DRaaS.Common.Contracts.RecoveryPoints.VolumeImageInfo;
using IRecoveryPointsService = Cloud.DRaaS.Common.Contracts.RecoveryPoints.IRecoveryPointsService;

namespace Replay.Core.Implementation.Transfer
{
    [BackgroundJobStaticInfo(BackgroundJobType.CloudVolumeTransferJob, IsCancelable = true, JobProgressUnitName = "bytes")]
    public class CloudVolumeTransferJob : VolumeTransferJobBase, ICloudVolumeTransferJob
    {
        /// <summary>
        /// Held apart from the base Request so that CreateBuilderParameters can read Host and
        /// O3ETarget from it.
        /// </summary>
        private readonly CloudVolumeTransferJobRequest _request;

        public CloudVolumeTransferJob(CloudVolumeTransferJobRequest request)
            : base(request)
        {
            _request = request;
        }

        /// <summary>
        /// Injected; StartVolumeImageTransfer opens a new channel from it on each call.
        /// </summary>
        [ExternalDependency]
        public ICloudChannelFactory<ITransferService> TransferServiceChannelFactory { get; set; }

        [ExternalDependency]
        public ICloudChannelFactory<IRecoveryPointsService> RecoveryPointsServiceChannelFactory { get; set; }

        /// <summary>
        /// Supplies CoreId, which identifies this core in both cloud service calls.
        /// </summary>
        [ExternalDependency]
        public IApplicationIdService ApplicationIdService { get; set; }

        /// <summary>
        /// Set only by InitializeVolumeImage, so that method must run before
        /// StartTransferringDataInternal, which reads VolumeImageId from it.
        /// </summary>
        public VolumeImageInfo VolumeImageInfo { get; private set; }

        /// <summary>
        /// Opens the transfer on the calling thread, starts the builder on a background task and
        /// returns the completion source's task at once, so callers wait on that task rather than
        /// on this method.
        /// </summary>
        protected override Task StartTransferringDataInternal()
        {
            Status = JobStatus.Transferring;
            StartTime = DateTime.UtcNow;
            UpdatePhase(TransferPhase.Transferring);
            var volumeTransferInfo = StartVolumeImageTransfer(VolumeImageInfo.VolumeImageId);
            Task.Factory.StartNew(() =>
            {
                // The cast throws InvalidCastException if VolumeImageBuilder is not a cloud
                // builder.
                var builder = (ICloudVolumeImageBuilder)VolumeImageBuilder;
                // Progress arrives in bytes and is divided by 8192 before it reaches
                // WriterProgressCallback: 16384 bytes become 2, and integer division drops any
                // remainder under 8192.
                builder.PerformCloudTransfer(volumeTransferInfo, (thisTime, total) => WriterProgressCallback(thisTime / 8192ul));
            })
            .ContinueWith(parent => OnTransferTasksCompleted(new[] { parent }))
            .ContinueWith(parent =>
            {
                // Runs after OnTransferTasksCompleted has handled the builder task, whether that
                // task succeeded or faulted, so only a failure of the handler itself is logged
                // here.
                if (parent.Exception != null)
                {
                    Logger.ErrorException(parent.Exception, "On Transfer Tasks Completed call failed");
                }
                // The completion source receives the outcome of the handler continuation, not the
                // builder task's outcome directly.
                TaskCompletionSource.TrySetFromTask(parent);
            })
            .IgnoreExceptions();
            return TaskCompletionSource.Task;
        }

        /// <summary>
        /// Hyper-V virtual machine clients need the protected agent to produce a cloud client,
        /// while other agent clients produce one on their own.
        /// </summary>
        protected override ITransferAgentClient GetTransferAgentClient()
        {
            var protectedAgent = Request.TransferParameters.Agent;
            var agentClient = protectedAgent.GetAgentClient();

            var hypervAgentClient = agentClient as HyperVVirtualMachineAgentClient;
            if (hypervAgentClient != null)
            {
                return hypervAgentClient.GetCloudTransferAgentClient(protectedAgent);
            }
            return agentClient.GetCloudTransferAgentClient();
        }

        protected override IVolumeImageBuilderBase CreateVolumeImageBuilder(VolumeImageBuilderParameters parameters)
        {
            var builderParameters = CreateBuilderParameters(parameters);
            var builder = VolumeImageBuilderFactory.CreateCloudVolumeImageBuilder(builderParameters);

            return builder;
        }

        /// <summary>
        /// Shares CreateBuilderParameters with the full builder, so the cloud repository check and
        /// the parameter mapping apply to both kinds of image.
        /// </summary>
        protected override IVolumeImageBuilderBase CreateIncrementalVolumeImageBuilder(VolumeImageBuilderParameters parameters, IVolumeImage previousVolumeImage)
        {
            var builderParameters = CreateBuilderParameters(parameters);
            return VolumeImageBuilderFactory.CreateCloudIncrementalVolumeImageBuilder(builderParameters, previousVolumeImage);
        }

        protected override void InitializeJobInternal()
        {
            // do nothing here
        }

        /// <summary>
        /// The image id comes from the repository, agent, driver volume and epoch number.
        /// </summary>
        protected override void InitializeVolumeImage(Agent.Contracts.Transfer.DriverMetadata driverMetadata, Common.Contracts.Metadata.Storage.Volume volumeMetadata, IVolumeImage previousVolumeImage)
        {
            Guid driverVolumeId = driverMetadata.Id;
            uint epochNumber = driverMetadata.EpochNumber;
            Guid agentId = Request.TransferParameters.Agent.Id;
            Guid repositoryId = Request.TransferParameters.Repository.Id;

            var volumeImageId = VolumeImageIdGenerator.GenerateVolumeImageIdFor60X(repositoryId, agentId, driverVolumeId, epochNumber);

            // Size counts only the blocks in BlocksToSend at 8192 bytes each, so 1,000 blocks give
            // 8,192,000 bytes, whereas RawCapacity is the whole volume. With no previous image,
            // the previous id is an empty string and the previous epoch is 0.
            VolumeImageInfo = new VolumeImageInfo()
            {
                EpochNumber = driverMetadata.EpochNumber,
                VolumeImageId = volumeImageId,
                DisplayName = volumeMetadata.DisplayName,
                GuidName = volumeMetadata.Name.GuidName,
                DriverVolumeId = driverVolumeId,
                IsClean = driverMetadata.IsClean,
                Size = BlocksToSend.Count * 8192ul,
                RawCapacity = volumeMetadata.RawCapacity,
                PreviousVolumeImageId = previousVolumeImage != null ? previousVolumeImage.Id : String.Empty,
                PreviousEpochNumber = (uint?)previousVolumeImage?.EpochNumber ?? 0
            };
        }

        /// <summary>
        /// Returns null when the service reports no last image or no recovery point for it.
        /// Otherwise the lookup uses the driver's PreviousEpochNumber and the repository of the
        /// recovery point the service returned.
        /// </summary>
        protected override IVolumeImage FindPreviousVolumeImage(Guid agentId, Agent.Contracts.Transfer.DriverMetadata driverMetadata)
        {
            var recoveryPointsService = RecoveryPointsServiceChannelFactory.CreateChannel();

            var previousPair = recoveryPointsService.GetLastCloudVolumeImage(ApplicationIdService.CoreId, agentId, driverMetadata.Id);

            if (previousPair.VolumeImage == null || previousPair.RecoveryPoint == null)
                return null;

            var previousVolumeImage = RecoveryPointsProvider.FindCloudVolumeImage(agentId, driverMetadata.Id, driverMetadata.PreviousEpochNumber, previousPair.RecoveryPoint.RepositoryId);
            return previousVolumeImage;
        }

        /// <summary>
        /// Copies the snapshot file names returned by the cloud service into the info that the
        /// builder receives.
        /// </summary>
        private CloudVolumeImageTransferInfo StartVolumeImageTransfer(string volumeImageId)
        {
            var transferChannel = TransferServiceChannelFactory.CreateChannel();
            var transferInfo = transferChannel.StartVolumeImageTransfer(ApplicationIdService.CoreId, volumeImageId);

            var volumeTransferInfo = new CloudVolumeImageTransferInfo()
            {
                VolumeImageId = volumeImageId,
                SnapshotFileName = transferInfo.SnapshotFileName,
                ParentSnapshotFileName = transferInfo.ParentSnapshotFileName
            };
            return volumeTransferInfo;
        }

        /// <summary>
        /// Maps the base parameters onto cloud parameters and adds the request Host, the session
        /// id, the block bitmap and the transfer agent client, whose cast throws if it is not a
        /// cloud client.
        /// </summary>
        private CloudVolumeImageBuilderParameters CreateBuilderParameters(VolumeImageBuilderParameters parameters)
        {
            var repository = parameters.Repository as ICloudRepository;
            // Any repository that is not a cloud repository stops builder creation with
            // InvalidOperationException.
            if (repository == null)
            {
                string message = string.Format(CultureInfo.InvariantCulture,
                    "Failed to Volume Image Builder Parameters, specified repository is invalid.");

                throw new InvalidOperationException(message);
            }
            // A configured value of 0 means the agent's total core count, so two processors with 4
            // cores each give 8 parallel writes.
            var parallelWritesCount = Request.TransferParameters.TransferConfiguration.MaxConcurrentDirectToTargetWrites;

            var builderParameters = new CloudVolumeImageBuilderParameters
            {
                Host = _request.Host,
                O3ETarget = _request.O3ETarget,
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
                ConnectionParameters = new CloudConnectionParameters()
                {
                    Host = _request.Host
                },
                VolumeName = Request.VolumeName.GuidName,
                DisplayName = Request.VolumeName.DisplayName,
                TransferAgentClient = (ICloudTransferAgentClient)GetTransferAgentClient(),
                Bitmap = BlocksToSend,
                ParallelWrites = parallelWritesCount == 0 ? (uint)Request.AgentMetadata.Processors.Sum(x => x.NumberOfCores) : parallelWritesCount,
            };
            return builderParameters;
        }
    }
}

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Encryption;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;
using Replay.Reporting.Contracts;
using Replay.Core.Contracts.Utilities;

namespace Replay.Core.Implementation.Transfer
{
    /// <summary>
    /// The child job of a transfer that copies one volume of a snapshot into a volume image of the
    /// repository. It reads the driver metadata and the changed blocks of the volume from the
    /// protected machine, creates the image builder (a full image when there is no previous image
    /// to build on) and leaves moving the data to the derived job. When the data is in, the image
    /// is committed and the volume's change log on the machine is marked clean.
    /// </summary>
    public abstract class VolumeTransferJobBase : ChildBackgroundJob
    {
        /// <summary>
        /// The size of a block of the volume bitmaps, in bytes.
        /// </summary>
        protected const ulong BlockSize = 8192UL;

        protected VolumeTransferJobBase(VolumeTransferJobRequest request)
            : base(request)
        {
            TaskCompletionSource = new TaskCompletionSource<object>();
        }

        public new VolumeTransferJobRequest Request => (VolumeTransferJobRequest)base.Request;

        [ExternalDependency]
        public IVolumeImageBuilderFactory VolumeImageBuilderFactory { get; set; }

        [ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [ExternalDependency]
        public IEncryptionKeyService EncryptionKeyService { get; set; }

        /// <summary>
        /// The volume image that the transfer committed; null until it has.
        /// </summary>
        public IVolumeImage CommittedVolumeImage { get; private set; }

        /// <summary>
        /// The builder of the new volume image; set before the data transfer starts.
        /// </summary>
        protected IVolumeImageBuilderBase VolumeImageBuilder { get; private set; }

        /// <summary>
        /// The blocks of the volume to copy: the changed blocks for an incremental image, the
        /// allocated blocks for a base image.
        /// </summary>
        protected IBitmap BlocksToSend { get; private set; }

        /// <summary>
        /// Completed by the derived job when the data transfer and its completion handling have
        /// finished.
        /// </summary>
        protected TaskCompletionSource<object> TaskCompletionSource { get; private set; }

        protected ITransferAgentClient TransferAgentClient { get; private set; }

        protected DriverMetadata DriverMetadata { get; private set; }

        protected TransferPhase CurrentPhase { get; private set; }

        protected override Action JobActionInternal => DoTransfer;

        protected abstract Task StartTransferringDataInternal();

        protected abstract ITransferAgentClient GetTransferAgentClient();

        protected abstract IVolumeImageBuilderBase CreateVolumeImageBuilder(VolumeImageBuilderParameters parameters);

        protected abstract IVolumeImageBuilderBase CreateIncrementalVolumeImageBuilder(VolumeImageBuilderParameters parameters, IVolumeImage previousVolumeImage);

        /// <summary>
        /// Called once the blocks to send and the previous image are known, before the builder is
        /// created.
        /// </summary>
        protected virtual void InitializeVolumeImage(DriverMetadata driverMetadata, Volume volumeMetadata, IVolumeImage previousVolumeImage)
        {
        }

        /// <summary>
        /// The image of the volume that the new image builds on: the one with the driver's previous
        /// epoch number. Null when there is none, which makes the transfer a base image.
        /// </summary>
        protected virtual IVolumeImage FindPreviousVolumeImage(Guid agentId, DriverMetadata driverMetadata)
        {
            return RecoveryPointsProvider.FindVolumeImage(agentId, driverMetadata.Id, driverMetadata.PreviousEpochNumber, Request.TransferParameters.Repository.Id);
        }

        protected void UpdatePhase(TransferPhase phase)
        {
            CurrentPhase = phase;
            Phase = phase.ToString();
        }

        /// <summary>
        /// Adds the written blocks to the progress, which is kept in bytes.
        /// </summary>
        protected void WriterProgressCallback(ulong blocksWrittenThisWrite)
        {
            Progress = Progress + blocksWrittenThisWrite * BlockSize;
        }

        /// <summary>
        /// Commits the image when every transfer task succeeded. A failed or cancelled task aborts
        /// the builder and fails the job with the tasks' errors.
        /// </summary>
        protected void OnTransferTasksCompleted(Task[] tasks)
        {
            var faulted = tasks.Where(t => t.IsFaulted).ToArray();
            if (faulted.Any())
            {
                DisposeBuilder();
                var exceptions = faulted.SelectMany(t => t.Exception.Flatten().InnerExceptions).ToList();
                Logger.Error("Transfer of volume '{0}' failed: {1}", Request.VolumeName, exceptions.First().Message);
                throw new AggregateException(SafeFormatter.Format(TransferLocalization.Culture, TransferLocalization.TransferFailedDueToException, Request.VolumeName.DisplayName), exceptions);
            }

            if (tasks.Any(t => t.IsCanceled) || CancellationToken.IsCancellationRequested)
            {
                DisposeBuilder();
                CancellationToken.ThrowIfCancellationRequested();
                throw new OperationCanceledException(CancellationToken);
            }

            UpdatePhase(TransferPhase.Committing);
            CommittedVolumeImage = VolumeImageBuilder.Commit(CancellationToken);
            VolumeImageBuilder.MarkComplete(CommittedVolumeImage);
            Logger.Info("Volume image '{0}' of volume '{1}' is committed", CommittedVolumeImage.Id, Request.VolumeName);

            // Only after the image is safe in the repository may the machine forget its changes.
            TransferAgentClient.DeleteChangeLogsAndMarkClean(Request.SnapshotSetId, Request.VolumeName, CancellationToken);
            UpdatePhase(TransferPhase.None);
        }

        protected override void InitializeJobInternal()
        {
            if (Request.TransferParameters == null || Request.TransferParameters.Agent == null)
            {
                throw new InvalidOperationException(TransferLocalization.TransferAgentIsNullExceptionMessage);
            }

            if (Request.TransferParameters.Repository == null)
            {
                throw new InvalidOperationException(TransferLocalization.TransferRepositoryIsNullExceptionMessage);
            }

            if (Request.VolumeName == null)
            {
                throw new InvalidOperationException(TransferLocalization.VolumeIsMissing);
            }

            Summary = SafeFormatter.Format(TransferLocalization.Culture, TransferLocalization.TransferOfVolumeFromAgent,
                Request.TransferParameters.Agent.DisplayName, Request.VolumeName.DisplayName);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeBuilder();
            }

            base.Dispose(disposing);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "The job joins the agent, the repository and the image builder")]
        private void DoTransfer()
        {
            var agent = Request.TransferParameters.Agent;
            TransferAgentClient = GetTransferAgentClient();

            UpdatePhase(TransferPhase.ReadingChangedBlocks);
            DriverMetadata = TransferAgentClient.GetDriverMetadata(Request.SnapshotSetId, Request.VolumeName, CancellationToken);

            var previousVolumeImage = Request.IsBaseImage ? null : FindPreviousVolumeImage(agent.Id, DriverMetadata);
            var isBaseImage = previousVolumeImage == null;
            BlocksToSend = ReadBlocksToSend(isBaseImage);

            // Progress is counted in bytes of the blocks to send.
            TotalWork = BlocksToSend.CountSetBits() * BlockSize;

            var volumeMetadata = Request.AgentMetadata == null || Request.AgentMetadata.Volumes == null
                ? null
                : Request.AgentMetadata.Volumes.FirstOrDefault(v => v.Name == Request.VolumeName);
            InitializeVolumeImage(DriverMetadata, volumeMetadata, previousVolumeImage);

            var parameters = CreateVolumeImageBuilderParameters(volumeMetadata, previousVolumeImage);
            VolumeImageBuilder = isBaseImage
                ? CreateVolumeImageBuilder(parameters)
                : CreateIncrementalVolumeImageBuilder(parameters, previousVolumeImage);

            Logger.Info("Transferring {0} bytes of volume '{1}' of '{2}' as {3} image",
                TotalWork, Request.VolumeName, agent.DisplayName, isBaseImage ? "a base" : "an incremental");

            // The derived job completes the task once the data is in and the image is committed.
            StartTransferringDataInternal().Wait(CancellationToken);
            Status = JobStatus.Completed;
        }

        /// <summary>
        /// Hyper-V machines give the changed blocks of a volume per its protected files (the volume's
        /// files in the machine's protection groups); every other agent per volume.
        /// </summary>
        private System.IO.Stream ReadChangedBlocks()
        {
            var hyperVClient = TransferAgentClient as Replay.Core.Contracts.HyperV.IHyperVTransferAgentClient;
            if (hyperVClient == null)
            {
                return TransferAgentClient.GetVolumeChangedBlocks(Request.SnapshotSetId, Request.VolumeName, CancellationToken);
            }

            var volumeFiles = new Replay.Common.Contracts.Virtualization.HyperV.VolumeFilesCollection();
            foreach (var protectionGroup in Request.TransferParameters.Agent.Configuration.OfProtection.Get().ProtectionGroups)
            {
                foreach (var volume in protectionGroup.VolumeNames.Where(v => v.VolumeFiles != null && v.Equals(Request.VolumeName)))
                {
                    volumeFiles.AddRange(volume.VolumeFiles);
                }
            }

            return hyperVClient.GetVolumeChangedBlocks(Request.SnapshotSetId, Request.VolumeName, volumeFiles, CancellationToken);
        }

        private IBitmap ReadBlocksToSend(bool isBaseImage)
        {
            using (var stream = isBaseImage
                ? TransferAgentClient.GetVolumeAllocatedBlocks(Request.SnapshotSetId, Request.VolumeName, CancellationToken)
                : ReadChangedBlocks())
            {
                var bitmap = new Bitmap(0);
                bitmap.Load(stream);
                return bitmap;
            }
        }

        private VolumeImageBuilderParameters CreateVolumeImageBuilderParameters(Volume volumeMetadata, IVolumeImage previousVolumeImage)
        {
            var agent = Request.TransferParameters.Agent;
            var storageConfiguration = agent.Configuration.OfProtection.Get().StorageConfiguration;

            return new VolumeImageBuilderParameters
            {
                AgentId = agent.Id,
                AgentDisplayName = agent.DisplayName,
                Repository = Request.TransferParameters.Repository,
                EncryptionKeyId = storageConfiguration == null ? null : storageConfiguration.EncryptionKeyId,
                EnableCompression = Request.TransferParameters.Repository.EnableCompression,
                EnableDedupe = Request.TransferParameters.Repository.EnableDedupe,
                TotalCapacity = volumeMetadata == null ? 0 : volumeMetadata.RawCapacity,
                ImageSize = TotalWork,
                ReplicationMode = ReplicationMode.None,
                // The repositories name, build and keep the image by its header (the driver's volume id and epochs).
                Header = new VolumeImageHeader
                {
                    Name = Request.VolumeName,
                    DisplayName = Request.VolumeName.DisplayName,
                    Metadata = Request.AgentMetadata,
                    ReplayInfo = new ReplayInfo
                    {
                        Id = DriverMetadata.Id,
                        Number = DriverMetadata.EpochNumber,
                        PreviousImageNumber = previousVolumeImage == null ? 0 : previousVolumeImage.EpochNumber,
                        RestoredImageNumber = DriverMetadata.RestoredEpochNumber ?? 0,
                        UtcTimestamp = Request.TransferParameters.UtcTimestamp
                    }
                }
            };
        }

        private void DisposeBuilder()
        {
            var builder = VolumeImageBuilder;
            VolumeImageBuilder = null;
            builder?.Dispose();
        }
    }
}

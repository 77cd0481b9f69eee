/*
 * Declares the calls that UnreachableAgentClient exposes through TransferManagementDirectToTarget.
 * It repeats most of the snapshot, metadata and block calls of ITransferManagement. It adds
 * connecting to an O3E device, starting a data transfer with O3EVolumeTransferParameters, reading
 * that transfer's progress as TransferProgressInfo, and reading a snapshot bitmap as a Stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using WCFClientBase;
using Replay.Agent.Contracts.Transfer;
using Replay.Agent.Contracts.Pairing;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Rollback;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.ServiceHost;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Repositories;

namespace Replay.Agent.Client
{
    public interface ITransferManagementDirectToTarget
    {
        void ConnectToO3EDevice(string arg0, O3EConnectionParameters arg1);
        /// <summary>
        /// StartDataTransfer returns a Task, while this call returns TransferProgressInfo directly,
        /// so progress is read by a separate call from the one that starts the transfer.
        /// </summary>
        TransferProgressInfo GetDataTransferProgress(string arg0);
        void KeepSessionAlive();
        Task StartDataTransfer(string arg0, string arg1, O3EVolumeTransferParameters arg2);
        Task StartDeleteChangeLogsAndMarkClean(string arg0, string arg1);
        Task StartDeleteSnapshot(string arg0, DeleteSnapshotRequest arg1);
        Task<IncompatibleProductCollection> StartFindIncompatibleProducts(object arg0);
        Task<DriverMetadata> StartGetDriverMetadata(string arg0, string arg1);
        Task<Stream> StartGetVolumeAllocatedBlocks(string arg0, string arg1);
        Task<Stream> StartGetVolumeChangedBlocks(string arg0, string arg1);
        Task<VolumePhysicalDisksCollection> StartGetVolumePhysicalDisks(string arg0, string arg1);
        Task StartSetDriverMetadata(string arg0, string arg1, DriverMetadata arg2);
        /// <summary>
        /// StartSetGlobalVolumeEnablement and StartStreamVolumePhysicalDisks of ITransferManagement
        /// have no counterpart here, so only per-volume enablement is available.
        /// </summary>
        Task StartSetVolumeEnablement(string arg0, string arg1, VolumeEnablement arg2);
        Task<TakeSnapshotResponse> StartTakeSnapshot(TakeSnapshotRequest arg0);
        /// <summary>
        /// This is the only call here that returns a Stream directly rather than through a Task.
        /// </summary>
        Stream GetWrittenIndividualSnapshotBitmap(string arg0, string arg1);
    }
}

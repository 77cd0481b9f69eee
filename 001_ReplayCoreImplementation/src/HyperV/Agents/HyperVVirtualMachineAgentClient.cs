using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Replay.Agent.Client;
using Replay.Agent.Contracts.DriverChangeLogs;
using Replay.Agent.Contracts.HyperV.Pairing;
using Replay.Agent.Contracts.HyperV.Rollback;
using Replay.Agent.Contracts.HyperV.Transfer;
using Replay.Agent.Contracts.Pairing;
using Replay.Agent.Contracts.Rollback;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.DeviceDrivers;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Utilities;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.ApplicationSupport;
using Replay.Core.Implementation.HyperV.MetadataCaching;
using Replay.Core.Implementation.HyperV.Rollback;
using Replay.Core.Implementation.HyperV.Transfer;
using WCFClientBase;
using IGeneratedAgentClient = Replay.Agent.Client.IAgentClient;

namespace Replay.Core.Implementation.HyperV.Agents
{
    /// <summary>
    /// Client for a Hyper-V virtual machine protected without an in-guest agent. Every call goes
    /// through the agent on the hosting hypervisor and addresses the machine by the id taken from
    /// AgentDescriptor.HostUri.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "later")]
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Ok for now")]
    public class HyperVVirtualMachineAgentClient :
        AgentClient,
        IHyperVVirtualMachineAgentClient,
        IHyperVRollbackAgentClient
    {
        private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IHyperVMetadataCachingService _hyperVMetadataCachingService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly ICompatibleOperatingSystemsProvider _compatibleOperatingSystemsProvider;
        private readonly IRemoteVolumeMetadataService _remoteVolumeMetadataService;
        private readonly IHyperVService _hyperVService;

        /// <summary>
        /// Set by InitRollback and cleared by FinalizeRollback.
        /// </summary>
        private IHyperVRollbackHelper _rollbackHelper;
        /// <summary>
        /// Can be replaced at run time by UpdateAgentClient when the machine is found on a
        /// different host.
        /// </summary>
        private IGeneratedAgentClient _generatedAgentClient;
        private Guid _parentClusterId;

        private readonly object _updateAgentClientLock = new object();
        private readonly SingletonTask<AgentMetadata> _getCurrentMetadataTask = new SingletonTask<AgentMetadata>();
        private readonly SingletonTask<HyperVVirtualMachineStateMetadata> _getVirtualMachineStateMetadata = new SingletonTask<HyperVVirtualMachineStateMetadata>();
        private readonly SingletonTask<HyperVVirtualMachineShutdownResponse> _shutdownTask = new SingletonTask<HyperVVirtualMachineShutdownResponse>();
        private readonly SingletonTask _powerOnTask = new SingletonTask();
        private readonly SingletonTask _clearBitmapTask = new SingletonTask();

        /// <summary>
        /// Initializes new instance of the <see cref="HyperVVirtualMachineAgentClient"/> class.
        /// </summary>
        public HyperVVirtualMachineAgentClient(AgentDescriptor agentDescriptor, IGeneratedAgentClient generatedAgentClient, IHyperVMetadataCachingService hyperVMetadataCachingService, IAgentsProvider agentsProvider, ICompatibleOperatingSystemsProvider compatibleOperatingSystemsProvider, IRemoteVolumeMetadataService remoteVolumeMetadataService, CancellationToken shutdownCancellationToken, IHyperVService hyperVService)
            : base(agentDescriptor.Credentials, generatedAgentClient, shutdownCancellationToken)
        {
            // Must be assigned before SpecifyCredentialsFor, which reads the credentials from
            // AgentDescriptor.
            AgentDescriptor = agentDescriptor;
            _hyperVMetadataCachingService = hyperVMetadataCachingService;
            _generatedAgentClient = generatedAgentClient;
            _agentsProvider = agentsProvider;
            _compatibleOperatingSystemsProvider = compatibleOperatingSystemsProvider;
            SpecifyCredentialsFor(_generatedAgentClient);
            _remoteVolumeMetadataService = remoteVolumeMetadataService;
            SpecifyCredentialsFor(_generatedAgentClient);
            _hyperVService = hyperVService;
        }

        #region Properties

        /// <summary>
        /// Gets the agent descriptor object.
        /// </summary>
        public AgentDescriptor AgentDescriptor { get; }

        /// <summary>
        /// Gets or sets the cluster id.
        /// </summary>
        public Guid ParentClusterId
        {
            get
            {
                // For an already protected agent, the getter reads the value from the agent
                // registry and overwrites the backing field. A value set through the setter
                // therefore lasts only while the agent is unprotected.
                if (IsClientForAlreadyProtectedAgent())
                {
                    IHyperVVirtualMachineAgent agent = _agentsProvider.HyperVVirtualMachineAgents[AgentDescriptor.Id];
                    _parentClusterId = agent.ParentClusterId;
                }

                return _parentClusterId;
            }

            set
            {
                _parentClusterId = value;
            }
        }
        #endregion

        #region IVolumeTransferService members

        /// <summary>
        /// Transfers the allocated blocks for a specific volume by given id. If the volume is not found, an appropriate exception is thrown.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id.</param>
        /// <param name="volumeName">Name of the volume for which to transfer allocated blocks information.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The stream to the allocated blocks data.</returns>
        public override Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartGetVolumeAllocatedBlocks(snapshotSetId.ToString(), volumeName.GuidName), cancellationToken);
        }

        /// <summary>
        /// Transfers the allocated blocks for a specific volume by given id. If the volume is not found, an appropriate exception is thrown.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id.</param>
        /// <param name="volumeName">Name of the volume for which to transfer allocated blocks information.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>The stream to the allocated blocks data.</returns>
        public override Stream GetVolumeAllocatedBlocksDirectToTarget(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedAgentClient.TransferManagementDirectToTarget.StartGetVolumeAllocatedBlocks(snapshotSetId.ToString(), volumeName.GuidName), cancellationToken);
        }

        /// <summary>
        /// Verifies current credentials.
        /// </summary>
        /// <param name="metadataCredentials">Credentials to metadata service.</param>
        /// <returns>Metadata.</returns>
        public override AgentMetadata VerifyCredentials(MetadataCredentials metadataCredentials)
        {
            return GetCurrentMetadata(metadataCredentials, CancellationToken.None);
        }

        /// <summary>
        /// This method ssed to obtain transfer agent client to get changed blocks
        /// </summary>
        /// <param name="agent">Protected agent</param>
        /// <returns>Transfer agent client object</returns>
        public ITransferAgentClient GetTransferAgentClient(IProtectedAgent agent)
        {
            return new HyperVVirtualMachineTransferAgentClient(this, agent);
        }

        /// <summary>
        /// Get direct to target transfer agent client object to get GetVolumeChangedBlocksDirectToTarget
        /// </summary>
        /// <param name="agent">Protected agent</param>
        /// <returns>Transfer agent client object</returns>
        public IDirectToTargetTransferAgentClient GetDirectToTargetTransferAgentClient(IProtectedAgent agent)
        {
            return new HyperVDirectToTargetTransferAgentClient(this, agent);
        }

        /// <summary>
        /// Get cloud transfer agent client object to get GetVolumeChangedBlocks
        /// </summary>
        /// <param name="agent">Protected agent</param>
        /// <returns>Transfer agent client object</returns>
        public ICloudTransferAgentClient GetCloudTransferAgentClient(IProtectedAgent agent)
        {
            return new HyperVCloudTransferAgentClient(this, agent);
        }

        /// <summary>
        /// Deletes shadow copies.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id.</param>
        /// <param name="request">Delete snapshot request</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public void DeleteSnapshot(Guid snapshotSetId, DeleteSnapshotRequest request, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartDeleteSnapshot(snapshotSetId.ToString(), request), cancellationToken);
        }
        #endregion

        #region ITransferAgentClient members

        /// <summary>
        /// Get Changed Blocks from Change Log File
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="volumeName">Volume to get changed blocks</param>
        /// <param name="volumeFiles">Volume files to get changed blocks</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, VolumeFilesCollection volumeFiles, CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartGetVolumeChangedBlocks(snapshotSetId.ToString(), volumeName.GuidName, volumeFiles), cancellationToken);
        }

        /// <summary>
        /// Get Changed Blocks from Change Log File
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="volumeName">Volume to get changed blocks</param>
        /// <param name="volumeFiles">Volume files to get changed blocks</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public Stream GetVolumeChangedBlocksDirectToTarget(Guid snapshotSetId, VolumeName volumeName, VolumeFilesCollection volumeFiles, CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagementDirectToTarget.StartGetVolumeChangedBlocks(snapshotSetId.ToString(), volumeName.GuidName, volumeFiles), cancellationToken);
        }

        /// <summary>
        /// Delete Change Logs and Mark Clean
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="volumeName">Volume to mark as clean</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public override void DeleteChangeLogsAndMarkClean(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartDeleteChangeLogsAndMarkClean(snapshotSetId.ToString(), volumeName.GuidName), cancellationToken);
        }

        /// <summary>
        /// Delete Change Logs and Mark Clean
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="volumeName">Volume to mark as clean</param>
        /// <param name="cancellationToken">Cancellation token</param>
        public override void DeleteChangeLogsAndMarkCleanDirectToTarget(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedAgentClient.HyperVTransferManagementDirectToTarget.StartDeleteChangeLogsAndMarkClean(snapshotSetId.ToString(), volumeName.GuidName), cancellationToken);
        }

        /// <summary>
        /// Shuts down the virtual machine.
        /// </summary>
        public HyperVVirtualMachineShutdownResponse Shutdown()
        {
            // The machine id is derived from the host URI on every call, and the call runs under
            // the service shutdown token only.
            return _shutdownTask.Execute(() =>
            {
                string machineId = HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri);
                return _generatedAgentClient.HyperVProtectionManagement.ShutdownVirtualMachine(machineId);
            }, ShutdownCancellationToken);
        }

        /// <summary>
        /// Powers on the virtual machine.
        /// </summary>
        public void PowerOn()
        {
            _powerOnTask.Execute(() =>
            {
                string machineId = HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri);
                _generatedAgentClient.HyperVProtectionManagement.PowerOnVirtualMachine(machineId);
            }, ShutdownCancellationToken);
        }

        /// <summary>
        /// Clear bitmaps on the virtual machine. Call Shutdown firstly before call this method.
        /// </summary>
        public void ClearBitmaps(Guid snapshotSetId)
        {
            // Nothing here checks that Shutdown ran first; ordering is left to the caller.
            _clearBitmapTask.Execute(() =>
            {
                _generatedAgentClient.HyperVTransferManagement.ClearBitmaps(snapshotSetId.ToString());
            }, ShutdownCancellationToken);
        }

        /// <summary>
        /// Gets the non-SQL non-Exchange writers. If the protected machine doesn't have any of the VSS writers,
        /// empty list returned back in response.
        /// </summary>
        /// <param name="snapshotTimeout">Snapshot timeout.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override GetVssWritersResponse GetWriters(TimeSpan snapshotTimeout, CancellationToken cancellationToken)
        {
            // Writers are always reported as an empty collection for Hyper-V virtual machines. The
            // timeouts are still saved and restored around the call.
            TimeSpan oldConnectionTimeout = _generatedAgentClient.TimeoutSettings.ConnectionTimeout;
            TimeSpan oldReadWriteTimeout = _generatedAgentClient.TimeoutSettings.ReadWriteTimeout;

            try
            {
                _generatedAgentClient.TimeoutSettings.ConnectionTimeout = snapshotTimeout;
                _generatedAgentClient.TimeoutSettings.ReadWriteTimeout = snapshotTimeout;
                _logger.Warn("Now we are not Get Writers for Hyper-V virtual machine.");
                return new GetVssWritersResponse
                {
                    Writers = new Collection<VssWriter>()
                };
            }
            finally
            {
                _generatedAgentClient.TimeoutSettings.ConnectionTimeout = oldConnectionTimeout;
                _generatedAgentClient.TimeoutSettings.ReadWriteTimeout = oldReadWriteTimeout;
            }
        }

        /// <summary>
        /// Takes the new snapshot. If any item (volume or Exchange component) cannot be quiesced or snapshoted,
        /// the whole operation is aborted and an appropriate exception is thrown back.
        /// </summary>
        /// <param name="snapshotTimeout">Snapshot timeout.</param>
        /// <param name="request">Take shadow copy request.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Take shadow copy response.</returns>
        public TakeSnapshotHyperVResponse TakeSnapshot(TimeSpan snapshotTimeout, TakeSnapshotHyperVRequest request, CancellationToken cancellationToken)
        {
            // The snapshot timeout is applied to both connection and read/write timeouts of the
            // shared generated client while the call runs. Other calls on this client see it
            // meanwhile. The finally block restores both values even on failure or cancellation.
            TimeSpan oldConnectionTimeout = _generatedAgentClient.TimeoutSettings.ConnectionTimeout;
            TimeSpan oldReadWriteTimeout = _generatedAgentClient.TimeoutSettings.ReadWriteTimeout;

            try
            {
                _generatedAgentClient.TimeoutSettings.ConnectionTimeout = snapshotTimeout;
                _generatedAgentClient.TimeoutSettings.ReadWriteTimeout = snapshotTimeout;
                return CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartTakeSnapshot(request), cancellationToken);
            }
            finally
            {
                _generatedAgentClient.TimeoutSettings.ConnectionTimeout = oldConnectionTimeout;
                _generatedAgentClient.TimeoutSettings.ReadWriteTimeout = oldReadWriteTimeout;
            }
        }

        /// <summary>
        /// Takes the new snapshot. If any item (volume or Exchange component) cannot be quiesced or snapshoted,
        /// the whole operation is aborted and an appropriate exception is thrown back.
        /// </summary>
        /// <param name="snapshotTimeout">Snapshot timeout.</param>
        /// <param name="request">Take shadow copy request.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Take shadow copy response.</returns>
        public TakeSnapshotHyperVResponse TakeSnapshotDirectToTarget(TimeSpan snapshotTimeout, TakeSnapshotHyperVRequest request, CancellationToken cancellationToken)
        {
            return CallWithTimeout(() => _generatedAgentClient.HyperVTransferManagementDirectToTarget.StartTakeSnapshot(request), snapshotTimeout, cancellationToken);
        }

        /// <summary>
        /// Deletes shadow copies.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id.</param>
        /// <param name="request">Delete snapshot request</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override void DeleteSnapshotDirectToTarget(Guid snapshotSetId, DeleteSnapshotRequest request, CancellationToken cancellationToken)
        {
            _generatedAgentClient.HyperVTransferManagementDirectToTarget.DeleteSnapshot(snapshotSetId.ToString(), request);
        }

        /// <summary>
        /// Takes the new cloud snapshot. If any item (volume or Exchange component) cannot be quiesced or snapshoted,
        /// the whole operation is aborted and an appropriate exception is thrown back.
        /// </summary>
        /// <param name="snapshotTimeout">Snapshot timeout.</param>
        /// <param name="request">Take shadow copy request.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Take shadow copy response.</returns>
        public TakeSnapshotHyperVResponse TakeCloudSnapshot(TimeSpan snapshotTimeout, TakeSnapshotHyperVRequest request, CancellationToken cancellationToken)
        {
            return CallWithTimeout(() => _generatedAgentClient.HyperVCloudTransferManagement.StartTakeSnapshot(request), snapshotTimeout, cancellationToken);
        }

        /// <summary>
        /// Sets cloud connection parameters into the agent (will wait until authenticated)
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="connectionInfo">Connection info</param>
        public override void ConnectToCloud(Guid snapshotSetId, CloudConnectionParameters connectionInfo)
        {
            _generatedAgentClient.HyperVCloudTransferManagement.ConnectToCloud(snapshotSetId.ToString(), connectionInfo);
        }

        /// <summary>
        /// Starts data transmition for given volume
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="volumeName">Volume to be transmitted</param>
        /// <param name="transferInfo">Transfer parameters</param>
        public override void StartDataTransfer(Guid snapshotSetId, string volumeName, CloudVolumeTransferParameters transferInfo)
        {
            _generatedAgentClient.HyperVCloudTransferManagement.StartDataTransfer(snapshotSetId.ToString(), volumeName, transferInfo);
        }

        /// <summary>
        /// Deletes a cloud shadow copy.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id.</param>
        /// <param name="request">Delete snapshot request</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override void DeleteCloudSnapshot(Guid snapshotSetId, DeleteSnapshotRequest request, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedAgentClient.HyperVCloudTransferManagement.StartDeleteSnapshot(snapshotSetId.ToString(), request), cancellationToken);
        }

        /// <summary>
        /// Gets information about progress of current data transfer operation
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        public override TransferProgressInfo GetCloudDataTransferProgress(Guid snapshotSetId)
        {
            TransferProgressInfo response = _generatedAgentClient.HyperVCloudTransferManagement.GetDataTransferProgress(snapshotSetId.ToString());
            return response;
        }

        /// <summary>
        /// Populates the driver metadata object. If the volume is not found, an appropriate exception is thrown (also driver metadata).
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id.</param>
        /// <param name="volumeName">Name of the volume for which to transfer allocated blocks information.</param>
        /// <param name="agent">Protected agent.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Driver metadata object.</returns>
        public DriverMetadata GetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, IAgent agent, CancellationToken cancellationToken)
        {
            // SingleOrDefault throws InvalidOperationException if the volume is listed in more
            // than one protection group. An unprotected volume, or one without files, is sent with
            // an empty file collection.
            var actualVolumeFiles = agent.Configuration.OfProtection.Get().ProtectionGroups.SelectMany(group => group.VolumeNames).SingleOrDefault(protectedVolume => protectedVolume == volumeName);
            var volumeFiles = (actualVolumeFiles != null) && (actualVolumeFiles.VolumeFiles != null) ? actualVolumeFiles.VolumeFiles : new VolumeFilesCollection();

            DriverMetadata result = CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartGetDriverMetadata(snapshotSetId.ToString(), volumeName.GuidName, volumeFiles), cancellationToken);
            return result;
        }

        /// <summary>
        /// Populate cluster driver metadata object.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="request">Hyper-V cluster metadata request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Driver metadata object</returns>
        public DriverMetadata GetClusterDriverMetadata(Guid snapshotSetId, HyperVClusterMetadataRequest request, CancellationToken cancellationToken)
        {
            DriverMetadata result = CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartGetClusterDriverMetadata(snapshotSetId.ToString(), request), cancellationToken);
            return result;
        }

        /// <summary>
        /// Populate shared folder driver metadata object.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="request">Hyper-V shared folder metadata request</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Driver metadata object</returns>
        public DriverMetadata GetSharedFolderDriverMetadata(Guid snapshotSetId, HyperVSharedFolderMetadataRequest request, CancellationToken cancellationToken)
        {
            DriverMetadata result = CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartGetSharedFolderDriverMetadata(snapshotSetId.ToString(), request), cancellationToken);
            return result;
        }

        /// <summary>
        /// Populates the driver metadata object. If the volume is not found, an appropriate exception is thrown (also driver metadata).
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id.</param>
        /// <param name="volumeName">Name of the volume for which to transfer allocated blocks information.</param>
        /// <param name="agent">Protected agent.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Driver metadata object.</returns>
        public DriverMetadata GetDriverMetadataDirectToTarget(Guid snapshotSetId, VolumeName volumeName, IAgent agent, CancellationToken cancellationToken)
        {
            var targetVolume = agent.Configuration.OfProtection.Get().ProtectionGroups.SelectMany(group => group.VolumeNames).SingleOrDefault(protectedVolume => protectedVolume == volumeName);

            // Here only a missing volume falls back to an empty collection. A found volume's
            // VolumeFiles is passed as it is.
            DriverMetadata result = CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagementDirectToTarget.StartGetDriverMetadata(snapshotSetId.ToString(), volumeName.GuidName, targetVolume != null ? targetVolume.VolumeFiles : new VolumeFilesCollection()), cancellationToken);
            return result;
        }

        /// <summary>
        /// This method used to set metadata information.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="volumeName">Name of the volume for which to transfer allocated blocks information.</param>
        /// <param name="driverMetadata">Metadata information</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override void SetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, DriverMetadata driverMetadata, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartSetDriverMetadata(snapshotSetId.ToString(), volumeName.GuidName, driverMetadata), cancellationToken);
        }

        /// <summary>
        /// This method used to set metadata information.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="volumeName">Name of the volume for which to transfer allocated blocks information.</param>
        /// <param name="driverMetadata">Metadata information</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override void SetDriverMetadataDirectToTarget(Guid snapshotSetId, VolumeName volumeName, DriverMetadata driverMetadata, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedAgentClient.HyperVTransferManagementDirectToTarget.StartSetDriverMetadata(snapshotSetId.ToString(), volumeName.GuidName, driverMetadata), cancellationToken);
        }

        /// <summary>
        /// Enables or disables logging for the volume.
        /// </summary>
        /// <param name="volumeName">Name of the volume on which to perform enabling/disabling. NULL or empty for all volumes.</param>
        /// <param name="enablement">Changes log enablement. Null value stands for current state.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override void SetVolumeEnablement(VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartSetGlobalVolumeEnablement(volumeName.GuidName, enablement), cancellationToken);
        }

        /// <summary>
        /// Enables or disables logging for the volume.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="volumeName">Name of the volume on which to perform enabling/disabling. NULL or empty for all volumes.</param>
        /// <param name="enablement">Changes log enablement. Null value stands for current state.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override void SetVolumeEnablement(Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartSetVolumeEnablement(snapshotSetId.ToString(), volumeName.GuidName, enablement), cancellationToken);
        }

        /// <summary>
        /// Enables or disables logging for the volume.
        /// </summary>
        /// <param name="snapshotSetId">Snapshot set id</param>
        /// <param name="volumeName">Name of the volume on which to perform enabling/disabling. NULL or empty for all volumes.</param>
        /// <param name="enablement">Changes log enablement. Null value stands for current state.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override void SetVolumeEnablementDirectToTarget(Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedAgentClient.HyperVTransferManagementDirectToTarget.StartSetVolumeEnablement(snapshotSetId.ToString(), volumeName.GuidName, enablement), cancellationToken);
        }

        /// <summary>
        /// Disables volume logging on all resources.
        /// </summary>
        /// <param name="volumeName">Volume name.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override void DisableVolumeLogging(string volumeName, CancellationToken cancellationToken)
        {
            // A no-op for Hyper-V virtual machines; only the warning is logged.
            _logger.Warn("We will not Disable Volume Logging for Hyper-V virtual machine.");
        }

        /// <summary>
        /// Enumerates the (new) changed blocks.
        /// </summary>
        /// <param name="volumeName">Volume name.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override ChangeLogsCollection EnumerateDriverChangeLogs(string volumeName, CancellationToken cancellationToken)
        {
            _logger.Warn("We will not Enumerate Driver Change Logs for Hyper-V virtual machine.");
            // Always empty for Hyper-V virtual machines, so callers find no change logs to
            // process.
            return new ChangeLogsCollection();
        }

        /// <summary>
        /// Deletes the driver change log file.
        /// </summary>
        /// <param name="volumeName">Volume name.</param>
        /// <param name="changeLogFile">File name to delete.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override void DeleteDriverChangeLogFile(string volumeName, string changeLogFile, CancellationToken cancellationToken)
        {
            // Hyper-V virtual machines have no driver change log files to delete.
            throw new NotSupportedException();
        }

        #endregion

        #region IMetadataProviderClient members

        /// <summary>
        /// Tests an Sql connection.
        /// </summary>
        /// <param name="instanceName">Sql server instance name.</param>
        /// <param name="connectionParameters">Sql server connection parameters.</param>
        public override void TestSqlConnection(string instanceName, ConnectionParameters connectionParameters)
        {
            string machineId = HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri);
            HyperVVirtualMachineMetadata virtualMachineMetadata = InvokeOnHypervisor(() => _generatedAgentClient.HyperVMachineMetadataManagement.GetVirtualMachineMetadata(machineId));

            var defaultWmiWrapper = _remoteVolumeMetadataService.GetDefaultWmiWrapper(virtualMachineMetadata.NetworkAdapters, connectionParameters.MetadataCredentials.DefaultCredentials);

            // When no WMI endpoint can be resolved from the adapters, the SQL test runs against an
            // empty host name.
            _remoteVolumeMetadataService.TestSqlConnection(defaultWmiWrapper != null ? defaultWmiWrapper.HostName : string.Empty, connectionParameters.MetadataCredentials, instanceName);
        }

        /// <summary>
        /// Gets the current metadata of all resources inside the host server.
        /// It queries host server itself for the specific resource type (e.g. for agent-based protection,
        /// returned protection target will be a physical machine whereas for Hyper-V protection, returned
        /// protection target will be Hyper-V cluster).
        /// </summary>
        /// <param name="metadataCredentials">Credentials to metadata service.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "The object 'newTask' cannot be disposed here because it might be used by other threads.")]
        public override AgentMetadata GetCurrentMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // The linked token fires on either service shutdown or caller cancellation. It is
            // handed to _getCurrentMetadataTask, and the source is disposed as soon as Execute
            // returns.
            using (var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancellationToken, cancellationToken))
            {
                return _getCurrentMetadataTask.Execute(() =>
                {
                    return GetCurrentMetadataInternal(metadataCredentials, cancellationToken);
                }
                , linkedCancellationTokenSource.Token
                );
            }
        }

        /// <summary>
        /// Gets the current Vm state metadata
        /// It queries host server itself for the specific resource type
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        public HyperVVirtualMachineStateMetadata GetVirtualMachineStateMetadata(CancellationToken cancellationToken)
        {
            // The state metadata is requested with the default generation of 0.
            using (var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancellationToken, cancellationToken))
            {
                return _getVirtualMachineStateMetadata.Execute(() =>
                {
                    return GetVirtualMachineStateMetadataInternal(cancellationToken);
                }
                , linkedCancellationTokenSource.Token
                );
            }
        }

        /// <summary>
        /// Gets the current metadata summary of all resources inside the host server.
        /// It queries host server itself for the specific resource type (e.g. for agent-based protection,
        /// returned protection target will be a physical machine whereas for Hyper-V protection, returned
        /// protection target will be Hyper-V cluster).
        /// </summary>
        /// <param name="metadataCredentials">Credentials to metadata service.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override AgentSummaryMetadata GetCurrentSummaryMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // Requires a non-null AgentMetadataHyperVVirtualMachine. If GetCurrentMetadata returns
            // null or another type, no summary is available and null is returned.
            var metadata = GetCurrentMetadata(metadataCredentials, cancellationToken) as AgentMetadataHyperVVirtualMachine;
            if (metadata == null)
            {
                return null;
            }

            return new AgentSummaryMetadataHyperVVirtualMachine
            {
                AgentId = metadata.AgentId,
                VirtualMachineType = metadata.VirtualMachineType,
                OSArchitecture = metadata.OSArchitecture,
                Volumes = metadata.Volumes,
                Disks = metadata.Disks,
                ExchangeMetadata = metadata.ExchangeMetadata,
                VhdSetsPaths = metadata.VhdSetsPaths
            };
        }
        #endregion

        #region IPairingProviderClient members

        /// <summary>
        /// Pairs with the specified agent prior to protection.
        /// </summary>
        /// <param name="agentPairingSettings">Pairing settings to issue to an agent as single object.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public override AgentPairingResult Pair(AgentPairingSettings agentPairingSettings, CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => Task.Run(() =>
                {
                    // The connection is reset only after Pair returns; if Pair throws,
                    // ResetConnection is not reached.
                    var response = _generatedAgentClient.HyperVPairManagement.Pair(agentPairingSettings);
                    _generatedAgentClient.HyperVPairManagement.ResetConnection();
                    return response;
                })
                .IgnoreExceptions(), cancellationToken);
        }

        /// <summary>
        /// Gets the pairing settings.
        /// </summary>
        /// <returns>Setttings.</returns>
        public override AgentPairingSettings GetPairingSettings()
        {
            var pairingSettings = _generatedAgentClient.HyperVPairManagement.GetPairingSettings();
            // The host returns the settings of every paired machine, and only this agent's entry
            // is kept. An unpaired agent gets new empty settings, never null.
            var result = pairingSettings.PairedAgentsSettings.FirstOrDefault(x => x.AgentId == AgentDescriptor.Id);
            if (result != null)
            {
                return result;
            }

            return new AgentPairingSettings();
        }

        /// <summary>
        /// Removes the pairing.
        /// </summary>
        public override void RemovePairing()
        {
            // Removes the pairing of this agent only.
            var enumerable = new GuidCollection(new[] { AgentDescriptor.Id });
            _generatedAgentClient.HyperVPairManagement.RemovePairing(enumerable);
        }
        #endregion

        #region IAgentlessClient members

        /// <summary>
        /// Attempts to connect to the underlying agent client.
        /// </summary>
        /// <returns>Virtual machine Guid id.</returns>
        public override Guid VerifyConnect(CancellationToken cancellationToken)
        {
            // Goes through InvokeOnHypervisor, so a moved machine is retried on another client and
            // inner exceptions are unwrapped.
            return InvokeOnHypervisor(() => _generatedAgentClient.HyperVMachineMetadataManagement.VerifyConnect(HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri)));
        }

        /// <summary>
        /// Attempts to connect to the underlying agent client.
        /// </summary>
        /// <returns>Virtual machine Guid id.</returns>
        /// <remarks>This method does not manage any exceptions</remarks>
        public Guid VerifyConnectForCurrentAgentClient()
        {
            // Calls the current generated client directly, with no client swap, retry or exception
            // unwrapping.
            return _generatedAgentClient.HyperVMachineMetadataManagement.VerifyConnect(HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri));
        }

        /// <summary>
        /// Attempts to connect to the underlying agent client with or without transport encryption.
        /// </summary>
        /// <returns>Virtual machine Guid id.</returns>
        public override Guid VerifyConnectWithOptionalAuthentication(bool useNtlm, CancellationToken cancellationToken)
        {
            return _generatedAgentClient.HyperVMachineMetadataManagement.VerifyConnectWithOptionalAuthentication(HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri), "false");
        }
        #endregion

        #region IHyperVRollbackAgentClient members

        /// <inheritdoc/>
        public void InitRollback(RollbackJobRequest rollbackRequest, CancellationToken cancellationToken)
        {
            // InitRollback must come first. StartRollback, GetRollbackMountDismountStatus and
            // FinalizeRollback all dereference _rollbackHelper.
            _rollbackHelper = new HyperVRollbackHelper(this, rollbackRequest, cancellationToken, _agentsProvider);
            _rollbackHelper.ShutdownAndPauseProtection();
        }

        /// <inheritdoc/>
        public override void StartRollback(StartRollbackRequest startRollbackRequest)
        {
            HyperVStartRollbackRequest hyperVStartRollbackRequest = _rollbackHelper.ToHyperVRollbackRequest(startRollbackRequest);
            _generatedAgentClient.HyperVRollbackManagement.StartRollback(hyperVStartRollbackRequest);
        }

        /// <inheritdoc/>
        public override RollbackMountDismountStatus GetRollbackMountDismountStatus()
        {
            RollbackMountDismountStatus status = _generatedAgentClient.HyperVRollbackManagement.GetRollbackMountDismountStatus(HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri));

            VolumeRollbackStatusCollection volumeRollbackStatuses = status.RollbackStatus.VolumeStatuses;
            // Entries are replaced in place, matched by volume GUID name, when pausing protection
            // failed for that volume. The agent's own status for it is then discarded.
            for (int i = 0; i < volumeRollbackStatuses.Count; i++)
            {
                VolumeRollbackStatus volumeRollbackStatus = volumeRollbackStatuses[i];

                if (!_rollbackHelper.IsPauseProtectionSucceeded(volumeRollbackStatus.Volume.GuidName))
                {
                    volumeRollbackStatuses[i] = _rollbackHelper.GetRollbackVolumeFailedStatus(volumeRollbackStatus.Volume, volumeRollbackStatus.SourceVolumeName);
                }
            }

            DiskRollbackStatusCollection diskRollbackStatuses = status.RollbackStatus.DiskStatuses;
            // Same replacement for disks, matched by disk GUID name.
            for (int i = 0; i < diskRollbackStatuses.Count; i++)
            {
                DiskRollbackStatus diskRollbackStatus = diskRollbackStatuses[i];

                if (!_rollbackHelper.IsPauseProtectionSucceeded(diskRollbackStatus.Disk.GuidName))
                {
                    diskRollbackStatuses[i] = _rollbackHelper.GetRollbackDiskFailedStatus(diskRollbackStatus.Disk, diskRollbackStatus.SourceDiskName);
                }
            }

            return status;
        }

        /// <inheritdoc/>
        public override void CancelRollback()
        {
            _generatedAgentClient.HyperVRollbackManagement.CancelRollback(HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri));
        }

        /// <inheritdoc/>
        public void FinalizeRollback()
        {
            _rollbackHelper.PowerOnAndResumeProtection();
            // The helper is cleared after power-on and resume, so any rollback call after this
            // needs a new InitRollback.
            _rollbackHelper = null;
        }

        /// <inheritdoc/>
        public override void RunPowerShellScriptFromFile(RunPowerShellScriptRequest request, CancellationToken cancellationToken)
        {
            // A no-op for Hyper-V virtual machines; the script is never run.
            _logger.Warn("We will not Run Power Shell Script From File for Hyper-V virtual machine.");
        }

        /// <inheritdoc/>
        public override void DeterminateAutomaticallyAcquiringReplayEngineAddress()
        {
            _generatedAgentClient.HyperVRollbackManagement.DeterminateAutomaticallyAcquiringReplayEngineAddress();
        }
        #endregion

        #region IHyperVVirtualMachineAgentClient members

        /// <inheritdoc/>
        public override VolumePhysicalDisksCollection GetVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartGetVolumePhysicalDisks(snapshotSetId.ToString(), volumeName.GuidName), cancellationToken);
        }

        /// <inheritdoc/>
        public override VolumePhysicalDisksCollection GetVolumePhysicalDisksDirectToTarget(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedAgentClient.TransferManagementDirectToTarget.StartGetVolumePhysicalDisks(snapshotSetId.ToString(), volumeName.GuidName), cancellationToken);
        }

        /// <inheritdoc/>
        public override ShadowCopyFilesCollection GetShadowCopyFile(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartGetShadowCopyFile(snapshotSetId.ToString(), volumeName.GuidName), cancellationToken);
        }

        /// <inheritdoc/>
        public void KeepSessionAlive(Guid snapshotSetId)
        {
            _generatedAgentClient.HyperVTransferManagement.KeepSessionAlive(snapshotSetId.ToString());
        }

        /// <inheritdoc/>
        public override void KeepCloudTransferSessionAlive()
        {
            _generatedAgentClient.HyperVCloudTransferManagement.KeepSessionAlive();
        }

        /// <inheritdoc/>
        public override void KeepSessionAliveDirectToTarget()
        {
            _generatedAgentClient.TransferManagementDirectToTarget.KeepSessionAlive();
        }

        /// <inheritdoc/>
        public override IncompatibleProductCollection FindIncompatibleProducts(IncompatibleProductCollection knownIncompatibleProducts, CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedAgentClient.HyperVTransferManagement.StartFindIncompatibleProducts(knownIncompatibleProducts), cancellationToken);
        }

        /// <inheritdoc/>
        public override IncompatibleProductCollection FindIncompatibleProductsDirectToTarget(IncompatibleProductCollection knownIncompatibleProducts, CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedAgentClient.TransferManagementDirectToTarget.StartFindIncompatibleProducts(knownIncompatibleProducts), cancellationToken);
        }

        /// <inheritdoc/>
        public bool IsAnyVssErrorDuringTransfer(Guid snapshotSetId)
        {
            return _generatedAgentClient.HyperVTransferManagement.IsAnyVssErrorDuringTransfer(snapshotSetId.ToString());
        }

        /// <inheritdoc/>
        public void DeleteShadowCopy(Guid snapshotSetId, bool isBackupSucceeded)
        {
            // The flag is sent as its string form, "True" or "False".
            _generatedAgentClient.HyperVTransferManagement.DeleteShadowCopy(snapshotSetId.ToString(), isBackupSucceeded.ToString());
        }

        /// <inheritdoc/>
        public void CancelSnapshot()
        {
            // The cancel request is identified by the agent id, not by a snapshot set id.
            _generatedAgentClient.HyperVTransferManagement.CancelSnapshot(AgentDescriptor.Id.ToString());
        }

        /// <inheritdoc/>
        public bool IsReadyToProtect()
        {
            string machineId = HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri);
            HyperVVirtualMachineMetadata virtualMachineMetadata = InvokeOnHypervisor(() => _generatedAgentClient.HyperVMachineMetadataManagement.GetVirtualMachineMetadata(machineId));

            // A machine with an export in progress is reported as not ready; otherwise it is
            // ready.
            return !virtualMachineMetadata.IsExportInProgress;
        }

        /// <inheritdoc/>
        public void ClearMetadata()
        {
            _hyperVMetadataCachingService.ClearMetadata(AgentDescriptor.Id);
        }

        /// <inheritdoc/>
        public IWmiWrapper GetDefaultWmiWrapper(BaseCredentials defaultCredentials)
        {
            string machineId = HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri);
            HyperVVirtualMachineMetadata virtualMachineMetadata = InvokeOnHypervisor(() => _generatedAgentClient.HyperVMachineMetadataManagement.GetVirtualMachineMetadata(machineId));

            return _remoteVolumeMetadataService.GetDefaultWmiWrapper(virtualMachineMetadata.NetworkAdapters, defaultCredentials);
        }

        /// <inheritdoc/>
        public bool HasCachedMetadata()
        {
            return _hyperVMetadataCachingService.HasStateMetadataInCache(AgentDescriptor.Id);
        }
        #endregion

        #region Implementation
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok")]
        private AgentMetadata GetCurrentMetadataInternal(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            _logger.Debug("Getting current metadata for the virtual machine agent '{0}' from '{1}'", AgentDescriptor.DisplayName, AgentDescriptor.HostUri);

            // Get virtual machine metadata
            string machineId = HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri);
            // The metadata timeout is read from configuration on every call and applies only to
            // this request.
            HyperVVirtualMachineMetadata virtualMachineMetadata = InvokeOnHypervisor(() => _generatedAgentClient.HyperVMachineMetadataManagement.GetVirtualMachineMetadata(machineId), _hyperVService.ReadConfiguration().GetMetadataTimeout);

            // Null comes back when an invalid response was ignored during pairing, or when the
            // host returned nothing.
            if (virtualMachineMetadata == null)
            {
                return null;
            }

            _logger.Debug("Virtual machine metadata received for the agent '{0}'", AgentDescriptor.DisplayName);

            // Agent features
            AgentFeatures agentFeatures = virtualMachineMetadata.IsSupportingTransferEncryption ? AgentFeatures.EstablishingTransferEncryptionConnection : AgentFeatures.None;

            // Normalized so that Volumes is never null on the result built below.
            if (virtualMachineMetadata.Devices == null)
            {
                virtualMachineMetadata.Devices = new VolumesCollection();
            }

            // AgentId is parsed from the machine id in the host URI; Guid.Parse throws
            // FormatException if that part is not a GUID. BiosType starts as Legacy and is changed
            // only for UEFI machines.
            AgentMetadataHyperVVirtualMachine result = new AgentMetadataHyperVVirtualMachine()
            {
                // Metadata Common
                AgentId = Guid.Parse(HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri)),
                VirtualMachineType = VirtualMachineType.HypervVM,
                BiosType = BiosType.Legacy,
                SecureBoot = virtualMachineMetadata.SecureBoot,
                NetworkAdapters = virtualMachineMetadata.NetworkAdapters,
                IPAddresses = new IPAddressesCollection(),
                Devices = new DevicesCollection(),
                Drivers = new DriversCollection(),
                Version = virtualMachineMetadata.Version,
                HostName = virtualMachineMetadata.HostName,
                FullyQualifiedDomainName = virtualMachineMetadata.FullyQualifiedDomainName,
                PhysicalMemory = virtualMachineMetadata.PhysicalMemory,
                Processors = virtualMachineMetadata.Processors,
                VirtualMachineId = virtualMachineMetadata.VirtualMachineId,
                VhdSetsPaths = virtualMachineMetadata.VhdSetsPaths,

                // Metadata Common Summary
                AgentFeatures = agentFeatures,
                Volumes = virtualMachineMetadata.Devices,

                IntegrationServicesOk = virtualMachineMetadata.IntegrationServicesOk
            };
            // Order matters: FillRelatedRemoteServers reads the PossibleOwnerHosts that
            // FillDevicesOwners sets on remote volumes.
            FillDevicesOwners(result.Volumes);
            FillRelatedRemoteServers(result);

            // Maps UEFI to generation 2 with UEFI firmware, and Legacy to generation 1 with the
            // Legacy BIOS set above. Any other value gives 0. This must run before the state
            // metadata call, which receives result.Generation.
            switch (virtualMachineMetadata.Generation)
            {
                case HyperVVirtualMachineGenerationType.UEFI:
                    result.Generation = 2;
                    result.BiosType = BiosType.UEFI;
                    break;
                case HyperVVirtualMachineGenerationType.Legacy:
                    result.Generation = 1;
                    break;
                default:
                    result.Generation = 0;
                    break;
            }

            // For an agent that is not yet protected, the result stops at host-level data. Disks,
            // OS fields, Exchange and SQL metadata stay unset, and IsOperatingSystemSupported
            // keeps its default.
            if (!IsClientForAlreadyProtectedAgent())
            {
                _logger.Debug("The virtual machine agent '{0}' is not yet protected, ignoring state related metadata", AgentDescriptor.DisplayName);
                return result;
            }

            // Get application metadata
            List<string> ipCollection = result.NetworkAdapters.SelectMany(x => x.IPAddresses.Cast<string>()).ToList();
            IWmiWrapper defaultWmiWrapper = _remoteVolumeMetadataService.GetDefaultWmiWrapper(ipCollection, metadataCredentials.DefaultCredentials);

            // Exchange and SQL collection are started here so they overlap with the state metadata
            // fetch below. They are awaited only near the end.
            var taskExchange = _remoteVolumeMetadataService.StartGetApplicationMetadata<ExchangeMetadata>(defaultWmiWrapper, ipCollection, metadataCredentials);
            var taskSql = _remoteVolumeMetadataService.StartGetApplicationMetadata<SqlMetadata>(defaultWmiWrapper, ipCollection, metadataCredentials);

            // Update agent configuration with latest state information
            IHyperVVirtualMachineAgent protectedAgent = _agentsProvider.HyperVVirtualMachineAgents[AgentDescriptor.Id];
            // Reading metadata also updates the registered protected agent's configuration as a
            // side effect.
            protectedAgent.ResourceType = virtualMachineMetadata.ResourceType;
            protectedAgent.VirtualMachineId = virtualMachineMetadata.VirtualMachineId;

            // This add for Disk Metadata
            _logger.Debug("Getting current state related metadata for the virtual machine agent '{0}' ...", AgentDescriptor.DisplayName);
            // The generation found above is passed on so that a freshly fetched state object
            // carries it.
            HyperVVirtualMachineStateMetadata stateMetadata = GetVirtualMachineStateMetadataInternal(cancellationToken, updateGeneration: result.Generation);

            if (stateMetadata != null)
            {
                // Without storage metadata, the volumes taken from Devices earlier are replaced by
                // empty collections. The debugger break happens only when a debugger is attached.
                if (stateMetadata.StorageMetadata == null)
                {
                    _logger.Error("Storage metadata for the virtual machine agent '{0}' is unavailable", AgentDescriptor.DisplayName);
                    if (Debugger.IsAttached)
                    {
                        Debugger.Break();
                    }
                    result.Volumes = new VolumesCollection();
                    result.Disks = new DiskCollection();
                }
                else
                {
                    _logger.Debug("Applying storage metadata for the virtual machine agent '{0}'", AgentDescriptor.DisplayName);
                    result.Volumes = stateMetadata.StorageMetadata.Volumes;
                    result.Disks = stateMetadata.StorageMetadata.Disks;
                }

                // OS Information

                if (stateMetadata.OSVersion != OperatingSystemFamily.None)
                {
                    protectedAgent.Configuration.HyperVVirtualMachineProtectionSettings.Change(x => x.OSVersion = stateMetadata.OSVersion);
                }

                if (stateMetadata.OSArchitecture != ProcessorArchitecture.NotSet)
                {
                    protectedAgent.Configuration.HyperVVirtualMachineProtectionSettings.Change(x => x.OSArchitecture = stateMetadata.OSArchitecture);
                }

                result.OSCaption = stateMetadata.OSCaption;
                result.OSPath = stateMetadata.OSPath;
                // Falls back to the stored setting when the machine reports nothing. For example,
                // a NotSet architecture now yields the architecture saved from an earlier run.
                result.OSArchitecture = stateMetadata.OSArchitecture == ProcessorArchitecture.NotSet ? protectedAgent.Configuration.HyperVVirtualMachineProtectionSettings.Get().OSArchitecture : stateMetadata.OSArchitecture;
                result.OSVersion = stateMetadata.OSVersion == OperatingSystemFamily.None ? protectedAgent.Configuration.HyperVVirtualMachineProtectionSettings.Get().OSVersion : stateMetadata.OSVersion;
                result.MachineState = stateMetadata.MachineState; // VM state
            }

            // Evaluated even when state metadata was unavailable; OSVersion then keeps its
            // default.
            result.IsOperatingSystemSupported = _compatibleOperatingSystemsProvider.IsOperatingSystemSupported(AgentType.AgentlessHyperVVirtualMachine, result.OSVersion.ToString());

            // Both waits honour cancellation. A faulted task surfaces as an AggregateException
            // from Wait.
            taskExchange.Wait(cancellationToken);
            taskSql.Wait(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            result.ExchangeMetadata = taskExchange.Result;
            result.SqlMetadata = taskSql.Result;
            // Runs last because it works on the completed result, including the Exchange and SQL
            // metadata just assigned.
            _remoteVolumeMetadataService.UpdateVolumeAssociationsAndPhysicalPaths(result, defaultWmiWrapper, metadataCredentials);

            return result;
        }

        /// <summary>
        /// Generation is stamped only when the cache factory runs. On a cache hit, the cached
        /// object keeps whatever Generation the filling call gave it; a fill from
        /// GetVirtualMachineStateMetadata stamps 0.
        /// </summary>
        private HyperVVirtualMachineStateMetadata GetVirtualMachineStateMetadataInternal(CancellationToken cancellationToken, int updateGeneration = 0)
        {

            // Get cached virtual machine metadata
            string machineId = HyperVVMLocation.GetMachineIdFromLocation(AgentDescriptor.HostUri);
            // The cache is keyed by the agent descriptor id, the same key used by ClearMetadata
            // and HasCachedMetadata.
            HyperVVirtualMachineStateMetadata stateMetadata = _hyperVMetadataCachingService.GetStateMetadata(
                AgentDescriptor.Id,
                () =>
                {
                    HyperVVirtualMachineStateMetadata metadata = InvokeOnHypervisor(
                        () => _generatedAgentClient.HyperVMachineMetadataManagement.GetVirtualMachineStateMetadata(machineId),
                        _hyperVService.ReadConfiguration().GetMetadataTimeout);
                    // FillDevicesOwners accepts null, so it may run before the null check.
                    FillDevicesOwners(metadata);
                    if (metadata != null)
                    {
                        metadata.Generation = updateGeneration;
                        return metadata;
                    }

                    _logger.Error("State related metadata for the virtual machine agent '{0}' is unavailable", AgentDescriptor.DisplayName);
                    // A null result is returned to the caller so the missing state metadata can be
                    // handled there.
                    return null;
                },
                cancellationToken);

            return stateMetadata;
        }

        private void SpecifyCredentialsFor(IGeneratedAgentClient agentClient)
        {
            AgentCredentials credentials = AgentDescriptor.Credentials;
            // With no credentials on the descriptor, the client keeps whatever credentials it
            // already has.
            if (credentials != null)
            {
                if (credentials.UseCoreServiceCredentials)
                {
                    agentClient.UseDefaultCredentials();
                }
                else
                {
                    NetworkCredential networkCredential;
                    if (!string.IsNullOrEmpty(credentials.UserName) && credentials.UserName.Contains("\\"))
                    {
                        int slashIndex = credentials.UserName.IndexOf("\\", StringComparison.OrdinalIgnoreCase);
                        networkCredential = new NetworkCredential(credentials.UserName.Substring(slashIndex + 1), credentials.PasswordDecrypted, credentials.UserName.Substring(0, slashIndex));
                    }
                    else
                    {
                        networkCredential = new NetworkCredential(credentials.UserName, credentials.PasswordDecrypted);
                    }

                    agentClient.UseSpecificCredentials(networkCredential);
                }
            }
        }

        /// <summary>
        /// Indicates that the client is about to connect to an agent that is already protected
        /// </summary>
        /// <returns>True if agent is protected</returns>
        private bool IsClientForAlreadyProtectedAgent()
        {
            // An empty id marks a machine that is still being paired and is never treated as
            // protected.
            return AgentDescriptor.Id != Guid.Empty && _agentsProvider.ProtectedAgents.ContainsKey(AgentDescriptor.Id);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ok")]
        private T InvokeOnHypervisor<T>(Func<T> func, TimeSpan customTimeout = default)
        {
            // Captured before any change so the finally block can always put it back.
            var oldTimeout = _generatedAgentClient.TimeoutSettings.ConnectionTimeout;
            try
            {
                // A default (zero) TimeSpan means "keep the client's current connection timeout".
                if (customTimeout != default)
                {
                    _generatedAgentClient.TimeoutSettings.ConnectionTimeout = customTimeout;
                }

                T result = func.Invoke();
                return result;
            }
            catch (Exception exception)
            {
                // When the host reports that the virtual machine does not exist, the call is
                // retried once against the generated client that UpdateAgentClient picks from the
                // agent registry. The previous client is then put back. A failure of that retry is
                // thrown from inside this catch block and is not unwrapped below.
                if (exception is VirtualMachineNotExistsException)
                {
                    // Only callers that take this retry path are serialized by this lock. The swap
                    // and restore of _generatedAgentClient is the shared state it guards.
                    lock (_updateAgentClientLock)
                    {
                        var agentClientRemembered = _generatedAgentClient;
                        UpdateAgentClient();
                        var result1 = func.Invoke();
                        // The field is restored to the client remembered before the swap, so the
                        // replacement client is used only for this one retried call.
                        _generatedAgentClient = agentClientRemembered;
                        return result1;
                    }
                }

                // Only one level of wrapping is removed. Callers see the inner exception rather
                // than the wrapper the generated client raised.
                var innerException = exception.InnerException;
                if (innerException != null)
                {
                    // While pairing, an agent that is not yet protected can return an invalid
                    // response. That case yields default(T), which is null for reference results,
                    // and GetCurrentMetadataInternal treats null as "no metadata".
                    if (innerException is InvalidResponseException)
                    {
                        // Ignore these exceptions during agent pairing
                        if (!IsClientForAlreadyProtectedAgent())
                        {
                            return default;
                        }
                    }
                    throw innerException;
                }
                throw;
            }
            finally
            {
                // Runs after the retry path too. Only ConnectionTimeout is touched here;
                // ReadWriteTimeout is left as it was.
                _generatedAgentClient.TimeoutSettings.ConnectionTimeout = oldTimeout;
            }
        }

        private void UpdateAgentClient()
        {
            // Both lookups must succeed: the VM agent by this descriptor id, and its parent
            // Hyper-V server agent. If either is missing, nothing changes and the retry reuses the
            // current client.
            if (_agentsProvider.HyperVVirtualMachineAgents.TryGetValue(AgentDescriptor.Id, out var virtualMachineAgent)
                && _agentsProvider.HyperVServerAgents.TryGetValue(virtualMachineAgent.ParentAgentId, out var serverAgent))
            {
                // First choice: the registered agent already holds a client wrapping a different
                // generated client, so that one is adopted.
                if (virtualMachineAgent.GetAgentClient() is HyperVVirtualMachineAgentClient virtualMachineAgentClient
                    && !ReferenceEquals(virtualMachineAgentClient.GeneratedAgentClient, _generatedAgentClient))
                {
                    _generatedAgentClient = virtualMachineAgentClient.GeneratedAgentClient;
                }
                else if (serverAgent.ClusterAgent != null)
                {
                    serverAgent.ClusterAgent.ProtectedClusterNodes.ForEach(node => node.UpdateOwners(ShutdownCancellationToken));
                    _generatedAgentClient = ((HyperVVirtualMachineAgentClient)virtualMachineAgent.GetAgentClient()).GeneratedAgentClient;
                }
            }
        }

        private static void FillDevicesOwners(HyperVVirtualMachineStateMetadata stateMetadata)
        {
            if (stateMetadata == null || stateMetadata.StorageMetadata == null)
            {
                return;
            }

            FillDevicesOwners(stateMetadata.StorageMetadata.Volumes);
        }

        private static void FillDevicesOwners(VolumesCollection volumes)
        {
            if (volumes == null)
            {
                return;
            }

            // Only remote virtual disks are considered. They are grouped by path root, so owner
            // hosts are looked up once per root, however many disks share it.
            var remoteDevices = volumes.OfType<HyperVDeviceAsVolume>().Where(x => x.IsRemote);
            var volumesByHost = remoteDevices.GroupBy(x => Replay.Common.Contracts.Utilities.PathWrapper.GetPathRoot(x.VirtualDiskPath));
            foreach (var volumesByHostGroup in volumesByHost)
            {
                var possibleOwners = new StringCollection(NetworkHelper.GetPossibleOwnersFor(volumesByHostGroup.Key));
                // Every volume in a group is given the same StringCollection instance.
                volumesByHostGroup.ForEach(x => x.PossibleOwnerHosts = possibleOwners);
            }
        }

        private static void FillRelatedRemoteServers(AgentMetadataHyperVVirtualMachine metadata)
        {
            // RelatedRemoteServers is always non-null, and it stays empty when there are no
            // volumes.
            metadata.RelatedRemoteServers = new StringCollection();
            if (metadata.Volumes == null)
            {
                return;
            }

            // Relies on FillDevicesOwners having set PossibleOwnerHosts on every remote volume.
            var possibleOwners = metadata.Volumes.OfType<HyperVDeviceAsVolume>().Where(x => x.IsRemote).SelectMany(x => x.PossibleOwnerHosts);
            metadata.RelatedRemoteServers.AddRange(NetworkHelper.UnifyAddresses(possibleOwners.ToList()));
        }
        #endregion
    }
}

/*
 * Drives the transfer workflow for a protected Hyper-V virtual machine by passing most
 * ITransferAgentClient calls to a HyperVVirtualMachineAgentClient. Snapshot requests are built
 * from the VM's protection groups and settings. The cluster state of the parent Hyper-V server is
 * checked before any snapshot is taken. The VM protection setting IsRequiredNodeProtection is
 * shared state between three methods: CreateHyperVRequest sets it when cluster nodes still need
 * protection, the three driver-metadata getters report IsClean as false while it is set, and
 * DeleteChangeLogsAndMarkClean clears it. VSS failures reported as warnings either fail the
 * snapshot or only raise an event, depending on the stored snapshot configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Diagnostics.CodeAnalysis;

using Microsoft.Http;

using Replay.Agent.Contracts;
using Replay.Agent.Contracts.HyperV.Transfer;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events.EventDefinitions.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.HyperV.SettingsConfiguration;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Core.Implementation.HyperV.SettingsConfiguration;
using Replay.Localization.Base.Contracts;
using Replay.Logging;


namespace Replay.Core.Implementation.HyperV.Transfer
{
    public class HyperVVirtualMachineTransferAgentClient : HyperVTransferAgentClient, ITransferAgentClient
    {
        private readonly HyperVVirtualMachineAgentClient _hyperVVirtualMachineAgentClient;
        /// <summary>
        /// The logger is used only by ValidateSnapshotResponse, to record a VSS failure that is
        /// tolerated.
        /// </summary>
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public HyperVVirtualMachineTransferAgentClient(HyperVVirtualMachineAgentClient hyperVVirtualMachineAgentClient, IProtectedAgent agent) :
            base(agent)
        {
            _hyperVVirtualMachineAgentClient = hyperVVirtualMachineAgentClient;
        }

        /// <summary>
        /// Derived classes, such as the direct-to-target client, reach the same agent client
        /// through this property.
        /// </summary>
        protected HyperVVirtualMachineAgentClient VirtualMachineAgentClient { get { return _hyperVVirtualMachineAgentClient; } }


        /// <summary>
        /// IsClean is true only when the agent reports clean and IsRequiredNodeProtection is false.
        /// For example, a clean report while the flag is true gives false, so callers treat the
        /// volume as not clean. The returned object is changed in place before it is returned.
        /// </summary>
        public virtual DriverMetadata GetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            DriverMetadata driverMetadata = _hyperVVirtualMachineAgentClient.GetDriverMetadata(snapshotSetId, volumeName, Agent, cancellationToken);
            bool isClean = driverMetadata.IsClean && (!Agent.Configuration.HyperVVirtualMachineProtectionSettings.Get().IsRequiredNodeProtection);
            driverMetadata.IsClean = isClean;
            return driverMetadata;
        }

        /// <summary>
        /// The same IsClean rule as GetDriverMetadata applies, here to cluster-level metadata.
        /// </summary>
        public override DriverMetadata GetClusterDriverMetadata(Guid snapshotSetId, HyperVClusterMetadataRequest request, CancellationToken cancellationToken)
        {
            DriverMetadata driverMetadata = _hyperVVirtualMachineAgentClient.GetClusterDriverMetadata(snapshotSetId, request, cancellationToken);
            bool isClean = driverMetadata.IsClean && (!Agent.Configuration.HyperVVirtualMachineProtectionSettings.Get().IsRequiredNodeProtection);
            driverMetadata.IsClean = isClean;
            return driverMetadata;
        }

        /// <summary>
        /// The same IsClean rule applies to shared-folder metadata.
        /// </summary>
        public override DriverMetadata GetSharedFolderDriverMetadata(Guid snapshotSetId, HyperVSharedFolderMetadataRequest request, CancellationToken cancellationToken)
        {
            DriverMetadata driverMetadata = _hyperVVirtualMachineAgentClient.GetSharedFolderDriverMetadata(snapshotSetId, request, cancellationToken);
            bool isClean = driverMetadata.IsClean && (!Agent.Configuration.HyperVVirtualMachineProtectionSettings.Get().IsRequiredNodeProtection);
            driverMetadata.IsClean = isClean;
            return driverMetadata;
        }

        public virtual void SetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, DriverMetadata driverMetadata, CancellationToken cancellationToken)
        {
            _hyperVVirtualMachineAgentClient.SetDriverMetadata(snapshotSetId, volumeName, driverMetadata, cancellationToken);
        }

        public virtual void DeleteSnapshot(Guid snapshotSetId, TimeSpan deleteSnapshotTimeout, DeleteSnapshotRequest request, CancellationToken cancellationToken)
        {
            _hyperVVirtualMachineAgentClient.DeleteSnapshot(snapshotSetId, request, cancellationToken);
        }

        public virtual Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return _hyperVVirtualMachineAgentClient.GetVolumeAllocatedBlocks(snapshotSetId, volumeName, cancellationToken);
        }

        public HttpResponseMessage GetRecordsHash(Guid snapshotSetId, VolumeName volumeName, Stream recordsOffsets)
        {
            return _hyperVVirtualMachineAgentClient.GetRecordsHash(snapshotSetId, volumeName, recordsOffsets);
        }

        /// <exception cref="HyperVVssFailedException">Vss exception during taking snapshot</exception>
        public virtual TakeSnapshotResponse TakeSnapshot(TimeSpan snapshotTimeout, TakeSnapshotRequest request, CancellationToken cancellationToken)
        {
            TakeSnapshotHyperVRequest hyperVRequest = CreateHyperVRequest(request);

            TakeSnapshotHyperVResponse response = _hyperVVirtualMachineAgentClient.TakeSnapshot(snapshotTimeout, hyperVRequest, cancellationToken);

            ValidateSnapshotResponse(response);

            return response;
        }

        public override void KeepSessionAlive(Guid snapshotSetId)
        {
            _hyperVVirtualMachineAgentClient.KeepSessionAlive(snapshotSetId);
        }

        /// <summary>
        /// Sessions of this kind are kept alive per snapshot set, so only the overload that takes
        /// an id is supported here. The direct-to-target subclass overrides this method.
        /// </summary>
        public virtual void KeepSessionAlive()
        {
            throw new NotSupportedException(@"Keeping Hyper-V agentless session alive requires specifying snapshot set id");
        }

        public virtual VolumePhysicalDisksCollection GetVolumePhysicalDisks(Guid snapshotSetId, 
            VolumeName volumeName, CancellationToken cancellationToken)
        {
            return _hyperVVirtualMachineAgentClient.GetVolumePhysicalDisks(snapshotSetId, volumeName, cancellationToken);
        }

        public ShadowCopyFilesCollection GetShadowCopyFile(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            return _hyperVVirtualMachineAgentClient.GetShadowCopyFile(snapshotSetId, volumeName, cancellationToken);
        }

        /// <summary>
        /// Changed blocks need the volume's files, so callers must use the overload that takes a
        /// VolumeFilesCollection.
        /// </summary>
        public Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, 
            CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public override Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, VolumeFilesCollection volumeFiles, CancellationToken cancellationToken)
        {
            return _hyperVVirtualMachineAgentClient.GetVolumeChangedBlocks(snapshotSetId, volumeName, volumeFiles, cancellationToken);
        }

        public virtual void SetVolumeEnablement(Guid snapshotSetId, VolumeName volumeName,
            VolumeEnablement enablement, CancellationToken cancellationToken)
        {
            _hyperVVirtualMachineAgentClient.SetVolumeEnablement(snapshotSetId, volumeName, enablement, cancellationToken);
        }

        /// <summary>
        /// The flag is cleared before the agent call. If that call then fails, the flag stays
        /// cleared, and later driver metadata is no longer forced to not clean.
        /// </summary>
        public virtual void DeleteChangeLogsAndMarkClean(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            Agent.Configuration.HyperVVirtualMachineProtectionSettings.Change(
                x => x.IsRequiredNodeProtection = false, true);

            _hyperVVirtualMachineAgentClient.DeleteChangeLogsAndMarkClean(snapshotSetId, volumeName, cancellationToken);
        }

        /// <summary>
        /// Checks which out of <paramref name="knownIncompatibleProducts"/> is actually present on machine
        /// </summary>
        public virtual IncompatibleProductCollection FindIncompatibleProducts(IncompatibleProductCollection knownIncompatibleProducts,
            CancellationToken cancellationToken)
        {
            return _hyperVVirtualMachineAgentClient.FindIncompatibleProducts(knownIncompatibleProducts, cancellationToken);
        }

        public Stream StreamVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public override void ClearBitmaps(Guid snapshotSetId)
        {
            _hyperVVirtualMachineAgentClient.ClearBitmaps(snapshotSetId);
        }

        public override void DeleteShadowCopy(Guid snapshotSetId, bool backupSuccessful)
        {
            _hyperVVirtualMachineAgentClient.DeleteShadowCopy(snapshotSetId, backupSuccessful);
        }

        public override bool IsAnyVssErrorDuringTransfer(Guid snapshotSetId)
        {
            return _hyperVVirtualMachineAgentClient.IsAnyVssErrorDuringTransfer(snapshotSetId);
        }

        public override void CancelSnapshot()
        {
            VirtualMachineAgentClient.CancelSnapshot();
        }

        /// <exception cref="HyperVVssFailedException">Vss exception during taking snapshot</exception>
        protected void ValidateSnapshotResponse(TakeSnapshotHyperVResponse response)
        {
            AgentHyperVVirtualMachineProtectionSettings config = Agent.Configuration.HyperVVirtualMachineProtectionSettings.Get();
            if (response.WarningException != null && response.WarningException.ServerException.Exception is HyperVVssFailedException)
            {
                if (config.HyperVSnapshotConfiguration == HyperVSnapshotConfiguration.VssRequired)
                {
                    throw response.WarningException.ServerException.Exception;
                }
                _logger.WarnException(response.WarningException.ServerException.Exception, @"Vss on Hyper-V host failed.");

                // This cast requires Agent to be a HyperVVirtualMachineAgent; any other agent type
                // throws InvalidCastException.
                var eventInfo = new HyperVEventDetailsInfo(Agent.DisplayName);
                ((HyperVVirtualMachineAgent)Agent).EventGenerator.GenerateEvent<HyperVMachineVssFailedEvent, HyperVEventDetailsInfo>(eventInfo);
            }
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's normal")]
        protected TakeSnapshotHyperVRequest CreateHyperVRequest(TakeSnapshotRequest request)
        {
            AgentHyperVVirtualMachineProtectionSettings config = Agent.Configuration.HyperVVirtualMachineProtectionSettings.Get();

            // VolumeFiles starts empty and is filled from the protection groups below.
            // VirtualMachineId is set to the agent's id.
            var hyperVRequest = new TakeSnapshotHyperVRequest(request)
            {
                VolumeFiles = new VolumeFilesCollection(),
                VirtualMachineId = Agent.Id
            };
            // A configuration given on an incoming TakeSnapshotHyperVRequest wins. A plain
            // TakeSnapshotRequest falls back to the stored VM setting.
            var requestedHyperVSnapshot = request as TakeSnapshotHyperVRequest;
            hyperVRequest.HyperVSnapshotConfiguration = (requestedHyperVSnapshot != null)
                ? requestedHyperVSnapshot.HyperVSnapshotConfiguration
                : config.HyperVSnapshotConfiguration;

            // Only volumes that are both in a protection group and in request.Volumes add their
            // files. A requested volume that is in no group adds none, and a volume listed in two
            // groups adds its files once for each group.
            foreach (AgentProtectionGroupConfiguration protectionGroup in Agent.Configuration.OfProtection.Get().ProtectionGroups)
            {
                foreach (AgentVolume protectedVolume in protectionGroup.VolumeNames)
                {
                    if (request.Volumes.Contains(protectedVolume))
                    {
                        hyperVRequest.VolumeFiles.AddRange(protectedVolume.VolumeFiles);
                    }
                }
            }

            // Both the VM agent and its parent Hyper-V server agent are needed for the cluster
            // checks.
            var vmAgent = (HyperVVirtualMachineAgent)Agent;
            var parentHyperVServerAgent = vmAgent.GetParentHyperVServerAgent();

            var vmAgentInfo = vmAgent.GetInfo();

            // up to Agent 6.1.2.0 we had bug with taking snapshot of volume on CSV volume
            // since 6.1.2.0 we don't have this bug, but we can't upgrade so agent 1.0.0.0 will share the version 6.1.2.0
            if ((vmAgentInfo.Version < new Version(6, 1, 2)) && (vmAgentInfo.Version != new Version(1, 0, 0, 0)))
            {
                // The ids of all protected cluster nodes are attached only when the VM is a CSV
                // resource and its volume files are on CSV.
                if (vmAgent.ResourceType == VirtualMachineResourceType.Csv && 
                    HyperVProtectionHelper.AreVolumeFilesOnCsv(hyperVRequest.VolumeFiles))
                {
                    List<string> strings =
                        parentHyperVServerAgent.ClusterAgent.ProtectedClusterNodes.Select(cn => cn.Id.ToString()).ToList();

                    hyperVRequest.ClusterAgentsIds =
                        new ClusterAgentIdsCollection(strings);
                }
            }
            else
            {
                // The checks run only when the parent server has a cluster agent and
                // AllowUnsafeClusterTransfers is off in the server protection settings.
                var hyperVClusterAgent = parentHyperVServerAgent.ClusterAgent;
                if ((hyperVClusterAgent != null) && !hyperVClusterAgent.Configuration.HyperVServerProtectionSettings.Get().AllowUnsafeClusterTransfers)
                {
                    ClusterNodeCollection nodesRequiredForProtect = hyperVClusterAgent.GetClusterNodesRequiredForProtect();
                    // The flag is set before the throw, so driver metadata reports not clean until
                    // DeleteChangeLogsAndMarkClean clears it. The node names are joined with ", ",
                    // as in "N1, N2". Aggregate cannot fail on an empty sequence here, because Any
                    // was checked first.
                    if (nodesRequiredForProtect.Any())
                    {
                        Agent.Configuration.HyperVVirtualMachineProtectionSettings.Change(x => x.IsRequiredNodeProtection = true, true);

                        var nodeNames = nodesRequiredForProtect.Select(x => x.Name).Aggregate((i, j) => i + ", " + j);
                        var details = new HyperVEventClusterNodeNotProtectedDetailsInfo(hyperVClusterAgent.DisplayName)
                        {
                            Reason = SafeFormatter.Format(HyperVLocalization.Culture, HyperVLocalization.ErrorHyperVClusterNodesNotProtected, nodeNames)
                        };
                        ((HyperVClusterAgent)hyperVClusterAgent).EventGenerator.GenerateEvent<HyperVClusterNodeNotProtectedEvent, HyperVEventClusterNodeNotProtectedDetailsInfo>(details);

                        // The same localized text is used for the event reason and for the
                        // exception message.
                        string message = SafeFormatter.Format(HyperVLocalization.Culture, HyperVLocalization.ErrorHyperVClusterNodesNotProtected, nodeNames);
                        throw new HyperVClusterNodeNotProtectedException(message);
                    }
                }
            }

            return hyperVRequest;
        }
    }
}

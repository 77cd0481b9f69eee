/*
 * Forwards the transfer operations of a Hyper-V cluster agent to the agent clients of the cluster
 * nodes. TakeSnapshot works out which active nodes host virtual machines that own each requested
 * volume's shared VHDX files. It groups the volumes into one request per chosen node and sends
 * those requests. For each volume it then stores the node client and that node's own snapshot set
 * id in a shared mapping. Later per-volume calls look the volume up in this mapping and pass the
 * node's set id, not the id they were given; whole-set calls loop over the mapping's values.
 * DeleteSnapshot empties the mapping, so TakeSnapshot has to run first in each cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Http;
using Replay.Agent.Contracts.HyperV.Transfer;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events.EventDefinitions.HyperV;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Implementation.HyperV.Agents;
using Replay.Logging;
using WCFClientBase;
using CollectionExtensions = Replay.Common.Contracts.CollectionAlgorithms.CollectionExtensions;

namespace Replay.Core.Implementation.HyperV.Transfer
{
    /// <summary>
    /// One cluster snapshot is made of several node snapshots, each with its own set id, so every
    /// operation is routed to the node that took the snapshot of the volume concerned.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Later")]
    public class HyperVClusterTransferAgentClient : HyperVTransferAgentClient, IHyperVClusterTransferAgentClient
    {
        /// <summary>
        /// Filled by the private TakeSnapshot, one new entry object per volume, and emptied by
        /// DeleteSnapshot. Volumes in the same node request share a set id and a client but not an
        /// entry object.
        /// </summary>
        private readonly IDictionary<VolumeName, SnapshotSetIdAgentClientPair> _volumeNameToSnapshotMapping;

        private IHyperVClusterAgent _agent;

        /// <summary>
        /// The aggregate set id given to the caller in the merged response. It differs from every
        /// per-node set id kept in the mapping.
        /// </summary>
        private Guid _generatedSnapshotSetId;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public HyperVClusterTransferAgentClient(IProtectedAgent agent)
            : base(agent)
        {
            // The cast throws InvalidCastException when the agent is not a cluster agent, so this
            // client can only be built for cluster agents.
            _agent = (IHyperVClusterAgent)agent;
            _volumeNameToSnapshotMapping = new Dictionary<VolumeName, SnapshotSetIdAgentClientPair>();
        }

        public void DeleteChangeLogsAndMarkClean(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            // The indexer throws KeyNotFoundException for a volume that no snapshot in this cycle
            // covered. The other per-volume methods look volumes up the same way.
            SnapshotSetIdAgentClientPair volumeMapping = _volumeNameToSnapshotMapping[volumeName];

            volumeMapping.HyperVVirtualMachineAgentClient.DeleteChangeLogsAndMarkClean(volumeMapping.SnapshotSetId, volumeName, cancellationToken);
        }

        public void DeleteSnapshot(Guid snapshotSetId, TimeSpan deleteSnapshotTimeout, DeleteSnapshotRequest request, CancellationToken cancellationToken)
        {
            // Deletes once per distinct node set id. Several volumes can map to the same node
            // snapshot, and deleting per volume would repeat the call.
            IEnumerable<SnapshotSetIdAgentClientPair> snapshotClientAndVolumePairs = GetSnapshotClientPairsWithUniqueSnapshotSetId();

            foreach (SnapshotSetIdAgentClientPair clientAndVolume in snapshotClientAndVolumePairs)
            {
                clientAndVolume.HyperVVirtualMachineAgentClient.DeleteSnapshot(clientAndVolume.SnapshotSetId, request, cancellationToken);
            }

            // The reset happens only after every delete succeeds. If a delete throws, the mapping
            // is kept, so a later retry still reaches the same nodes.
            _volumeNameToSnapshotMapping.Clear();
            _generatedSnapshotSetId = Guid.Empty;
        }

        public override DriverMetadata GetClusterDriverMetadata(Guid snapshotSetId, HyperVClusterMetadataRequest request, CancellationToken cancellationToken)
        {
            // The lookup matches on the GUID name from the request, by a linear search. If no
            // mapped volume matches, Value is null and the call below throws
            // NullReferenceException.
            SnapshotSetIdAgentClientPair volumeMapping = _volumeNameToSnapshotMapping.FirstOrDefault(x => x.Key.GuidName == request.VolumeName).Value;

            DriverMetadata driverMetadata = volumeMapping.HyperVVirtualMachineAgentClient.GetClusterDriverMetadata(
                                                            volumeMapping.SnapshotSetId,
                                                            request,
                                                            cancellationToken);

            driverMetadata.IsClean = driverMetadata.IsClean;

            return driverMetadata;
        }

        public override DriverMetadata GetSharedFolderDriverMetadata(Guid snapshotSetId, HyperVSharedFolderMetadataRequest request, CancellationToken cancellationToken)
        {
            // This uses the same GUID-name lookup as GetClusterDriverMetadata, with the same null
            // result when nothing matches.
            SnapshotSetIdAgentClientPair volumeMapping = _volumeNameToSnapshotMapping.FirstOrDefault(x => x.Key.GuidName == request.VolumeName).Value;

            DriverMetadata driverMetadata = volumeMapping.HyperVVirtualMachineAgentClient.GetSharedFolderDriverMetadata(
                                                            volumeMapping.SnapshotSetId,
                                                            request,
                                                            cancellationToken);

            driverMetadata.IsClean = driverMetadata.IsClean;

            return driverMetadata;
        }

        public Stream GetVolumeAllocatedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            SnapshotSetIdAgentClientPair volumeMapping = _volumeNameToSnapshotMapping[volumeName];

            return volumeMapping.HyperVVirtualMachineAgentClient.GetVolumeAllocatedBlocks(volumeMapping.SnapshotSetId, volumeName, cancellationToken);
        }

        public override Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, VolumeFilesCollection volumeFiles, CancellationToken cancellationToken)
        {
            SnapshotSetIdAgentClientPair volumeMapping = _volumeNameToSnapshotMapping[volumeName];

            return volumeMapping.HyperVVirtualMachineAgentClient.GetVolumeChangedBlocks(volumeMapping.SnapshotSetId, volumeName, volumeFiles, cancellationToken);
        }

        public VolumePhysicalDisksCollection GetVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            SnapshotSetIdAgentClientPair volumeMapping = _volumeNameToSnapshotMapping[volumeName];

            return volumeMapping.HyperVVirtualMachineAgentClient.GetVolumePhysicalDisks(volumeMapping.SnapshotSetId, volumeName, cancellationToken);
        }

        public override void KeepSessionAlive(Guid snapshotSetId)
        {
            // Distinct compares entries by reference, because the nested pair class does not
            // override equality. A node therefore gets one keep-alive call for each volume it
            // snapshotted.
            foreach (SnapshotSetIdAgentClientPair snapshotSetIdAgentClientPair in _volumeNameToSnapshotMapping.Values.Distinct())
            {
                snapshotSetIdAgentClientPair.HyperVVirtualMachineAgentClient.KeepSessionAlive(snapshotSetIdAgentClientPair.SnapshotSetId);
            }
        }

        public void SetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, DriverMetadata driverMetadata, CancellationToken cancellationToken)
        {
            SnapshotSetIdAgentClientPair volumeMapping = _volumeNameToSnapshotMapping[volumeName];

            volumeMapping.HyperVVirtualMachineAgentClient.SetDriverMetadata(
                    volumeMapping.SnapshotSetId,
                    volumeName,
                    driverMetadata,
                    cancellationToken);
        }

        public TakeSnapshotResponse TakeSnapshot(TimeSpan snapshotTimeout, TakeSnapshotRequest request, CancellationToken cancellationToken)
        {
            // Only volumes that are in some protection group and also in the request are kept. A
            // volume listed in two groups comes out twice.
            var volumes = from pg in _agent.Configuration.OfProtection.Get().ProtectionGroups
                          from volume in pg.VolumeNames
                          where request.Volumes.Contains(volume)
                          select volume;

            var volumesToNodesMap = new List<VolumeToNodesMap>();

            foreach (var volume in volumes)
            {
                // This query is deferred, so the node list is worked out each time AvailiableNodes
                // is enumerated, from each node's cached metadata. A node qualifies if it hosts at
                // least one virtual machine that owns the volume's shared VHDX.
                var availableNodes = from node in _agent.ActiveClusterNodes
                                     where node.GetCachedMetadata(false).HyperVServerMetadata.VirtualMachines.Any(
                                     vm => volume.SharedVhdxOwners.Contains(vm.Id))
                                     select node;

                volumesToNodesMap.Add(new VolumeToNodesMap { AvailiableNodes = availableNodes, VirtualMachineIds = volume.SharedVhdxOwners, Volume = volume });
            }

            // Grouping, sending, merging and caching all happen inside this call. On return, the
            // mapping covers every volume that was snapshotted.
            TakeSnapshotHyperVResponse hyperVResponse = TakeSnapshots(snapshotTimeout, request, volumesToNodesMap, cancellationToken);

            return hyperVResponse;
        }

        public override void ClearBitmaps(Guid snapshotSetId)
        {
            // Like KeepSessionAlive, this makes one call per mapping entry, so a node can be
            // called once for each of its volumes.
            foreach (var snapshotSetIdAgentClientPair in _volumeNameToSnapshotMapping.Values.Distinct())
            {
                snapshotSetIdAgentClientPair.HyperVVirtualMachineAgentClient.ClearBitmaps(snapshotSetIdAgentClientPair.SnapshotSetId);
            }
        }

        public void UpdateProtectedFiles(VolumeNameCollection volumeNames)
        {
            // Entries are grouped by node set id so the agent gets one update per node snapshot.
            // Requested volumes that are absent from the mapping are left out.
            var snapshotSetIdGroupsForVolumes = from x in _volumeNameToSnapshotMapping
                                                where volumeNames.Contains(x.Key)
                                                group x by x.Value.SnapshotSetId;

            foreach (var snapshotSetIdGroup in snapshotSetIdGroupsForVolumes)
            {
                VolumeNameCollection volumesCollection = new VolumeNameCollection(snapshotSetIdGroup.Select(g => g.Key));
                // The descriptor comes from the group's first entry. All entries in a group came
                // from the same node request, so they share a client.
                AgentDescriptor agentDescriptor = snapshotSetIdGroup.Select(g => g.Value.HyperVVirtualMachineAgentClient.AgentDescriptor).FirstOrDefault();

                _agent.UpdateProtectedFiles(snapshotSetIdGroup.Key, volumesCollection, agentDescriptor);
            }
        }

        /// <summary>
        /// The driver metadata of the volume, from the node that holds the volume's snapshot.
        /// </summary>
        public DriverMetadata GetDriverMetadata(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            SnapshotSetIdAgentClientPair volumeMapping = _volumeNameToSnapshotMapping[volumeName];

            return volumeMapping.HyperVVirtualMachineAgentClient.GetDriverMetadata(volumeMapping.SnapshotSetId, volumeName, _agent, cancellationToken);
        }

        /// <summary>
        /// Cluster volumes give their changed blocks per volume files (the overload with them).
        /// </summary>
        public Stream GetVolumeChangedBlocks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            // Cluster volumes have to use the overload that takes volume files, and this overload
            // always throws.
            throw new NotSupportedException();
        }

        public Stream StreamVolumePhysicalDisks(Guid snapshotSetId, VolumeName volumeName, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        public void SetVolumeEnablement(Guid snapshotSetId, VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken)
        {
            SnapshotSetIdAgentClientPair volumeMapping = _volumeNameToSnapshotMapping[volumeName];

            // The concrete node client has an overload that takes the snapshot set id. Any other
            // client implementation falls back to the overload without it.
            var nodeClient = volumeMapping.HyperVVirtualMachineAgentClient as Replay.Core.Implementation.Agents.AgentClient;
            if (nodeClient != null)
            {
                nodeClient.SetVolumeEnablement(volumeMapping.SnapshotSetId, volumeName, enablement, cancellationToken);
            }
            else
            {
                volumeMapping.HyperVVirtualMachineAgentClient.SetVolumeEnablement(volumeName, enablement, cancellationToken);
            }
        }

        /// <summary>
        /// The known incompatible products found on any active node of the cluster.
        /// </summary>
        public IncompatibleProductCollection FindIncompatibleProducts(IncompatibleProductCollection knownIncompatibleProducts, CancellationToken cancellationToken)
        {
            var result = new IncompatibleProductCollection();
            // Only active nodes are asked. A node whose client is not the concrete AgentClient
            // type is skipped.
            foreach (var node in _agent.ActiveClusterNodes)
            {
                var nodeClient = node.GetAgentClient() as Replay.Core.Implementation.Agents.AgentClient;
                if (nodeClient != null)
                {
                    // The filter drops products that an earlier node already reported, so each
                    // product appears once in the result.
                    result.AddRange(nodeClient.FindIncompatibleProducts(knownIncompatibleProducts, cancellationToken).Where(p => !result.Contains(p)));
                }
            }

            return result;
        }

        public void KeepSessionAlive()
        {
            // A cluster session is spread over several node snapshot sets, so it can only be kept
            // alive through the overload that takes a set id.
            throw new NotSupportedException("Keeping Hyper-V agentless session alive requires specifying snapshot set id");
        }

        public string GetReaderHost(VolumeName volumeName)
        {
            SnapshotSetIdAgentClientPair volumeMapping = _volumeNameToSnapshotMapping[volumeName];
            IHyperVVirtualMachineAgentClient agentClient = volumeMapping.HyperVVirtualMachineAgentClient;
            // The host is the node that holds this volume's snapshot, not the cluster agent
            // itself.
            return agentClient.Uri.DnsSafeHost;
        }

        public override void DeleteShadowCopy(Guid snapshotSetId, bool backupSuccessful)
        {
            foreach (var snapshotSetIdAgentClientPair in _volumeNameToSnapshotMapping.Values.Distinct())
            {
                snapshotSetIdAgentClientPair.HyperVVirtualMachineAgentClient.DeleteShadowCopy(
                    snapshotSetIdAgentClientPair.SnapshotSetId,
                    backupSuccessful);
            }
        }

        public override void CancelSnapshot()
        {
            // This cancels once per node set id but leaves the mapping as it is. DeleteSnapshot is
            // what clears it.
            IEnumerable<SnapshotSetIdAgentClientPair> snapshotClientAndVolumePairs = GetSnapshotClientPairsWithUniqueSnapshotSetId();

            foreach (SnapshotSetIdAgentClientPair clientAndVolume in snapshotClientAndVolumePairs)
            {
                clientAndVolume.HyperVVirtualMachineAgentClient.CancelSnapshot();
            }
        }

        public override bool IsAnyVssErrorDuringTransfer(Guid snapshotSetId)
        {
            bool isAnyVssError = false;

            foreach (SnapshotSetIdAgentClientPair snapshotClientAndVolumePair in _volumeNameToSnapshotMapping.Values.Distinct())
            {
                // Once a node reports an error, the short-circuit means the remaining clients are
                // not asked.
                isAnyVssError = isAnyVssError || snapshotClientAndVolumePair.HyperVVirtualMachineAgentClient.IsAnyVssErrorDuringTransfer(snapshotClientAndVolumePair.SnapshotSetId);
            }

            return isAnyVssError;
        }

        protected void ValidateSnapshotResponse(TakeSnapshotHyperVResponse response)
        {
            var config = HyperVSnapshotConfiguration.VmwareStyleCrashConsistency;

            // Only a VSS failure reported as a warning is handled here; other warnings pass
            // through.
            if (response.WarningException != null && response.WarningException.ServerException.Exception is HyperVVssFailedException)
            {
                // The failure is rethrown only when application consistency is required. Otherwise
                // it is logged and raised as an event, and the snapshot is kept.
                if (config == HyperVSnapshotConfiguration.RequiredApplicationConsistency)
                {
                    throw response.WarningException.ServerException.Exception;
                }

                _logger.WarnException(response.WarningException.ServerException.Exception, "Vss on Hyper-V host failed.");

                var info =
                        new HyperVEventDetailsInfo(_agent.DisplayName);

                ((HyperVVirtualMachineAgent)_agent).EventGenerator.GenerateEvent
                     <HyperVMachineVssFailedEvent, HyperVEventDetailsInfo>(info);
            }
        }

        private TakeSnapshotHyperVResponse TakeSnapshots(TimeSpan snapshotTimeout, TakeSnapshotRequest request, List<VolumeToNodesMap> volumeMap, CancellationToken cancellationToken)
        {
            var snapshotConfig = HyperVSnapshotConfiguration.RequiredCrashConsistencyFallbackToVmwareStyle;
            var hyperVSnapshotRequests = new List<TakeSnapshotHyperVRequest>();
            TakeSnapshotHyperVResponse hyperVResponse = null;

            // Fills hyperVSnapshotRequests in place with one request per chosen node.
            CreateTakeSnapshotRequests(request, volumeMap, hyperVSnapshotRequests, snapshotConfig);

            // The response passed in is null, so the first node response becomes the merged
            // result.
            hyperVResponse = TakeSnapshots(snapshotTimeout, hyperVSnapshotRequests, hyperVResponse, cancellationToken);

            // A null result means no node request was built, because every requested volume was
            // filtered out earlier.
            if (hyperVResponse == null)
            {
                throw new InvalidOperationException("None of the requested volumes belongs to a protection group, so no snapshot was taken");
            }

            // A fresh id is made for each cluster snapshot, and callers use it. The per-node ids
            // stay inside the mapping.
            _generatedSnapshotSetId = Guid.NewGuid();
            hyperVResponse.SnapshotSetId = _generatedSnapshotSetId;
            return hyperVResponse;
        }

        private void CreateTakeSnapshotRequests(TakeSnapshotRequest request, List<VolumeToNodesMap> volumeMap,
            List<TakeSnapshotHyperVRequest> hyperVSnapshotRequests,
            HyperVSnapshotConfiguration snapshotConfig)
        {
            foreach (var volume in volumeMap)
            {
                // The grouping is greedy and depends on order. Example: volume A on nodes N1 and
                // N2 creates a request for N1. Volume B on N2 and N3 finds no request for either
                // node and creates one for N2. Volume C on N1 and N2 joins the N1 request, because
                // that request comes first in the list.
                TakeSnapshotHyperVRequest hyperVSnapshotRequest = hyperVSnapshotRequests.FirstOrDefault(r => volume.AvailiableNodes.Any(node => node.Id == r.AgentId));

                if (hyperVSnapshotRequest != null)
                {
                    _logger.Debug("Volume '{0}' from virtual machine will be added to existing take snapshot request for agent with ID '{1}'", volume.Volume.DisplayName, hyperVSnapshotRequest.AgentId);
                    AddVolumeToExistingRequest(hyperVSnapshotRequest, volume);
                }
                else
                {
                    _logger.Debug("There is no request to which volume '{0}' could be added. New request will be created.", volume.Volume.DisplayName);
                    // The new request is added to hyperVSnapshotRequests inside the call, so later
                    // volumes can join it.
                    hyperVSnapshotRequest = CreateTakeSnapshotHyperVRequest(request, hyperVSnapshotRequests, snapshotConfig, volume);
                    _logger.Debug("Take snapshot request for volume '{0}' to agent with ID '{1}' was created", volume.Volume.DisplayName, hyperVSnapshotRequest.AgentId);
                }
            }
        }

        private static TakeSnapshotHyperVRequest CreateTakeSnapshotHyperVRequest(TakeSnapshotRequest request,
            List<TakeSnapshotHyperVRequest> hyperVSnapshotRequests,
            HyperVSnapshotConfiguration snapshotConfig,
            VolumeToNodesMap volume)
        {
            // First throws InvalidOperationException when no active node hosts an owner of the
            // volume. The first node in the deferred query is chosen.
            IHyperVServerAgent firstAvailiableNode = volume.AvailiableNodes.First();
            // This keeps only the volume's owning virtual machines that this node hosts. The first
            // of them is known to exist, because the node was chosen for hosting one.
            IEnumerable<Guid> sharedDiskOwnersOnNode = from owner in volume.VirtualMachineIds
                                                       where firstAvailiableNode.GetCachedMetadata(false).HyperVServerMetadata.VirtualMachines.Any(vm => vm.Id == owner)
                                                       select owner;

            var hypervSnapshotReq = new TakeSnapshotHyperVRequest(request)
            {
                VolumeFiles = volume.Volume.VolumeFiles,
                VirtualMachineId = sharedDiskOwnersOnNode.First(),
                AgentId = firstAvailiableNode.Id,
                HyperVSnapshotConfiguration = snapshotConfig,
                Volumes = new VolumeNameCollection()
            };

            CollectionExtensions.AddRange(hypervSnapshotReq.SharedDiskPaths, volume.Volume.VolumeFiles.Select(vf => vf.VirtualDiskPath));
            hypervSnapshotReq.SharedDiskOwners.Add(sharedDiskOwnersOnNode.First());
            hypervSnapshotReq.Volumes.Add(new VolumeName(volume.Volume.GuidName, volume.Volume.DisplayName));
            hyperVSnapshotRequests.Add(hypervSnapshotReq);

            return hypervSnapshotReq;
        }

        private static T GetInnerException<T>(Exception source)
            where T : Exception
        {
            // The search begins at source itself and then follows InnerException. It returns the
            // first exception of type T, or null if the chain ends without one.
            Exception innerException = source;

            while (innerException != null && !(innerException is T))
            {
                innerException = innerException.InnerException;
            }

            return innerException as T;
        }

        private void AddVolumeToExistingRequest(
            TakeSnapshotHyperVRequest existingRequest,
            VolumeToNodesMap volume)
        {
            CollectionExtensions.AddRange(existingRequest.VolumeFiles, volume.Volume.VolumeFiles);
            CollectionExtensions.AddRange(existingRequest.SharedDiskPaths, volume.Volume.VolumeFiles.Select(vf => vf.VirtualDiskPath));
            existingRequest.Volumes.Add(new VolumeName(volume.Volume.GuidName, volume.Volume.DisplayName));

            // The node is looked up again by id among the active nodes. First throws if that node
            // has left the active set since the request was built.
            IHyperVServerAgent selectedNode = _agent.ActiveClusterNodes.First(node => node.Id == existingRequest.AgentId);
            IEnumerable<Guid> sharedDiskOwnersOnNode = from owner in volume.VirtualMachineIds
                                                       where selectedNode.GetCachedMetadata(false).HyperVServerMetadata.VirtualMachines.Any(vm => vm.Id == owner)
                                                       select owner;

            // One owner per node request is enough. Another owner is added only when none of this
            // volume's owners on the node is listed yet. Example: with owners {VM1} already
            // listed, a volume owned by VM1 and VM2 adds nothing, while a volume owned only by VM3
            // adds VM3.
            if (!existingRequest.SharedDiskOwners.Any(x => sharedDiskOwnersOnNode.Contains(x)))
            {
                existingRequest.SharedDiskOwners.Add(sharedDiskOwnersOnNode.First());
            }
        }

        private TakeSnapshotHyperVResponse TakeSnapshots(TimeSpan snapshotTimeout, List<TakeSnapshotHyperVRequest> hyperVSnapshotRequests, TakeSnapshotHyperVResponse snapshotResponse, CancellationToken cancellationToken)
        {
            foreach (TakeSnapshotHyperVRequest hyperVSnapshotRequest in hyperVSnapshotRequests)
            {
                // The client is resolved from the virtual machine id stored in the request, which
                // ties each request to the node that hosts that virtual machine.
                IHyperVVirtualMachineAgentClient hyperVVirtualMachineAgentClient = _agent.GetHyperVVirtualMachineAgentClient(hyperVSnapshotRequest.VirtualMachineId);
                TakeSnapshotHyperVResponse hypervResponse = null;
                try
                {
                    hypervResponse = TakeSnapshot(snapshotTimeout, cancellationToken, hyperVVirtualMachineAgentClient, hyperVSnapshotRequest);
                }
                catch (ClientServerErrorException ex)
                {
                    TransferAlreadyActiveException transferEx = GetInnerException<TransferAlreadyActiveException>(ex);
                    // Only a TransferAlreadyActiveException nested in the error is handled. Every
                    // other error propagates and stops the remaining requests.
                    if (transferEx == null)
                    {
                        throw;
                    }

                    _logger.DebugException(transferEx, "Previous transfer has not been finished successfully; Previous snapshot has not been deleted");
                    string previousSnapshotId = transferEx.Id;

                    _logger.Debug("Forcibly deleting previous snapshot ID '{0}'", transferEx.Id);
                    // The stale snapshot is deleted as unsuccessful, using the id carried in the
                    // exception, and the snapshot is tried once more. A second failure is not
                    // caught.
                    hyperVVirtualMachineAgentClient.DeleteSnapshot(Guid.Parse(previousSnapshotId), new DeleteSnapshotRequest { Success = false }, cancellationToken);

                    hypervResponse = TakeSnapshot(snapshotTimeout, cancellationToken, hyperVVirtualMachineAgentClient, hyperVSnapshotRequest);
                }

                if (snapshotResponse == null)
                {
                    snapshotResponse = hypervResponse;
                }
                else
                {
                    // The merged result is consistent only if every node response is. Volume
                    // snapshots from all nodes are gathered into the first response.
                    snapshotResponse.IsConsistent &= hypervResponse.IsConsistent;
                    CollectionExtensions.AddRange(snapshotResponse.VolumeSnapshots, hypervResponse.VolumeSnapshots);
                }
            }

            return snapshotResponse;
        }

        private TakeSnapshotHyperVResponse TakeSnapshot(TimeSpan snapshotTimeout, CancellationToken cancellationToken, IHyperVVirtualMachineAgentClient hyperVVirtualMachineAgentClient, TakeSnapshotHyperVRequest hyperVSnapshotRequest)
        {
            TakeSnapshotHyperVResponse response = hyperVVirtualMachineAgentClient.TakeSnapshot(snapshotTimeout, hyperVSnapshotRequest, cancellationToken);
            // Validation runs before the mapping is written, so a response that throws here leaves
            // its volumes unmapped.
            ValidateSnapshotResponse(response);

            // Cache information about volumes and which agent client take snapshot processes for them
            hyperVSnapshotRequest.Volumes.ForEach(v => _volumeNameToSnapshotMapping[v] = new SnapshotSetIdAgentClientPair
                                                             {
                                                                 SnapshotSetId = response.SnapshotSetId,
                                                                 HyperVVirtualMachineAgentClient = hyperVVirtualMachineAgentClient
                                                             });

            return response;
        }

        private IEnumerable<SnapshotSetIdAgentClientPair> GetSnapshotClientPairsWithUniqueSnapshotSetId()
        {
            // Entries are grouped by set id and the first of each group is kept, which gives one
            // client per node snapshot. The query is deferred and reads the mapping when it is
            // enumerated.
            var snapshotClientAndVolumePairs = from pair in _volumeNameToSnapshotMapping.Values
                                               group pair by pair.SnapshotSetId into g
                                               select g.First();

            return snapshotClientAndVolumePairs;
        }

        /// <summary>
        /// Each entry links a volume to the node client that took its snapshot and to that node's
        /// set id.
        /// </summary>
        private class SnapshotSetIdAgentClientPair
        {
            public Guid SnapshotSetId { get; set; }

            public IHyperVVirtualMachineAgentClient HyperVVirtualMachineAgentClient { get; set; }
        }

        /// <summary>
        /// This holds the work for one volume while requests are grouped: the volume, the nodes
        /// that can snapshot it, and the virtual machines that own its shared VHDX.
        /// </summary>
        private class VolumeToNodesMap
        {
            public AgentVolume Volume { get; set; }

            public IEnumerable<IHyperVServerAgent> AvailiableNodes { get; set; }

            public IEnumerable<Guid> VirtualMachineIds { get; set; }
        }
    }
}

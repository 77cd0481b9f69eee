/*
 * Coordinates the Hyper-V side of a rollback: before data is restored it shuts down the affected
 * virtual machines and pauses protection on the source devices, and afterwards it resumes
 * protection and powers on again only the machines that were running. IsSharedVhdxRollback picks
 * between two paths, cluster shared disks or a single virtual machine, by checking whether any
 * requested device appears in a cluster protection group. ShutdownAndPauseProtection must run
 * first, because it fills the pause result and the initial power-state map.
 * ToHyperVRollbackRequest, the failed-status builders and PowerOnAndResumeProtection all read that
 * state. One instance holds this state for one rollback request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Agent.Contracts.HyperV.Rollback;
using Replay.Agent.Contracts.Rollback;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Core.Contracts.HyperV;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.Rollback;
using Replay.Core.Contracts.Agents;
using WCFClientBase;

namespace Replay.Core.Implementation.HyperV.Rollback
{
    public class HyperVRollbackHelper : IHyperVRollbackHelper
    {
        #region private fields

        /// <summary>
        /// Result of the most recent PauseProtection call; it stays null until
        /// ShutdownAndPauseProtection runs, and while null GetPauseProtectionError reports no error
        /// for any device.
        /// </summary>
        private PauseResumeProtectionResult _pauseProtectionResult;
        private readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();
        private IHyperVVirtualMachineAgentClient _agentClient;
        /// <summary>
        /// Maps each virtual machine id shut down by this helper to its power state before
        /// shutdown; Dictionary.Add throws on a duplicate key, so each machine can be recorded only
        /// once per instance.
        /// </summary>
        private Dictionary<Guid, VirtualMachinePowerState> _virtualMachineInitialPowerState = new Dictionary<Guid, VirtualMachinePowerState>();

        #endregion

        #region c'tor

        public HyperVRollbackHelper(IHyperVVirtualMachineAgentClient agentClient, RollbackJobRequest request, CancellationToken cancellationToken, IAgentsProvider agentsProvider)
        {
            Request = request;
            CancellationToken = cancellationToken;
            AgentsProvider = agentsProvider;
            _agentClient = agentClient;
            
        }

        #region private properties

        private string VirtualMachineDisplayName
        {
            get { return _agentClient.AgentDescriptor.DisplayName; }
        }

        private Guid VirtualMachineAgentId
        {
            get { return _agentClient.AgentDescriptor.Id; }
        }

        /// <summary>
        /// Returns null when the agents provider holds no agent under this machine's id.
        /// </summary>
        private IHyperVVirtualMachineAgent VirtualMachineAgent
        {
            get
            {
                return !AgentsProvider.HyperVVirtualMachineAgents.ContainsKey(VirtualMachineAgentId)
                    ? null
                    : AgentsProvider.HyperVVirtualMachineAgents[VirtualMachineAgentId];
            }
        }

        private Guid ClusterAgentId
        {
            get { return _agentClient.ParentClusterId; }
        }

        /// <summary>
        /// Returns null when the provider holds no cluster agent under the client's parent cluster
        /// id; IsSharedVhdxRollback and ShutdownVirtualMachine rely on this null to take the
        /// single-machine path.
        /// </summary>
        private IHyperVClusterAgent ClusterAgent
        {
            get
            {
                return !AgentsProvider.HyperVClusterAgents.ContainsKey(ClusterAgentId)
                    ? null
                    : AgentsProvider.HyperVClusterAgents[ClusterAgentId];
                    
            }
        } 

        /// <summary>
        /// Rebuilt on every read from the request: all target volume names, plus one VolumeName per
        /// target disk carrying only the disk's GuidName, so that volumes and disks can be matched
        /// together by GuidName; for example two mapped volumes and one mapped disk give three
        /// entries.
        /// </summary>
        private VolumeNameCollection SourceDevices
        {
            get
            {
                var volumeNames = Request.SourceTargetVolumesMap.Values.ToList();
                var disksNames = Request.SourceTargetDisksMap.Values.ToList();
                disksNames.ForEach(disk => volumeNames.Add(new VolumeName() {GuidName = disk.GuidName}));
                return new VolumeNameCollection(volumeNames);
            }
        }

        private Replay.Logging.ILogger Logger
        {
            get { return _logger; }
        }

        #endregion

        #endregion c'tor

        #region private properties

        private RollbackJobRequest Request { get; set; }

        private CancellationToken CancellationToken { get; set; }

        private IAgentsProvider AgentsProvider { get; set; }

        #endregion

        #region IHyperVRollbackHelper implementation

        /// <summary>
        /// Copies the generic request, sets the machine id parsed from the agent's host URI, and
        /// adds the files of the protected volumes found in the machine's and the cluster's
        /// protection groups.
        /// </summary>
        public HyperVStartRollbackRequest ToHyperVRollbackRequest(StartRollbackRequest rollbackRequest)
        {
            var hyperVrequest = new HyperVStartRollbackRequest(rollbackRequest);
            hyperVrequest.VirtualMachineId = Guid.Parse(HyperVVMLocation.GetMachineIdFromLocation(_agentClient.AgentDescriptor.HostUri));
            // Only devices whose pause succeeded are collected, so devices that failed to pause
            // get no protected files; this reads _pauseProtectionResult, so
            // ShutdownAndPauseProtection must have run first.
            List<string> successfulDevices = _pauseProtectionResult.ActionOnVolumeResults.Where(x => x.IsActionSucceeded).Select(x => x.VolumeName.GuidName).ToList();

            if (VirtualMachineAgent != null)
            {
                VirtualMachineAgent.Configuration.OfProtection.Get().ProtectionGroups.ForEach(group => group.VolumeNames
                    .Where(x => successfulDevices.Contains(x.GuidName)).ForEach(volumeName => 
                    hyperVrequest.ProtectedFiles.Add(volumeName.GuidName, volumeName.VolumeFiles)));
            }

            if (ClusterAgent != null)
            {
                ClusterAgent.Configuration.OfProtection.Get().ProtectionGroups.ForEach(group => group.VolumeNames
                    .Where(x => successfulDevices.Contains(x.GuidName)).ForEach(volumeName =>
                        hyperVrequest.ProtectedFiles.Add(volumeName.GuidName, volumeName.VolumeFiles)));
            }

            return hyperVrequest;

        }

        public void ShutdownAndPauseProtection()
        {
            if (IsSharedVhdxRollback(SourceDevices))
            {
                // Distinct makes each owner machine shut down once; a repeated id would otherwise
                // hit the duplicate-key throw in the power-state map.
                var sharedDisksOwners = ClusterAgent.GetSharedDisksOwners(SourceDevices).Distinct();

                // Cached summary metadata is used when present; a fresh fetch honouring the
                // cancellation token happens only when the cache returns null.
                var cachedSummaryMetadata =
                    ClusterAgent.GetCachedSummaryMetadata() ?? ClusterAgent.GetSummaryMetadata(CancellationToken);

                // These names serve only the log line below; the shutdown itself works on the
                // agent ids.
                var sharedDisksOwnersNames = cachedSummaryMetadata.HyperVServerMetadata.VirtualMachines
                                                                           .Where(vm => sharedDisksOwners.Contains(vm.Id))
                                                                           .Select(vm => vm.Name);

                Logger.Debug("Start to shutdown shared disks owners: {0}.", string.Join(", ", sharedDisksOwnersNames));

                // Owners are shut down before protection of the shared disks is paused, and each
                // one's prior power state is recorded for the later power-on.
                sharedDisksOwners.ForEach(virtualMachineAgentId => ShutdownVirtualMachine(virtualMachineAgentId));

                Logger.Debug("Performing shared disks restore. Pause protection of {0} Hyper-V Cluster shared disks.", ClusterAgent.DisplayName);
                _pauseProtectionResult = ClusterAgent.PauseProtection(SourceDevices);
            }
            else
            {
                Logger.Debug("Shutdown {0} virtual machine.", VirtualMachineDisplayName);
                // Shutdown reports the state the machine had beforehand, which decides whether
                // PowerOnAndResumeProtection starts it again.
                _virtualMachineInitialPowerState.Add(VirtualMachineAgentId, _agentClient.Shutdown().InitialPowerState);

                Logger.Debug("Pause protection of {0} virtual machine.", VirtualMachineDisplayName);
                _pauseProtectionResult = VirtualMachineAgent.PauseProtection(SourceDevices);
            }
        }

        /// <summary>
        /// Re-evaluates the shared-disk check to resume protection on the same agent that paused
        /// it, then powers on only machines recorded as PoweredOn, so machines that were off before
        /// the rollback stay off.
        /// </summary>
        public void PowerOnAndResumeProtection()
        {

            if (IsSharedVhdxRollback(SourceDevices))
            {
                Logger.Debug("Resume protection of {0} Hyper-V Cluster shared disks.", ClusterAgent.DisplayName);
                ClusterAgent.ResumeProtection(SourceDevices);
            
            }
            else
            {
                Logger.Debug("Resume protection of {0} virtual machine.", VirtualMachineDisplayName);
                VirtualMachineAgent.ResumeProtection(SourceDevices);
            }

            _virtualMachineInitialPowerState.Where(vmps => vmps.Value == VirtualMachinePowerState.PoweredOn)
                .ForEach(vmps => PowerOnVirtualMachine(vmps.Key));
        }

        /// <summary>
        /// Also true when the device is absent from the pause results or no pause has happened yet.
        /// </summary>
        public bool IsPauseProtectionSucceeded(string deviceGuidName)
        {
            return GetPauseProtectionError(deviceGuidName) == null;
        }

        /// <summary>
        /// Builds a finished, not-running status with zero bytes that carries the pause error;
        /// valid only for a device whose pause failed, otherwise it throws.
        /// </summary>
        public VolumeRollbackStatus GetRollbackVolumeFailedStatus(VolumeName volumeName, string sourceVolumeName)
        {
            var exception = GetPauseProtectionError(volumeName.GuidName);
            if (exception == null)
                throw new InvalidOperationException("Non-null exception object expected");

            return new VolumeRollbackStatus
            {
                BytesRestoredSoFar = 0,
                FailureReason = new ServerError(exception),
                IsFinished = true,
                IsRunning = false,
                SourceVolumeName = sourceVolumeName,
                TotalBytesToRestore = 0,
                Volume = volumeName
            };
        }

        /// <summary>
        /// Same shape as the volume variant, keyed by the disk's GuidName; it throws when that disk
        /// has no recorded pause failure.
        /// </summary>
        public DiskRollbackStatus GetRollbackDiskFailedStatus(DiskName diskName, string sourceDiskName)
        {
            var exception = GetPauseProtectionError(diskName.GuidName);
            if (exception == null)
                throw new InvalidOperationException("Non-null exception object expected");

            return new DiskRollbackStatus
            {
                BytesRestoredSoFar = 0,
                Disk = diskName,
                FailureReason = new ServerError(exception),
                IsFinished = true,
                IsRunning = false,
                SourceDiskName = sourceDiskName,
                TotalBytesToRestore = 0
            };
        }

        #endregion

        #region private methods

        /// <summary>
        /// Uses the helper's own client when the id is its machine; otherwise it asks the cluster
        /// agent. When no client is found the machine is neither shut down nor recorded, so it is
        /// also never powered on later.
        /// </summary>
        private void ShutdownVirtualMachine(Guid virtualMachineAgentId)
        {
            IHyperVVirtualMachineAgentClient virtualMachineAgentClient = null;
            string virtualMachineAgentDisplayName = null;

            if (virtualMachineAgentId == VirtualMachineAgentId)
            {
                virtualMachineAgentClient = _agentClient;
                virtualMachineAgentDisplayName = VirtualMachineDisplayName;
            }

            else if (ClusterAgent != null)
            {
                virtualMachineAgentClient = ClusterAgent.GetHyperVVirtualMachineAgentClient(virtualMachineAgentId);
                virtualMachineAgentDisplayName = ClusterAgent.GetHyperVVirtualMachineSummary(virtualMachineAgentId).Name;
            }

            if (virtualMachineAgentClient != null)
            {
                Logger.Debug("Shutdown {0} virtual machine.", virtualMachineAgentDisplayName);
                _virtualMachineInitialPowerState.Add(virtualMachineAgentId, virtualMachineAgentClient.Shutdown().InitialPowerState);
            }
        }

        /// <summary>
        /// Resolves the client the same way as ShutdownVirtualMachine; a machine without a client
        /// is silently skipped.
        /// </summary>
        private void PowerOnVirtualMachine(Guid virtualMachineId)
        {
            IHyperVVirtualMachineAgentClient virtualMachineAgentClient = null;
            string virtualMachineAgentDisplayName = null;

            if (virtualMachineId == VirtualMachineAgentId)
            {
                virtualMachineAgentClient = _agentClient;
                virtualMachineAgentDisplayName = VirtualMachineDisplayName;
            }
            else if (ClusterAgent != null)
            {
                virtualMachineAgentClient = ClusterAgent.GetHyperVVirtualMachineAgentClient(virtualMachineId);
                virtualMachineAgentDisplayName = ClusterAgent.GetHyperVVirtualMachineSummary(virtualMachineId).Name;
            }


            if (virtualMachineAgentClient != null)
            {
                try
                {
                    Logger.Debug("Power on {0} virtual machine.", virtualMachineAgentDisplayName);
                    virtualMachineAgentClient.PowerOn();
                }
                catch (ClientServerErrorException ex)
                {
                    // Inside a cluster, a missing-machine error can come from stale cached
                    // metadata, so the cache is refreshed and the power-on is retried once with a
                    // new client; a second failure propagates to the caller.
                    if (ClusterAgent != null && ex.InnerException is VirtualMachineNotExistsException)
                    {
                        Logger.Debug("Error while powering on {0} virtual machine. Retrying with fresh metadata...",
                            virtualMachineAgentDisplayName);

                        ClusterAgent.ForceMetadataCacheUpdate();

                        virtualMachineAgentClient = ClusterAgent.GetHyperVVirtualMachineAgentClient(virtualMachineId);

                        virtualMachineAgentClient.PowerOn();
                    }
                    else
                    {
                        // Any other server error is rethrown unchanged, keeping its original stack
                        // trace.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the exception of the first failed pause result for the given GuidName;
        /// successful results for the same name are ignored.
        /// </summary>
        private Exception GetPauseProtectionError(string deviceGuidName)
        {
            if (_pauseProtectionResult == null)
                return null;

            var actionOnVolumeResult =
                _pauseProtectionResult.ActionOnVolumeResults.FirstOrDefault(
                    x => x.VolumeName.GuidName == deviceGuidName && !x.IsActionSucceeded);

            return actionOnVolumeResult != null ? actionOnVolumeResult.Exception : null;
        }

        /// <summary>
        /// True when any of the given GuidNames appears in any cluster protection group; for
        /// example, one cluster-protected disk among three source devices is enough. Without a
        /// cluster agent it is always false.
        /// </summary>
        private bool IsSharedVhdxRollback(IEnumerable<VolumeName> volumeNames)
        {
            if (ClusterAgent == null)
                return false;
            
            var agentProtectionGroupConfigurationCollection = ClusterAgent.Configuration.OfProtection.Get().ProtectionGroups;
            var volumeGuids = volumeNames.Select(vn => vn.GuidName).ToList();
            return agentProtectionGroupConfigurationCollection.SelectMany(pg => pg.VolumeNames).Any(vn => volumeGuids.Contains(vn.GuidName));
        }

#endregion
    }
}

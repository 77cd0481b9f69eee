/*
 * Presents an agentless VMware virtual machine to the Core as an agent, passing almost every
 * machine operation to the injected IEsxVirtualMachineClient. Metadata flows from
 * GetCurrentMetadata through GetCurrentMetadataInternal. For machines not yet protected, that
 * method serves a cached vSphere entry or builds basic data from the VM configuration. For
 * protected machines it also re-enables change block tracking, reads volumes and Exchange/SQL
 * data, and caches the result. Backup preparation first makes sure CBT is on and, on older
 * servers, resets it under a shared lock when large disks changed size, recording disk capacities
 * in the protection settings. Rollback state lives in one runner field that later status and
 * cancel calls read, and pairing writes this core's id into the machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Authentication;
using System.Security.Permissions;
using System.Threading;
using Replay.Agent.Contracts.DriverChangeLogs;
using Replay.Agent.Contracts.Pairing;
using Replay.Agent.Contracts.Rollback;
using Replay.Agent.Contracts.Transfer;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Export;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Contracts.Utilities.Converters;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Implementation.Storage;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Core.Contracts.VSphere.MetadataCaching;
using Replay.Core.Implementation.ApplicationSupport;
using Replay.Core.Implementation.VSphere.DiskVolumes;
using Replay.Core.Implementation.VSphere.Rollback;
using Replay.Core.Implementation.VSphere.Transfer;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.Common.Contracts.CollectionAlgorithms;
using VimApi;

namespace Replay.Core.Implementation.VSphere
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is complicated class")]
    public partial class EsxVirtualMachineAgentClient : BaseEsxAgentClient, IEsxVirtualMachineAgentClientInternal
    {
        /// <summary>
        /// Servers at or above this version return early from
        /// TryFixChangedDiskAreasForExtendedVirtualDisks; older servers go on to compare large disk
        /// capacities against the stored ones.
        /// </summary>
        private static readonly Version MinEsxServerVersionWithoutChangedBlockTrackingProblem = new Version(6, 0, 0, 2494585);
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// 128 * 1024 * 1024 KB is 134,217,728 KB, i.e. 128 GiB; only disks whose capacityInKB is
        /// at least this are compared when deciding whether a CBT reset is needed.
        /// </summary>
        private const long CriticalVirtualDiskSizeInKb = 128L * 1024 * 1024;
        /// <summary>
        /// Machine, disk, snapshot and server calls all go through this client; this class adds its
        /// own state only in the task guards, the lock and the rollback runner below.
        /// </summary>
        private readonly IEsxVirtualMachineClient _virtualMachineClient;
        private readonly IVSphereService _vsphereService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IMetadataCacheService _metadataCacheService;
        private readonly ICompatibleOperatingSystemsProvider _compatibleOperatingSystemsProvider;
        private readonly IRemoteVolumeMetadataService _remoteVolumeMetadataService;
        private readonly IVSphereMetadataCachingService _vsphereMetadataCachingService;
        /// <summary>
        /// Held both by EnableChangeBlockTracking and by the multi-step ResetCbt, so on this
        /// instance a plain enable can never land between the reset's disable and enable steps.
        /// </summary>
        private readonly object _agentIdLock = new object();
        /// <summary>
        /// Each of these four guards wraps one public operation; every call of that operation goes
        /// through the same SingletonTask instance with a token linked to shutdown.
        /// </summary>
        private readonly SingletonTask<AgentMetadata> _getCurrentMetadataTask = new SingletonTask<AgentMetadata>();
        private readonly SingletonTask<Guid> _verifyConnectTask = new SingletonTask<Guid>();
        private readonly SingletonTask _prepareForBackupTask = new SingletonTask();
        private readonly SingletonTask _endBackupTask = new SingletonTask();
        /// <summary>
        /// Assigned by StartRollback and read by the status, cancel and metadata paths; it stays
        /// null until the first rollback, and afterwards it keeps the last runner even once that
        /// runner has finished.
        /// </summary>
        private EsxRollbackRunner _rollbackExecutor;

        public EsxVirtualMachineAgentClient(
            AgentDescriptor agentDescriptor,
            IMetadataCacheService metadataCacheService,
            IRecoveryPointsProvider recoveryPointsProvider,
            IEsxVirtualMachineClient esxVirtualMachineClient,
            IVSphereService vsphereService,
            IAgentsProvider agentsProvider,
            ICompatibleOperatingSystemsProvider compatibleOperatingSystemsProvider,
            IRemoteVolumeMetadataService remoteVolumeMetadataService,
            IVSphereMetadataCachingService vsphereMetadataCachingService,
            CancellationToken shutdownCancellationToken)
            : base(
                agentDescriptor,
                metadataCacheService,
                recoveryPointsProvider,
                agentsProvider,
                shutdownCancellationToken)
        {
            _metadataCacheService = metadataCacheService;
            _virtualMachineClient = esxVirtualMachineClient;
            _vsphereService = vsphereService;
            _agentsProvider = agentsProvider;
            _compatibleOperatingSystemsProvider = compatibleOperatingSystemsProvider;
            _remoteVolumeMetadataService = remoteVolumeMetadataService;
            _vsphereMetadataCachingService = vsphereMetadataCachingService;
        }

        /// <summary>
        /// An AuthenticationException while fetching the machine is reported as false rather than
        /// thrown, so a caller polling this flag does not fail on rejected vSphere credentials.
        /// </summary>
        public bool IsConsolidationNeeded
        {
            get
            {
                IEsxVirtualMachine virtualMachine;
                try
                {
                    virtualMachine = _virtualMachineClient.GetVirtualMachine(false);
                }
                catch (AuthenticationException)
                {
                    return false;
                }

                return virtualMachine.IsConsolidationNeeded;
            }
        }

        /// <summary>
        /// Each read fetches the machine again and takes the IP from its summary; the value can be
        /// null, which GetCurrentMetadataInternal checks before adding it to IPAddresses.
        /// </summary>
        public string Ip
        {
            get
            {
                var virtualMachine = _virtualMachineClient.GetVirtualMachine(true);
                return virtualMachine.GetSummary().Ip;
            }
        }

        public bool IsLogTruncationSupported
        {
            get
            {
                var virtualMachine = _virtualMachineClient.GetVirtualMachine(true);
                return virtualMachine.IsLogTruncationSupported;
            }
        }

        /// <summary>
        /// The id comes from the agent id cached on the machine, not from AgentDescriptor;
        /// IsClientForAlreadyProtectedAgent uses AgentDescriptor.Id instead, and this Id is what
        /// the protected-agent lookups below use.
        /// </summary>
        protected override Guid Id
        {
            get
            {
                var virtualMachine = _virtualMachineClient.GetVirtualMachine(true);
                return virtualMachine.GetCachedAgentId();
            }
        }

        /// <summary>
        /// Defaults to true when the machine isn't among the protected agents or has no ESX
        /// protection settings, so only stored settings can turn it off; it is read once each time
        /// a transfer client is created.
        /// </summary>
        private bool AllowInvalidUsedCapacityTransfer
        {
            get
            {
                IProtectedAgent protectedAgent;
                if (_agentsProvider.ProtectedAgents.TryGetValue(Id, out protectedAgent))
                {
                    var esxVirtualMachineProtectionSettings = protectedAgent.Configuration.EsxVirtualMachineProtectionSettings.Get();
                    if (esxVirtualMachineProtectionSettings != null)
                        return esxVirtualMachineProtectionSettings.AllowInvalidUsedCapacityTransfer;
                }

                return true;
            }
        }

        /// <summary>
        /// Read from the metadata cache on every use; Pair and RemovePairing compare it with the
        /// core id stored in the virtual machine.
        /// </summary>
        private Guid CoreId => _metadataCacheService.GetCoreMetadata().CoreId;

        /// <summary>
        /// False unless the machine is protected and its settings explicitly allow it; this gates
        /// both TryEnableChangeBlockTracking and the CBT reset whenever user snapshots exist.
        /// </summary>
        private bool AllowDeleteUserSnapshots
        {
            get
            {
                bool allowDeleteUserSnapshots = false;
                IProtectedAgent protectedAgent;
                if (_agentsProvider.ProtectedAgents.TryGetValue(Id, out protectedAgent))
                    allowDeleteUserSnapshots = protectedAgent.Configuration.EsxVirtualMachineProtectionSettings.Get()?.AllowDeleteUserSnapshots ?? false;

                return allowDeleteUserSnapshots;
            }
        }

        /// <summary>
        /// Throws AgentIsOfflineException only when the host is known and not connected; a null
        /// HostSystem passes the check. For machines not yet protected, a clone's ids are replaced
        /// first, so the agent id returned is the new one.
        /// </summary>
        public override Guid VerifyConnect(CancellationToken cancellationToken)
        {
            // Linking the shutdown and caller tokens lets either one stop the wait; the linked
            // source is disposed once Execute returns.
            using (var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancellationToken, cancellationToken))
            {
                return _verifyConnectTask.Execute(() =>
                {
                    var virtualMachine = _virtualMachineClient.GetVirtualMachine(false);
                    if (virtualMachine.HostSystem != null && virtualMachine.HostSystem.ConnectionState != EsxHostSystemConnectionState.Connected)
                        throw new AgentIsOfflineException(VSphereLocalization.ErrorHostIsUnreachable);

                    if (!IsClientForAlreadyProtectedAgent())
                        UpdateAgentIdForClonnedVirtualMachine();

                    // Read after UpdateAgentIdForClonnedVirtualMachine, so a clone reports the
                    // fresh agent id written there rather than the copied one.
                    return virtualMachine.GetAgentId();
                },
                    combinedCts.Token);
            }
        }

        public void ConsolidateDisks(Action<int, int> progressCallback, CancellationToken cancellationToken)
        {
            _virtualMachineClient.ConsolidateDisks(progressCallback, cancellationToken);
        }

        public EsxVolumeMetadataCollection GetCachedVolumesMetadata()
        {
            return _virtualMachineClient.GetCachedVolumesMetadata();
        }

        /// <summary>
        /// Returns null, not an empty collection, when volume metadata can't be read for
        /// authentication reasons, so callers must tell "unknown" apart from "no volumes on NFS".
        /// </summary>
        public VolumeNameCollection GetVolumesResidingOnNfs()
        {
            var volumes = new VolumeNameCollection();
            EsxVolumeMetadataCollection cachedVolumesMetadata;
            try
            {
                cachedVolumesMetadata = GetCachedVolumesMetadata();
            }
            catch (AuthenticationException exception)
            {
                _logger.DebugException(exception, "Unable to get volumes metadata");
                return null;
            }

            var virtualDisks = _virtualMachineClient.GetVirtualDisks();
            foreach (var volume in cachedVolumesMetadata)
            {
                // Volumes are matched to disks by DiskNumber equal to the device key; when no disk
                // matches, the result is null, which IsLocatedOnNfsDatastore treats as not on NFS.
                var virtualDisk = virtualDisks.FirstOrDefault(x => x.key == volume.DiskNumber);
                if (IsLocatedOnNfsDatastore(virtualDisk))
                    volumes.Add(new VolumeName(volume.Name, volume.DisplayName));
            }

            return volumes;
        }

        /// <summary>
        /// The description is set only when the machine client implements
        /// IVMProxyProcessDescriptor, and otherwise the call does nothing; the second
        /// GetTransferAgentClient overload casts directly and so requires it.
        /// </summary>
        public void SetVMProxyProcessDescriptionForClient(VMProxyProcessDescription proxyProcessDescription)
        {
            var processDescriptor = _virtualMachineClient as IVMProxyProcessDescriptor;
            if (processDescriptor != null)
                processDescriptor.ProxyProcessDescription = proxyProcessDescription;
        }

        /// <summary>
        /// CBT must be on, and large extended disks reset when needed, before the snapshot is
        /// taken; EnsureChangeBlockTrackingEnabled throws and stops the preparation if either can't
        /// be achieved.
        /// </summary>
        public void PrepareForBackupOrRestore(TimeSpan takeSnapshotTimeout, TimeSpan cleanSnapshotTimeout, ShadowCopyType shadowCopyType, CancellationToken cancellationToken)
        {
            using (var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancellationToken, cancellationToken))
            {
                _prepareForBackupTask.Execute(() =>
                {
                    // Cbt enablement should be performed internally on behalf of users
                    EnsureChangeBlockTrackingEnabled(cancellationToken);

                    // Checked between the CBT work and the snapshot, because the CBT step may
                    // reconfigure the machine, remove snapshots and take a while.
                    cancellationToken.ThrowIfCancellationRequested();
                    _virtualMachineClient.PrepareForBackupOrRestore(
                        takeSnapshotTimeout,
                        cleanSnapshotTimeout,
                        shadowCopyType,
                        combinedCts.Token);
                },
                    combinedCts.Token);
            }
        }

        public void EndBackupOrRestore(TimeSpan cleanSnapshotTimeout, CancellationToken cancellationToken)
        {
            using (var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancellationToken, cancellationToken))
            {
                // Uses its own task guard, separate from the one PrepareForBackupOrRestore uses,
                // and passes the timeout through to the machine client's snapshot cleanup.
                _endBackupTask.Execute(() => { _virtualMachineClient.EndBackupOrRestore(cancellationToken, cleanSnapshotTimeout); }, combinedCts.Token);
            }
        }

        public void RemoveAllSnapshots(CancellationToken cancellationToken)
        {
            _virtualMachineClient.GetVirtualMachine(false).RemoveAllSnapshots(cancellationToken);
        }

        /// <summary>
        /// Takes the same lock as ResetCbt so that this enable is serialized with the reset
        /// sequence on this instance.
        /// </summary>
        public void EnableChangeBlockTracking(CancellationToken cancellationToken)
        {
            lock (_agentIdLock)
                _virtualMachineClient.GetVirtualMachine(false).EnableChangeBlockTracking(cancellationToken);
        }

        public void PowerOn(CancellationToken cancellationToken)
        {
            _virtualMachineClient.GetVirtualMachine(false).PowerOn(cancellationToken);
        }

        public bool Shutdown(CancellationToken cancellationToken)
        {
            return _virtualMachineClient.Shutdown(cancellationToken);
        }

        public void Reconfigure(VirtualMachineConfigSpec virtualMachineConfigSpec, CancellationToken cancellationToken)
        {
            _virtualMachineClient.GetVirtualMachine(false).Reconfig(virtualMachineConfigSpec, cancellationToken);
        }

        public void DeleteChangeTrackingFiles(CancellationToken cancellationToken)
        {
            _virtualMachineClient.GetVirtualMachine(false).DeleteChangeTrackingFiles(cancellationToken);
        }

        public IEsxVolumeReaderWriter CreateVolumeReaderWriter(VolumeName volumeName, CancellationToken cancellationToken, bool isReadOnly = true)
        {
            return _virtualMachineClient.CreateVolumeReaderWriter(volumeName, cancellationToken, isReadOnly);
        }

        public override void DisableVolumeLogging(string volumeName, CancellationToken cancellationToken)
        {
            // Not used right now
        }

        /// <summary>
        /// No change-tracking driver runs inside an agentless machine, so it keeps no change logs.
        /// </summary>
        public override ChangeLogsCollection EnumerateDriverChangeLogs(string volumeName, CancellationToken cancellationToken)
        {
            return new ChangeLogsCollection();
        }

        /// <summary>
        /// The guest's credentials are right when the machine's metadata can be read with them.
        /// </summary>
        public override AgentMetadata VerifyCredentials(MetadataCredentials metadataCredentials)
        {
            // Passes CancellationToken.None, so a credential check runs to completion unless
            // shutdown cancels it through the token linked in GetCurrentMetadata; any failure
            // reading metadata surfaces as the check failing.
            return GetCurrentMetadata(metadataCredentials, CancellationToken.None);
        }

        /// <summary>
        /// Protected status is worked out again on each call; the test goes to the guest's primary
        /// IP from the summary and uses the metadata credentials, not the connection parameters'
        /// other fields.
        /// </summary>
        public override void TestSqlConnection(string instanceName, ConnectionParameters connectionParameters)
        {
            var virtualMachine = _virtualMachineClient.GetVirtualMachine(!IsClientForAlreadyProtectedAgent());
            var summary = virtualMachine.GetSummary();
            _remoteVolumeMetadataService.TestSqlConnection(summary.Ip, connectionParameters.MetadataCredentials, instanceName);
        }

        public override AgentMetadata GetCurrentMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            using (var combinedCts = CancellationTokenSource.CreateLinkedTokenSource(ShutdownCancellationToken, cancellationToken))
            {
                return _getCurrentMetadataTask.Execute(() => GetCurrentMetadataInternal(metadataCredentials, cancellationToken), combinedCts.Token);
            }
        }

        /// <summary>
        /// Costs as much as a full GetCurrentMetadata call; for machines not yet protected, Volumes
        /// and Disks come through empty, since only the protected path fills them.
        /// </summary>
        public override AgentSummaryMetadata GetCurrentSummaryMetadata(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            var metadata = GetCurrentMetadata(metadataCredentials, cancellationToken) as AgentMetadataEsxVirtualMachine;
            var summaryMetadata = new AgentSummaryMetadataEsxVirtualMachine
                {
                    AgentId = metadata.AgentId,
                    OSArchitecture = metadata.OSArchitecture,
                    OSCaption = metadata.OSCaption,
                    OSVersion = metadata.OSVersion,
                    Volumes = metadata.Volumes,
                    Disks = metadata.Disks,
                    ExchangeMetadata = metadata.ExchangeMetadata,
                    ChangeTrackingEnabled = metadata.ChangeTrackingEnabled,
                    HasDisksOnNfsDatastore = metadata.HasDisksOnNfsDatastore
                };

            return summaryMetadata;
        }

        /// <summary>
        /// Each call builds a new transfer client over the same shared machine client and reads
        /// AllowInvalidUsedCapacityTransfer at that moment.
        /// </summary>
        public override ITransferAgentClient GetTransferAgentClient()
        {
            return new EsxVirtualMachineTransferAgentClient(
                AgentDescriptor,
                _virtualMachineClient,
                RecoveryPointsProvider,
                AllowInvalidUsedCapacityTransfer,
                ShutdownCancellationToken);
        }

        /// <summary>
        /// The cast throws InvalidCastException when the machine client lacks the interface; the
        /// description set here stays on the shared machine client after the call returns.
        /// </summary>
        public ITransferAgentClient GetTransferAgentClient(VMProxyProcessDescription proxyProcessDescription)
        {
            ((IVMProxyProcessDescriptor)_virtualMachineClient).ProxyProcessDescription = proxyProcessDescription;
            return new EsxVirtualMachineTransferAgentClient(
                AgentDescriptor,
                _virtualMachineClient,
                RecoveryPointsProvider,
                AllowInvalidUsedCapacityTransfer,
                ShutdownCancellationToken);
        }

        /// <summary>
        /// There is no agent inside the machine: the rollback runs here, writing the machine's disks through its server.
        /// Disks are written in parallel unless the transport the server is reached by (hot-add, NBDSSL) serializes them,
        /// as reading the volumes' metadata does.
        /// </summary>
        public override void StartRollback(StartRollbackRequest startRollbackRequest)
        {
            // The transport names are compared case-insensitively: "HotAdd" or "NBDSSL" gives
            // serial rollback, while any other value, null included, gives parallel rollback.
            var preferredTransport = _vsphereService.GetPreferredTransport(AgentDescriptor.Id);
            var isParallelDiskRollback = !string.Equals(preferredTransport, "hotadd", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(preferredTransport, "nbdssl", StringComparison.OrdinalIgnoreCase);
            // The new runner overwrites the field, so status and cancel calls made afterwards
            // refer only to this rollback.
            _rollbackExecutor = new EsxRollbackRunner(startRollbackRequest, AgentDescriptor, _virtualMachineClient, RecoveryPointsProvider, isParallelDiskRollback);
            _rollbackExecutor.Start();
        }

        /// <summary>
        /// Mount/dismount is always reported as finished, since this client has no mount step;
        /// before any rollback has started, the rollback part also reads as finished and not
        /// running.
        /// </summary>
        public override RollbackMountDismountStatus GetRollbackMountDismountStatus()
        {
            var rollbackMountDismountStatus = new RollbackMountDismountStatus()
                {
                    MountDismountStatus = new MountDismountStatus() { IsFinished = true, IsRunning = false },
                    RollbackStatus = _rollbackExecutor == null
                        ? new RollbackStatus() { IsFinished = true, IsRunning = false }
                        : _rollbackExecutor.GetRollbackStatus()
                };

            return rollbackMountDismountStatus;
        }

        /// <summary>
        /// Does nothing when no rollback has started or when the last one has already finished.
        /// </summary>
        public override void CancelRollback()
        {
            if (_rollbackExecutor != null && !_rollbackExecutor.IsFinished)
            {
                _rollbackExecutor.Cancel();
            }
        }

        public override void SetVolumeEnablement(VolumeName volumeName, VolumeEnablement enablement, CancellationToken cancellationToken)
        {
            // there is nothing to do for the ESX client
        }

        /// <summary>
        /// The agent id comes from the cached id, and the core id from the value stored on the
        /// machine, so an unpaired machine reports whatever core id it carries, for instance
        /// Guid.Empty after RemovePairing.
        /// </summary>
        public override AgentPairingSettings GetPairingSettings()
        {
            var agentPairingSettings = new AgentPairingSettings
                {
                    AgentId = Id,
                    CoreId = _virtualMachineClient.GetVirtualMachine(true).GetCoreId()
                };

            return agentPairingSettings;
        }

        /// <summary>
        /// Stamps this core's id into the machine before the base pairing runs, and writes it only
        /// when it differs, so a machine already paired here is not written to again.
        /// </summary>
        public override AgentPairingResult Pair(AgentPairingSettings agentPairingSettings, CancellationToken cancellationToken)
        {
            var virtualMachine = _virtualMachineClient.GetVirtualMachine(true);
            if (virtualMachine.GetCoreId() != CoreId)
            {
                // VM isn't protected for MRS2011 and not paired to any Core
                virtualMachine.SetCoreId(CoreId);
            }

            return base.Pair(agentPairingSettings, cancellationToken);
        }

        /// <summary>
        /// Clears the stored core id only when it is this core's, so a machine paired to another
        /// core keeps that pairing; the cached volume metadata is dropped in either case.
        /// </summary>
        public override void RemovePairing()
        {
            var virtualMachine = _virtualMachineClient.GetVirtualMachine(true);
            if (virtualMachine.GetCoreId() == CoreId)
                virtualMachine.SetCoreId(Guid.Empty);

            _virtualMachineClient.ClearCachedVolumesMetadata();
        }

        /// <summary>
        /// Passes every IP address from the summary, not just the primary one, to the metadata
        /// service that builds the wrapper.
        /// </summary>
        public IWmiWrapper GetDefaultWmiWrapper(BaseCredentials defaultCredentials)
        {
            var virtualMachine = _virtualMachineClient.GetVirtualMachine(false);
            return _remoteVolumeMetadataService.GetDefaultWmiWrapper(virtualMachine.GetSummary().AllIpAddresses, defaultCredentials);
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "This method is pretty simple; I don't know how to modify it to reduce number of used classes.")]
        private AgentMetadata GetCurrentMetadataInternal(MetadataCredentials metadataCredentials, CancellationToken cancellationToken)
        {
            // Machines not yet protected are answered from the vSphere metadata cache when it has
            // an entry; protected ones always rebuild, because they need CBT handling, volumes and
            // application data.
            if (!IsClientForAlreadyProtectedAgent())
            {
                var metadata = _vsphereMetadataCachingService.GetAgentMetadata(AgentDescriptor);
                if (metadata != default(AgentMetadata))
                    return metadata;
            }

            // The flag passed is the reverse of the protected check, the same pattern
            // TestSqlConnection uses.
            var vm = _virtualMachineClient.GetVirtualMachine(!IsClientForAlreadyProtectedAgent());
            cancellationToken.ThrowIfCancellationRequested();

            var cfg = vm.Configuration.NativeConfig;
            var summary = vm.GetSummary();
            var hw = cfg.hardware;
            // For example, a guest id containing "64Guest" gives X64 and any other gives X86; this
            // one value is used both for each processor and for the OS architecture.
            var arch = cfg.guestId.Contains("64Guest") ? ProcessorArchitecture.X64 : ProcessorArchitecture.X86;
            var coresPerSocket = (ushort)hw.numCoresPerSocket;
            // For example, numCPU 8 with numCoresPerSocket 4 gives 2 sockets, each reported as a
            // processor with 4 cores, 4 threads and ClockSpeed equal to the runtime maxCpuUsage;
            // integer division drops any remainder.
            var sockets = hw.numCPU / coresPerSocket;
            var maxCpuUsage = vm.RuntimeInfo.maxCpuUsage;

            var processors = new ProcessorCollection();
            for (var i = 0; i < sockets; ++i)
            {
                processors.Add(new Processor()
                    {
                        Architecture = arch,
                        NumberOfCores = coresPerSocket,
                        NumberOfThreads = coresPerSocket,
                        ClockSpeed = maxCpuUsage
                    });
            }

            // Volumes and Disks start empty and are filled only on the protected path. Memory
            // converts MB to bytes, e.g. memoryMB 4096 gives 4,294,967,296. An unknown host counts
            // as a supported host version.
            var agentMetadata = new AgentMetadataEsxVirtualMachine
            {
                InventoryName = summary.Name,
                HostName = summary.HostName,
                FullyQualifiedDomainName = summary.Ip,
                Version = Version,
                AgentId = Id,
                BiosType = cfg.firmware == "efi" ? BiosType.Uefi : BiosType.Bios,
                SecureBoot = cfg.bootOptions.efiSecureBootEnabled,
                Processors = processors,
                OSArchitecture = arch,
                OSCaption = cfg.guestFullName,
                OSVersion = OperatingSystemFamilyConverter.ToOperatingSystemFamilyType(cfg.guestFullName),
                Volumes = new VolumesCollection(),
                Disks = new DiskCollection(),
                NetworkAdapters = vm.NetworkAdapters,
                PhysicalMemory = (ulong)hw.memoryMB * 1024 * 1024,
                VirtualMachineType = VirtualMachineType.Vmware,
                IsVMToolsOk = summary.IsVMToolsOk,
                IsPoweredOn = summary.IsPoweredOn,
                AgentFeatures = GetAgentFeatures(),
                IsOperatingSystemSupported = _compatibleOperatingSystemsProvider.IsOperatingSystemSupported(AgentType.VSphere, cfg.guestFullName),
                IsParentEsxHostVersionSupported = vm.HostSystem?.GetSummary().IsSupportedVersion ?? true
            };

            // This is a workaround to have IP address for Explorer. Remote client and Explorer take this property.
            if (summary.Ip != null)
                agentMetadata.IPAddresses.Add(new IPAddress() { Address = summary.Ip });

            // The disks are materialized once, because the list is walked by the CBT fix, by the
            // NFS check and by FillDisksMetadata.
            var vd = _virtualMachineClient.GetVirtualDisks().ToList();
            // The result is ignored here, so reading metadata never fails because the fix couldn't
            // be applied; only EnsureChangeBlockTrackingEnabled treats false as an error.
            TryFixChangedDiskAreasForExtendedVirtualDisks(vd, cancellationToken);
            agentMetadata.ChangeTrackingEnabled = cfg.changeTrackingEnabled;
            // True as soon as any one disk sits on an NFS datastore.
            agentMetadata.HasDisksOnNfsDatastore = vd.Any(IsLocatedOnNfsDatastore);

            if (IsClientForAlreadyProtectedAgent())
            {
                // Skipped while a rollback from this client is still running. Once it has
                // finished, or when none has run, disabled CBT is turned back on when
                // TryEnableChangeBlockTracking succeeds; if CBT is already enabled, no attempt is
                // made.
                if (_rollbackExecutor == null || _rollbackExecutor.IsFinished)
                {
                    // Change Block Tracking can be explicitly reset by user activity.
                    // It's OK, but no incremental backup will be possible.
                    // Let's try to re-enable Change Block Tracking automatically so incremental backups will be enabled back again.
                    agentMetadata.ChangeTrackingEnabled = agentMetadata.ChangeTrackingEnabled || TryEnableChangeBlockTracking(cancellationToken);
                }

                // WMI wrappers acquire significant amount of resources
                // It's OK for Core, but protected ESXi hosted VM potentially may have lots of volumes
                // So, it's wiser for ESXi hosted VM to keep only one WMI wrapper to the default location
                var wmiWrapper = _remoteVolumeMetadataService.GetDefaultWmiWrapper(summary.AllIpAddresses, metadataCredentials.DefaultCredentials);
                // Both application queries start before the volumes are read, so they run while
                // ReadVolumesMetadata works, and both share the one WMI wrapper.
                var exchangeMetadataTask = _remoteVolumeMetadataService.StartGetApplicationMetadata<ExchangeMetadata>(wmiWrapper, summary.AllIpAddresses, metadataCredentials);
                var sqlMetadataTask = _remoteVolumeMetadataService.StartGetApplicationMetadata<SqlMetadata>(wmiWrapper, summary.AllIpAddresses, metadataCredentials);
                var esxVolumesMetadata = _virtualMachineClient.ReadVolumesMetadata(cancellationToken);

                FillDisksMetadata(agentMetadata, hw, vd, esxVolumesMetadata);

                // Waiting with the token throws OperationCanceledException on cancellation, and a
                // task that faulted rethrows here as AggregateException, so the metadata is
                // neither returned nor cached.
                exchangeMetadataTask.Wait(cancellationToken);
                sqlMetadataTask.Wait(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();

                agentMetadata.ExchangeMetadata = exchangeMetadataTask.Result;
                agentMetadata.SqlMetadata = sqlMetadataTask.Result;

                // Runs last, after disks, volumes and application metadata are in place, because
                // it updates those volumes with the same wrapper.
                _remoteVolumeMetadataService.UpdateVolumeAssociationsAndPhysicalPaths(agentMetadata, wmiWrapper, metadataCredentials);
                // Both branches cache the result; for machines not yet protected, this is the
                // basic entry that the early return at the top serves next time.
                _vsphereMetadataCachingService.SetAgentMetadata(AgentDescriptor, agentMetadata);
            }
            else
            {
                _vsphereMetadataCachingService.SetAgentMetadata(AgentDescriptor, agentMetadata);
            }

            return agentMetadata;
        }

        /// <summary>
        /// Looks up the disk's datastore by id on the server on every call; a null disk, or a
        /// datastore the server doesn't list, counts as not NFS.
        /// </summary>
        private bool IsLocatedOnNfsDatastore(VirtualDisk virtualDisk)
        {
            if (virtualDisk == null)
                return false;

            var esxServer = _virtualMachineClient.GetEsxServer();
            string datastoreId = virtualDisk.GetDatastoreId();
            var datastore = esxServer.Datastores.FirstOrDefault(x => x.Id == datastoreId);

            return datastore != null && datastore.FileSystemType == EsxDatastoreFileSystemType.Nfs;
        }

        /// <summary>
        /// Adds one Disk per virtual disk and one volume per volume metadata entry on that disk;
        /// the geometry is fixed at 512 bytes per sector, 63 sectors per track and 255 tracks per
        /// cylinder, whatever the real disk is.
        /// </summary>
        private void FillDisksMetadata(AgentMetadataEsxVirtualMachine metadata, VirtualHardware hardware, List<VirtualDisk> esxVirtualDisks, EsxVolumeMetadataCollection esxVolumesMetadata)
        {
            foreach (var esxVirtualDisk in esxVirtualDisks)
            {
                // The controller is found among the machine's devices by the disk's controllerKey;
                // when none matches, the bus type becomes Unknown.
                var virtualDiskController = hardware.device.OfType<VirtualController>().FirstOrDefault(x => x.key == esxVirtualDisk.controllerKey);

                // Capacity converts KB to bytes, e.g. capacityInKB 1,048,576 gives 1,073,741,824.
                // Disks on NFS are tagged Qcow2 and all others Vdi, and the disk id must parse as
                // a Guid or Guid.Parse throws FormatException.
                var disk =
                    new Disk
                        {
                            Id = Guid.Parse(esxVirtualDisk.GetId()),
                            BytesPerSector = 512,
                            SectorsPerTrack = 63,
                            TracksPerCylinder = 255,
                            DiskNumber = (uint)esxVirtualDisk.key,
                            Capacity = (ulong)esxVirtualDisk.capacityInKB * 1024,
                            BusType = GetStorageBusType(virtualDiskController),
                            Name = esxVirtualDisk.deviceInfo.label,
                            StorageFormat = IsLocatedOnNfsDatastore(esxVirtualDisk) ? VirtualHardDiskStorageFormat.Qcow2 : VirtualHardDiskStorageFormat.Vdi
                        };

                metadata.Disks.Add(disk);

                // Volumes are matched to the disk by its id string; a disk with no volumes is
                // still added, with VolumeNames left empty.
                foreach (var esxVolumeMetadata in esxVolumesMetadata.GetVolumesForDisk(esxVirtualDisk.GetId()))
                {
                    VolumeName volumeName = new VolumeName(esxVolumeMetadata.Name, esxVolumeMetadata.DisplayName);
                    // Linux guests get LinuxVolume objects, and their FAT32 or FATM file systems
                    // are reported as LinuxSwap.
                    var volume = metadata.OSVersion.IsLinux() ? new LinuxVolume() : new Volume();
                    volume.DeviceId = esxVolumeMetadata.DeviceId;
                    volume.DisplayName = esxVolumeMetadata.DisplayName;
                    volume.FormattedCapacity = esxVolumeMetadata.CapacityInBytes;
                    volume.RawCapacity = esxVolumeMetadata.CapacityInBytes;
                    volume.Label = string.Empty;
                    volume.Name = volumeName;
                    volume.SerialNumber = esxVolumeMetadata.VolumeSerialNumber;
                    volume.FileSystem = metadata.OSVersion.IsLinux() && (esxVolumeMetadata.FileSystem == FileSystemType.Fat32 || esxVolumeMetadata.FileSystem == FileSystemType.Fatm) ? FileSystemType.LinuxSwap : esxVolumeMetadata.FileSystem;

                    // An EFI partition gets "/boot/efi" and a system volume gets "/"; EFI is
                    // checked first, so an EFI partition that is also flagged as system gets only
                    // "/boot/efi".
                    if (metadata.OSVersion.IsLinux())
                    {
                        if (esxVolumeMetadata.IsEfiPartition)
                        {
                            volume.MountPoints.Add("/boot/efi");
                        }
                        else if (esxVolumeMetadata.IsSystem)
                        {
                            volume.MountPoints.Add("/");
                        }
                    }

                    // The driver id is derived from the volume's GUID name, so it follows the
                    // volume name read from the disk.
                    volume.DriverId = volumeName.GuidName.ToGuid();
                    volume.IsSimple = true;
                    volume.AllocationUnitSize = esxVolumeMetadata.AllocationUnitSize;
                    volume.IsSystem = esxVolumeMetadata.IsSystem;
                    volume.UsedCapacity = esxVolumeMetadata.UsedCapacity.UsedCapacityInBytes;
                    // The GPT type GUID is converted to an MBR partition type, so each volume
                    // carries an MBR-style type value.
                    volume.PartitionType = GptPartitionTypeConverter.ToMbrPartitionType(esxVolumeMetadata.GuidType);
                    volume.IsNotSuitableForVss = esxVolumeMetadata.IsNotSuitableForVss;
                    volume.VolumeIndex = esxVolumeMetadata.VolumeIndex;

                    // Each volume is recorded against this one disk only, matching IsSimple being
                    // set to true above.
                    volume.DiskNumbers.Add((uint)esxVirtualDisk.key);
                    // A volume already in metadata.Volumes, as judged by the collection's
                    // Contains, stops the whole read with VddkVolumeDuplicatesException, whose
                    // message carries the volume's display name.
                    if (metadata.Volumes.Contains(volume))
                    {
                        string duplicateVolumesFoundErrorMessage = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorVolumeDuplicatesFound, volume.DisplayName);
                        throw new VddkVolumeDuplicatesException(duplicateVolumesFoundErrorMessage);
                    }

                    // A single dynamic volume marks the whole disk dynamic, and nothing here
                    // clears the flag again.
                    if (esxVolumeMetadata.IsDynamic)
                        disk.IsDynamic = true;

                    metadata.Volumes.Add(volume);
                    disk.VolumeNames.Add(volume.Name);
                    // Set once per volume, so the disk ends up with the partition style of its
                    // last volume; a disk without volumes keeps the default.
                    disk.PartitionStyle = esxVolumeMetadata.PartitionStyle;
                }
            }
        }

        /// <summary>
        /// Both attempts run before either result is checked, so the extended-disk fix is tried
        /// even when CBT couldn't be enabled; a CBT failure is reported before a fix failure.
        /// </summary>
        private void EnsureChangeBlockTrackingEnabled(CancellationToken cancellationToken)
        {
            var virtualMachine = _virtualMachineClient.GetVirtualMachine(false);
            var cfg = virtualMachine.Configuration.NativeConfig;

            // Thanks to short-circuiting, TryEnableChangeBlockTracking runs only when the
            // configuration shows CBT as off.
            var changeTrackingEnabled = cfg.changeTrackingEnabled || TryEnableChangeBlockTracking(cancellationToken);
            var virtualDisks = _virtualMachineClient.GetVirtualDisks().ToList();
            var fixResult = TryFixChangedDiskAreasForExtendedVirtualDisks(virtualDisks, cancellationToken);

            if (!changeTrackingEnabled)
                throw new InvalidOperationException(VSphereLocalization.UnableToEnableChangeBlockTrackingAutomatically);

            if (!fixResult)
                throw new InvalidOperationException(VSphereLocalization.UnableToFixChangedDiskAreasForExtendedVirtualDisks);
        }

        /// <summary>
        /// Returns true after enabling when there are no user snapshots or their deletion is
        /// allowed; otherwise it returns false and changes nothing. EnableChangeBlockTracking takes
        /// _agentIdLock.
        /// </summary>
        private bool TryEnableChangeBlockTracking(CancellationToken cancellationToken)
        {
            bool isAnyUserSnapshot = _virtualMachineClient.IsAnyUserSnapshot();
            if (!isAnyUserSnapshot)
            {
                _logger.Debug("User snapshots not found for the '{0}'. Enabling Change Block Tracking...", AgentDescriptor.DisplayName);
                EnableChangeBlockTracking(cancellationToken);
                return true;
            }

            // User snapshots detected, delete them on latest CBT enablement attempt
            if (AllowDeleteUserSnapshots)
            {
                _logger.Debug("User snapshots were found for the '{0}' but user explicitly allows to delete them. Enabling Change Block Tracking...", AgentDescriptor.DisplayName);
                EnableChangeBlockTracking(cancellationToken);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false only when the server is unknown, or when a reset is needed but user
        /// snapshots block it; true covers a new enough server, a machine not yet protected,
        /// unchanged disks and a completed reset.
        /// </summary>
        private bool TryFixChangedDiskAreasForExtendedVirtualDisks(ICollection<VirtualDisk> virtualDisks, CancellationToken cancellationToken)
        {
            var esxServer = _virtualMachineClient.GetEsxServer();

            if (esxServer == null)
            {
                _logger.Debug("Unable to apply fix for Change Block Tracking for '{0}'. Server not found.", AgentDescriptor.DisplayName);
                return false;
            }

            // The comparison uses all four version parts, so for example any 5.x server goes on to
            // the capacity check.
            if (esxServer.EsxServerVersion >= MinEsxServerVersionWithoutChangedBlockTrackingProblem)
            {
                _logger.Trace("Changed Block Tracking was fixed in this server version '{0}'.", esxServer.EsxServerVersion);
                return true;
            }

            IProtectedAgent protectedAgent;
            // A machine not yet protected has no settings to store capacities in, so it is left
            // alone.
            if (!_agentsProvider.ProtectedAgents.TryGetValue(Id, out protectedAgent))
            {
                _logger.Trace("No need to fix Change Block Tracking for '{0}'. This machine is not yet protected by this Core", AgentDescriptor.DisplayName);
                return true;
            }

            // CBT problem can be triggered mometarily. Saving capacities on each client will kill the advantage of incremental backups.
            // And Agent client have all set settings cached, we should use them
            bool fixIsNeeded = false;
            // Missing settings give an empty list, so every large disk then lacks an entry and
            // counts as needing the fix.
            var virtualDiskCapacities = protectedAgent.Configuration.EsxVirtualMachineProtectionSettings.Get()?.VirtualDiskCapacities ?? new VirtualDiskCapacitiesCollection();
            // For example, a 200 GiB disk (209,715,200 KB) whose stored capacity differs, or which
            // has no stored entry, triggers the reset, while disks under 128 GiB are never
            // compared; the first mismatch ends the scan.
            foreach (var virtualDisk in virtualDisks.Where(d => d.capacityInKB >= CriticalVirtualDiskSizeInKb))
            {
                var virtualDiskCapacity = virtualDiskCapacities.FindById(virtualDisk.GetId());

                if (virtualDiskCapacity == null || virtualDiskCapacity.CapacityInKB != virtualDisk.capacityInKB)
                {
                    fixIsNeeded = true;
                    break;
                }
            }

            if (!fixIsNeeded)
            {
                _logger.Trace("Change Block Tracking for the '{0}' looks fine. No need to fix it.", AgentDescriptor.DisplayName);
                return true;
            }

            // If user explicitly disallowed user snapshots deletion, hope that user snapshot will be deleted by hand
            bool isAnyUserSnapshot = _virtualMachineClient.IsAnyUserSnapshot();
            // Checked only after a reset is known to be needed, so user snapshots never block
            // machines whose large disks are unchanged.
            if (isAnyUserSnapshot && !AllowDeleteUserSnapshots)
            {
                _logger.Warn("Unable to apply fix for Change Block Tracking for the '{0}'. User snapshots was found and deletion is forbidden.", AgentDescriptor.DisplayName);
                return false;
            }

            if (!isAnyUserSnapshot)
                _logger.Debug("User snapshots not found for the '{0}'.", AgentDescriptor.DisplayName);
            else if (AllowDeleteUserSnapshots)
                _logger.Debug("User snapshots were found for the '{0}' but user explicitly allows to delete them.", AgentDescriptor.DisplayName);

            _logger.Debug("Applying fix for Change Block Tracking for '{0}'. See KB 2090639 for details.", AgentDescriptor.DisplayName);

            // The reset removes every snapshot on the machine, user ones included, which is why
            // the snapshot check above must come first.
            ResetCbt(cancellationToken);

            // Capacities of all disks, not only the large ones, are saved so the next check
            // compares against the sizes seen now; they are written only after ResetCbt returns,
            // so a reset that throws leaves the old list and the fix is tried again next time.
            virtualDiskCapacities = new VirtualDiskCapacitiesCollection();
            virtualDiskCapacities.AddRange(virtualDisks.Select(x => new VirtualDiskCapacity { Id = x.GetId(), CapacityInKB = x.capacityInKB }));
            protectedAgent.Configuration.EsxVirtualMachineProtectionSettings.Change(s => s.VirtualDiskCapacities = virtualDiskCapacities);

            _logger.Trace("Change Block Tracking for '{0}' was fixed. See KB 2090639 for details.", AgentDescriptor.DisplayName);

            return true;
        }

        /// <summary>
        /// The steps run in a fixed order under _agentIdLock; any step that throws stops the
        /// sequence, and the exception reaches the caller before the capacities are saved.
        /// </summary>
        private void ResetCbt(CancellationToken cancellationToken)
        {
            lock (_agentIdLock)
            {
                //// See KB 2090639 for details
                var virtualMachine = _virtualMachineClient.GetVirtualMachine(false);

                //// Step #1
                // Keep in mind VM may have snapshots created by user
                // Snapshots cannot be removed when disabling CBT, so let's removed them in case
                virtualMachine.RemoveAllSnapshots(cancellationToken);

                //// Step #2
                // Disable Change Block Tracking on VM
                virtualMachine.Reconfig(new VirtualMachineConfigSpec()
                {
                    changeTrackingEnabled = false,
                    changeTrackingEnabledSpecified = true,
                    deviceChange = new VirtualDeviceConfigSpec[0] // without it the call throws an exception
                },
                cancellationToken);

                //// Step #3
                // In ESXi 5.0 and prior versions you must upgrade virtual machine hardware to version 8:
                // Manually create and delete a snapshot.
                virtualMachine.CreateSnapshot(_virtualMachineClient.SnapshotName, cancellationToken, false, ShadowCopyType.MicrosoftSoftwareShadowCopy);
                // The temporary snapshot is created and removed by the machine client's
                // SnapshotName, created with its third argument false and the software shadow copy
                // type.
                virtualMachine.RemoveSnapshot(_virtualMachineClient.SnapshotName, cancellationToken);

                //// Step #4
                // Enable Change Block Tracking on VM
                virtualMachine.Reconfig(new VirtualMachineConfigSpec()
                    {
                        changeTrackingEnabled = true,
                        changeTrackingEnabledSpecified = true,
                        deviceChange = new VirtualDeviceConfigSpec[0] // without it the call throws an exception
                    },
                    cancellationToken);

                //// Step #5
                // Create and delete a snapshot (this step can be omitted if the option was applied in Step#3)
                virtualMachine.CreateSnapshot(_virtualMachineClient.SnapshotName, cancellationToken, false, ShadowCopyType.MicrosoftSoftwareShadowCopy);
                // Same create-and-remove pair as in the third step, run again now that CBT has
                // been re-enabled.
                virtualMachine.RemoveSnapshot(_virtualMachineClient.SnapshotName, cancellationToken);
            }
        }

        /// <summary>
        /// An empty descriptor id counts as not protected without any lookup in the protected
        /// agents.
        /// </summary>
        private bool IsClientForAlreadyProtectedAgent()
        {
            return AgentDescriptor.Id != Guid.Empty && _agentsProvider.ProtectedAgents.ContainsKey(AgentDescriptor.Id);
        }

        /// <summary>
        /// Acts only when the machine carries this core's id, its stored agent id belongs to a
        /// known ESX agent, and the machine's Uuid differs from that agent's VirtualMachineId, i.e.
        /// the ids were copied onto a different machine.
        /// </summary>
        private void UpdateAgentIdForClonnedVirtualMachine()
        {
            var virtualMachine = _virtualMachineClient.GetVirtualMachine(true);
            var isClonnedVirtualMachine =
                virtualMachine.GetCoreId() == CoreId &&
                _agentsProvider.EsxVirtualMachineAgents.TryGetValue(virtualMachine.GetAgentId(), out var agent) &&
                virtualMachine.Uuid != agent.VirtualMachineId;

            if (isClonnedVirtualMachine)
            {
                //// MRS22011 doesn't support clone of protected live VMs across cores but supports something very close to it: cloning of
                //// protected offline virtual machines. I.e. virtual machine that: a) isn't powered on; b) has Core UUID and Agent UUID 
                //// stored in AdvancedSettings.

                //// If user clones an offline vm in the environment where GUIDs are stored within ADvanced configuration settings ("extraConfig")
                //// then the clone will be pair to the same Core Service and to the same Agent Service.
                //// We need to explicitly set different GUIDs for the clone to make Core notice that has different identity from the original VM
                virtualMachine.SetCoreIdAndAgentId(Guid.Empty, Guid.NewGuid());
                // The epoch is reset to 0 together with the ids, and the core id is cleared to
                // Guid.Empty, so the clone starts unpaired with a new agent identity.
                virtualMachine.SetEpoch(0);
            }
        }

        /// <summary>
        /// The SAS and paravirtual checks must come before VirtualSCSIController, which in the
        /// vSphere API types is the class they derive from; any other controller, such as IDE or
        /// SATA, gives Unknown.
        /// </summary>
        private static StorageBusType GetStorageBusType(VirtualController controller)
        {
            if (controller == null)
                return StorageBusType.Unknown;

            if (controller is VirtualLsiLogicSASController)
                return StorageBusType.Sas;

            if (controller is ParaVirtualSCSIController)
                return StorageBusType.Virtual;

            if (controller is VirtualSCSIController)
                return StorageBusType.Scsi;

            return StorageBusType.Unknown;
        }
    }
}

/*
 * Ties an agent record to a virtual machine on an ESX or vCenter server. It takes and removes that
 * machine's named backup snapshot and reads disk data through VDDK-based disk reader/writers. A
 * backup or restore opens with PrepareForBackupOrRestore, which checks the disk chain, locks the
 * machine against migration, clears any stale snapshot, checks datastore space and takes the
 * snapshot. It closes with EndBackupOrRestore, which removes the snapshot and unlocks. The shared
 * BackupStateInfo records whether that window is open and whether the snapshot is consistent.
 * Volume metadata is read from the snapshot once per disk and kept in the metadata cache, and
 * changed-block bitmaps at 8192-byte granularity come from change-tracking queries mapped onto
 * volume extents.
 */
#region using

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using DiscUtils;
using Replay.Common.Contracts;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Export;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Common.Ioc;
using Replay.Agent.Contracts.Transfer;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.VSphere;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Contracts.VSphere.DiskVolumes;
using Replay.Core.Contracts.VSphere.MetadataCaching;
using Replay.Core.Implementation.Events;
using Replay.Core.Implementation.VSphere.DiskVolumes;
using Replay.Common.VddkApi.Contracts;
using VimApi;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using Replay.Localization.Base.Contracts;
using Replay.Common.Contracts.Virtualization.VddkApi;
using VirtualDisk = VimApi.VirtualDisk;

#endregion

namespace Replay.Core.Implementation.VSphere
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's Ok")]
    public partial class EsxVirtualMachineClient :
        IEsxVirtualMachineClient
    {
        #region fields

        /// <summary>
        /// Free-space percentage thresholds for datastore alerts. At or below 20% a warning is
        /// raised at most once per 14 days. At or below 5% it is raised at most once per day. At or
        /// below 2% it is raised on every call of VerifyFreeSpaceOnDatastore.
        /// </summary>
        private const int ThresholdForFirstAlert = 20;
        private const int FirstAlertTimeSpanDays = 14;
        private const int ThresholdForSecondAlert = 5;
        private const int SecondAlertTimeSpanDays = 1;
        private const int ThresholdForEveryOperation = 2;
        private readonly IVSphereService _vsphereService;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IVSphereMetadataCachingService _vsphereCachingService;
        private readonly IEsxVirtualDiskReaderWriterFactory _virtualDiskReaderWriterFactory;
        private static readonly Replay.Logging.ILogger _logger = Replay.Logging.LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly AgentDescriptor _agentDescriptor;
        /// <summary>
        /// Serializes CreateSnapshotIfNeeded so that concurrent callers do the find-or-create of
        /// the named snapshot one at a time.
        /// </summary>
        private readonly object _snapshotCreationLock = new object();
        /// <summary>
        /// Guards the second cache check in ReadVolumesMetadata, so only one thread reads disk
        /// metadata from the snapshot at a time.
        /// </summary>
        private readonly object _readVolumesLock = new object();
        /// <summary>
        /// Held while the factory creates a disk reader/writer, so no two creations overlap.
        /// </summary>
        private readonly object _readerWriterLock = new object();
        /// <summary>
        /// Serializes FillDiskMetadataSectors calls on this client.
        /// </summary>
        private readonly object _metadataSectorsLock = new object();
        /// <summary>
        /// Shared by snapshot creation, metadata reading and cleanup. It is set in
        /// PrepareForBackupOrRestore and reset in EndBackupOrRestore.
        /// </summary>
        private readonly BackupStateInfo _backupStateInfo;
        private readonly IMetadataCacheService _metadataCacheService;
        private readonly IEventGenerator _eventGenerator;
        /// <summary>
        /// Write-locked in RemoveSnapshot. Dispose(true) disposes it and sets it to null.
        /// </summary>
        private ReaderWriterLockSlim _snapshotAccessLock;
        /// <summary>
        /// Opened lazily by CreateVddkConnection and kept until Dispose(true).
        /// </summary>
        private IVddkConnection _vddkConnection;

        #endregion

        /// <summary>
        /// Only stores the dependencies, creates fresh backup state and a reader-writer lock, and
        /// gets a VDDK API instance of its own from the factory. No server connection is made here.
        /// </summary>
        public EsxVirtualMachineClient(AgentDescriptor virtualMachineAgentDescriptor, IAgentsProvider agentsProvider, IVSphereService vsphereService,
            IEsxVirtualDiskReaderWriterFactory virtualDiskReaderWriterFactory, IVSphereMetadataCachingService vsphereCachingService,
            IMetadataCacheService metadataCacheService, IEventGenerator eventGenerator, Common.Contracts.Virtualization.VddkApi.IVddkApiFactory vddkApiFactory)
        {
            _agentDescriptor = virtualMachineAgentDescriptor;
            _virtualDiskReaderWriterFactory = virtualDiskReaderWriterFactory;
            _vsphereService = vsphereService;
            _agentsProvider = agentsProvider;
            _vsphereCachingService = vsphereCachingService;
            _snapshotAccessLock = new ReaderWriterLockSlim();
            _backupStateInfo = new BackupStateInfo();
            _metadataCacheService = metadataCacheService;
            _eventGenerator = eventGenerator;
            VddkApi = vddkApiFactory.Create();
        }

        /// <summary>
        /// Calls Dispose(false), which releases nothing. The lock, the VDDK connection and the VDDK
        /// API are freed only through Dispose().
        /// </summary>
        ~EsxVirtualMachineClient()
        {
            Dispose(false);
        }

        #region properties

        /// <inheritdoc />
        public IVddkApi VddkApi { get; private set; }

        /// <inheritdoc />
        public VMProxyProcessDescription ProxyProcessDescription { get; set; }

        /// <summary>
        /// Name of the snapshot taken for the virtual machine
        /// </summary>
        public string SnapshotName
        {
            // The name is the agent id cached on the machine. Each read resolves the machine
            // again, including the pairing check, and the same name is used to create, find and
            // remove the snapshot.
            get { return GetVirtualMachine().GetCachedAgentId().ToString(); }
        }

        #endregion

        #region IEsxVirtualMachineClient methods

        /// <inheritdoc />
        public IEsxVirtualMachine GetVirtualMachine(bool ignorePairing = false)
        {
            IEsxVirtualMachine virtualMachine;
            IEsxServerInternal server;
            IProtectedAgent protectedAgent;
            // The protected agent may be absent. It is only used to save a changed host URI and to
            // decide whether pairing is checked.
            _agentsProvider.ProtectedAgents.TryGetValue(_agentDescriptor.Id, out protectedAgent);
            try
            {
                server = Connect();
                // The last segment of the host URI is matched first against each machine's Id and
                // then against its Name, both ignoring case. For example, a URI ending in "vm-42"
                // finds the machine whose Id is "vm-42".
                var virtualMachineIdentifier = _agentDescriptor.HostUri.Segments.Last();
                virtualMachine = server.VirtualMachines
                    .FirstOrDefault(vm => string.Equals(vm.Id, virtualMachineIdentifier, StringComparison.OrdinalIgnoreCase)) ??
                        server.VirtualMachines.FirstOrDefault(vm =>
                            string.Equals(vm.Name, virtualMachineIdentifier, StringComparison.OrdinalIgnoreCase));

                // When neither matches, the machine is searched by the agent id cached on it. If
                // it is found and the agent is protected, both the stored protection settings and
                // the descriptor get the machine's current location URI, so later lookups match on
                // the first try.
                if (virtualMachine == null)
                {
                    virtualMachine = server.VirtualMachines.FirstOrDefault(vm => vm.GetCachedAgentId() == _agentDescriptor.Id);
                    if (virtualMachine != null && protectedAgent != null)
                    {
                        // update information about the virtual machine
                        protectedAgent.Configuration.ProtectionSettings.Change(
                            s =>
                                s.HostUri = virtualMachine.Location.Uri);
                        _agentDescriptor.HostUri = virtualMachine.Location.Uri;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors and vCenter errors during connection or lookup become
                // AgentIsOfflineException. Any other exception propagates unchanged.
                if (ex is System.Net.WebException || ex is VcenterException)
                {
                    throw new AgentIsOfflineException(ex);
                }
                throw;
            }

            // A machine that is not found, or that reports itself as invisible, is treated as
            // offline, with a localized message naming the agent.
            if (virtualMachine == null || virtualMachine.IsInvisibleVirtualMachine())
            {
                _logger.Warn("Can't get current metadata for ESX virtual machine '{0}'", _agentDescriptor.HostUri);
                var errorMessage = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorVirtualMachineNotFound,
                    _agentDescriptor.DisplayName);
                throw new AgentIsOfflineException(errorMessage);
            }

            // Pairing is checked only for protected agents and only when ignorePairing is false.
            // CheckPairing throws if the machine is paired to another Core or is unreachable
            // without licenses.
            if (ignorePairing == false && protectedAgent != null)
            {
                CheckPairing(virtualMachine, server);
            }

            return virtualMachine;
        }

        /// <inheritdoc />
        public bool Shutdown(CancellationToken cancellationToken)
        {
            var esxVirtualMachine = GetVirtualMachine();
            // The power state is captured before shutdown, so the result tells whether the machine
            // was running and is to be powered on again after the restore.
            var vmPoweredOff = esxVirtualMachine.GetPowerState() == VirtualMachinePowerState.PoweredOff;
            // Only a powered-on machine is shut down, within the configured shutdown timeout. A
            // machine in any other state that is not PoweredOff, such as suspended, is left alone
            // but still returns true.
            if (esxVirtualMachine.IsPoweredOn())
            {
                var timeout = _vsphereService.ReadConfiguration().ShutdownTimeout;
                esxVirtualMachine.Shutdown(timeout, cancellationToken);
            }

            return !vmPoweredOff;
        }

        /// <inheritdoc />
        public void StartPowerOn()
        {
            // Resolves the machine, checking pairing, and asks it to start powering on.
            var esxVirtualMachine = GetVirtualMachine();
            esxVirtualMachine.StartPowerOn();
        }

        /// <inheritdoc />
        public void PrepareForBackupOrRestore(TimeSpan takeSnapshotTimeout, TimeSpan cleanSnapshotTimeout, ShadowCopyType shadowCopyType, CancellationToken cancellationToken)
        {
            // The steps run in a fixed order. The live disk chain is validated and the machine is
            // locked against migration. Then any leftover snapshot with this name is removed and
            // the backup window is opened, so CreateSnapshotIfNeeded reuses one snapshot. Cached
            // volume metadata is dropped so it is read again from the new snapshot, and free space
            // is checked before the snapshot is taken under takeSnapshotTimeout. Cancellation is
            // checked between the steps.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                CheckDiskChain();
                cancellationToken.ThrowIfCancellationRequested();
                LockVm();
                RemoveSnapshot(cancellationToken);
                _backupStateInfo.IsBackupInProgress = true;
                _backupStateInfo.ShadowCopyType = shadowCopyType;
                _vsphereCachingService.ClearVolumesMetadata(_agentDescriptor);
                cancellationToken.ThrowIfCancellationRequested();
                VerifyFreeSpaceOnDatastore();
                cancellationToken.ThrowIfCancellationRequested();
                ExecuteWithTimeout(() => CreateSnapshotIfNeeded(cancellationToken), takeSnapshotTimeout, cancellationToken);
            }
            catch (Exception)
            {
                // On any failure, including cancellation or timeout, the snapshot is removed
                // within cleanSnapshotTimeout, the machine is unlocked and the backup window is
                // closed before the exception is rethrown.
                EndBackupOrRestore(cancellationToken, cleanSnapshotTimeout);
                throw;
            }
        }

        /// <inheritdoc />
        public void EndBackupOrRestore(CancellationToken cancellationToken, TimeSpan timeout = new TimeSpan(), bool exitProcess = false)
        {
            // The default timeout is TimeSpan.Zero, which ExecuteWithTimeout treats as no limit.
            // The unlock and the state reset run only after the snapshot removal returns.
            ExecuteWithTimeout(() => RemoveSnapshot(cancellationToken), timeout, cancellationToken);
            UnlockVm();
            _backupStateInfo.IsBackupInProgress = false;
            _backupStateInfo.ShadowCopyType = ShadowCopyType.Undefined;
            // When exitProcess is set, Exit is also called on this client's own VDDK API.
            if (exitProcess)
            {
                VddkApi.Exit();
            }
        }

        /// <inheritdoc />
        public VolumeSnapshotInfoDictionary GetVolumeSnapshotInfo(CancellationToken cancellationToken)
        {
            // Each volume in the metadata, read from a snapshot if it is not cached, gets one
            // entry. The entry is keyed by its GUID and display names, and both its block data URI
            // and its block hash URI are set to the machine's current host URI.
            var volumesSnapshotInfo = new VolumeSnapshotInfoDictionary();
            var volumesMetaData = ReadVolumesMetadata(cancellationToken);
            foreach (var volumeMetaData in volumesMetaData)
            {
                var volumeName = new VolumeName(volumeMetaData.Name, volumeMetaData.DisplayName);
                var currentMachineUri = _agentDescriptor.HostUri;
                volumesSnapshotInfo.Add(volumeName, new VolumeSnapshotInfo
                {
                    BlockDataUri = currentMachineUri,
                    BlockHashesUri = currentMachineUri
                });
            }

            return volumesSnapshotInfo;
        }

        /// <inheritdoc />
        public IEnumerable<VirtualDisk> GetVirtualDisks(bool fromSnapshot = false)
        {
            // With fromSnapshot, the hardware list comes from the snapshot named SnapshotName, and
            // InvalidOperationException is thrown if that snapshot does not exist. Otherwise it
            // comes from the machine's current configuration.
            IEnumerable<VirtualDisk> nativeDisks;
            var virtualMachine = GetVirtualMachine();
            if (fromSnapshot)
            {
                var snapshot = virtualMachine
                    .GetSnapshots()
                    .FirstOrDefault(x => x.Name == SnapshotName);
                if (snapshot == null)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorCannotFindSnapshot, virtualMachine.Name));
                }

                var machineConfigInfo = virtualMachine.GetSnapshotConfigInfo(snapshot);
                nativeDisks = machineConfigInfo.hardware.device.OfType<VirtualDisk>();
            }
            else
            {
                var machineConfigInfo = virtualMachine.Configuration.NativeConfig;
                nativeDisks = machineConfigInfo.hardware.device.OfType<VirtualDisk>();
            }

            // Independent disks are left out of both lists. The machine lookup runs at once, but
            // the filter runs only when the result is enumerated.
            return nativeDisks.Where(x => !x.IsIndependent());
        }

        /// <inheritdoc />
        public EsxVolumeMetadata ReadVolumeMetadata(VolumeName volumeName, CancellationToken cancellationToken)
        {
            // Matches on the volume's GUID name and returns null when no cached or newly read
            // volume has it.
            var volumeMetaData = ReadVolumesMetadata(cancellationToken).FirstOrDefault(m => m.Name == volumeName.GuidName);
            return volumeMetaData;
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "ok")]
        public EsxVolumeMetadataCollection ReadVolumesMetadata(CancellationToken cancellationToken)
        {
            // Disks come from the live configuration. Metadata is read only for disks whose id is
            // not yet cached, with the check repeated inside _readVolumesLock so that a thread
            // that waited does not read disks another thread has just cached.
            var nativeVirtualDisks = GetVirtualDisks().ToList();
            if (nativeVirtualDisks.Any(disk => !_vsphereCachingService.Contains(_agentDescriptor, disk.GetId())))
            {
                lock (_readVolumesLock)
                {
                    if (nativeVirtualDisks.Any(disk => !_vsphereCachingService.Contains(_agentDescriptor, disk.GetId())))
                    {
                        try
                        {
                            var parentAgentId = _agentsProvider.EsxVirtualMachineAgents[_agentDescriptor.Id].ParentAgentId;
                            // The proxy process description is set from this machine's parent
                            // agent before any disk is opened.
                            ProxyProcessDescription = new VMProxyProcessDescription(parentAgentId, ProcessJobType.InternalOrganizationReportCommand);
                            _logger.Info("Starting read metadata for '{0}' agent's volumes...", _agentDescriptor.DisplayName);
                            // A snapshot is created if needed. The disks to read are then taken
                            // from that snapshot's configuration and filtered again to uncached
                            // ones, and the snapshot's disk chain is validated before any disk is
                            // opened.
                            CreateSnapshotIfNeeded(cancellationToken);
                            var esxVirtualDisks = GetVirtualDisks(true).Where(disk => !_vsphereCachingService.Contains(_agentDescriptor, disk.GetId())).ToList();
                            CheckDiskChain(true);
                            var preferredTransport = GetPreferredTransportForMetadata();
                            // With the hotadd or nbdssl transport, disks are read one at a time.
                            // Any other transport string, including the default "file:nbdssl:nbd"
                            // list, reads the disks in parallel. Matching compares the whole
                            // string, ignoring case.
                            if (string.Equals(preferredTransport, "hotadd", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(preferredTransport, "nbdssl", StringComparison.OrdinalIgnoreCase))
                            {
                                esxVirtualDisks.ForEach(esxVirtualDisk =>
                                {
                                    ReadLogicalVolumes(esxVirtualDisk, preferredTransport, cancellationToken);
                                });
                            }
                            else
                            {
                                Parallel.ForEach(esxVirtualDisks, esxVirtualDisk =>
                                {
                                    ReadLogicalVolumes(esxVirtualDisk, preferredTransport, cancellationToken);
                                });
                            }

                            _logger.Info("Metadata for '{0}' agent's volumes has been read successfully.", _agentDescriptor.DisplayName);
                        }
                        catch (AggregateException e)
                        {
                            // Parallel.ForEach wraps failures in AggregateException. Only the
                            // first inner exception is rethrown, so callers see its original type.
                            throw e.InnerExceptions.First();
                        }
                        finally
                        {
                            if (_backupStateInfo.IsBackupInProgress == false)
                            {
                                //Backup is not in progress and we took the snapshot during this method => clean it up
                                RemoveSnapshot(cancellationToken);
                            }
                        }
                    }
                }
            }

            // The result is built from the cache in the order of the live disk list, so disks that
            // were cached earlier are included too.
            var result = new EsxVolumeMetadataCollection();
            foreach (var disk in nativeVirtualDisks)
            {
                result.AddRange(_vsphereCachingService.GetVolumesMetadata(_agentDescriptor, disk.GetId()));
            }
            return result;
        }

        /// <inheritdoc />
        public EsxVolumeMetadataCollection GetCachedVolumesMetadata()
        {
            // Returns whatever the cache holds for this agent, without reading disks or creating a
            // snapshot.
            return _vsphereCachingService.GetAllVolumesMetadata(_agentDescriptor);
        }

        /// <inheritdoc />
        public void ClearCachedVolumesMetadata()
        {
            // Only the cache is cleared. The next ReadVolumesMetadata reads every disk again from
            // a snapshot.
            _vsphereCachingService.ClearVolumesMetadata(_agentDescriptor);
        }

        /// <inheritdoc />
        public Bitmap GetVolumeAllocatedBlocks(EsxVolumeMetadata volumeMetadata)
        {
            // The change id "*" asks for every allocated block rather than blocks changed since a
            // given id. GetDiskChangedBlocks sets all bits when the disk cannot answer that query.
            return GetVolumeChangedBlocks(volumeMetadata, "*");
        }

        /// <inheritdoc />
        public Bitmap GetVolumeChangedBlocks(EsxVolumeMetadata volumeMetadata, string changeId = null)
        {
            // The disk is looked up by device id in the snapshot configuration, so the named
            // snapshot must exist when this is called.
            var nativeVirtualDisk = GetVirtualDisks(true).FirstOrDefault(d => d.GetId() == volumeMetadata.DeviceId);
            if (nativeVirtualDisk == null)
            {
                throw new ArgumentNullException(SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorVolumeNameNotFound, volumeMetadata.DisplayName));
            }

            var volumeCapacityInBytes = volumeMetadata.CapacityInBytes;
            // The queried range runs from the first byte of the lowest extent to just past the
            // last byte of the highest one. For example, extents at sectors 2048–4095 and
            // 10000–10999 give a start of 1,048,576 and an end of 11000×512 = 5,632,000.
            var startByteOffset = volumeMetadata.EsxVolumeExtents.Min(x => x.StartSectorOffset) * 512;
            var endByteOffset = (volumeMetadata.EsxVolumeExtents.Max(x => x.EndSectorOffset) + 1) * 512;
            // Without an explicit change id, the one saved with the volume's snapshot metadata is
            // used, so the bitmap shows changes since that snapshot.
            changeId = changeId ?? volumeMetadata.SnapshotMetadata.ChangeId;
            return GetDiskChangedBlocks(nativeVirtualDisk, volumeMetadata.EsxVolumeExtents, volumeCapacityInBytes, startByteOffset, endByteOffset, changeId);
        }

        /// <inheritdoc />
        public Bitmap GetDiskChangedBlocks(DiskName disk, string changeId = null)
        {
            // Here the disk is matched by device key, and the whole disk is treated as a single
            // extent.
            var nativeVirtualDisk = GetVirtualDisks(true).FirstOrDefault(d => d.key == disk.Number);
            if (nativeVirtualDisk == null)
            {
                throw new ArgumentNullException(SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorDiskNotFound, disk.Name));
            }

            // Capacity in KB is converted to bytes. For example, 1,048,576 KB gives 1,073,741,824
            // bytes, an extent of sectors 0–2,097,151, and a byte range from 0 to 1,073,741,824.
            ulong capacityInBytes = (ulong)nativeVirtualDisk.capacityInKB * 1024;
            var fakeExtents = new EsxVolumeExtent
            {
                StartSectorOffset = 0,
                EndSectorOffset = (capacityInBytes / 512) - 1
            };
            return GetDiskChangedBlocks(nativeVirtualDisk, new List<EsxVolumeExtent>
                {
                    fakeExtents
                }, capacityInBytes, fakeExtents.StartSectorOffset * 512, (fakeExtents.EndSectorOffset + 1) * 512, changeId);
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Not a property")]
        public IEsxServerInternal GetEsxServer()
        {
            // Each call resolves the server again through Connect.
            return Connect();
        }

        /// <inheritdoc />
        public void FillDiskMetadataSectors(EsxVolumeMetadata esxVolumeMetadata, VolumePhysicalDisk diskInfo, CancellationToken cancellationToken)
        {
            // take new snapshot to get virtual disk; snapshot was removed after read metadata because it can be with errors
            CreateSnapshotIfNeeded(cancellationToken);
            // Snapshot creation happens before this lock. Inside the lock, the disk is found by
            // device id in the snapshot configuration.
            lock (_metadataSectorsLock)
            {
                var nativeVirtualDisk = GetVirtualDisks(true).FirstOrDefault(x => x.GetId() == esxVolumeMetadata.DeviceId);
                if (nativeVirtualDisk == null)
                {
                    throw new ArgumentNullException(SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorVolumeNameNotFound, esxVolumeMetadata.DisplayName));
                }

                var preferredTransport = GetPreferredTransportForMetadata();
                using (var virtualDiskReaderWriter = CreateVirtualDiskReaderWriter(nativeVirtualDisk, cancellationToken, preferredTransport))
                {
                    // Each metadata region reported by the reader is read whole and stored
                    // compressed with its sector position. Offsets and lengths are divided by 512,
                    // so a region at byte 0 with length 1,048,576 becomes sector 0 with 2048
                    // sectors.
                    var metadataSectors = virtualDiskReaderWriter.GetDiskMetadataSectors();
                    foreach (var metadataSector in metadataSectors)
                    {
                        var sectorInfo = new VolumePhysicalDiskMetadataSectorRange
                        {
                            SectorOffset = (ulong)metadataSector.Start / 512,
                            SectorLength = (ulong)metadataSector.Length / 512
                        };
                        var bytes = new byte[metadataSector.Length];
                        // The buffer wraps the array only for the read. The bytes stay in the
                        // array for compression after the buffer is disposed.
                        using (var buffer = new AdHocBuffer<byte>(bytes))
                        {
                            virtualDiskReaderWriter.Read((ulong)metadataSector.Start / 512, (ulong)metadataSector.Length / 512, buffer);
                        }
                        sectorInfo.SetContentsAndCompress(bytes);
                        diskInfo.DiskMetadataSectors.Add(sectorInfo);
                    }
                }
            }
        }

        /// <inheritdoc />
        public void ConsolidateDisks(Action<int, int> callback, CancellationToken cancellationToken)
        {
            // Consolidation and its progress callback are handled entirely by the resolved
            // machine.
            var virtualMachine = GetVirtualMachine();
            virtualMachine.ConsolidateDisks(callback, cancellationToken);
        }

        /// <inheritdoc />
        public IEsxVolumeReaderWriter CreateVolumeReaderWriter(VolumeName volumeName, CancellationToken cancellationToken, bool isReadOnly = true)
        {
            // The volume's metadata is read, possibly creating a snapshot, and its disk is found
            // by device id. Read-only access takes the disk from the snapshot, while write access
            // takes it from the live configuration.
            var esxVolumeMetadata = ReadVolumeMetadata(volumeName, cancellationToken);
            var nativeVirtualDisk = GetVirtualDisks(isReadOnly).FirstOrDefault(x => x.GetId() == esxVolumeMetadata.DeviceId);
            if (nativeVirtualDisk == null)
            {
                throw new ArgumentNullException(SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorVolumeNameNotFound, volumeName.DisplayName));
            }

            // Unlike the metadata paths, the configured transport is passed on as it is, with no
            // default list.
            var preferredTransport = _vsphereService.GetPreferredTransport(_agentDescriptor.Id);
            var virtualDiskReaderWriter = CreateVirtualDiskReaderWriter(nativeVirtualDisk, cancellationToken, preferredTransport, isReadOnly);
            // The disk reader/writer is combined with the volume's metadata into the returned
            // volume reader/writer.
            var volumeReaderWriter = new EsxVolumeReaderWriter(virtualDiskReaderWriter, esxVolumeMetadata);
            return volumeReaderWriter;
        }

        /// <inheritdoc />
        public IEsxVirtualDiskReaderWriter CreateDiskReaderWriter(DiskName diskName, CancellationToken cancellationToken, bool isReadOnly = true)
        {
            // The disk is matched by device key. As with volumes, read-only access uses the
            // snapshot and write access uses the live configuration.
            var nativeVirtualDisk = GetVirtualDisks(isReadOnly).FirstOrDefault(x => x.key == diskName.Number);
            if (nativeVirtualDisk == null)
            {
                throw new ArgumentNullException(SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorVolumeNameNotFound, diskName.Name));
            }

            var preferredTransport = _vsphereService.GetPreferredTransport(_agentDescriptor.Id);
            var virtualDiskReaderWriter = CreateVirtualDiskReaderWriter(nativeVirtualDisk, cancellationToken, preferredTransport, isReadOnly);
            return virtualDiskReaderWriter;
        }

        /// <inheritdoc />
        public ConnectParameters CreateConnectionParameters()
        {
            // The machine's managed object id becomes the "moref=" spec. Server name and port come
            // from the host URI, and the thumbprint comes from the server.
            var virtualMachine = GetVirtualMachine();
            var vmxSpec = virtualMachine.Id;
            var vmUri = _agentDescriptor.HostUri;
            // Uri.Port gives the scheme's default port when the URI names none, for example 443
            // for https.
            var port = (uint)vmUri.Port;

            var connectParameters = new ConnectParameters
            {
                CredentialType = CredentialType.Uid,
                ServerName = vmUri.Host,
                ThumbPrint = GetEsxServer().SslThumbprint,
                VmxSpec = $"moref={vmxSpec}",
                Port = port
            };

            // User-id credentials come from the agent descriptor, with the password decrypted.
            connectParameters.Credentials.UID.UserName = _agentDescriptor.Credentials.UserName;
            connectParameters.Credentials.UID.Password = _agentDescriptor.Credentials.PasswordDecrypted;

            return connectParameters;
        }

        /// <inheritdoc />
        public bool IsAnyUserSnapshot()
        {
            // Any snapshot whose name differs from this client's snapshot name counts as a user
            // snapshot. No snapshots, or only this client's own, gives false.
            var virtualMachine = GetVirtualMachine();
            bool isAnyUserSnapshot = virtualMachine.GetSnapshotNames().Any(snapshot => snapshot != SnapshotName);
            return isAnyUserSnapshot;
        }

        /// <inheritdoc />
        public uint GetEpoch()
        {
            // The epoch is read from the resolved machine. SetEpoch writes it the same way.
            var virtualMachine = GetVirtualMachine();
            return virtualMachine.GetEpoch();
        }

        /// <inheritdoc />
        public void SetEpoch(uint value)
        {
            var virtualMachine = GetVirtualMachine();
            virtualMachine.SetEpoch(value);
        }

        #endregion

        #region IDisposable methods

        /// <inheritdoc />
        public void Dispose()
        {
            // Releases the lock, the VDDK connection and the VDDK API, then suppresses
            // finalization. A second call finds only nulls and does nothing.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region public methods

        /// <inheritdoc />
        public void ThrowIfDiskChainIsBroken(VirtualDisk disk)
        {
            // A disk fails only when it has no root parent and no content id. A disk with either
            // one passes.
            var rootParent = disk.GetRootParent();
            if (rootParent == null && disk.GetContentId() == null)
            {
                // base disk is removed, but parent delta exists, we can't delete it
                var errorMessage = SafeFormatter.Format(VSphereLocalization.Culture, VSphereLocalization.ErrorDiskChainBroken,
                    disk.GetFileName());
                throw new VddkConnectionException(errorMessage);
            }
        }

        /// <summary>
        /// Dispose virtual machine client resources
        /// </summary>
        /// <param name="disposing">Is disposed</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path releases anything. The connection is disposed before the
            // VDDK API that opened it, and each field is set to null so a repeat call skips it.
            if (disposing)
            {
                if (_snapshotAccessLock != null)
                {
                    _snapshotAccessLock.Dispose();
                    _snapshotAccessLock = null;
                }

                if (_vddkConnection != null)
                {
                    _vddkConnection.Dispose();
                    _vddkConnection = null;
                }

                if (VddkApi != null)
                {
                    VddkApi.Dispose();
                    VddkApi = null;
                }
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Gets the transport prefered
        /// </summary>
        /// <returns>The transport value</returns>
        private string GetPreferredTransportForMetadata()
        {
            // A null or empty configured transport falls back to the list "file:nbdssl:nbd". Any
            // other value is returned unchanged.
            var preferredTransport = _vsphereService.GetPreferredTransport(_agentDescriptor.Id);

            if (string.IsNullOrEmpty(preferredTransport))
            {
                preferredTransport = "file:nbdssl:nbd";
            }
            return preferredTransport;
        }

        /// <summary>
        /// Reads the volumes on one disk through a reader/writer built on the service's shared VDDK
        /// API rather than this client's own. It fills each volume's used capacity and consistency
        /// flag, then caches the list under the disk id. A null list is cached as it is.
        /// </summary>
        private void ReadLogicalVolumes(VirtualDisk esxVirtualDisk, string preferredTransport, CancellationToken cancellationToken)
        {
            // Avoid reentrant calls to VDDK
            using (var virtualDiskReaderWriter = CreateVirtualDiskReaderWriter(_vsphereService.VddkApi, esxVirtualDisk, cancellationToken, preferredTransport))
            {
                var volumesMetadata = virtualDiskReaderWriter.ReadLogicalVolumes();
                if (volumesMetadata != null)
                {
                    foreach (var volumeMetadata in volumesMetadata)
                    {
                        // The capacity query looks up the disk in the snapshot, so it runs while
                        // the reader still has the snapshot open.
                        volumeMetadata.UsedCapacity = GetVolumeCapacity(volumeMetadata);
                        volumeMetadata.SnapshotMetadata.IsSnapshotConsistent = _backupStateInfo.IsSnapshotConsistent;
                    }
                }

                _vsphereCachingService.SetVolumesMetadata(_agentDescriptor, esxVirtualDisk.GetId(), volumesMetadata);
            }
        }

        /// <summary>
        /// Used capacity is the count of set bits times 8192, so 1000 allocated blocks give
        /// 8,192,000 bytes. A SOAP fault falls back to the full capacity, marked not valid. Other
        /// exceptions propagate.
        /// </summary>
        private EsxVolumeCapacity GetVolumeCapacity(EsxVolumeMetadata volumeMetadata)
        {
            EsxVolumeCapacity volumeCapacity;
            try
            {
                Bitmap changedBlocks = GetVolumeAllocatedBlocks(volumeMetadata);
                volumeCapacity = new EsxVolumeCapacity
                {
                    UsedCapacityInBytes = changedBlocks.CountSetBits() * 8192,
                    IsUsedCapacityValid = true
                };
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                _logger.WarnException(ex, "Can't define allocated blocks.");
                volumeCapacity = new EsxVolumeCapacity
                {
                    UsedCapacityInBytes = volumeMetadata.CapacityInBytes,
                    IsUsedCapacityValid = false
                };
            }

            return volumeCapacity;
        }

        /// <summary>
        /// Maps a disk byte range with inclusive ends to byte ranges inside the volume, whose
        /// extents are laid end to end in the given order. startByteOffsetOfLv is where the current
        /// extent begins within the volume.
        /// </summary>
        private static IEnumerable<LogicalByteExtent> GetLogicalByteExtents(IEnumerable<EsxVolumeExtent> esxVolumeExtents, ulong startByteOffset, ulong endByteOffset)
        {
            var result = new List<LogicalByteExtent>();
            ulong startByteOffsetOfLv = 0;
            foreach (var extent in esxVolumeExtents)
            {
                var startByteOffsetInExtent = extent.StartSectorOffset * 512;
                var endByteOffsetInExtent = extent.EndSectorOffset * 512 + 511;

                // Extents that do not overlap the range add nothing but still advance the volume
                // offset.
                if (!(
                            startByteOffset > endByteOffsetInExtent ||
                            endByteOffset < startByteOffsetInExtent))
                {
                    var startByteOffsetIntersection = Math.Max(startByteOffset, startByteOffsetInExtent);
                    var endByteOffsetIntersection = Math.Min(endByteOffset, endByteOffsetInExtent);

                    // Example: extent A at sectors 100–199 (bytes 51,200–102,399) and extent B at
                    // sectors 1000–1099 (bytes 512,000–563,199), with a range of 100,000–520,000.
                    // A yields volume bytes 48,800–51,199. B starts at volume byte 51,200 and
                    // yields 51,200–59,200.
                    var startByteOffsetInLv = startByteOffsetOfLv + (startByteOffsetIntersection - startByteOffsetInExtent);
                    var endByteOffsetInLv = startByteOffsetOfLv + (endByteOffsetIntersection - startByteOffsetInExtent);
                    result.Add(new LogicalByteExtent { LogicalStartByte = startByteOffsetInLv, LogicalEndByte = endByteOffsetInLv });
                }

                // Each extent adds its full length, 51,200 bytes for 100 sectors.
                startByteOffsetOfLv += endByteOffsetInExtent - startByteOffsetInExtent + 1;
            }

            return result;
        }

        /// <summary>
        /// Checks the event store for at least one datastore-full warning with a UTC timestamp
        /// after now minus the given number of days. At most one row is requested.
        /// </summary>
        private static bool IsRepositoryFullWarningEventGeneratedWithinLast(int days)
        {
            var esxDatastoreFreeSpace = typeof(EsxDatastoreFullWarningEvent).FullName;
            var dbConnection = Container.Current.Resolve<IEventsStorageService>();
            var fromTime = (DateTime.Now.AddDays(-days)).ToUniversalTime();
            var watsonReportExists = dbConnection
                .SelectRange(x => x.UtcTimestamp > fromTime && x.EventTypeName.Equals(esxDatastoreFreeSpace), 0, 1)
                .Any();
            return watsonReportExists;
        }

        private void VerifyFreeSpaceOnDatastore()
        {
            var virtualMachine = GetVirtualMachine();

            var datastore = virtualMachine.GetDatastore();
            if (datastore == null)
            {
                _logger.Debug("Unable to verify free space on the datastore. Datastore for the virtual machine {0} was not found.", virtualMachine.Name);
                return;
            }

            // The percentage is rounded to tenths, so 150 GB free of 1000 GB gives 15.0. Zero free
            // space on zero capacity gives NaN, which matches none of the branches below.
            var freeSpaceRatio = (double)datastore.FreeSpace / (double)datastore.Capacity;
            var freeSpacePercentage = Math.Round(freeSpaceRatio, 3) * 100;

            // Above 20% free, no event is considered.
            if (freeSpacePercentage > ThresholdForFirstAlert)
            {
                return;
            }

            // The event carries the used percentage, for example 100 − 15.0 = 85.0.
            var esxDatastoreFreeSpaceEventDetailsInfo
                = new EsxDatastoreFreeSpaceEventDetailsInfo(datastore.Id, datastore.Name, 100 - freeSpacePercentage);
            // 15.0 falls in the range above 5 and up to 20, so the event is raised only if none
            // was stored in the last 14 days. 3.4 falls in the range above 2 and up to 5, giving
            // at most one per day. 2.0 or less raises it every time.
            if (freeSpacePercentage <= ThresholdForFirstAlert && freeSpacePercentage > ThresholdForSecondAlert)
            {
                if (!IsRepositoryFullWarningEventGeneratedWithinLast(FirstAlertTimeSpanDays))
                {
                    _eventGenerator.GenerateEvent<EsxDatastoreFullWarningEvent,
                        EsxDatastoreFreeSpaceEventDetailsInfo>(esxDatastoreFreeSpaceEventDetailsInfo);
                }
            }
            else if (freeSpacePercentage <= ThresholdForSecondAlert && freeSpacePercentage > ThresholdForEveryOperation)
            {
                if (!IsRepositoryFullWarningEventGeneratedWithinLast(SecondAlertTimeSpanDays))
                {
                    _eventGenerator.GenerateEvent<EsxDatastoreFullWarningEvent, EsxDatastoreFreeSpaceEventDetailsInfo>(esxDatastoreFreeSpaceEventDetailsInfo);
                }
            }
            else if (freeSpacePercentage <= ThresholdForEveryOperation)
            {
                _eventGenerator.GenerateEvent<EsxDatastoreFullWarningEvent, EsxDatastoreFreeSpaceEventDetailsInfo>(esxDatastoreFreeSpaceEventDetailsInfo);
            }
        }

        private Bitmap GetDiskChangedBlocks(VirtualDisk virtualDisk, IList<EsxVolumeExtent> extentsCollection,
            ulong capacityInBytes, ulong startOffset, ulong finalOffset, string baseChangeId = null)
        {
            var virtualMachine = GetVirtualMachine();
            var snapshot = virtualMachine.GetSnapshots().FirstOrDefault(x => x.Name == SnapshotName);
            // One bit per 8192-byte block, rounded up. For example, 1,073,741,824 bytes give
            // 131,072 bits and 10,000 bytes give 2 bits.
            var changedBlocksCount = (ulong)Math.Ceiling(capacityInBytes / ((decimal)8192));
            var changesBitmap = new Bitmap(changedBlocksCount);
            // Without a base change id, or with "*" on a disk that cannot report allocated blocks,
            // every block is marked, which makes the caller treat the whole disk as changed or
            // allocated.
            if (string.IsNullOrWhiteSpace(baseChangeId) || (string.Equals(baseChangeId, "*") && !virtualDisk.SupportsAllocatedBlocksQuery()))
            {
                changesBitmap.SetRange(0, changedBlocksCount);
                return changesBitmap;
            }

            // Pages through QueryChangedDiskAreas from startOffset. Each reply covers bytes up to
            // its startOffset plus length, and the next query starts there, until finalOffset is
            // reached.
            var extentStart = startOffset;
            DiskChangeInfo changedDiskInfo;
            do
            {
                changedDiskInfo = virtualMachine.QueryChangedDiskAreas(snapshot, virtualDisk, extentStart, baseChangeId);

                // A null changed-area list on the very first query that answers up to finalOffset
                // means nothing changed since the base change id, so the all-clear bitmap is
                // returned. This check applies only to the first page.
                if (extentStart == startOffset && changedDiskInfo.changedArea == null && (ulong)(changedDiskInfo.startOffset + changedDiskInfo.length) >= finalOffset)
                {
                    _logger.Info("This vmdk is not changed at all from previous backup.");
                    break;
                }

                // Each changed area, with an inclusive end, is mapped into volume-relative ranges
                // and marked. A null list on a later page counts as empty.
                foreach (var changedOffset in changedDiskInfo.changedArea ?? new DiskChangeExtent[0])
                {
                    var logicalByteExtents = GetLogicalByteExtents(extentsCollection, (ulong)changedOffset.start, (ulong)(changedOffset.start + changedOffset.length - 1));
                    foreach (var logicalByteExtent in logicalByteExtents)
                    {
                        var startChangedOffsetInBlocks = logicalByteExtent.LogicalStartByte / 8192;
                        // The start block is rounded down and the length in blocks is rounded up.
                        // For example, volume bytes 16,384–32,767 give start block 2 and length 2,
                        // marking bits 2 and 3.
                        var changedLengthInBlocks = (ulong)Math.Ceiling(((decimal)(logicalByteExtent.LogicalEndByte - logicalByteExtent.LogicalStartByte + 1)) / 8192);
                        changesBitmap.SetRange(startChangedOffsetInBlocks, changedLengthInBlocks);
                    }
                }

                extentStart = (ulong)(changedDiskInfo.startOffset + changedDiskInfo.length);
            }
            while (extentStart < finalOffset);

            return changesBitmap;
        }

        /// <summary>
        /// Gets the ESX server hosting the virtual machine
        /// </summary>
        /// <returns> IEsxServerInternal </returns>
        private IEsxServerInternal Connect()
        {
            // Prefers the descriptor of the registered ESX machine agent and falls back to this
            // client's own descriptor. The cast yields null if the server is not an
            // IEsxServerInternal.
            IEsxVirtualMachineAgent esxVirtualMachineAgent;
            _agentsProvider.EsxVirtualMachineAgents.TryGetValue(_agentDescriptor.Id, out esxVirtualMachineAgent);
            return _vsphereService.GetEsxServer(esxVirtualMachineAgent != null ? esxVirtualMachineAgent.Descriptor : _agentDescriptor) as IEsxServerInternal;
        }

        private void CreateSnapshotIfNeeded(CancellationToken cancellationToken)
        {
            // The machine is resolved outside the lock. Only the find-or-create step is
            // serialized.
            var virtualMachine = GetVirtualMachine();
            lock (_snapshotCreationLock)
            {
                //Create snapshot only once during backup or restore
                var snapshot = _backupStateInfo.IsBackupInProgress
                    ? virtualMachine.GetSnapshots().FirstOrDefault(x => x.Name == SnapshotName)
                    : null;
                if (snapshot == null)
                {
                    virtualMachine.RemoveSnapshot(SnapshotName, cancellationToken); //Try to remove unnecessary snapshot

                    var vmInfo = virtualMachine.GetSummary(true);

                    var isBackupProcess = _backupStateInfo.IsBackupInProgress;
                    // Quiescing is requested only when the agent's protection settings allow
                    // quiesced snapshots, a backup is in progress and the machine is powered on. A
                    // missing agent or missing settings gives false.
                    bool ignoreVmWareToolsIsNotOk =
                        _agentsProvider.EsxVirtualMachineAgents.TryGetValue(_agentDescriptor.Id, out var esxVirtualMachineAgent)
                     ? esxVirtualMachineAgent.Configuration.EsxVirtualMachineProtectionSettings.Get()?.AllowQuiescedSnapshots ?? false
                     : false;
                    bool quiesce =
                        ignoreVmWareToolsIsNotOk 
                     && isBackupProcess 
                     && vmInfo.IsPoweredOn;

                    try
                    {
                        // try to create consistent snapshot first
                        virtualMachine.CreateSnapshot(SnapshotName, cancellationToken, quiesce, _backupStateInfo.ShadowCopyType);
                        // Reads as "not powered on, or tools OK and quiesced". A powered-on
                        // machine with tools OK but no quiesce, as in a metadata read, is marked
                        // not consistent.
                        _backupStateInfo.IsSnapshotConsistent = !vmInfo.IsPoweredOn || vmInfo.IsVMToolsOk && quiesce;
                        if (isBackupProcess && !_backupStateInfo.IsSnapshotConsistent)
                        {
                            _logger.Warn("Cannot create consistent snapshot for '{0}', need to check VMWare Tools.", vmInfo.Name);
                        }
                    }
                    catch (Exception e)
                    {
                        // try to create inconsistent snapshot
                        if (quiesce)
                        {
                            // Only a quiesced attempt gets a second try without quiescing. That
                            // snapshot counts as consistent only for a machine that is not powered
                            // on.
                            _logger.WarnException(e, "Failed to take consistent snapshot for '{0}', try inconsistent anyway.", vmInfo.Name);
                            virtualMachine.CreateSnapshot(SnapshotName, cancellationToken);
                            _backupStateInfo.IsSnapshotConsistent = !vmInfo.IsPoweredOn;
                        }
                        else
                        {
                            // A failed attempt without quiescing marks the state not consistent
                            // and rethrows.
                            _backupStateInfo.IsSnapshotConsistent = false;
                            throw;
                        }
                    }

                    if (_backupStateInfo.IsBackupInProgress)
                    {
                        _logger.Debug("The snapshot for virtual machine '{0}' is {1}.", virtualMachine.Name, _backupStateInfo.IsSnapshotConsistent ? "consistent" : "not consistent");
                    }
                }
                else
                {
                    if (!_backupStateInfo.IsBackupInProgress)
                    {
                        _backupStateInfo.IsSnapshotConsistent = snapshot.IsQuiesced;
                    }
                }
            }
        }

        private void RemoveSnapshot(CancellationToken cancellationToken)
        {
            //Snapshot remove can be called multiple times
            _snapshotAccessLock.EnterWriteLock();
            try
            {
                // The write lock stops concurrent removals, for example from EndBackupOrRestore
                // and the metadata-read cleanup, from overlapping.
                var virtualMachine = GetVirtualMachine();
                virtualMachine.RemoveSnapshot(SnapshotName, cancellationToken);
            }
            finally
            {
                _snapshotAccessLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Uses the factory overload without an explicit VDDK API, passing this client so the
        /// reader/writer can call back into it.
        /// </summary>
        private IEsxVirtualDiskReaderWriter CreateVirtualDiskReaderWriter(VirtualDisk virtualDisk, CancellationToken cancellationToken, string preferredTransport, bool isReadOnly = true)
        {
            lock (_readerWriterLock)
            {
                var virtualDiskReaderWriter = _virtualDiskReaderWriterFactory.CreateVirtualDiskReaderWriter(virtualDisk, this, isReadOnly, preferredTransport, cancellationToken);
                return virtualDiskReaderWriter;
            }
        }

        /// <summary>
        /// Overload with an explicit VDDK API. ReadLogicalVolumes uses it with the service's shared
        /// instance.
        /// </summary>
        private IEsxVirtualDiskReaderWriter CreateVirtualDiskReaderWriter(IVddkApi vddkApi, VirtualDisk virtualDisk, CancellationToken cancellationToken, string preferredTransport, bool isReadOnly = true)
        {
            lock (_readerWriterLock)
            {
                var virtualDiskReaderWriter = _virtualDiskReaderWriterFactory.CreateVirtualDiskReaderWriter(vddkApi, virtualDisk, this, isReadOnly, preferredTransport, cancellationToken);
                return virtualDiskReaderWriter;
            }
        }

        /// <summary>
        /// Opens the connection of the virtual disk library to the machine's server once; it stays open, and so keeps
        /// the library's session, until the client is disposed.
        /// </summary>
        private void CreateVddkConnection()
        {
            if (_vddkConnection == null)
            {
                _vddkConnection = VddkApi.Connect(CreateConnectionParameters());
            }
        }

        /// <summary>
        /// Avoid running migration tasks like DRS, Storage vMotion and others
        /// </summary>
        private void LockVm()
        {
            // Only a vCenter connection is locked. On a standalone host nothing is done and the
            // machine's lock flag is not touched.
            var server = GetEsxServer();
            if (server.ServerConfiguration.IsVcenter)
            {
                var virtualMachine = GetVirtualMachine();
                var connectParameters = CreateConnectionParameters();
                CreateVddkConnection();
                // A lock flag left set from an earlier run is released first, with end-access and
                // cleanup, so the new prepare-for-access starts from a clean state.
                if (virtualMachine.IsLocked())
                {
                    VddkApi.EndAccess(connectParameters, _agentDescriptor.DisplayName);
                    VddkApi.Cleanup(connectParameters);
                }

                // The result is saved on the machine for UnlockVm. A failed lock is logged but
                // does not stop the caller.
                var vmIsLocked = VddkApi.TryPrepareForAccess(connectParameters, _agentDescriptor.DisplayName);
                virtualMachine.SetIsLocked(vmIsLocked);
                _logger.Debug("vMotion for '{0}' has been locked {1} by VDDK",
                    _agentDescriptor.DisplayName, vmIsLocked ? "successfully" : "unsuccessfully");
            }
        }

        private void UnlockVm()
        {
            // Acts only when the lock flag is set. Access is ended through VDDK only on vCenter,
            // but the flag is cleared in both cases.
            var virtualMachine = GetVirtualMachine();
            if (virtualMachine.IsLocked())
            {
                var server = GetEsxServer();
                if (server.ServerConfiguration.IsVcenter)
                {
                    CreateVddkConnection();
                    var connectParameters = CreateConnectionParameters();
                    VddkApi.EndAccess(connectParameters, _agentDescriptor.DisplayName);
                    _logger.Debug("vMotion for '{0}' has been unlocked by VDDK", _agentDescriptor.DisplayName);
                }

                virtualMachine.SetIsLocked(false);
            }
        }

        /// <summary>
        /// Verifies correctness of virtual machine disk chain. Support of independent disks according:
        ///     http://kb.vmware.com/selfservice/microsites/search.do?language=en_US&cmd=displayKC&externalId=1015180
        /// </summary>
        private void CheckDiskChain(bool fromSnapshot = false)
        {
            // Each non-independent disk, from the live configuration or the snapshot, has its
            // backing type checked and then its chain. The first failure throws and stops the
            // loop.
            var nativeVirtualDisks = GetVirtualDisks(fromSnapshot);
            foreach (var nativeVirtualDisk in nativeVirtualDisks)
            {
                nativeVirtualDisk.CheckBackingInfoType();
                ThrowIfDiskChainIsBroken(nativeVirtualDisk);
            }
        }

        private void ExecuteWithTimeout(Action action, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // The action runs on the thread pool. A zero timeout waits with no limit, and only the
            // token can end the wait.
            var task = Task.Run(action);
            try
            {
                if (timeout == new TimeSpan())
                {
                    task.Wait(cancellationToken);
                }
                else if (!task.Wait((int)timeout.TotalMilliseconds, cancellationToken))
                {
                    // The task is not stopped on timeout and keeps running. A TimeoutException
                    // naming action.Method.Name and the agent is thrown only if cancellation was
                    // not requested.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        throw new TimeoutException(SafeFormatter.Format(
                            VSphereLocalization.Culture,
                            VSphereLocalization.OperationHasTimedout,
                            action.Method.Name,
                            _agentDescriptor.DisplayName));
                    }
                }
            }
            catch (AggregateException ex)
            {
                // A fault in the action arrives wrapped in AggregateException. The inner exception
                // is rethrown so callers see its own type.
                if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }

                throw;
            }
        }

        private void CheckPairing(IEsxVirtualMachine virtualMachine, IEsxServerInternal server)
        {
            // Guid.Empty means the machine carries no Core id. In that case an empty or missing
            // license list from the server's license manager is reported as an unreachable host,
            // possibly with an expired license.
            var virtualMachineCoreId = virtualMachine.GetCoreId();
            if (virtualMachineCoreId == Guid.Empty)
            {
                var licenseList = server.GetDynamicProperty(server.Connection.ServiceContent.licenseManager, "licenses") as LicenseManagerLicenseInfo[];
                if (licenseList.IsNullOrEmpty())
                {
                    _logger.Warn("ESX server '{0}' is unreachable. ESX server license may be expired.", _agentDescriptor.HostUri.Host);
                    var irmExceptionMessage = SafeFormatter.Format(VSphereLocalization.Culture,
                        VSphereLocalization.ErrorHostUnreachableLicenseExpired, _agentDescriptor.DisplayName,
                        _agentDescriptor.HostUri.Host);
                    throw new AgentIsOfflineException(irmExceptionMessage);
                }
            }
            // Any machine whose Core id differs from this Core's id gets AuthenticationException.
            // This includes an unpaired machine that passed the license check, unless this Core's
            // id is itself Guid.Empty.
            if (virtualMachineCoreId != _metadataCacheService.GetCoreMetadata().CoreId)
            {
                _logger.Warn("ESX virtual machine '{0}' paired to another Core", _agentDescriptor.HostUri);
                var authenticationExceptionMessage = SafeFormatter.Format(VSphereLocalization.Culture,
                    VSphereLocalization.ErrorInvalidPairing, _agentDescriptor.DisplayName);
                throw new AuthenticationException(authenticationExceptionMessage);
            }
        }

        #endregion

        /// <summary>
        /// A byte range within a volume. Both ends are inclusive, as produced by
        /// GetLogicalByteExtents.
        /// </summary>
        private class LogicalByteExtent
        {
            public ulong LogicalStartByte { get; set; }

            public ulong LogicalEndByte { get; set; }
        }

        /// <summary>
        /// Mutable backup state shared by the snapshot, metadata and cleanup paths. It has no
        /// locking of its own.
        /// </summary>
        private class BackupStateInfo
        {
            public bool IsSnapshotConsistent { get; set; }
            public bool IsBackupInProgress { get; set; }
            public ShadowCopyType ShadowCopyType { get; set; }

        }
    }
}

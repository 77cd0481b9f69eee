/*
 * Wraps one virtual machine of a vSphere inventory and carries out its reads and operations
 * through the server that created it. Identity, parent, resource pool and host are given to the
 * constructor and looked up in the shared object dictionary. Configuration, runtime, guest,
 * storage and snapshot data are fetched by property name on every call. Operations start a task on
 * the server's service for the machine's reference, then block in WaitForTaskCompletion until the
 * task ends or the token is cancelled; StartPowerOn alone returns without waiting. Disk, network,
 * change-tracking and extra-configuration changes all go through Reconfig with a config spec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Logging;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A virtual machine of an <see cref="EsxServer"/>. Its identity and place come from the server's inventory; its
    /// configuration, runtime, guest and snapshots are read from the server when asked for.
    /// </summary>
    public class EsxVirtualMachine : EsxObjectBase, IEsxVirtualMachine
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Server that created the machine; every property read and every task goes through it.
        /// </summary>
        private readonly EsxServer _server;
        /// <summary>
        /// Inventory id of the machine's host; HostSystem resolves it, and ComputeResource falls
        /// back on it.
        /// </summary>
        private readonly string _hostId;
        /// <summary>
        /// Built once from the id in the constructor and passed to every service call made for this
        /// machine.
        /// </summary>
        private readonly ManagedObjectReference _reference;

        public EsxVirtualMachine(EsxServer server, string id, string name, string parentId, string resourcePoolId, string hostId, string uuid, IEsxObjectsDictionary<EsxObjectBase> allObjects)
            : base(id, name, parentId, allObjects)
        {
            _server = server;
            _hostId = hostId;
            ResourcePoolId = resourcePoolId;
            Uuid = uuid;
            _reference = EsxServer.VirtualMachineReference(id);
        }

        public string Uuid { get; private set; }

        /// <summary>
        /// The folder the virtual machine is in (its parent; a virtual machine of a vApp has none).
        /// </summary>
        public string FolderId
        {
            get { return ParentId; }
        }

        public string ResourcePoolId { get; private set; }

        public EsxVirtualMachineLocation Location
        {
            // Built anew on each get; the datacenter and compute resource ids are null when the
            // inventory lookups below find nothing, for instance when the machine's parents are
            // not in the dictionary.
            get
            {
                var datacenter = GetDatacenter();
                var computeResource = ComputeResource;
                return new EsxVirtualMachineLocation
                {
                    Uri = _server.GetEsxObjectUri(this),
                    Name = Name,
                    DatacenterId = datacenter == null ? null : datacenter.Id,
                    ComputeResourceId = computeResource == null ? null : computeResource.Id,
                    ResourcePoolId = ResourcePoolId,
                    FolderId = FolderId
                };
            }
        }

        public IEsxHostSystem HostSystem
        {
            // Null when the host id is empty, unknown to the dictionary, or belongs to an object
            // that is not a host.
            get { return Find<IEsxHostSystem>(_hostId); }
        }

        public EsxComputeResource ComputeResource
        {
            get
            {
                // The owner of the machine's resource pool is tried first; when the pool or its
                // owner is missing, the host's parent is used, and null comes back if neither
                // resolves.
                var pool = Find<IEsxResourcePool>(ResourcePoolId);
                if (pool != null)
                {
                    var owner = Find<EsxComputeResource>(pool.ComputeResourceId);
                    if (owner != null)
                    {
                        return owner;
                    }
                }

                var host = HostSystem;
                return host == null ? null : Find<EsxComputeResource>(host.ParentId);
            }
        }

        public EsxVirtualMachineConfiguration Configuration
        {
            // Each get reads "config" from the server again; NativeConfig is null when the
            // property is absent or of another type.
            get { return new EsxVirtualMachineConfiguration(Property("config") as VirtualMachineConfigInfo); }
        }

        public VirtualMachineRuntimeInfo RuntimeInfo
        {
            // A fresh read on every access, so methods that test several runtime fields keep one
            // copy in a local.
            get { return Property("runtime") as VirtualMachineRuntimeInfo; }
        }

        public IDictionary<string, object> ExtraConfiguration
        {
            get
            {
                // Keys compare without case, so options whose keys differ only in case collapse
                // into one entry, the later one winning.
                var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var option in ReadExtraConfig())
                {
                    result[option.key] = VimPropertyValues.AsString(option.value);
                }

                return result;
            }
        }

        public NetworkAdapterCollection NetworkAdapters
        {
            get
            {
                var config = Configuration.NativeConfig;
                // Any missing level of the configuration yields an empty collection instead of an
                // exception.
                var cards = config == null || config.hardware == null || config.hardware.device == null
                    ? Enumerable.Empty<VirtualEthernetCard>()
                    : config.hardware.device.OfType<VirtualEthernetCard>();
                return new NetworkAdapterCollection(cards.Select(card => new NetworkAdapter()));
            }
        }

        public bool IsOrphaned
        {
            get
            {
                var runtime = RuntimeInfo;
                // A null runtime counts as not orphaned; only the states "orphaned" and
                // "inaccessible" give true, which is what FindVM with checkStatus relies on.
                return runtime != null && (runtime.connectionState == "orphaned" || runtime.connectionState == "inaccessible");
            }
        }

        public bool IsConsolidationNeeded
        {
            get
            {
                var runtime = RuntimeInfo;
                // The flag is only taken when the server marked it as specified; an unset field
                // gives false.
                return runtime != null && runtime.consolidationNeededSpecified && runtime.consolidationNeeded;
            }
        }

        /// <summary>
        /// Logs of applications in the guest can be truncated through the guest's tools, which need a running,
        /// powered-on Windows guest.
        /// </summary>
        public bool IsLogTruncationSupported
        {
            get
            {
                var guest = Property("guest") as GuestInfo;
                // A null guestId is taken as empty, so the prefix test gives false instead of
                // throwing.
                return guest != null
                    && guest.toolsRunningStatus == "guestToolsRunning"
                    && (guest.guestId ?? string.Empty).StartsWith("windows", StringComparison.OrdinalIgnoreCase);
            }
        }

        public EsxVirtualMachineSummary GetSummary(bool refresh = false)
        {
            // Starts from the inventory-only summary, then adds guest, power and size data read
            // from the server.
            var summary = GetShortSummary();
            var guest = Property("guest") as GuestInfo;
            var runtime = RuntimeInfo;
            if (guest != null)
            {
                summary.HostName = guest.hostName;
                summary.Ip = guest.ipAddress;
                summary.IsVMToolsOk = guest.toolsRunningStatus == "guestToolsRunning" && guest.toolsStatus != "toolsNotInstalled" && guest.toolsStatus != "toolsNotRunning";
                if (guest.net != null)
                {
                    // Addresses of every reported NIC, each listed once.
                    summary.AllIpAddresses.AddRange(guest.net.Where(n => n.ipAddress != null).SelectMany(n => n.ipAddress).Distinct());
                }

                // The primary address is put first only when the NIC lists lack it; if they
                // already hold it, it keeps its place.
                if (!string.IsNullOrEmpty(guest.ipAddress) && !summary.AllIpAddresses.Contains(guest.ipAddress))
                {
                    summary.AllIpAddresses.Insert(0, guest.ipAddress);
                }
            }

            // Both flags are false when runtime is null; a suspended machine counts as paused, not
            // as powered on.
            summary.IsPoweredOn = runtime != null && runtime.powerState == "poweredOn";
            summary.IsPaused = runtime != null && runtime.powerState == "suspended";
            // Summed as decimal because LINQ has no Sum for ulong; datastore usages of 4 GB and 6
            // GB give a Size of 10 GB.
            summary.Size = (ulong)GetStorageInfo().UsageOnDatastores.Sum(u => (decimal)u.VirtualMachineSize);
            return summary;
        }

        /// <summary>
        /// The machine's usage of each datastore ("storage" of the machine); none when the server does not report it.
        /// </summary>
        public EsxStorageInfo GetStorageInfo()
        {
            var result = new EsxStorageInfo();
            var storage = Property("storage") as VirtualMachineStorageInfo;
            // An empty result, never null, comes back when the property or its per-datastore list
            // is missing, so callers can sum it directly.
            if (storage == null || storage.perDatastoreUsage == null)
            {
                return result;
            }

            foreach (var usage in storage.perDatastoreUsage.Where(u => u != null))
            {
                // Negative counts are clamped to zero before adding: committed 8 GB with
                // uncommitted -1 gives 8 GB, committed 2 GB with uncommitted 3 GB gives 5 GB.
                var bytes = Math.Max(0, usage.committed) + Math.Max(0, usage.uncommitted);
                result.UsageOnDatastores.Add(new EsxUsageOnDatastoreInfo
                {
                    DatastoreId = usage.datastore == null ? null : usage.datastore.Value,
                    VirtualMachineSize = (ulong)bytes
                });
            }

            return result;
        }

        public EsxVirtualMachineSummary GetShortSummary()
        {
            // Reads no guest, runtime or storage properties; only Id, Name and Location are
            // filled.
            return new EsxVirtualMachineSummary
            {
                Id = Id,
                Name = Name,
                Location = Location
            };
        }

        public IEsxDatacenter GetDatacenter()
        {
            // A machine with no folder parent, such as one in a vApp, starts the walk from its
            // resource pool instead.
            var parentId = ParentId ?? ResourcePoolId;
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The visited set ends the walk with null if the parent chain loops back to an id
            // already seen.
            while (!string.IsNullOrEmpty(parentId) && visited.Add(parentId))
            {
                EsxObjectBase parent;
                if (!AllObjects.TryGetValue(parentId, out parent))
                {
                    // A parent missing from the dictionary breaks the chain, so no datacenter can
                    // be reached.
                    return null;
                }

                var datacenter = parent as IEsxDatacenter;
                if (datacenter != null)
                {
                    return datacenter;
                }

                parentId = parent.ParentId;
            }

            return null;
        }

        public IEsxDatastore GetDatastore()
        {
            // The machine may list several datastores; the first one present in the inventory is
            // returned, or null if none is.
            var datastores = VimPropertyValues.AsReferences(Property("datastore"));
            return datastores.Select(x => Find<IEsxDatastore>(x.Value)).FirstOrDefault(x => x != null);
        }

        public object LoadExtraConfigurationField(string key)
        {
            // Keys match without case, as in ExtraConfiguration; the first match wins and a
            // missing key gives null.
            var option = ReadExtraConfig().FirstOrDefault(x => string.Equals(x.key, key, StringComparison.OrdinalIgnoreCase));
            return option == null ? null : VimPropertyValues.AsString(option.value);
        }

        public void SaveExtraConfigurationFields(IDictionary<string, object> fields)
        {
            // All fields go into one spec and one reconfigure task; null values are sent as empty
            // strings, others are formatted with the invariant culture, so 1.5 is written as "1.5"
            // on any locale.
            var spec = new VirtualMachineConfigSpec
            {
                extraConfig = fields.Select(x => new OptionValue { key = x.Key, value = x.Value == null ? string.Empty : Convert.ToString(x.Value, CultureInfo.InvariantCulture) }).ToArray()
            };
            // The wait runs with CancellationToken.None, so this call cannot be cancelled.
            Reconfig(spec, CancellationToken.None);
        }

        public VirtualMachinePowerState GetPowerState()
        {
            var runtime = RuntimeInfo;
            // Any state other than the three known strings, or a missing runtime, maps to Unknown.
            switch (runtime == null ? null : runtime.powerState)
            {
                case "poweredOn":
                    return VirtualMachinePowerState.PoweredOn;
                case "poweredOff":
                    return VirtualMachinePowerState.PoweredOff;
                case "suspended":
                    return VirtualMachinePowerState.Suspended;
                default:
                    return VirtualMachinePowerState.Unknown;
            }
        }

        public bool IsPoweredOn()
        {
            return GetPowerState() == VirtualMachinePowerState.PoweredOn;
        }

        public void PowerOn(CancellationToken cancellationToken)
        {
            // Blocks until the server's task finishes or the token is cancelled.
            var task = _server.GetService().PowerOnVM_Task(_reference, null);
            _server.WaitForTaskCompletion(task, null, cancellationToken);
        }

        public void StartPowerOn()
        {
            // Starts the task and returns at once, without waiting for it or checking its result.
            _server.GetService().PowerOnVM_Task(_reference, null);
        }

        /// <summary>
        /// Shuts the guest down through its tools and waits for the machine to power off; when the tools are not
        /// running, or the guest is still on after <paramref name="timeout"/>, the machine is powered off.
        /// </summary>
        public void Shutdown(TimeSpan timeout, CancellationToken cancellationToken)
        {
            var guest = Property("guest") as GuestInfo;
            // Without running tools no guest shutdown can be requested, so control drops straight
            // to the power-off step.
            if (guest != null && guest.toolsRunningStatus == "guestToolsRunning")
            {
                _server.GetService().ShutdownGuest(_reference);
                var deadline = DateTime.UtcNow + timeout;
                while (DateTime.UtcNow < deadline)
                {
                    if (GetPowerState() == VirtualMachinePowerState.PoweredOff)
                    {
                        return;
                    }

                    // Polls every 5 seconds; cancellation wakes the wait at once and the next line
                    // throws, so a cancelled shutdown never reaches the forced power-off.
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                    cancellationToken.ThrowIfCancellationRequested();
                }

                // Reached only when the deadline passes with the machine still on; the power-off
                // below follows.
                _logger.Warn("The guest of virtual machine '{0}' did not shut down within {1}; powering it off", Name, timeout);
            }

            // Checked again so that a machine already off, or one that went off meanwhile, is not
            // sent a power-off task.
            if (GetPowerState() != VirtualMachinePowerState.PoweredOff)
            {
                var task = _server.GetService().PowerOffVM_Task(_reference);
                _server.WaitForTaskCompletion(task, null, cancellationToken);
            }
        }

        public IEnumerable<IEsxSnapshot> GetSnapshots()
        {
            var info = Property("snapshot") as VirtualMachineSnapshotInfo;
            var result = new List<IEsxSnapshot>();
            if (info != null && info.rootSnapshotList != null)
            {
                // Walks the snapshot tree depth first with a stack, flattening every root and
                // child into one list; the order of the walk does not matter because the result is
                // sorted by creation time, oldest first.
                var pending = new Stack<VirtualMachineSnapshotTree>(info.rootSnapshotList);
                while (pending.Count > 0)
                {
                    var tree = pending.Pop();
                    result.Add(new EsxSnapshot(tree));
                    if (tree.childSnapshotList != null)
                    {
                        foreach (var child in tree.childSnapshotList)
                        {
                            pending.Push(child);
                        }
                    }
                }
            }

            return result.OrderBy(x => x.CreateTime).ToList();
        }

        public IEnumerable<string> GetSnapshotNames()
        {
            // Names in the same oldest-first order; duplicates are kept.
            return GetSnapshots().Select(x => x.Name).ToList();
        }

        public VirtualMachineConfigInfo GetSnapshotConfigInfo(IEsxSnapshot snapshot)
        {
            // Reads the configuration stored with the snapshot, through the snapshot's own
            // reference and not the machine's.
            return _server.GetDynamicProperty(SnapshotReference(snapshot), "config") as VirtualMachineConfigInfo;
        }

        public void CreateSnapshot(string name, CancellationToken cancellationToken, bool quiesce = false, ShadowCopyType shadowCopyType = ShadowCopyType.Undefined)
        {
            _logger.Debug("Creating snapshot '{0}' of virtual machine '{1}' (quiesced: {2})", name, Name, quiesce);
            // The description is empty and memory is not included; quiesce is passed to the server
            // as given.
            var task = _server.GetService().CreateSnapshot_Task(_reference, name, string.Empty, false, quiesce);
            _server.WaitForTaskCompletion(task, null, cancellationToken);
        }

        public void RemoveSnapshot(string name, CancellationToken cancellationToken)
        {
            // Every snapshot with exactly this name, compared with case, is removed one task at a
            // time; a name with no match does nothing.
            foreach (var snapshot in GetSnapshots().Where(x => x.Name == name).ToList())
            {
                _logger.Debug("Removing snapshot '{0}' ({1}) of virtual machine '{2}'", name, snapshot.Id, Name);
                // Child snapshots are kept (removeChildren false), and the disks are consolidated
                // after removal (consolidate true).
                var task = _server.GetService().RemoveSnapshot_Task(SnapshotReference(snapshot), false, true);
                _server.WaitForTaskCompletion(task, null, cancellationToken);
            }
        }

        public void RemoveAllSnapshots(CancellationToken cancellationToken)
        {
            // The true argument asks the server to consolidate the disks as part of the removal.
            var task = _server.GetService().RemoveAllSnapshots_Task(_reference, true);
            _server.WaitForTaskCompletion(task, null, cancellationToken);
        }

        public void ConsolidateDisks(Action<int, int> progressCallback, CancellationToken cancellationToken)
        {
            var task = _server.GetService().ConsolidateVMDisks_Task(_reference);
            // The only task in this class whose wait is given a progress callback; the others pass
            // null.
            _server.WaitForTaskCompletion(task, progressCallback, cancellationToken);
        }

        public DiskChangeInfo QueryChangedDiskAreas(IEsxSnapshot snapshot, VirtualDisk virtualDisk, ulong startOffset, string changeId)
        {
            // A null snapshot is sent as a null snapshot reference; the disk is identified to the
            // server by its device key.
            return _server.GetService().QueryChangedDiskAreas(_reference, snapshot == null ? null : SnapshotReference(snapshot), virtualDisk.key, (long)startOffset, changeId);
        }

        public void EnableChangeBlockTracking(CancellationToken cancellationToken)
        {
            // An empty device change list goes with the flag, so the spec changes nothing but
            // change tracking.
            Reconfig(new VirtualMachineConfigSpec { changeTrackingEnabled = true, changeTrackingEnabledSpecified = true, deviceChange = new VirtualDeviceConfigSpec[0] }, cancellationToken);
        }

        /// <summary>
        /// Deletes the change tracking files ("disk-ctk.vmdk") of the virtual machine's disks.
        /// </summary>
        public void DeleteChangeTrackingFiles(CancellationToken cancellationToken)
        {
            // A machine without readable hardware has no disks to process, so nothing is deleted.
            var config = Configuration.NativeConfig;
            if (config == null || config.hardware == null || config.hardware.device == null)
            {
                return;
            }

            var datacenter = GetDatacenter();
            var fileManager = _server.GetServiceContent().fileManager;
            foreach (var disk in config.hardware.device.OfType<VirtualDisk>())
            {
                var fileName = disk.GetFileName();
                if (string.IsNullOrEmpty(fileName) || !fileName.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // For example, "[ds1] vm/vm_1.vmdk" becomes "[ds1] vm/vm_1-ctk.vmdk"; names not
                // ending in .vmdk were skipped above.
                var ctkFileName = fileName.Substring(0, fileName.Length - ".vmdk".Length) + "-ctk.vmdk";
                // Each file is deleted in its own try, so a failure on one disk does not stop the
                // others.
                try
                {
                    // When the datacenter was found, its reference tells the file manager which
                    // datacenter the datastore path belongs to; otherwise null is passed.
                    var task = _server.GetService().DeleteDatastoreFile_Task(fileManager, ctkFileName, datacenter == null ? null : new ManagedObjectReference { type = "Datacenter", Value = datacenter.Id });
                    _server.WaitForTaskCompletion(task, null, cancellationToken);
                }
                catch (VcenterException e)
                {
                    // A disk without tracking has no such file.
                    _logger.DebugException(e, "Unable to delete change tracking file '{0}'", ctkFileName);
                }
            }
        }

        public void Reconfig(VirtualMachineConfigSpec configSpec, CancellationToken cancellationToken)
        {
            // Shared by every configuration change in this class; blocks until the task ends or
            // the token is cancelled.
            var task = _server.GetService().ReconfigVM_Task(_reference, configSpec);
            _server.WaitForTaskCompletion(task, null, cancellationToken);
        }

        /// <summary>
        /// Adds a new thin disk of <paramref name="diskSize"/> bytes on the datastore, on the first SCSI controller.
        /// </summary>
        public void AddDisk(string diskName, ulong diskSize, string datastoreId, CancellationToken cancellationToken)
        {
            AddDisk(diskName, diskSize, datastoreId, true, cancellationToken);
        }

        public void AddDisk(string diskName, ulong diskSize, string datastoreId, bool thinProvisioned, CancellationToken cancellationToken)
        {
            var config = Configuration.NativeConfig;
            // A hardware list without devices is treated as empty, which then fails the controller
            // check below.
            var devices = config.hardware.device ?? new VirtualDevice[0];
            // The SCSI controller with the lowest bus number is used, so bus 0 wins over bus 1.
            var controller = devices.OfType<VirtualSCSIController>().OrderBy(x => x.busNumber).FirstOrDefault();
            if (controller == null)
            {
                throw new VcenterException(string.Format(CultureInfo.InvariantCulture, "Virtual machine '{0}' has no SCSI controller to add disk '{1}' to.", Name, diskName));
            }

            // Units already taken on that controller: with 0, 1 and 2 used the new disk gets unit
            // 3, and with 0 to 6 used it gets 8, skipping 7. When all fifteen other units are
            // taken, First throws InvalidOperationException.
            var usedUnits = devices.Where(x => x.controllerKeySpecified && x.controllerKey == controller.key && x.unitNumberSpecified).Select(x => x.unitNumber);
            // Unit 7 is the controller's own.
            var unitNumber = Enumerable.Range(0, 16).First(u => u != 7 && !usedUnits.Contains(u));
            // When the datastore is not in the inventory, its id is used in place of its name in
            // the path "[name] vmName/diskName.vmdk".
            var datastore = Find<IEsxDatastore>(datastoreId);
            // Key -1 marks a device that does not exist yet. Capacity is in whole kilobytes,
            // truncated: 10 GiB (10737418240 bytes) gives 10485760 KB, and anything under 1024
            // bytes gives 0.
            var disk = new VirtualDisk
            {
                key = -1,
                controllerKey = controller.key,
                controllerKeySpecified = true,
                unitNumber = unitNumber,
                unitNumberSpecified = true,
                capacityInKB = (long)(diskSize / 1024),
                backing = new VirtualDiskFlatVer2BackingInfo
                {
                    fileName = string.Format(CultureInfo.InvariantCulture, "[{0}] {1}/{2}.vmdk", datastore == null ? datastoreId : datastore.Name, Name, diskName),
                    diskMode = "persistent",
                    thinProvisioned = thinProvisioned,
                    thinProvisionedSpecified = true,
                    datastore = new ManagedObjectReference { type = "Datastore", Value = datastoreId }
                }
            };
            // The create file operation has the server create the new disk file while adding the
            // device.
            Reconfig(new VirtualMachineConfigSpec { deviceChange = new[] { new VirtualDeviceConfigSpec { operation = "add", fileOperation = "create", device = disk } } }, cancellationToken);
        }

        /// <summary>
        /// Removes the disk whose file is named <paramref name="diskName"/> and deletes its files.
        /// </summary>
        public void DeleteDisk(string diskName, CancellationToken cancellationToken)
        {
            // A disk matches when its file name ends in "/diskName.vmdk" or equals the whole name
            // given, both without case; the first match is taken.
            var disk = (Configuration.NativeConfig.hardware.device ?? new VirtualDevice[0]).OfType<VirtualDisk>()
                .FirstOrDefault(x => (x.GetFileName() ?? string.Empty).EndsWith("/" + diskName + ".vmdk", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(x.GetFileName(), diskName, StringComparison.OrdinalIgnoreCase));
            if (disk == null)
            {
                throw new VcenterException(string.Format(CultureInfo.InvariantCulture, "Disk '{0}' of virtual machine '{1}' was not found.", diskName, Name));
            }

            // The destroy file operation removes the device and deletes its backing files in one
            // reconfigure task.
            Reconfig(new VirtualMachineConfigSpec { deviceChange = new[] { new VirtualDeviceConfigSpec { operation = "remove", fileOperation = "destroy", device = disk } } }, cancellationToken);
        }

        public void AddNetworkAdapter(string networkName, CancellationToken cancellationToken)
        {
            // A vmxnet3 card with a server-generated MAC address, attached to the network by name;
            // key -1 marks it as new.
            var card = new VirtualVmxnet3
            {
                key = -1,
                addressType = "generated",
                backing = new VirtualEthernetCardNetworkBackingInfo { deviceName = networkName }
            };
            Reconfig(new VirtualMachineConfigSpec { deviceChange = new[] { new VirtualDeviceConfigSpec { operation = "add", device = card } } }, cancellationToken);
        }

        private static ManagedObjectReference SnapshotReference(IEsxSnapshot snapshot)
        {
            return new ManagedObjectReference { type = "VirtualMachineSnapshot", Value = snapshot.Id };
        }

        private object Property(string name)
        {
            // Every property read in this class goes through here, one server call per read.
            return _server.GetDynamicProperty(_reference, name);
        }

        private IEnumerable<OptionValue> ReadExtraConfig()
        {
            // The extraConfig sub-property comes back wrapped in ArrayOfOptionValue; a missing
            // value or one of any other type gives an empty sequence.
            var value = Property("config.extraConfig");
            var array = value as ArrayOfOptionValue;
            return array == null || array.OptionValue == null ? Enumerable.Empty<OptionValue>() : array.OptionValue;
        }

        private T Find<T>(string id)
            where T : class
        {
            EsxObjectBase found;
            // An empty id, an unknown id or an object of another type all give null.
            return !string.IsNullOrEmpty(id) && AllObjects.TryGetValue(id, out found) ? found as T : null;
        }

        /// <summary>
        /// Read-only copy of one node of the snapshot tree; GetSnapshots flattens the children into
        /// separate entries.
        /// </summary>
        private sealed class EsxSnapshot : IEsxSnapshot
        {
            public EsxSnapshot(VirtualMachineSnapshotTree tree)
            {
                // Id is null when the node carries no snapshot reference.
                Id = tree.snapshot == null ? null : tree.snapshot.Value;
                Name = tree.name;
                CreateTime = tree.createTime;
                IsQuiesced = tree.quiesced;
            }

            public string Id { get; private set; }

            public string Name { get; private set; }

            public DateTime CreateTime { get; private set; }

            public bool IsQuiesced { get; private set; }
        }
    }
}

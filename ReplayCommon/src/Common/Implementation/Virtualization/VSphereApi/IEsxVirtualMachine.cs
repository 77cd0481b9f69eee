using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.ShadowCopy;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A virtual machine of an ESXi server or vCenter, and the operations the Core runs on it through the web service.
    /// </summary>
    public interface IEsxVirtualMachine : IEsxObject
    {
        /// <summary>
        /// BIOS uuid of the virtual machine.
        /// </summary>
        string Uuid { get; }

        string FolderId { get; }

        string ResourcePoolId { get; }

        EsxVirtualMachineLocation Location { get; }

        IEsxHostSystem HostSystem { get; }

        EsxComputeResource ComputeResource { get; }

        EsxVirtualMachineConfiguration Configuration { get; }

        VirtualMachineRuntimeInfo RuntimeInfo { get; }

        /// <summary>
        /// The extra configuration (advanced settings) of the virtual machine, by key, as last read.
        /// </summary>
        IDictionary<string, object> ExtraConfiguration { get; }

        NetworkAdapterCollection NetworkAdapters { get; }

        /// <summary>
        /// True if the virtual machine's files are no longer reachable from its host.
        /// </summary>
        bool IsOrphaned { get; }

        bool IsConsolidationNeeded { get; }

        bool IsLogTruncationSupported { get; }

        EsxVirtualMachineSummary GetSummary(bool refresh = false);

        /// <summary>
        /// The summary without the guest's network details, which are slow to read.
        /// </summary>
        EsxVirtualMachineSummary GetShortSummary();

        IEsxDatacenter GetDatacenter();

        IEsxDatastore GetDatastore();

        /// <summary>
        /// Reads one extra configuration field from the server; null if the field is not set.
        /// </summary>
        object LoadExtraConfigurationField(string key);

        void SaveExtraConfigurationFields(IDictionary<string, object> fields);

        VirtualMachinePowerState GetPowerState();

        bool IsPoweredOn();

        void PowerOn(CancellationToken cancellationToken);

        void StartPowerOn();

        void Shutdown(TimeSpan timeout, CancellationToken cancellationToken);

        IEnumerable<IEsxSnapshot> GetSnapshots();

        IEnumerable<string> GetSnapshotNames();

        VirtualMachineConfigInfo GetSnapshotConfigInfo(IEsxSnapshot snapshot);

        void CreateSnapshot(string name, CancellationToken cancellationToken, bool quiesce = false, ShadowCopyType shadowCopyType = ShadowCopyType.Undefined);

        /// <summary>
        /// Removes every snapshot of that name; does nothing if there is none.
        /// </summary>
        void RemoveSnapshot(string name, CancellationToken cancellationToken);

        void RemoveAllSnapshots(CancellationToken cancellationToken);

        void ConsolidateDisks(Action<int, int> progressCallback, CancellationToken cancellationToken);

        /// <summary>
        /// The areas of the disk that changed since <paramref name="changeId"/> ("*" for all allocated areas), from <paramref name="startOffset"/> on.
        /// </summary>
        DiskChangeInfo QueryChangedDiskAreas(IEsxSnapshot snapshot, VirtualDisk virtualDisk, ulong startOffset, string changeId);

        void EnableChangeBlockTracking(CancellationToken cancellationToken);

        void DeleteChangeTrackingFiles(CancellationToken cancellationToken);

        void Reconfig(VirtualMachineConfigSpec configSpec, CancellationToken cancellationToken);

        void AddDisk(string diskName, ulong diskSize, string datastoreId, CancellationToken cancellationToken);

        /// <summary>
        /// Adds a new disk; thinProvisioned false allocates its whole size on the datastore at once.
        /// </summary>
        void AddDisk(string diskName, ulong diskSize, string datastoreId, bool thinProvisioned, CancellationToken cancellationToken);

        /// <summary>
        /// The machine's usage of each datastore.
        /// </summary>
        Replay.Common.Contracts.Virtualization.ESXi.EsxStorageInfo GetStorageInfo();

        void DeleteDisk(string diskName, CancellationToken cancellationToken);

        void AddNetworkAdapter(string networkName, CancellationToken cancellationToken);
    }
}

/*
 * Describes a server connection as a disposable object that carries its endpoint and certificate
 * thumbprint, exposes the inventory as enumerable collections, and runs virtual machine operations
 * addressed by an EsxVirtualMachineLocation. It has no connect method of its own.
 * IEsxServerFactory hands out unconnected IEsxServerInternal instances, and their Connect binds
 * them to a server and port. Code that needs only the inventory and the machine operations can
 * then hold them through this narrower interface.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// A connected ESXi server or vCenter and its inventory.
    /// </summary>
    public interface IEsxServer : IDisposable
    {
        string Server { get; }

        int Port { get; }

        /// <summary>
        /// SHA-1 thumbprint of the server's certificate, as the virtual disk library expects it.
        /// </summary>
        string SslThumbprint { get; }

        bool IsConnected { get; }

        IEnumerable<IEsxDatacenter> Datacenters { get; }

        IEnumerable<IEsxVirtualMachine> VirtualMachines { get; }

        IEnumerable<EsxComputeResource> ComputeResources { get; }

        IEnumerable<IEsxResourcePool> ResourcePools { get; }

        IEnumerable<IEsxDatastore> Datastores { get; }

        Version EsxServerVersion { get; }

        /// <summary>
        /// The only settable member of the interface, so version details can be assigned after the
        /// server object exists, unlike EsxServerVersion.
        /// </summary>
        EsxServerVersionInfo VersionInfo { get; set; }

        ICollection<HostSystemInfo> HostSystems { get; }

        EsxServerConfiguration ServerConfiguration { get; }

        EsxServerSummary GetSummary();

        EsxServerInfo GetInfo(string server, int port = -1);

        /// <summary>
        /// Create, update and delete take a cancellation token, while FindVM and VMExists take only
        /// the location.
        /// </summary>
        IEsxVirtualMachine CreateVM(EsxVirtualMachineLocation location, VirtualMachineParameters parameters, CancellationToken cancellationToken);

        IEsxVirtualMachine UpdateVM(IEsxVirtualMachine machine, VirtualMachineParameters parameters, CancellationToken cancellationToken);

        IEsxVirtualMachine FindVM(EsxVirtualMachineLocation location, bool searchInAllResourcePools = true);

        void ValidateEsxVirtualMachineLocation(EsxVirtualMachineLocation location);

        void DeleteVM(IEsxVirtualMachine machine, CancellationToken cancellationToken);

        bool VMExists(EsxVirtualMachineLocation location);

        IEsxHostSystem FindHostSystem(string hostNameOrAddress);

        IEnumerable<EsxVirtualMachineSummary> GetVirtualMachineSummaries(ICollection<string> parentIds, bool isAvailableOnly);

        /// <summary>
        /// The view kind picks which inventory tree the children are read from.
        /// </summary>
        IEnumerable<IEsxObject> GetEsxObjectChildren(string parentObjectId, InventoryViewKind viewKind);

        Uri GetEsxObjectUri(IEsxObject esxObject);

        IEnumerable<EsxFileLocation> QueryDataStoreFiles(string datacenterId, string computerResourceId, string dataStoreId, string path, string[] patterns);
    }
}

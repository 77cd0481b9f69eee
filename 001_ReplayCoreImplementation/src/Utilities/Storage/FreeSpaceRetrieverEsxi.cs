/*
 * Reports the free space of a vSphere datastore, taking the target path as the datastore id. Each
 * call connects through the vSphere service and validates a location built from the stored
 * datacenter, compute resource and resource pool ids. It then walks datacenter, compute resource
 * and datastore by id and reads FreeSpace.
 */
namespace Replay.Core.Implementation.Utilities.Storage {
    #region << Using >> ...

    using System.Linq;

    using Replay.Common.Contracts.Virtualization.ESXi;
    using Replay.Common.Implementation.Virtualization.VSphereApi;
    using Replay.Core.Contracts.VSphere;

    #endregion

    public sealed class FreeSpaceRetrieverEsxi : IFreeSpaceRetriever {
        #region << Fields >> ...

        private readonly EsxServerFreeSpaceRetrievalInfo _serverInfo;
        private readonly IVSphereService _vsphereService;

        #endregion

        #region Constructor(s) ...

        public FreeSpaceRetrieverEsxi(IVSphereService vsphereService, EsxServerFreeSpaceRetrievalInfo serverInfo) {
            _serverInfo = serverInfo;
            _vsphereService = vsphereService;
        }

        #endregion

        #region << IFreeSpaceRetriever >> ...

        /// <summary>
        /// targetPath is a datastore id, not a file system path.
        /// </summary>
        public ulong GetAvailableFreeSpaceOn(string targetPath) {
            var esxLocation = new EsxVirtualMachineLocation {
                ComputeResourceId = _serverInfo.ComputeResourceId,
                DatacenterId = _serverInfo.DatacenterId,
                ResourcePoolId = _serverInfo.ResourcePoolId,
                DatastoreId = targetPath
            };

            // The returned server must implement IEsxServerInternal for the validation and the
            // lookups below to work.
            var esxServer = (_vsphereService.GetEsxServer(_serverInfo.Server, _serverInfo.Port, _serverInfo.UserName, _serverInfo.Password)) as IEsxServerInternal;
            // The whole location, including the datastore id, is validated before the lookup walks
            // it.
            esxServer.ValidateEsxVirtualMachineLocation(esxLocation);

            // Each First throws InvalidOperationException when no item matches its id. The
            // resource pool id is used only in validation, not in this lookup.
            var datastore = esxServer.Datacenters.First(dc => dc.Id == _serverInfo.DatacenterId)
                                               .ComputeResources.First(cr => cr.Id == _serverInfo.ComputeResourceId)
                                               .Datastores.First(ds => ds.Id == targetPath);

            return datastore.FreeSpace;
        }

        #endregion
    }
}

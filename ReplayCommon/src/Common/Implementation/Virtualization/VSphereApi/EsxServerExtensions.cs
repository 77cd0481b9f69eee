using System.Collections.Generic;
using Replay.Common.Contracts.Virtualization.ESXi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// The forms of the server's lookups that export and appliance code call them in.
    /// </summary>
    public static class EsxServerExtensions
    {
        /// <summary>
        /// The machine of the location's name in any resource pool; with checkStatus, a machine the server has lost
        /// (orphaned or inaccessible) counts as none.
        /// </summary>
        public static IEsxVirtualMachine FindVM(this IEsxServer server, EsxVirtualMachineLocation location, bool checkStatus)
        {
            var machine = server.FindVM(location, true);
            var esxMachine = machine as EsxVirtualMachine;
            if (checkStatus && esxMachine != null && esxMachine.IsOrphaned)
            {
                return null;
            }

            return machine;
        }

        /// <summary>
        /// The files below the path on the datastore whose names match the one pattern ("*.vmdk").
        /// </summary>
        public static IEnumerable<EsxFileLocation> QueryDataStoreFiles(this IEsxServer server, string datacenterId, string computerResourceId, string dataStoreId, string path, string pattern)
        {
            return server.QueryDataStoreFiles(datacenterId, computerResourceId, dataStoreId, path, new[] { pattern });
        }
    }
}

/*
 * Adds internal virtual machine operations to the agentless ESX client: removing snapshots,
 * reconfiguring, enabling and cleaning up change tracking, creating volume reader-writers and
 * testing a SQL connection. Most of these calls take a CancellationToken.
 */
using System.Threading;

using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Sql;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.VSphere.DiskVolumes;

using VimApi;

namespace Replay.Core.Implementation.VSphere
{
    public interface IEsxVirtualMachineAgentClientInternal : IEsxVirtualMachineAgentClient, IAgentlessClient
    {
        void RemoveAllSnapshots(CancellationToken cancellationToken);

        void Reconfigure(VirtualMachineConfigSpec virtualMachineConfigSpec, CancellationToken cancellationToken);

        void DeleteChangeTrackingFiles(CancellationToken cancellationToken);

        /// <summary>
        /// isReadOnly defaults to true, so a caller that needs write access must pass false
        /// explicitly.
        /// </summary>
        IEsxVolumeReaderWriter CreateVolumeReaderWriter(VolumeName volumeName, CancellationToken cancellationToken, bool isReadOnly = true);

        void EnableChangeBlockTracking(CancellationToken cancellationToken);

        void TestSqlConnection(string instanceName, ConnectionParameters connectionParameters);
    }
}

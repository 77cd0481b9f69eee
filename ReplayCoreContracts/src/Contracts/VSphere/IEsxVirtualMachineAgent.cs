using Replay.Common.Contracts.Metadata.Storage;
using Replay.Core.Contracts.Agents;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// A virtual machine of an ESXi server or vCenter protected without an agent inside it.
    /// </summary>
    public interface IEsxVirtualMachineAgent : IProtectedAgent
    {
        /// <summary>
        /// The server agent the virtual machine belongs to; null until it is added to one.
        /// </summary>
        IEsxServerAgent EsxServerAgent { get; set; }

        /// <summary>
        /// BIOS uuid of the virtual machine.
        /// </summary>
        string VirtualMachineId { get; }

        string Ip { get; }

        bool IsLogTruncationSupported { get; }

        VolumeNameCollection GetVolumesWithInvalidUsedCapacity();

        VolumeNameCollection GetVolumesResidingOnNfs();

        /// <summary>
        /// Removes the agent from the Core, in the words of the vSphere jobs (a machine left without its server, the
        /// source of a merge): cleanupAgent removes what the Core keeps of it (its recovery points, as IAgent.Delete's
        /// deleteRecoveryPoints), notifyCores is IAgent.Delete's keepTrackingChanges.
        /// </summary>
        new void Delete(bool cleanupAgent, bool notifyCores);
    }
}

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
    }
}

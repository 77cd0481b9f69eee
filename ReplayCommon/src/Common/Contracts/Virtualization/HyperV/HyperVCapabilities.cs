/*
 * Adds Hyper-V specifics to the target capabilities contract: VHDX support, generation 2 support
 * and the host's virtual networks.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// What a Hyper-V host can give an exported machine.
    /// </summary>
    [DataContract(Name = "hyperVCapabilities", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class HyperVCapabilities : TargetCapabilities
    {
        [DataMember(Name = "isVhdxSupported")]
        public bool IsVhdxSupported { get; set; }

        [DataMember(Name = "isGeneration2Supported")]
        public bool IsGeneration2Supported { get; set; }

        /// <summary>
        /// The host's virtual networks that an exported machine could be connected to.
        /// </summary>
        [DataMember(Name = "virtualNetworks")]
        public VirtualNetworksCollection VirtualNetworks { get; set; }
    }
}

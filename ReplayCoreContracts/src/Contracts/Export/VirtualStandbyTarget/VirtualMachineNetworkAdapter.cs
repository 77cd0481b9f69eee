using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    /// <summary>
    /// A network adapter of a standby machine and the switch it is connected to (null when none).
    /// </summary>
    [DataContract(Name = "virtualMachineNetworkAdapter", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualMachineNetworkAdapter
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "switch")]
        public VirtualMachineSwitch Switch { get; set; }
    }
}

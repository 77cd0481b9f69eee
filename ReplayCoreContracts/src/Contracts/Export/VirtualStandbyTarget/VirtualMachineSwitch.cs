using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Export.VirtualStandbyTarget
{
    /// <summary>
    /// A virtual switch (Hyper-V) or port group (ESXi) that a standby machine's network adapter can use.
    /// </summary>
    [DataContract(Name = "virtualMachineSwitch", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualMachineSwitch
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>The hypervisor's id of the switch.</summary>
        [DataMember(Name = "key")]
        public string Key { get; set; }
    }
}

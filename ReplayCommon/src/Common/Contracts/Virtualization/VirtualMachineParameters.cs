using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Hardware of a virtual machine to create or update.
    /// </summary>
    [DataContract(Name = "virtualMachineParameters", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualMachineParameters
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int ProcessorCount { get; set; }

        [DataMember]
        public long MemorySizeInMegabytes { get; set; }
    }
}

using System.Runtime.Serialization;

namespace Replay.Core.Contracts.VSphere
{
    /// <summary>
    /// The capacity a virtual disk had when changed block tracking was last reset for it.
    /// </summary>
    [DataContract(Name = "virtualDiskCapacity", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class VirtualDiskCapacity
    {
        /// <summary>
        /// Id of the virtual disk.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public long CapacityInKB { get; set; }
    }
}

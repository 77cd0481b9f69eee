using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// An inventory object (folder, resource pool, host...) whose new virtual machines are protected automatically.
    /// </summary>
    [DataContract(Name = "esxAutoProtectedObject", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class EsxAutoProtectedObject
    {
        /// <summary>
        /// Id of the inventory object (managed object reference value).
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Uuids of virtual machines below the object that are never protected automatically.
        /// </summary>
        [DataMember]
        public List<string> IgnoredVirtualMachines { get; set; }
    }
}

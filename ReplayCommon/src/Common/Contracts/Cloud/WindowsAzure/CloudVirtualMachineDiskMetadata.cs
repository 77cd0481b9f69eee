using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    /// <summary>
    /// A disk of an exported machine that lies in cloud storage, ready to be deployed as a virtual machine.
    /// </summary>
    [Serializable]
    [DataContract(Name = "cloudVirtualMachineDiskMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class CloudVirtualMachineDiskMetadata
    {
        /// <summary>
        /// The disk holds the system volume.
        /// </summary>
        [DataMember(Name = "isSystemDisk")]
        public bool IsSystemDisk { get; set; }

        /// <summary>
        /// The disk holds the boot volume.
        /// </summary>
        [DataMember(Name = "isBootDisk")]
        public bool IsBootDisk { get; set; }
    }
}

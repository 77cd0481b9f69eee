/*
 * Describes one virtual machine size: name, label, cores, memory in megabytes, the maximum number
 * of data disks and how available the size is. Memory is in megabytes, so 3584 means 3.5 GB.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    [Serializable]
    [DataContract(Name = "windowsAzureVirtualMachineSizeMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class WindowsAzureVirtualMachineSizeMetadata
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }

        [DataMember(Name = "cores")]
        public int Cores { get; set; }

        [DataMember(Name = "memoryInMb")]
        public int MemoryInMb { get; set; }

        [DataMember(Name = "maxDataDiskCount")]
        public int MaxDataDiskCount { get; set; }

        /// <summary>
        /// Test single bits with HasFlag or a mask, not with ==, because a value can hold several
        /// flags at once, such as 3.
        /// </summary>
        [DataMember(Name = "virtualMachineSizeAvailabilityFlags")]
        public VirtualMachineSizeAvailabilityFlags VirtualMachineSizeAvailabilityFlags { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage
{
    [DataContract(Name = "disk", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Disk
    {
        [DataMember(Name = "diskNumber")]
        public uint DiskNumber { get; set; }

        [DataMember(Name = "capacity")]
        public ulong Capacity { get; set; }

        [DataMember(Name = "partitionStyle")]
        public PartitionStyle PartitionStyle { get; set; }

        [DataMember(Name = "busType")]
        public StorageBusType BusType { get; set; }
    }
}

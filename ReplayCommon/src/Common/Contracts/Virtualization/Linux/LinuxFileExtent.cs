using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.Linux
{
    [DataContract(Name = "linuxFileExtent", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LinuxFileExtent
    {
        [DataMember]
        public ulong FileOffset { get; set; }

        [DataMember]
        public ulong VolumeOffset { get; set; }

        [DataMember]
        public ulong Length { get; set; }
    }
}

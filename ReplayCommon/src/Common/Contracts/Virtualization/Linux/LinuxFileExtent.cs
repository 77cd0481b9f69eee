/*
 * A serializable record of three unsigned 64-bit values: FileOffset, VolumeOffset and Length.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.Linux
{
    [DataContract(Name = "linuxFileExtent", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class LinuxFileExtent
    {
        /// <summary>
        /// Without Name, each element takes its property name, and Order writes them as FileOffset,
        /// VolumeOffset, then Length.
        /// </summary>
        [DataMember(Order = 1)]
        public ulong FileOffset { get; set; }

        [DataMember(Order = 2)]
        public ulong VolumeOffset { get; set; }

        [DataMember(Order = 3)]
        public ulong Length { get; set; }
    }
}

/*
 * Range given by a 64-bit offset and a 32-bit length; the length cannot exceed uint.MaxValue,
 * 4294967295.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "dataBlock", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class DataBlock
    {
        [DataMember(Name = "offset")]
        public ulong Offset { get; set; }

        [DataMember(Name = "length")]
        public uint Length { get; set; }
    }
}

/*
 * A storage span given by an unsigned 64-bit offset and length; the subclasses only tag what kind
 * of span it is.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Storage.Area
{
    [DataContract(Name = "area", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class Area
    {
        [DataMember(Order = 1)]
        public ulong Offset { get; set; }

        [DataMember(Order = 2)]
        public ulong Length { get; set; }
    }
}

/*
 * Adds a list of blocks to the single-range request, whose volume, offset and length members it
 * inherits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "transferCombineDataIORequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferCombineDataIORequest : TransferDataIORequest
    {
        public TransferCombineDataIORequest()
        {
            // Starts empty; deserialization skips constructors, so an absent "blocks" element
            // leaves null.
            Blocks = new List<DataBlock>();
        }

        [DataMember(Name = "blocks")]
        public List<DataBlock> Blocks { get; set; }
    }
}

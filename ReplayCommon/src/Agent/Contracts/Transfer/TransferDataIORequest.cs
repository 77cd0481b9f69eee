/*
 * One range on a named volume, given as a 64-bit offset and a 32-bit length; the combine request
 * derives from it and adds further blocks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Agent.Contracts.Transfer
{
    [DataContract(Name = "transferDataIORequest", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class TransferDataIORequest
    {
        [DataMember(Name = "volumeName")]
        public VolumeName VolumeName { get; set; }

        [DataMember(Name = "blockOffset")]
        public ulong BlockOffset { get; set; }

        [DataMember(Name = "blockLength")]
        public uint BlockLength { get; set; }
    }
}

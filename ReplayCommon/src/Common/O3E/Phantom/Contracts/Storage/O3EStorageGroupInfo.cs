using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts;

namespace Replay.Common.O3E.Phantom.Contracts.Storage
{
    [DataContract]
    public class O3EStorageGroupInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ulong Capacity { get; set; }

        [DataMember]
        public ulong Available { get; set; }
    }
}

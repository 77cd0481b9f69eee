using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Core.Contracts.O3E.SnapshotMetadata;

namespace Replay.Core.Contracts.O3E
{
    [DataContract]
    public class O3ESecurityConfiguration
    {
        [DataMember]
        public CoreProtectionMethod CoreProtectionMethod { get; set; }

        [DataMember]
        public string Passphrase { get; set; }
    }
}

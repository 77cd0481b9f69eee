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
    public class O3ERepositoryCoreSecurityInfo
    {
        [DataMember]
        public CoreProtectionMethod CoreProtectionMethod { get; set; }
        // The key that the Core proves its access with, and the licence portal's id of the Core that owns the repository.

        [DataMember]
        public byte[] SecurityKeyData { get; set; }

        [DataMember]
        public string UniqueLicensePortalCoreId { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Contracts;
using Replay.Common.O3E.Contracts.Storage;
using Replay.Core.Contracts.O3E;

namespace Replay.Core.Contracts.O3E.SnapshotMetadata
{
    [DataContract]
    public class O3EVolumeSnapshotSpecification
    {
        public O3EVolumeSnapshotSpecification()
        {
            NextSnapshotNames = new List<string>();
        }
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ulong Number { get; set; }

        [DataMember]
        public ulong Capacity { get; set; }

        [DataMember]
        public ulong Size { get; set; }

        [DataMember]
        public ulong WritableSize { get; set; }

        [DataMember]
        public DateTime Created { get; set; }

        [DataMember]
        public DateTime Modified { get; set; }

        [DataMember]
        public bool IsEncrypted { get; set; }

        [DataMember]
        public string EncryptionKeyId { get; set; }

        [DataMember]
        public O3EVersionInfo VersionInfo { get; set; }

        [DataMember]
        public O3EVolumeSnapshotOrigin Origin { get; set; }

        [DataMember]
        public bool Incomplete { get; set; }

        [DataMember]
        public bool IsSyntheticBase { get; set; }

        [DataMember]
        public bool DependsOnSyntheticBase { get; set; }

        [DataMember]
        public string PreviousSnapshotName { get; set; }

        [DataMember]
        public ulong PreviousSnapshotNumber { get; set; }

        [DataMember]
        public string PreviousSyntheticBaseSnapshotName { get; set; }

        [DataMember]
        public List<string> NextSnapshotNames { get; set; }
    }
}

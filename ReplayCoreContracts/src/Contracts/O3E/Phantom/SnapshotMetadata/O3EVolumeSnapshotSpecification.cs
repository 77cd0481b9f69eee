using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.O3E.Phantom.Contracts.Storage;
using Replay.Core.Contracts.O3E.Phantom;

namespace Replay.Core.Contracts.O3E.Phantom.SnapshotMetadata
{
    [DataContract]
    public class O3EVolumeSnapshotSpecification
    {
        public O3EVolumeSnapshotSpecification()
        {
            ReplayLinkage = new ReplayLinkage();
            O3ELinkage = new O3ELinkage();
            IncompleteInfo = new O3EVolumeSnapshotIncompleteInfo();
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
        public ulong Scid { get; set; }

        [DataMember]
        public bool Incremental { get; set; }

        [DataMember]
        public bool HasWritable { get; set; }

        [DataMember]
        public ReplayLinkage ReplayLinkage { get; set; }

        [DataMember]
        public O3ELinkage O3ELinkage { get; set; }

        [DataMember]
        public O3EVolumeSnapshotIncompleteInfo IncompleteInfo { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication
{
    [Serializable]
    [DataContract(Name = "o3ERemoteSnapshotFileInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class O3ERemoteSnapshotFileInfo
    {
        [DataMember(Name = "fullPath")]
        public string FullPath { get; set; }
    }
}

using System;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Replication.VolumeImage
{
    /// <summary>
    /// The id that the source's O3E storage gave the snapshot file of a volume image replicated directly between
    /// O3E repositories, sent to the target so that its copy takes the same id.
    /// </summary>
    [Serializable]
    [DataContract(Name = "remoteSnapshotFileScidInfo", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class RemoteSnapshotFileScidInfo
    {
        [DataMember(Name = "scid")]
        public ulong ScidItself { get; set; }
    }
}

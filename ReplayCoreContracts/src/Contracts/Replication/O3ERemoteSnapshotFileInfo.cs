namespace Replay.Core.Contracts.Replication
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Where the snapshot file written directly by a remote repository lies.
    /// </summary>
    [DataContract]
    public class O3ERemoteSnapshotFileInfo
    {
    }
}

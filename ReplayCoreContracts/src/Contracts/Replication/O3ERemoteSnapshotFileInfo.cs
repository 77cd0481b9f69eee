namespace Replay.Core.Contracts.Replication
{
    using System;
    using System.Runtime.Serialization;

    using Replay.Common.O3E.Phantom.Contracts.O3EFileSystem.Data;

    /// <summary>
    /// Where the snapshot file written directly by a remote repository lies.
    /// </summary>
    [DataContract]
    public class O3ERemoteSnapshotFileInfo
    {
        /// <summary>
        /// The full path of the snapshot file in the remote repository.
        /// </summary>
        [DataMember]
        public string FullPath { get; set; }

        /// <summary>
        /// What the remote side needs to open the snapshot file.
        /// </summary>
        [DataMember]
        public O3ESnapshotFileOpenInfo OpenInfo { get; set; }
    }
}

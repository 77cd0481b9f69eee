using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.DeferredDelete
{
    /// <summary>
    /// What waits in a repository's deferred delete queues.
    /// </summary>
    [DataContract]
    public class DeferredDeleteStatistics
    {
        [DataMember]
        public int FileVersionInQueue { get; set; }

        [DataMember]
        public long FileVersionSizeInQueue { get; set; }

        [DataMember]
        public int RpfsFileInQueue { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Core.Contracts.Repositories
{
    /// <summary>
    /// Space of one repository file.
    /// </summary>
    [DataContract]
    public class RepositoryFileStats
    {
        [DataMember]
        public ulong TotalSize { get; set; }

        [DataMember]
        public ulong UsedSize { get; set; }

        [DataMember]
        public ulong FreeSize { get; set; }

        [DataMember]
        public ulong TotalRecords { get; set; }
    }
}
